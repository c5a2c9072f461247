/*
 * Gives the rest of the library the role's deployment ID, role name, instance ID, emulator flag
 * and availability, plus a lookup of role configuration settings. Each of the five values is read
 * from RoleEnvironment only on first use, through a Lazy wrapper. The static constructor installs
 * the RoleEnvironment-backed lazies. TEST_ONLY_Initialize can later swap them for fixed strings,
 * and this works because running the constructor never evaluates any lazy. When RoleEnvironment
 * cannot be reached, callers get PlatformNotSupportedException, which AzureSettings relies on
 * through AssertRunOnAzure before it builds any settings.
 */
using Microsoft.WindowsAzure.ServiceRuntime;
using System;

namespace Microsoft.Applications.Telemetry.Azure
{
    internal static class AzureInformation
    {
        /// <summary>
        /// The constructor only creates the lazies, so loading this class never queries
        /// RoleEnvironment.
        /// </summary>
        static AzureInformation()
        {
            InitializeWithAzure();
        }

        /// <summary>
        /// Initializes AzureInformation in proper mode - of Azure RoleEnvironment
        /// This method is run only once during the life of the module.
        /// </summary>
        internal static void InitializeWithAzure()
        {
            // Each lambda wraps its RoleEnvironment call, so nothing is queried until the matching
            // property is first read.
            _lazyDeploymentId = new Lazy<string>(() =>
            {
                return GetFromRoleEnvironment(() => RoleEnvironment.DeploymentId);
            });

            _lazyRoleId = new Lazy<string>(() =>
            {
                return GetFromRoleEnvironment(() => RoleEnvironment.CurrentRoleInstance.Id);
            });

            _lazyRoleName = new Lazy<string>(() =>
            {
                return GetFromRoleEnvironment(() => RoleEnvironment.CurrentRoleInstance.Role.Name);
            });

            _lazyEmulated = new Lazy<string>(() =>
            {
                return GetFromRoleEnvironment(() => RoleEnvironment.IsEmulated.ToString());
            });

            // If RoleEnvironment.IsAvailable returns false instead of throwing, AssertRunOnAzure
            // still throws, but with no inner exception.
            _isAvailable = new Lazy<bool>(() =>
            {
                return GetFromRoleEnvironment(() => RoleEnvironment.IsAvailable);
            });
        }

        /// <summary>
        /// These placeholders let AssertRunOnAzure pass and give the identifiers fixed strings
        /// without touching RoleEnvironment.
        /// </summary>
        internal static void TEST_ONLY_Initialize()
        {
            _lazyDeploymentId = new Lazy<string>(() => "DeploymentId");
            _lazyRoleId = new Lazy<string>(() => "RoleId");
            _lazyRoleName = new Lazy<string>(() => "RoleName");
            _lazyEmulated = new Lazy<string>(() => "Emulated");
            _isAvailable = new Lazy<bool>(() => true);
        }

        /// <summary>
        /// Each read runs its lazy's one-time lookup. With the default Lazy mode, a factory
        /// exception is cached and rethrown on every later read, until the field is replaced.
        /// </summary>
        public static string DeploymentId { get { return _lazyDeploymentId.Value; } }
        public static string RoleName { get { return _lazyRoleName.Value; } }
        public static string RoleId { get { return _lazyRoleId.Value; } }
        public static string Emulated { get { return _lazyEmulated.Value; } }
        public static bool IsAvailable { get { return _isAvailable.Value; } }

        public static void AssertRunOnAzure()
        {
            if (!AzureInformation.IsAvailable)
                ThrowNotOnAzure();
        }

        /// <summary>
        /// Any exception, such as one for a missing key, yields null, so callers cannot tell an
        /// absent setting from an unreadable one.
        /// </summary>
        public static string GetConfigurationValue(string key)
        {
            try
            {
                return RoleEnvironment.GetConfigurationSettingValue(key);
            }
            catch (Exception) { } // Note: Exception surpression is intentional
            return null;
        }

        /// <summary>
        /// Only InvalidOperationException is turned into PlatformNotSupportedException, with the
        /// original kept as the inner exception; other exception types propagate unchanged. The
        /// return of result is reached only when task succeeds, because ThrowNotOnAzure always
        /// throws.
        /// </summary>
        private static TResult GetFromRoleEnvironment<TResult>(Func<TResult> task)
        {
            TResult result = default(TResult);
            try
            {
                result = task();
            }
            catch (InvalidOperationException cause)
            {
                ThrowNotOnAzure(cause);
            }

            return result;
        }

        private static void ThrowNotOnAzure(Exception innerException = null)
        {
            throw new PlatformNotSupportedException(
                "RoleEnvironment is not available. " +
                "Not running on Azure or wrong Azure SDK referenced? " +
                "If for some reason you want to run this library not on Azure please call " +
                "TestSupport.AllowRunNotOnAzure() before initialization of AzureTelemetryManager! " +
                "To run this library with Azure SDK other than v2.2 please add proper binding redirects, " +
                "Exception: ",
                innerException);
        }

        /// <summary>
        /// These fields are not readonly, so InitializeWithAzure and TEST_ONLY_Initialize can
        /// replace the lazies.
        /// </summary>
        private static Lazy<string> _lazyDeploymentId;
        private static Lazy<string> _lazyRoleName;
        private static Lazy<string> _lazyRoleId;
        private static Lazy<string> _lazyEmulated;
        private static Lazy<bool> _isAvailable;
    }
}
