/*
 * Starts the shared StaticTelemetryManager with settings that AzureSettings builds from role
 * identity and configuration. When those settings enable beacons, it starts performance-counter
 * monitoring, logs a role-start state transition and subscribes to RoleEnvironment.Stopping to log
 * a stop transition. Every Initialize overload follows the same order: build the settings,
 * initialize the static manager, then call SetupBeacons. That order matters because SetupBeacons
 * reads the settings back from the manager. Sending, flushing and settings queries are forwarded
 * to StaticTelemetryManager, and BackToUninitialized disposes the beacon listener and unsubscribes
 * from Stopping before it resets the manager.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Applications.Telemetry.Constants;
using Microsoft.Applications.Telemetry.DataModels;
using Microsoft.Applications.Telemetry.External;
using Microsoft.Applications.Telemetry.Models;
using Microsoft.Applications.Telemetry.Events;
using Microsoft.Applications.Telemetry.Settings;
using Microsoft.WindowsAzure.ServiceRuntime;

namespace Microsoft.Applications.Telemetry.Azure
{
    /// <summary>
    /// Class corresponds to TelemetryManagerCS with extra automation - using Azure SDK to
    /// extract environment variables and also including Azure's configuration settings into settings.
    /// </summary>
    internal static class AzureTelemetryManager
    {
        /// <summary>
        /// These counters are monitored whenever beacons are on. ScheduleBeaconPerfCounters copies
        /// them into a new list, so configured extra counters never build up in this one.
        /// </summary>
        internal static readonly List<string> DefaultPerfCounters = new List<string>()
        {
            @"\Processor(_Total)\% Processor Time"
            ,@"\Memory\Available MBytes"
            ,@"\Process(_Total)\Private Bytes"
        };

        /// <summary>
        /// One tick is 100 nanoseconds, so ten ticks make one microsecond; this is used to express
        /// TTLs in microseconds.
        /// </summary>
        private static readonly long TicksPerMicrosecond = TimeSpan.TicksPerMicrosecond;

        /// <summary>
        /// This field is null until SetupBeaconPerfCounters creates the listener, and null again
        /// after BackToUninitialized.
        /// </summary>
        internal static SystemListener BeaconSystemListener = null;

        /// <summary>
        /// Initializes this instance of telemetry manager based on current Azure configuration.
        /// Run this only after Azure RoleEnvironment has been initailized! If not please copy the code.
        /// Required configuration values:
        /// "Microsoft.Applications.Telemetry.Source"
        /// "Microsoft.Applications.Telemetry.TenantToken"
        /// 
        /// Optional configuration values:
        /// "Microsoft.Applications.Telemetry.CollectorUri"
        /// "Microsoft.Applications.Telemetry.AuthenticationToken"
        /// </summary>
        public static void Initialize() 
        {
            TelemetryManagerSettings telemetryManagerSettings;
            try
            {
                //Get settings from Azure
                telemetryManagerSettings = AzureSettings.FromAzureConfiguration().Build();
            }
            catch (ArgumentException cause)
            {
                // Only an ArgumentException from building is wrapped, with a hint about mandatory
                // entries; PlatformNotSupportedException from the Azure check passes through
                // unwrapped.
                throw new ArgumentException(@"Constructing TelemetryManagerSettings basing on Azure configuration " +
                    @"was not possible. Are all mandatory entries provided? See documentation of this method for more details."
                    , cause);
            }

            // Beacons are set up only after the manager is initialized, because SetupBeacons reads
            // the settings back from it.
            StaticTelemetryManager.Initialize(telemetryManagerSettings, TelemetryManagerType.AzureTelemetryManager);
            SetupBeacons();
        }


        /// <summary>
        /// Initializes TelemetryManager with settings retrieved from Azure <br/>
        /// Please use AdvancedInitialize to use more advanced mode.
        /// If you are using this mode make sure that you substitute authentication token
        /// using format <c>AuthKey {your-key}</c> where <c>your-key</c> is replaced 
        /// with key provided to you by PM/BD team.
        /// 
        /// <para>
        /// Invoke Flush after method is finished. Invoke FlushAndTeardown on shutdown of the app.
        /// Remember to invoke it only *AFTER* you are done sending events.</para>
        /// </summary>
        public static void Initialize(String source,
            Uri collectorUri = null,
            Dictionary<String, String> additionalIdentifiers = null)
        {
                // The builder starts with the source, default authentication, the optional
                // collector URI and any extra identifiers, and FromAzureConfiguration then adds
                // role identifiers and configuration values. Unlike the parameterless overload,
                // this one does not wrap an ArgumentException.
                StaticTelemetryManager.Initialize(
                    AzureSettings.FromAzureConfiguration(
                        new TelemetryManagerSettingsBuilder(source, GetDefaultAuthenticationSettings(), collectorUri, additionalIdentifiers)
                        ).Build(), TelemetryManagerType.AzureTelemetryManager);
            SetupBeacons();
        }

        /// <summary>
        /// Initializes TelemetryManager with settings retrieved from Azure <br/>
        /// Please use AdvancedInitialize to use more advanced mode.
        /// If you are using this mode make sure that you substitute authentication token
        /// using format <c>AuthKey {your-key}</c> where <c>your-key</c> is replaced 
        /// with key provided to you by PM/BD team.
        /// 
        /// <para>
        /// Invoke Flush after method is finished. Invoke FlushAndTeardown on shutdown of the app.
        /// Remember to invoke it only *AFTER* you are done sending events.</para>
        /// </summary>
        public static void Initialize(String source,
            String tenantToken,
            Uri collectorUri = null,
            Dictionary<String, String> additionalIdentifiers = null)
        {

            // This takes the same path as the overload above, with tenantToken also placed on the
            // builder.
            StaticTelemetryManager.Initialize(AzureSettings.FromAzureConfiguration(
                new TelemetryManagerSettingsBuilder(source, tenantToken,
                    GetDefaultAuthenticationSettings(),
                    collectorUri,
                    additionalIdentifiers)).Build(), TelemetryManagerType.AzureTelemetryManager);
            SetupBeacons();
        }

        /// <summary>
        /// Initializes TelemtryManager with settings retrieved from Azure <br/>
        /// Please use AdvancedInitialize to use more advanced mode.
        /// If you are using this mode make sure that you substitute authentication token
        /// using format <c>AuthKey {your-key}</c> where <c>your-key</c> is replaced 
        /// with key provided to you by PM/BD team.
        /// 
        /// <para>
        /// Invoke FlushAndTeardown on shutdown of the app.
        /// Remember to invoke it only *AFTER* you are done sending events.</para>
        /// </summary>
        public static void AdvancedInitialize(TelemetryManagerSettingsBuilder settingsBuilder)
        {
            // A null builder is rejected here, because FromAzureConfiguration would otherwise
            // quietly create an empty one.
            Preconditions.IsNotNull(settingsBuilder, @"settingsBuilder");
            StaticTelemetryManager.Initialize(AzureSettings.FromAzureConfiguration(settingsBuilder).Build(), TelemetryManagerType.AzureTelemetryManager);
            SetupBeacons();
        }

        /// <summary>
        /// Same as TelemetryManager
        /// </summary>
        /// <param name="record"></param>
        public static void SendRecord(Record record)
        {
            StaticTelemetryManager.SendRecord(record);
        }

        /// <summary>
        /// Same as TelemetryManager
        /// </summary>
        /// <param name="records"></param>
        public static void SendRecords(IEnumerable<Record> records)
        {
            StaticTelemetryManager.SendRecords(records);
        }

        /// <summary>
        /// Same as TelemetryManager
        /// </summary>
        /// <param name="record"></param>
        /// <param name="tenantToken"></param>
        public static void SendRecordWithToken(Record record, String tenantToken)
        {
            StaticTelemetryManager.SendRecordWithToken(record, tenantToken);
        }

        /// <summary>
        /// Same as TelemetryManager
        /// </summary>
        /// <param name="records"></param>
        /// <param name="tenantToken"></param>
        public static void SendRecordsWithToken(IEnumerable<Record> records, String tenantToken)
        {
            StaticTelemetryManager.SendRecordsWithToken(records, tenantToken);
        }

        /// <summary>
        /// Same as TelemetryManager
        /// </summary>
        /// <returns></returns>
        public static TelemetryManagerEvents GetTelemetryManagerEvents() { return StaticTelemetryManager.GetTelemetryManagerEvents(); }

        /// <summary>
        /// Same as TelemetryManager
        /// </summary>
        public static void FlushAndDispose(BehaviorAfterDispose behaviorAfterDispose = BehaviorAfterDispose.RestartLazyLogger)
        {
            // behaviorAfterDispose is forwarded unchanged, and BeaconSystemListener is not touched
            // here.
            StaticTelemetryManager.FlushAndDispose(behaviorAfterDispose);
        }

        /// <summary>
        /// See TelemetryManager for details
        /// </summary>
        /// <returns></returns>
        public static TelemetryManagerSettings GetImmutableTelemetryManagerSettings()
        {
            return StaticTelemetryManager.GetImmutableTelemetryManagerSettings();
        }

        public static AuthenticationSettings GetDefaultAuthenticationSettings()
        {
            return AzureSettings.GetDefaultAuthenticationSettings();
        }

        /// <summary>
        /// See TelemetryManager for details
        /// </summary>
        public static void InstallPerformanceCounterCategory(String categoryName = "TelemetryManager")
        {
            StaticTelemetryManager.InstallPerformanceCounterCategory(categoryName);
        }
        
        public static ITelemetryManager GetInstanceForDependencyInjection()
        {
            return StaticTelemetryManager.GetInstanceForDependencyInjection();
        }

        internal static void BackToUninitialized()
        {
            // The listener is disposed and cleared before the manager is reset, and the null check
            // makes this step do nothing when beacons were never set up.
            if (BeaconSystemListener != null)
            {
                BeaconSystemListener.Dispose();
                BeaconSystemListener = null;
            }
            RoleEnvironment.Stopping -= RoleEnvironment_Stopping;
            StaticTelemetryManager.BackToUninitialized();
        }

        internal static void SetupBeacons()
        {
            // EnableBeacons comes from the settings just built; when it is false, no listener,
            // event subscription or start event is created.
            if (AzureTelemetryManager.GetImmutableTelemetryManagerSettings().EnableBeacons)
            {
                SetupBeaconPerfCounters();

                // Stopping is raised when the role is shutting down, and RoleEnvironment_Stopping
                // then logs the stop beacon; a second initialization subscribes only once.
                RoleEnvironment.Stopping -= RoleEnvironment_Stopping;
                RoleEnvironment.Stopping += RoleEnvironment_Stopping;

                // The start beacon is logged after the counters are scheduled, through the logger
                // that InternalLogManager returns.
                RoleStartBeacon();
            }
        }

        internal static void RoleEnvironment_Stopping(object sender, RoleEnvironmentStoppingEventArgs e)
        {
            // 30 days is 25,920,000,000,000 ticks, and dividing by 10 gives a TTL of
            // 2,592,000,000,000 microseconds.
            long ttl = TimeSpan.FromDays(30).Ticks / TicksPerMicrosecond;
            // This uses the same AzureRoleState name as the start beacon, so start and stop show
            // up as transitions of one state.
            InternalLogManager.GetLogger().LogStateTransition("AzureRoleState", "RoleStopBegun", ttl: ttl);
        }

        internal static void RoleStartBeacon()
        {
            // The TTL is the same 30 days in microseconds as the stop beacon uses.
            long ttl = TimeSpan.FromDays(30).Ticks / TicksPerMicrosecond;
            InternalLogManager.GetLogger().LogStateTransition("AzureRoleState", "RoleStarted", ttl: ttl);
        }

        internal static void SetupBeaconPerfCounters()
        {
            // The listener is created before scheduling, because ScheduleBeaconPerfCounters calls
            // into this field and needs it to be non-null.
            BeaconSystemListener = new SystemListener();
            var csvPerfCounters = AzureTelemetryManager.GetImmutableTelemetryManagerSettings().AdditionalPerformanceCounters;
            if (!String.IsNullOrEmpty(csvPerfCounters))
            {
                // The value is split on commas without trimming. For example, "\A\B,\C\D" yields
                // two extra counters after the three defaults, five in all, and any spaces around
                // a comma stay part of a counter name.
                ScheduleBeaconPerfCounters(csvPerfCounters.Split(',').ToList());
            }
            else
            {
                // An empty or null setting means only the three default counters are monitored.
                ScheduleBeaconPerfCounters();
            }
        }

        internal static void ScheduleBeaconPerfCounters(List<String> additionalPerfCounters = null)
        {
            var counters = new List<string>();
            counters.AddRange(DefaultPerfCounters);
            if (additionalPerfCounters != null) counters.AddRange(additionalPerfCounters);
            // All counters share one sampling cadence, DefaultPerformanceCounterCadence from the
            // current settings.
            BeaconSystemListener.MonitorPerfCounters(counters, AzureTelemetryManager.GetImmutableTelemetryManagerSettings().DefaultPerformanceCounterCadence);
        }
    }
}
