/*
 * Builds telemetry settings from the role. It first checks that RoleEnvironment is reachable, then
 * merges role and library identifiers into a settings builder and supplies default authentication
 * if none was given. Finally a SettingsInjector fills the remaining values from role configuration
 * keys under a fixed prefix.
 */
using System.Collections.Generic;
using Microsoft.Applications.Telemetry.Settings;

namespace Microsoft.Applications.Telemetry.Azure
{
    internal static class AzureSettings
    {
        /// <summary>
        /// This prefix is given to SettingsInjector; the keys listed on
        /// AzureTelemetryManager.Initialize, such as Microsoft.Applications.Telemetry.Source, carry
        /// it.
        /// </summary>
        public const string NamespacePrefix = @"Microsoft.Applications.Telemetry.";

        public static TelemetryManagerSettingsBuilder FromAzureConfiguration(TelemetryManagerSettingsBuilder builder = null)
        {
            // The check runs first, so a call made off Azure fails with
            // PlatformNotSupportedException before the builder is touched.
            AzureInformation.AssertRunOnAzure();

            if(builder == null)
            {
                builder = new TelemetryManagerSettingsBuilder(false);
            }

            // The role identifiers are read here, so this is where RoleEnvironment is first
            // queried for them.
            builder.Identifiers = TelemetryManagerSettingsBuilder.MergeWithReservedIdentifiers(PrepareAutoIdentifiers(), builder.Identifiers);
            
            if (builder.AuthenticationSettings == null)
            {
                builder.AuthenticationSettings = GetDefaultAuthenticationSettings();
            }

            // GetConfigurationValue is passed as the lookup, so a missing or unreadable key
            // reaches the injector as null.
            return new SettingsInjector(NamespacePrefix).InjectSettings(AzureInformation.GetConfigurationValue, builder);
        }

        public static Dictionary<string, string> PrepareAutoIdentifiers()
        {
            return TelemetryManagerSettingsBuilder.MergeWithReservedIdentifiers(new Dictionary<string, string>()
            {
                {"RoleId", AzureInformation.RoleId},
                {"DeploymentId", AzureInformation.DeploymentId},
                {"RoleName", AzureInformation.RoleName},
            }, LibraryInfo.ToIdentifiers());
        }

        internal static AuthenticationSettings GetDefaultAuthenticationSettings()
        {
            return new AuthenticationSettings("AzureCSharpLibrary", @"<AUTHENTICATION_KEY>");
        }
    }
}
