/*
 * Provides shared test infrastructure: an in-process HTTP collector that stores each uploaded
 * record with its whole batch, a JSON path helper, and a base class for the tests. The base class
 * points the library at a fresh collector through an environment variable, then resets telemetry
 * state and removes its variables after each test. Parallel runs are disabled for the whole
 * assembly because tests share environment variables, static telemetry state and Trace.Listeners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Applications.Telemetry.Azure;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>A collector on a free local port that keeps each record with its batch.</summary>
    public sealed class TestCollector : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<(JsonElement Batch, JsonElement Record)> _records = new List<(JsonElement, JsonElement)>();

        public TestCollector()
        {
            // Binding to port 0 lets the system pick a free port; the probe is stopped so
            // HttpListener can bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Uri = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
            probe.Stop();
            _listener.Prefixes.Add(Uri.ToString());
            _listener.Start();
            // Serve runs on the thread pool, so the constructor returns while the collector is
            // already accepting requests.
            Task.Run(Serve);
        }

        public Uri Uri { get; }

        public List<(JsonElement Batch, JsonElement Record)> Named(string name)
        {
            // Serve adds records from another thread, so reads take the same lock and return a
            // copy.
            lock (_records) return _records.Where(r => r.Record.GetProperty("name").GetString() == name).ToList();
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose closes the listener, and returning ends the
                // loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                using (var batch = JsonDocument.Parse(context.Request.InputStream))
                    lock (_records)
                        foreach (var record in batch.RootElement.GetProperty("records").EnumerateArray())
                            _records.Add((batch.RootElement.Clone(), record.Clone()));
                // Closing the response completes the request, letting the uploader finish the
                // call.
                context.Response.Close();
            }
        }

        public void Dispose() { _listener.Close(); }
    }

    public static class JsonExtensions
    {
        public static string Get(this JsonElement element, params string[] path)
        {
            // Walks the keys in order, so Get("properties", "0") reads element["properties"]["0"];
            // GetProperty throws KeyNotFoundException on a missing key.
            return path.Aggregate(element, (e, key) => e.GetProperty(key)).GetString();
        }
    }

    /// <summary>Off the role host, with the role configuration pointing at a fresh collector.</summary>
    public abstract class TelemetryTest : IDisposable
    {
        protected const string Prefix = "Microsoft.Applications.Telemetry.";
        /// <summary>
        /// Field initializers run before the constructor body, so Collector.Uri is ready when
        /// CollectorUri is set.
        /// </summary>
        protected readonly TestCollector Collector = new TestCollector();
        private readonly List<string> _variables = new List<string>();

        protected TelemetryTest()
        {
            TestSupport.AllowRunNotOnAzure();
            Set(Prefix + "CollectorUri", Collector.Uri.ToString());
        }

        protected void Set(string variable, string value)
        {
            // Names are kept so Dispose can delete each variable; a name set twice is just deleted
            // twice.
            _variables.Add(variable);
            Environment.SetEnvironmentVariable(variable, value);
        }

        /// <summary>Flushes until done holds, for what timers send; five seconds at the most.</summary>
        protected static void FlushUntil(Func<bool> done)
        {
            // At most 100 attempts of 50 ms each, five seconds in all; done is checked before each
            // sleep, and the loop ends quietly on timeout, leaving the caller's asserts to fail.
            for (var attempt = 0; attempt < 100 && !done(); attempt++)
            {
                Thread.Sleep(50);
                LogManager.Flush();
            }
        }

        public void Dispose()
        {
            // xUnit creates a test class instance per test, so this runs after each one: telemetry
            // is reset, then the variables are deleted, then the collector is closed.
            TestSupport.MoveTelemetryBackToUninitialized();
            _variables.ForEach(variable => Environment.SetEnvironmentVariable(variable, null));
            Collector.Dispose();
        }
    }
}
