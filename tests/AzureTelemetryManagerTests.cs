/*
 * Exercises the telemetry manager's setup paths against the per-test collector. Settings come from
 * environment variables under Prefix, from the source and token overloads, and from a settings
 * builder. Records can carry their own tenant token, and the beacon system samples performance
 * counters and logs role state. Every value is set through Set so the base class can clear it
 * afterwards. Tests that read the collector first flush or dispose the manager, or poll with
 * FlushUntil, so that uploads have arrived.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Applications.Telemetry.Azure;
using Record = Microsoft.Applications.Telemetry.DataModels.Record;
using Microsoft.Applications.Telemetry.Settings;
using Microsoft.WindowsAzure.ServiceRuntime;
using Xunit;

namespace Tests
{
    public class AzureTelemetryManagerTests : TelemetryTest
    {
        /// <summary>
        /// Turns beacons on with a 50 ms counter cadence so samples arrive well within FlushUntil's
        /// five-second window; a null additionalCounters removes that variable, since
        /// SetEnvironmentVariable deletes on null.
        /// </summary>
        private void EnableBeacons(string additionalCounters = null)
        {
            Set(Prefix + "EnableBeacons", "true");
            Set(Prefix + "DefaultPerformanceCounterCadence", "00:00:00.05");
            Set(Prefix + "AdditionalPerformanceCounters", additionalCounters);
        }

        [Fact]
        public void InitializeReadsRoleIdentityAndConfiguration()
        {
            Set("ROLE_DEPLOYMENT_ID", "deployment");
            Set("ROLE_NAME", "Web");
            Set("ROLE_INSTANCE_ID", "Web_IN_0");
            Set(Prefix + "Source", "RoleSource");
            Set(Prefix + "TenantToken", "role-tenant");
            Set(Prefix + "AuthenticationToken", "AuthKey role");
            // The ROLE_ variables must be set before this call; the test expects them to come back
            // as the DeploymentId, RoleName and RoleId batch identifiers.
            AzureInformation.InitializeWithAzure();
            AzureTelemetryManager.Initialize();
            AzureTelemetryManager.SendRecord(new Record("Custom", "Custom"));
            AzureTelemetryManager.FlushAndDispose();

            var (batch, record) = Assert.Single(Collector.Named("Custom"));
            Assert.Equal(new[] { "deployment", "Web", "Web_IN_0" },
                new[] { "DeploymentId", "RoleName", "RoleId" }.Select(key => batch.Get("identifiers", key)));
            Assert.Equal(("RoleSource", "role-tenant"), (record.Get("source"), record.Get("tenantToken")));
            Assert.Equal("AuthKey role", batch.Get("authentication", "key"));
        }

        [Fact]
        public void OffTheRoleHostInitializationIsNotSupported()
        {
            // With InitializeWithAzure called and no ROLE_ variables set, both
            // LogManager.Initialize and the trace listener constructor are expected to throw
            // PlatformNotSupportedException.
            AzureInformation.InitializeWithAzure();
            Assert.Throws<PlatformNotSupportedException>(() => LogManager.Initialize("tenant"));
            Assert.Throws<PlatformNotSupportedException>(() => new AriaTraceListener("Traces", "tenant"));
        }

        [Fact]
        public void MissingMandatoryConfigurationIsReportedWithItsCause()
        {
            // Only CollectorUri is set by the base class, so configuration-driven Initialize is
            // expected to fail with an ArgumentException whose inner exception is also an
            // ArgumentException.
            var error = Assert.Throws<ArgumentException>(() => AzureTelemetryManager.Initialize());
            Assert.IsType<ArgumentException>(error.InnerException);
            Assert.Throws<ArgumentNullException>(() => AzureTelemetryManager.AdvancedInitialize(null));
        }

        [Fact]
        public void SourceAndTokenOverloadsAndAdvancedInitializeBuildTheirSettings()
        {
            // The given RoleId of mine is expected to be replaced by RoleId, while the extra
            // identifier survives: Identifiers["RoleId"] is RoleId and Identifiers["Extra"] is x.
            AzureTelemetryManager.Initialize("Given", "given-tenant", null, new Dictionary<string, string> { { "RoleId", "mine" }, { "Extra", "x" } });
            var settings = AzureTelemetryManager.GetImmutableTelemetryManagerSettings();
            Assert.Equal(("Given", "given-tenant"), (settings.Source, settings.TenantToken));
            Assert.Equal(("RoleId", "x"), (settings.Identifiers["RoleId"], settings.Identifiers["Extra"]));

            Set(Prefix + "TenantToken", "config-tenant");
            // With only a source given, the tenant token is expected to fall back to the
            // TenantToken variable set just above.
            AzureTelemetryManager.Initialize("SourceOnly");
            Assert.Equal("config-tenant", AzureTelemetryManager.GetImmutableTelemetryManagerSettings().TenantToken);

            AzureTelemetryManager.AdvancedInitialize(new TelemetryManagerSettingsBuilder("Advanced", null, null, null));
            Assert.Equal("Advanced", AzureTelemetryManager.GetImmutableTelemetryManagerSettings().Source);
        }

        [Fact]
        public void RecordsSentWithATokenKeepIt()
        {
            AzureTelemetryManager.Initialize("Given", "given-tenant");
            // A token passed with the records stays on them, while records sent without one get
            // the manager's given-tenant token.
            AzureTelemetryManager.SendRecordsWithToken(new[] { new Record("Own", "Custom") }, "own-tenant");
            AzureTelemetryManager.SendRecords(new[] { new Record("Plain", "Custom") });
            AzureTelemetryManager.FlushAndDispose();

            Assert.Equal("own-tenant", Assert.Single(Collector.Named("Own")).Record.Get("tenantToken"));
            Assert.Equal("given-tenant", Assert.Single(Collector.Named("Plain")).Record.Get("tenantToken"));
        }

        [Fact]
        public void BeaconsSampleCountersAndLogRoleStartAndStop()
        {
            // One real counter and one that does not exist; the missing one is checked separately
            // because it is expected to produce an Error of unreadable instead of a Value.
            EnableBeacons(@"\TelemetryManager\RecordsSent,\Missing\Counter");
            LogManager.Initialize("tenant");
            AzureTelemetryManager.InstallPerformanceCounterCategory();
            var counters = AzureTelemetryManager.DefaultPerfCounters.Append(@"\TelemetryManager\RecordsSent").ToList();
            var samples = new List<System.Text.Json.JsonElement>();
            // Polls until each expected counter has a sample with a Value; samples is captured by
            // the lambda, so the asserts below read the last snapshot taken.
            FlushUntil(() =>
            {
                samples = Collector.Named("PerformanceCounter").Select(s => s.Record.GetProperty("properties")).ToList();
                return counters.All(counter => samples.Any(s => s.Get("Counter") == counter && s.TryGetProperty("Value", out _)));
            });
            // Raising Stopping should log a RoleStopBegun state, and the flush that follows
            // uploads it.
            RoleEnvironment.RaiseStopping();
            LogManager.Flush();

            foreach (var counter in counters)
                Assert.Contains(samples, s => s.Get("Counter") == counter && s.TryGetProperty("Value", out _));
            Assert.Contains(Collector.Named("PerformanceCounter"),
                s => s.Record.Get("properties", "Counter") == @"\Missing\Counter" && s.Record.Get("properties", "Error") == "unreadable");
            var states = Collector.Named("AzureRoleState").Select(s => s.Record.Get("properties", "State")).ToList();
            // RoleStarted must be the first role state the collector received, logged during
            // Initialize.
            Assert.Equal("RoleStarted", states[0]);
            Assert.Contains("RoleStopBegun", states);
        }

        [Fact]
        public void MovingBackToUninitializedStopsTheBeaconListener()
        {
            EnableBeacons();
            LogManager.Initialize("tenant");
            // Resetting is expected to clear BeaconSystemListener.
            TestSupport.MoveTelemetryBackToUninitialized();
            Assert.Null(AzureTelemetryManager.BeaconSystemListener);

            Set(Prefix + "EnableBeacons", "false");
            LogManager.Initialize("tenant");
            // The 200 ms wait spans four 50 ms cadences, so any leftover listener would have
            // sampled; an empty result shows the old one stopped.
            Thread.Sleep(200);
            LogManager.Flush();
            Assert.Empty(Collector.Named("PerformanceCounter"));
        }
    }
}
