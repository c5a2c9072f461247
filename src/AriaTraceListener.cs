/*
 * A trace listener that routes System.Diagnostics traces into the event-logging base class,
 * configured from the role. The constructor builds a settings builder with a fixed source name,
 * the given tenant token, default authentication and an optional collector URI. It runs that
 * builder through AzureSettings, then hands it to the base together with the filtering level,
 * event name and split flag.
 */
using System;
using System.Diagnostics;
using Microsoft.Applications.Telemetry.DataModels;
using Microsoft.Applications.Telemetry.Settings;

namespace Microsoft.Applications.Telemetry.Azure
{
    /// <summary>
    /// A one-class-file class for integration of Aria with System.Diagnostics. <br/>
    /// Using: <br/>
    /// Create instance of it with traceEventName, tenantToken and optionally <br/>
    /// defaultFilteringLevel, collectorUri and splitTracesByLevel.
    ///
    /// <para>
    /// Then append it to your list of Trace Listeners: <br/>
    /// Trace.Listeners.Add(instance);
    /// </para>
    /// Afterwards you can trace as usual: <br/>
    /// Trace.TraceError(@"Error: {0}, and {1}", stringObject, integerObject); <br/>
    /// Layout of your trace is irrelevant - whole trace will be encoded as Value of your property with EventID key.
    /// </summary>
    public class AriaTraceListener : AriaTraceListenerBase
    {
        /// <summary>
        /// FromAzureConfiguration runs before the base constructor, so constructing this listener
        /// off Azure throws PlatformNotSupportedException unless TestSupport.AllowRunNotOnAzure was
        /// called. The builder is passed to the base without being built.
        /// </summary>
        public AriaTraceListener(String traceEventName, 
            String tenantToken, SourceLevels defaultFilteringLevel = SourceLevels.Warning,
            Uri collectorUri = null, bool splitTracesByLevel = false) 
            : base(AzureSettings.FromAzureConfiguration(CreateSettingsBuilder(tenantToken, collectorUri)), 
                    defaultFilteringLevel, traceEventName, splitTracesByLevel)
        {
        }

        /// <summary>
        /// No extra identifiers are passed here, because FromAzureConfiguration adds the role
        /// identifiers afterwards.
        /// </summary>
        private static TelemetryManagerSettingsBuilder CreateSettingsBuilder(String tenantToken, Uri collectorUri)
        {
            return new TelemetryManagerSettingsBuilder("Ast_Trace_Source", 
                tenantToken, 
                AzureSettings.GetDefaultAuthenticationSettings(), 
                    collectorUri, null);
        }
    }
}
