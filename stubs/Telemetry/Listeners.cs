/*
 * Replacement for the telemetry core (listener part), written from what the Azure library calls:
 * a trace listener that sends each trace passing its level filter as a record of its own manager,
 * and a system listener that samples performance counters on a timer into the shared manager.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Microsoft.Applications.Telemetry.Constants;
using Microsoft.Applications.Telemetry.DataModels;
using Microsoft.Applications.Telemetry.Settings;

namespace Microsoft.Applications.Telemetry
{
    public class AriaTraceListenerBase : TraceListener
    {
        private readonly TelemetryManager _manager;
        private readonly SourceLevels _filteringLevel;
        private readonly string _traceEventName;
        private readonly bool _splitTracesByLevel;

        public AriaTraceListenerBase(TelemetryManagerSettingsBuilder builder, SourceLevels defaultFilteringLevel,
            string traceEventName, bool splitTracesByLevel)
        {
            _manager = new TelemetryManager(builder.Build(), TelemetryManagerType.Default);
            _filteringLevel = defaultFilteringLevel;
            _traceEventName = traceEventName;
            _splitTracesByLevel = splitTracesByLevel;
        }

        /// <summary>A trace of a level the filter lets through is sent, named by level when split.</summary>
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            if (((int)_filteringLevel & (int)eventType) != 0)
                Send(_splitTracesByLevel ? _traceEventName + "." + eventType : _traceEventName, id, message);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id,
            string format, params object[] args)
        {
            TraceEvent(eventCache, source, eventType, id, args == null ? format : String.Format(CultureInfo.InvariantCulture, format, args));
        }

        public override void Write(string message) { Send(_traceEventName, 0, message); }

        public override void WriteLine(string message) { Write(message); }

        public override void Flush() { _manager.Flush(); }

        private void Send(string name, int id, string text)
        {
            _manager.SendRecord(new Record(name, "Trace",
                new Dictionary<string, string> { { id.ToString(CultureInfo.InvariantCulture), text } }));
        }
    }
}

namespace Microsoft.Applications.Telemetry.External
{
    /// <summary>Samples counters into the shared manager; a name it cannot read is sent as unreadable.</summary>
    public class SystemListener : IDisposable
    {
        private readonly object _lock = new object();
        private Timer _timer;
        private TimeSpan _lastProcessorTime;
        private DateTime _lastSampleTime = Process.GetCurrentProcess().StartTime.ToUniversalTime();

        /// <summary>Samples every counter now and then once each cadence.</summary>
        public void MonitorPerfCounters(IEnumerable<string> counterNames, TimeSpan cadence)
        {
            var names = counterNames.ToList();
            lock (_lock)
            {
                _timer?.Dispose();
                _timer = new Timer(_ => Sample(names), null, TimeSpan.Zero, cadence);
            }
        }

        private void Sample(List<string> names)
        {
            var manager = StaticTelemetryManager.Instance;
            foreach (var name in names)
            {
                var properties = new Dictionary<string, string> { { "Counter", name } };
                var value = Read(name, manager);
                if (value.HasValue) properties["Value"] = value.Value.ToString(CultureInfo.InvariantCulture);
                else properties["Error"] = "unreadable";
                manager.SendRecord(new Record("PerformanceCounter", "PerfCounter", properties));
            }
        }

        private double? Read(string name, TelemetryManager manager)
        {
            switch (name)
            {
                case @"\Processor(_Total)\% Processor Time": return ProcessorTimePercent();
                case @"\Memory\Available MBytes":
                    var memory = GC.GetGCMemoryInfo();
                    return (memory.TotalAvailableMemoryBytes - memory.MemoryLoadBytes) / (1024.0 * 1024.0);
                case @"\Process(_Total)\Private Bytes":
                    using (var process = Process.GetCurrentProcess()) return process.PrivateMemorySize64;
            }
            // An installed category's counters are the manager's own counts.
            var parts = name.Split('\\');
            if (parts.Length != 3 || !manager.IsCategoryInstalled(parts[1])) return null;
            if (parts[2] == "RecordsSent") return manager.RecordsSent;
            if (parts[2] == "RecordsDropped") return manager.RecordsDropped;
            return null;
        }

        /// <summary>The share of all processors this process used since the last sample.</summary>
        private double ProcessorTimePercent()
        {
            using (var process = Process.GetCurrentProcess())
            {
                var now = DateTime.UtcNow;
                var used = process.TotalProcessorTime - _lastProcessorTime;
                var elapsed = Math.Max(1, (now - _lastSampleTime).TotalMilliseconds);
                _lastProcessorTime = process.TotalProcessorTime;
                _lastSampleTime = now;
                return 100 * used.TotalMilliseconds / (elapsed * Environment.ProcessorCount);
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }
    }
}
