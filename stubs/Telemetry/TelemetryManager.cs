/*
 * Replacement for the telemetry core (manager part), written from what the Azure library calls.
 * A TelemetryManager queues records and, on Flush, posts them as one JSON batch over HTTP to the
 * collector URI of its settings; a failed post drops the batch without throwing, and the events
 * object tells how many records were sent or dropped. StaticTelemetryManager holds the one shared
 * manager, started lazily with default settings when it is used before Initialize.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.Applications.Telemetry.Constants;
using Microsoft.Applications.Telemetry.DataModels;
using Microsoft.Applications.Telemetry.Events;
using Microsoft.Applications.Telemetry.Metrics.Core;
using Microsoft.Applications.Telemetry.Models;
using Microsoft.Applications.Telemetry.Settings;

namespace Microsoft.Applications.Telemetry
{
    public enum BehaviorAfterDispose { RestartLazyLogger }

    public interface ITelemetryManager
    {
        void SendRecord(Record record);
        void SendRecords(IEnumerable<Record> records);
        void SendRecordWithToken(Record record, string tenantToken);
        void SendRecordsWithToken(IEnumerable<Record> records, string tenantToken);
        void Flush();
    }

    public class TelemetryManager : ITelemetryManager, IDisposable
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private readonly object _lock = new object();
        private readonly HashSet<string> _categories = new HashSet<string>();
        private readonly List<MetricsAggregator> _aggregators = new List<MetricsAggregator>();
        private List<(Record Record, string TenantToken)> _queue = new List<(Record, string)>();
        private Timer _aggregationTimer;
        private long _recordsSent, _recordsDropped;

        public TelemetryManager(TelemetryManagerSettings settings, TelemetryManagerType type)
        {
            Settings = settings;
            Type = type;
        }

        public TelemetryManagerSettings Settings { get; }
        public TelemetryManagerType Type { get; }
        public TelemetryManagerEvents Events { get; } = new TelemetryManagerEvents();
        public long RecordsSent => Interlocked.Read(ref _recordsSent);
        public long RecordsDropped => Interlocked.Read(ref _recordsDropped);
        internal ISemanticContext SemanticContext { get; } = new SemanticContext();
        internal ConcurrentDictionary<string, string> Context { get; } = new ConcurrentDictionary<string, string>();

        public void SendRecord(Record record) { SendRecordWithToken(record, null); }
        public void SendRecords(IEnumerable<Record> records) { SendRecordsWithToken(records, null); }
        public void SendRecordWithToken(Record record, string tenantToken) { SendRecordsWithToken(new[] { record }, tenantToken); }

        public void SendRecordsWithToken(IEnumerable<Record> records, string tenantToken)
        {
            lock (_lock) _queue.AddRange(records.Select(record => (record, tenantToken)));
        }

        /// <summary>Sends a logger's record, with the context values it does not set itself.</summary>
        internal void Log(Record record, string tenantToken)
        {
            var semantic = new Dictionary<string, string> { { "AppId", SemanticContext.AppId }, { "UserId", SemanticContext.UserId } };
            foreach (var pair in Context.Concat(semantic).Where(pair => pair.Value != null))
                record.Properties.TryAdd(pair.Key, pair.Value);
            SendRecordWithToken(record, tenantToken);
        }

        public void Flush()
        {
            List<(Record Record, string TenantToken)> batch;
            lock (_lock)
            {
                batch = _queue;
                _queue = new List<(Record, string)>();
            }
            if (batch.Count == 0) return;
            var body = JsonSerializer.Serialize(new
            {
                managerType = Type.ToString(),
                identifiers = Settings.Identifiers,
                authentication = new { name = Settings.AuthenticationSettings?.Name, key = Settings.AuthenticationSettings?.Key },
                records = batch.Select(item => new
                {
                    name = item.Record.Name,
                    eventType = item.Record.EventType,
                    source = item.Record.Source ?? Settings.Source,
                    tenantToken = item.TenantToken ?? Settings.TenantToken,
                    properties = item.Record.Properties,
                }),
            });
            bool sent;
            try
            {
                using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
                using (var response = Http.PostAsync(Settings.CollectorUri, content).GetAwaiter().GetResult())
                    sent = response.IsSuccessStatusCode;
            }
            catch (Exception) { sent = false; } // no collector answered: the batch is dropped
            Interlocked.Add(ref sent ? ref _recordsSent : ref _recordsDropped, batch.Count);
            Events.Raise(sent, batch.Count);
        }

        public void InstallPerformanceCounterCategory(string categoryName)
        {
            lock (_lock) _categories.Add(categoryName);
        }

        internal bool IsCategoryInstalled(string categoryName)
        {
            lock (_lock) return _categories.Contains(categoryName);
        }

        internal void AddAggregator(MetricsAggregator aggregator)
        {
            lock (_lock) _aggregators.Add(aggregator);
        }

        /// <summary>Each period, every aggregator that took values sends one record of them.</summary>
        internal void StartAggregation(TimeSpan period)
        {
            lock (_lock)
            {
                _aggregationTimer?.Dispose();
                _aggregationTimer = new Timer(_ =>
                {
                    lock (_lock) foreach (var record in _aggregators.Select(a => a.TakeRecord()).Where(r => r != null).ToList())
                        Log(record, null);
                }, null, period, period);
            }
        }

        public void Dispose()
        {
            lock (_lock) _aggregationTimer?.Dispose();
        }
    }

    public static class StaticTelemetryManager
    {
        private static readonly object Lock = new object();
        private static TelemetryManager _instance;

        internal static TelemetryManager Instance
        {
            get
            {
                lock (Lock)
                    return _instance ??= new TelemetryManager(new TelemetryManagerSettingsBuilder(true).Build(), TelemetryManagerType.Default);
            }
        }

        public static void Initialize(TelemetryManagerSettings settings, TelemetryManagerType type)
        {
            TelemetryManager previous;
            lock (Lock)
            {
                previous = _instance;
                _instance = new TelemetryManager(settings, type);
            }
            previous?.Dispose();
        }

        public static void SendRecord(Record record) { Instance.SendRecord(record); }
        public static void SendRecords(IEnumerable<Record> records) { Instance.SendRecords(records); }
        public static void SendRecordWithToken(Record record, string tenantToken) { Instance.SendRecordWithToken(record, tenantToken); }
        public static void SendRecordsWithToken(IEnumerable<Record> records, string tenantToken) { Instance.SendRecordsWithToken(records, tenantToken); }
        public static void Flush() { Instance.Flush(); }
        public static TelemetryManagerSettings GetImmutableTelemetryManagerSettings() { return Instance.Settings; }
        public static TelemetryManagerEvents GetTelemetryManagerEvents() { return Instance.Events; }
        public static TelemetryEvents GetTelemetryEvents() { return Instance.Events; }
        public static void InstallPerformanceCounterCategory(string categoryName) { Instance.InstallPerformanceCounterCategory(categoryName); }
        public static ITelemetryManager GetInstanceForDependencyInjection() { return Instance; }

        /// <summary>Uploads and disposes the manager; the next use starts a default one lazily.</summary>
        public static void FlushAndDispose(BehaviorAfterDispose behaviorAfterDispose)
        {
            var manager = Take();
            manager?.Flush();
            manager?.Dispose();
        }

        /// <summary>Drops the manager and what it queued, as if it had never been started.</summary>
        public static void BackToUninitialized()
        {
            Take()?.Dispose();
        }

        private static TelemetryManager Take()
        {
            lock (Lock)
            {
                var manager = _instance;
                _instance = null;
                return manager;
            }
        }
    }

    public static class Preconditions
    {
        public static void IsNotNull(object value, string name)
        {
            if (value == null) throw new ArgumentNullException(name);
        }
    }
}

namespace Microsoft.Applications.Telemetry.Constants
{
    public enum TelemetryManagerType { Default, AzureTelemetryManager }
}

namespace Microsoft.Applications.Telemetry.DataModels
{
    public class Record
    {
        public Record(string name, string eventType, IDictionary<string, string> properties = null)
        {
            Name = name;
            EventType = eventType;
            Properties = new Dictionary<string, string>(properties ?? new Dictionary<string, string>());
        }

        public string Name { get; }
        public string EventType { get; }
        /// <summary>The source sent with the record; null sends the manager's.</summary>
        public string Source { get; set; }
        public Dictionary<string, string> Properties { get; }
    }
}

namespace Microsoft.Applications.Telemetry.Events
{
    public class TelemetryEvents
    {
        public event EventHandler<int> EventsSent;
        public event EventHandler<int> EventsDropped;

        internal void Raise(bool sent, int count)
        {
            (sent ? EventsSent : EventsDropped)?.Invoke(this, count);
        }
    }

    public class TelemetryManagerEvents : TelemetryEvents { }
}
