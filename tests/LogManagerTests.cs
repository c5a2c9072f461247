/*
 * Covers the LogManager facade end to end against the collector. Initialize returns a logger whose
 * records carry the tenant token, role identifiers and a default authentication name. Other
 * loggers can use their own token and source, and context values are added to logger records. The
 * tests also cover teardown to default settings, sent and dropped event counts, timer-driven
 * metric aggregates, and how a supplied configuration is changed. Every test flushes, tears down
 * or polls before reading the collector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Applications.Telemetry;
using Microsoft.Applications.Telemetry.Azure;
using Microsoft.Applications.Telemetry.Settings;
using Xunit;

namespace Tests
{
    public class LogManagerTests : TelemetryTest
    {
        [Fact]
        public void InitializeAndLogStateTransitionReachCollectorWithRoleIdentifiers()
        {
            LogManager.Initialize("tenant").LogStateTransition("Job", "Running");
            LogManager.Flush();

            var (batch, record) = Assert.Single(Collector.Named("Job"));
            Assert.Equal("Running", record.Get("properties", "State"));
            Assert.Equal("tenant", record.Get("tenantToken"));
            Assert.Equal("RoleName", batch.Get("identifiers", "RoleName"));
            // No authentication was configured, so the batch is expected to carry the name
            // AzureCSharpLibrary.
            Assert.Equal("AzureCSharpLibrary", batch.Get("authentication", "name"));
        }

        [Fact]
        public void GetLoggerSendsWithItsOwnTokenAndSource()
        {
            LogManager.Initialize("tenant");
            LogManager.GetLogger("other", "OtherSource").LogStateTransition("Job", "Done");
            LogManager.Flush();

            var record = Assert.Single(Collector.Named("Job")).Record;
            Assert.Equal("other", record.Get("tenantToken"));
            Assert.Equal("OtherSource", record.Get("source"));
        }

        [Fact]
        public void ContextGoesOnLoggerRecords()
        {
            var logger = LogManager.Initialize("tenant");
            // The long 3 is expected to arrive as the string 3.
            LogManager.SetContext("Attempt", 3L);
            LogManager.SetContext(new Dictionary<string, string> { { "Region", "west" } });
            // SemanticContext values are expected to show up as record properties, here AppId.
            LogManager.SemanticContext.AppId = "App";
            logger.LogStateTransition("Job", "Running");
            LogManager.Flush();

            var record = Assert.Single(Collector.Named("Job")).Record;
            Assert.Equal("3", record.Get("properties", "Attempt"));
            Assert.Equal("west", record.Get("properties", "Region"));
            Assert.Equal("App", record.Get("properties", "AppId"));
        }

        [Fact]
        public void FlushAndTearDownUploadsAndRestartsWithDefaults()
        {
            LogManager.Initialize("tenant").LogStateTransition("Job", "Running");
            // The queued record is uploaded before teardown, after which the settings Source is
            // expected back at DefaultSource.
            LogManager.FlushAndTearDown();

            Assert.Single(Collector.Named("Job"));
            Assert.Equal(TelemetryManagerSettingsBuilder.DefaultSource, AzureTelemetryManager.GetImmutableTelemetryManagerSettings().Source);
        }

        [Fact]
        public void TelemetryEventsTellSentAndDropped()
        {
            var logger = LogManager.Initialize("tenant");
            int sent = 0, dropped = 0;
            LogManager.GetTelemetryEvents().EventsSent += (sender, count) => sent += count;
            LogManager.GetTelemetryEvents().EventsDropped += (sender, count) => dropped += count;
            logger.LogStateTransition("Job", "Running");
            LogManager.Flush();
            // Closing the collector makes the second upload fail, so one record counts as sent and
            // one as dropped, giving (1, 1).
            Collector.Dispose();
            logger.LogStateTransition("Job", "Done");
            LogManager.Flush();

            Assert.Equal((1, 1), (sent, dropped));
        }

        [Fact]
        public void MetricsAggregatorSendsCountSumMinMax()
        {
            LogManager.Initialize("tenant");
            var latency = LogManager.Metrics.AggregatorBuilder.Build("Latency");
            // For the values 1, 5 and 3, the record should hold Count 3, Sum 9, Min 1 and Max 5,
            // all as strings.
            latency.Add(1);
            latency.Add(5);
            latency.Add(3);
            // Aggregates are sent on a 50 ms timer rather than by the flush itself, so FlushUntil
            // polls for the record.
            LogManager.Metrics.ConfigureAggregators(TimeSpan.FromMilliseconds(50));
            FlushUntil(() => Collector.Named("Latency").Any());

            var properties = Assert.Single(Collector.Named("Latency")).Record.GetProperty("properties");
            Assert.Equal(new[] { "3", "9", "1", "5" }, new[] { "Count", "Sum", "Min", "Max" }.Select(key => properties.Get(key)));
        }

        [Fact]
        public void InitializeOverwritesConfigurationTokenAndKeepsGivenAuthentication()
        {
            var configuration = new LogConfiguration
            {
                Authentication = new AuthenticationConfiguration
                {
                    TenantToken = "old",
                    AuthenticationSettings = new AuthenticationSettings("Mine", "AuthKey mine"),
                },
            };
            // Initialize writes the new token into the passed configuration object itself, and the
            // given AuthenticationSettings key is expected to reach the batch unchanged.
            LogManager.Initialize("new", configuration).LogStateTransition("Job", "Running");
            LogManager.Flush();

            Assert.Equal("new", configuration.Authentication.TenantToken);
            var (batch, record) = Assert.Single(Collector.Named("Job"));
            Assert.Equal("new", record.Get("tenantToken"));
            Assert.Equal("AuthKey mine", batch.Get("authentication", "key"));
        }
    }
}
