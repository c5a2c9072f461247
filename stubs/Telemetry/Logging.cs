/*
 * Replacement for the telemetry core (logging part), written from what the Azure library calls:
 * loggers that send state transitions through the shared manager, the context that goes on each
 * of their records, the log configuration, and named metrics aggregators that send their count,
 * sum, minimum and maximum once a period.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Applications.Telemetry.DataModels;
using Microsoft.Applications.Telemetry.Metrics.Core;
using Microsoft.Applications.Telemetry.Settings;

namespace Microsoft.Applications.Telemetry
{
    public enum PiiType { Unknown }

    public interface ISemanticContext
    {
        string AppId { get; set; }
        string UserId { get; set; }
    }

    internal class SemanticContext : ISemanticContext
    {
        public string AppId { get; set; }
        public string UserId { get; set; }
    }

    public interface ILogger
    {
        void LogStateTransition(string stateName, string state, long ttl = 0);
    }

    /// <summary>Logs with its own tenant token and source; null ones take the manager's.</summary>
    internal class Logger : ILogger
    {
        private readonly string _tenantToken;
        private readonly string _source;

        public Logger(string tenantToken, string source)
        {
            _tenantToken = tenantToken;
            _source = source;
        }

        /// <param name="ttl">How long the state holds, in microseconds.</param>
        public void LogStateTransition(string stateName, string state, long ttl = 0)
        {
            var record = new Record(stateName, "StateTransition", new Dictionary<string, string>
            {
                { "State", state },
                { "TTL", ttl.ToString(CultureInfo.InvariantCulture) },
            }) { Source = _source };
            StaticTelemetryManager.Instance.Log(record, _tenantToken);
        }
    }

    public static class InternalLogManager
    {
        public static ISemanticContext SemanticContext => StaticTelemetryManager.Instance.SemanticContext;

        public static MetricsAggregatorBuilder MetricsAggregatorBuilder => new MetricsAggregatorBuilder(StaticTelemetryManager.Instance);

        public static ILogger GetLogger() { return GetLogger(null, null); }

        public static ILogger GetLogger(string tenantToken, string source) { return new Logger(tenantToken, source); }

        /// <summary>The value goes, in invariant text, on each record a logger sends.</summary>
        public static void SetContext(string key, object value, PiiType piiKind = PiiType.Unknown)
        {
            StaticTelemetryManager.Instance.Context[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static void SetContext(IDictionary<string, string> properties)
        {
            foreach (var pair in properties) SetContext(pair.Key, pair.Value);
        }

        /// <summary>Aggregates are sent once every mergeFactor aggregation intervals.</summary>
        public static void ConfigureMetricsAggregators(TimeSpan aggregationInterval, int mergeFactor, MetricOptions defaultMetricOptions)
        {
            StaticTelemetryManager.Instance.StartAggregation(aggregationInterval * mergeFactor);
        }
    }

    public class AuthenticationConfiguration
    {
        public string TenantToken { get; set; }
        public AuthenticationSettings AuthenticationSettings { get; set; }
    }

    public class LogConfiguration
    {
        public AuthenticationConfiguration Authentication { get; set; }

        /// <summary>A builder with the defaults and this configuration's authentication.</summary>
        public TelemetryManagerSettingsBuilder GetTMBuilderFromConfig()
        {
            var builder = new TelemetryManagerSettingsBuilder(true);
            if (Authentication != null)
            {
                builder.TenantToken = Authentication.TenantToken;
                builder.AuthenticationSettings = Authentication.AuthenticationSettings;
            }
            return builder;
        }
    }
}

namespace Microsoft.Applications.Telemetry.Metrics.Core
{
    public class MetricOptions { }

    public class MetricsAggregatorBuilder
    {
        private readonly TelemetryManager _manager;

        internal MetricsAggregatorBuilder(TelemetryManager manager) { _manager = manager; }

        public MetricsAggregator Build(string name)
        {
            var aggregator = new MetricsAggregator(name);
            _manager.AddAggregator(aggregator);
            return aggregator;
        }
    }

    public class MetricsAggregator
    {
        private readonly object _lock = new object();
        private long _count;
        private double _sum, _min, _max;

        internal MetricsAggregator(string name) { Name = name; }

        public string Name { get; }

        public void Add(double value)
        {
            lock (_lock)
            {
                _min = _count == 0 ? value : Math.Min(_min, value);
                _max = _count == 0 ? value : Math.Max(_max, value);
                _sum += value;
                _count++;
            }
        }

        /// <summary>The values taken since the last call as one record, or null when there were none.</summary>
        internal Record TakeRecord()
        {
            lock (_lock)
            {
                if (_count == 0) return null;
                var record = new Record(Name, "Metric", new Dictionary<string, string>
                {
                    { "Count", _count.ToString(CultureInfo.InvariantCulture) },
                    { "Sum", _sum.ToString(CultureInfo.InvariantCulture) },
                    { "Min", _min.ToString(CultureInfo.InvariantCulture) },
                    { "Max", _max.ToString(CultureInfo.InvariantCulture) },
                });
                _count = 0;
                _sum = 0;
                return record;
            }
        }
    }
}
