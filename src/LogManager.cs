/*
 * Public logging entry point. Initialize fills in a LogConfiguration, starts the Azure-aware
 * telemetry manager from it and returns a logger. The remaining members forward logger lookup,
 * context values, flushing, teardown and metrics aggregation to the shared InternalLogManager and
 * StaticTelemetryManager state. Teardown and the test reset go through AzureTelemetryManager, so
 * the beacon listener is handled together with the manager.
 */
using System;
using System.Collections.Generic;
using Microsoft.Applications.Telemetry.Metrics.Core;
using Microsoft.Applications.Telemetry.Events;

namespace Microsoft.Applications.Telemetry.Azure
{
    public static class LogManager
    {
        public static ISemanticContext SemanticContext
        {
            get
            {
                return InternalLogManager.SemanticContext;
            }
        }

        public static ILogger Initialize(string tenantToken)
        {
            return Initialize(tenantToken, null);
        }

        /// <summary>
        /// The caller's configuration object is changed in place. Authentication is created if
        /// absent, and its TenantToken is always overwritten with tenantToken, even when that is
        /// null. AuthenticationSettings gets the built-in default only when it is unset.
        /// </summary>
        public static ILogger Initialize(string tenantToken, LogConfiguration configuration)
        {
            if (configuration == null)
            {
                configuration = new LogConfiguration();
            }
            if (configuration.Authentication == null)
            {
                configuration.Authentication = new AuthenticationConfiguration();
            }
            configuration.Authentication.TenantToken = tenantToken;

            if (configuration.Authentication.AuthenticationSettings == null)
            {
                configuration.Authentication.AuthenticationSettings = AzureTelemetryManager.GetDefaultAuthenticationSettings();
            }

            // AdvancedInitialize merges role identifiers and role configuration into the builder.
            // This call therefore throws PlatformNotSupportedException when RoleEnvironment is
            // unavailable and TestSupport.AllowRunNotOnAzure was not called.
            AzureTelemetryManager.AdvancedInitialize(configuration.GetTMBuilderFromConfig());

            // No arguments are passed, so the caller gets InternalLogManager's default logger
            // after initialization.
            return InternalLogManager.GetLogger();
        }

        /// <summary>
        /// If <paramref name="tenantToken"/> is null, and SDK has not been initilized, we will use the default tenant token defined in settings.
        /// If LogManager has not been initialized, this method will initilize LogManager with default Telemetry Manager settings.
        /// </summary>
        /// <param name="tenantToken"></param>
        /// <param name="source"></param>
        /// <returns></returns>
        public static ILogger GetLogger(string tenantToken = null, string source = null)
        {
            return InternalLogManager.GetLogger(tenantToken, source);
        }

        public static TelemetryEvents GetTelemetryEvents()
        {
            return StaticTelemetryManager.GetTelemetryEvents();
        }

        /// <summary>
        /// Each typed overload forwards its arguments unchanged, and piiKind defaults to
        /// PiiType.Unknown.
        /// </summary>
        public static void SetContext(string key, string value, PiiType piiKind = PiiType.Unknown)
        {
            InternalLogManager.SetContext(key, value, piiKind);
        }

        public static void SetContext(string key, long value, PiiType piiKind = PiiType.Unknown)
        {
            InternalLogManager.SetContext(key, value, piiKind);
        }

        public static void SetContext(string key, double value, PiiType piiKind = PiiType.Unknown)
        {
            InternalLogManager.SetContext(key, value, piiKind);
        }

        public static void SetContext(string key, bool value, PiiType piiKind = PiiType.Unknown)
        {
            InternalLogManager.SetContext(key, value, piiKind);
        }

        public static void SetContext(string key, DateTime value, PiiType piiKind = PiiType.Unknown)
        {
            InternalLogManager.SetContext(key, value, piiKind);
        }

        public static void SetContext(string key, Guid value, PiiType piiKind = PiiType.Unknown)
        {
            InternalLogManager.SetContext(key, value, piiKind);
        }

        public static void SetContext(IDictionary<string, string> properties)
        {
            InternalLogManager.SetContext(properties);
        }

        public static void Flush()
        {
            StaticTelemetryManager.Flush();
        }

        /// <summary>
        /// behaviorAfterDispose is passed through unchanged, and its default matches the default of
        /// AzureTelemetryManager.FlushAndDispose.
        /// </summary>
        public static void FlushAndTearDown(BehaviorAfterDispose behaviorAfterDispose = BehaviorAfterDispose.RestartLazyLogger)
        {
            AzureTelemetryManager.FlushAndDispose(behaviorAfterDispose);
        }
        [Obsolete]
        public static ITelemetryManager GetTelemetryManagerForBackwardCompatibility()
        {
            return AzureTelemetryManager.GetInstanceForDependencyInjection();
        }

        /// <summary>
        /// This is a test function, internal, it allows for wiping the state of the TelemetryManager.
        /// </summary>
        internal static void BackToUnInitialized()
        {
            // Besides resetting the static manager, this disposes and clears the beacon
            // performance-counter listener.
            AzureTelemetryManager.BackToUninitialized();
        }

        public static class Metrics
        {
            public static MetricsAggregatorBuilder AggregatorBuilder
            {
                get
                {
                    return InternalLogManager.MetricsAggregatorBuilder;
                }
            }

            /// <summary>
            /// All arguments pass through unchanged; mergeFactor defaults to 1 and
            /// defaultMetricOptions to null.
            /// </summary>
            public static void ConfigureAggregators(TimeSpan aggregationInterval, int mergeFactor = 1, MetricOptions defaultMetricOptions = null)
            {
                InternalLogManager.ConfigureMetricsAggregators(aggregationInterval, mergeFactor, defaultMetricOptions);
            }
        }
    }
}
