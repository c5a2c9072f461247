/*
 * Checks that trace output sent through the trace listener reaches the per-test collector. The
 * first test goes through the process-wide Trace.Listeners list: a warning is formatted and sent,
 * and an information message is dropped. The second calls the listener directly with its last
 * argument set to true. It expects one record per event type, named after the type, with each
 * message keyed by its event id and verbose events left out.
 */
using System.Diagnostics;
using Microsoft.Applications.Telemetry.Azure;
using Xunit;

namespace Tests
{
    public class AriaTraceListenerTests : TelemetryTest
    {
        [Fact]
        public void WarningTraceReachesCollectorAndInformationIsFilteredOut()
        {
            var listener = new AriaTraceListener("Traces", "trace-tenant");
            Trace.Listeners.Add(listener);
            // The listener is removed in finally because Trace.Listeners is shared by the whole
            // process, so later tests would otherwise send their trace calls through it.
            try
            {
                Trace.TraceWarning("Disk {0} is full", "D:");
                Trace.TraceInformation("not sent");
                // Flushing uploads what is queued, so the collector holds the record before the
                // asserts read it.
                listener.Flush();
            }
            finally { Trace.Listeners.Remove(listener); }

            var (batch, record) = Assert.Single(Collector.Named("Traces"));
            Assert.Equal("Disk D: is full", record.Get("properties", "0"));
            Assert.Equal("trace-tenant", record.Get("tenantToken"));
            // The test expects the RoleId identifier to carry the literal value RoleId when
            // running off the role host.
            Assert.Equal("RoleId", batch.Get("identifiers", "RoleId"));
        }

        [Fact]
        public void SplitTracesAreNamedByLevelAndKeyedByEventId()
        {
            var listener = new AriaTraceListener("Traces", "trace-tenant", SourceLevels.Information, null, true);
            listener.TraceEvent(null, "test", TraceEventType.Error, 3, "broken");
            listener.TraceEvent(null, "test", TraceEventType.Information, 4, "note");
            listener.TraceEvent(null, "test", TraceEventType.Verbose, 5, "detail");
            listener.Flush();

            Assert.Equal("broken", Assert.Single(Collector.Named("Traces.Error")).Record.Get("properties", "3"));
            Assert.Equal("note", Assert.Single(Collector.Named("Traces.Information")).Record.Get("properties", "4"));
            // Verbose is below the SourceLevels.Information threshold given above, so no
            // Traces.Verbose record is expected.
            Assert.Empty(Collector.Named("Traces.Verbose"));
        }
    }
}
