/*
 * Replacement for the telemetry core (settings part), written from what the Azure library calls:
 * a mutable settings builder, the immutable settings it builds, authentication settings, the
 * injector that fills a builder from a configuration lookup, and the library's own identifiers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using Microsoft.Applications.Telemetry.Models;

namespace Microsoft.Applications.Telemetry.Settings
{
    public class TelemetryManagerSettingsBuilder
    {
        public const string DefaultSource = "DefaultSource";
        public const string DefaultTenantToken = "DefaultTenantToken";
        /// <summary>The collector stand-in's address on this machine.</summary>
        public static readonly Uri DefaultCollectorUri = new Uri("http://127.0.0.1:5170/");

        /// <summary>With defaults, a default source and tenant token are set; without, neither.</summary>
        public TelemetryManagerSettingsBuilder(bool useDefaults)
        {
            if (useDefaults)
            {
                Source = DefaultSource;
                TenantToken = DefaultTenantToken;
            }
        }

        public TelemetryManagerSettingsBuilder(string source, string tenantToken, AuthenticationSettings authenticationSettings,
            Uri collectorUri, Dictionary<string, string> identifiers)
            : this(source, authenticationSettings, collectorUri, identifiers)
        {
            TenantToken = tenantToken;
        }

        public TelemetryManagerSettingsBuilder(string source, AuthenticationSettings authenticationSettings,
            Uri collectorUri, Dictionary<string, string> identifiers)
        {
            Source = source;
            AuthenticationSettings = authenticationSettings;
            CollectorUri = collectorUri ?? DefaultCollectorUri;
            Identifiers = identifiers;
        }

        public string Source { get; set; }
        public string TenantToken { get; set; }
        public AuthenticationSettings AuthenticationSettings { get; set; }
        public Uri CollectorUri { get; set; } = DefaultCollectorUri;
        public Dictionary<string, string> Identifiers { get; set; }
        public bool EnableBeacons { get; set; }
        /// <summary>Comma-separated names of counters to monitor besides the defaults.</summary>
        public string AdditionalPerformanceCounters { get; set; }
        public TimeSpan DefaultPerformanceCounterCadence { get; set; } = TimeSpan.FromMinutes(1);

        /// <summary>The union of both; where a key is in both, the reserved value wins.</summary>
        public static Dictionary<string, string> MergeWithReservedIdentifiers(
            IDictionary<string, string> reservedIdentifiers, IDictionary<string, string> otherIdentifiers)
        {
            var merged = new Dictionary<string, string>(otherIdentifiers ?? new Dictionary<string, string>());
            foreach (var pair in reservedIdentifiers ?? new Dictionary<string, string>())
                merged[pair.Key] = pair.Value;
            return merged;
        }

        public TelemetryManagerSettings Build()
        {
            if (String.IsNullOrEmpty(Source))
                throw new ArgumentException("Source is missing.", nameof(Source));
            if (String.IsNullOrEmpty(TenantToken))
                throw new ArgumentException("TenantToken is missing.", nameof(TenantToken));
            return new TelemetryManagerSettings(this);
        }
    }

    public class AuthenticationSettings
    {
        public AuthenticationSettings(string name, string key) { Name = name; Key = key; }
        public string Name { get; }
        public string Key { get; }
    }

    /// <summary>Fills a builder from configuration values named prefix + setting name.</summary>
    public class SettingsInjector
    {
        private readonly string _prefix;

        public SettingsInjector(string prefix) { _prefix = prefix; }

        public TelemetryManagerSettingsBuilder InjectSettings(Func<string, string> lookup, TelemetryManagerSettingsBuilder builder)
        {
            Inject(lookup, "Source", value => builder.Source = value);
            Inject(lookup, "TenantToken", value => builder.TenantToken = value);
            Inject(lookup, "CollectorUri", value => builder.CollectorUri = new Uri(value));
            Inject(lookup, "AuthenticationToken", value =>
                builder.AuthenticationSettings = new AuthenticationSettings(builder.AuthenticationSettings?.Name, value));
            Inject(lookup, "EnableBeacons", value => builder.EnableBeacons = bool.Parse(value));
            Inject(lookup, "AdditionalPerformanceCounters", value => builder.AdditionalPerformanceCounters = value);
            Inject(lookup, "DefaultPerformanceCounterCadence",
                value => builder.DefaultPerformanceCounterCadence = TimeSpan.Parse(value, CultureInfo.InvariantCulture));
            return builder;
        }

        private void Inject(Func<string, string> lookup, string name, Action<string> set)
        {
            var value = lookup(_prefix + name);
            if (value != null) set(value);
        }
    }

    public static class LibraryInfo
    {
        public static Dictionary<string, string> ToIdentifiers()
        {
            var name = typeof(LibraryInfo).Assembly.GetName();
            return new Dictionary<string, string>
            {
                { "LibraryName", name.Name },
                { "LibraryVersion", name.Version.ToString() },
            };
        }
    }
}

namespace Microsoft.Applications.Telemetry.Models
{
    /// <summary>The settings a builder held when it was built; they no longer change.</summary>
    public class TelemetryManagerSettings
    {
        internal TelemetryManagerSettings(Settings.TelemetryManagerSettingsBuilder builder)
        {
            Source = builder.Source;
            TenantToken = builder.TenantToken;
            AuthenticationSettings = builder.AuthenticationSettings;
            CollectorUri = builder.CollectorUri;
            Identifiers = new ReadOnlyDictionary<string, string>(
                Settings.TelemetryManagerSettingsBuilder.MergeWithReservedIdentifiers(builder.Identifiers, null));
            EnableBeacons = builder.EnableBeacons;
            AdditionalPerformanceCounters = builder.AdditionalPerformanceCounters;
            DefaultPerformanceCounterCadence = builder.DefaultPerformanceCounterCadence;
        }

        public string Source { get; }
        public string TenantToken { get; }
        public Settings.AuthenticationSettings AuthenticationSettings { get; }
        public Uri CollectorUri { get; }
        public IReadOnlyDictionary<string, string> Identifiers { get; }
        public bool EnableBeacons { get; }
        public string AdditionalPerformanceCounters { get; }
        public TimeSpan DefaultPerformanceCounterCadence { get; }
    }
}
