/*
 * Test hooks: one resets the shared telemetry state, and the other lets the library run without
 * RoleEnvironment by putting in fixed role values.
 */
namespace Microsoft.Applications.Telemetry.Azure
{
    /// <summary>
    /// Warning, this is an internal class which will be hidden from the client 
    /// </summary>
    public static class TestSupport
    {
        public static void MoveTelemetryBackToUninitialized()
        {
            AzureTelemetryManager.BackToUninitialized();
        }

        /// <summary>
        /// Call this before any initialization, because the Azure check in AzureSettings runs
        /// during initialization.
        /// </summary>
        public static void AllowRunNotOnAzure()
        {
            AzureInformation.TEST_ONLY_Initialize();
        }
    }
}
