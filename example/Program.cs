/*
 * Does the role host's part: sets the role's identity and configuration, then runs the library's
 * public jobs. The collector URI is the first argument, else COLLECTOR_URI, else the collector
 * stand-in's default address on this machine.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Microsoft.Applications.Telemetry.Azure;
using Microsoft.WindowsAzure.ServiceRuntime;

var collectorUri = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("COLLECTOR_URI") ?? "http://127.0.0.1:5170/";
var role = new Dictionary<string, string>
{
    { "ROLE_DEPLOYMENT_ID", "example-deployment" },
    { "ROLE_NAME", "ExampleRole" },
    { "ROLE_INSTANCE_ID", "ExampleRole_IN_0" },
    { "ROLE_EMULATED", "true" },
    { "Microsoft.Applications.Telemetry.Source", "ExampleSource" },
    { "Microsoft.Applications.Telemetry.CollectorUri", collectorUri },
    { "Microsoft.Applications.Telemetry.EnableBeacons", "true" },
};
foreach (var setting in role) Environment.SetEnvironmentVariable(setting.Key, setting.Value);

var logger = LogManager.Initialize("example-tenant-token");
var events = LogManager.GetTelemetryEvents();
events.EventsSent += (sender, count) => Console.WriteLine($"sent {count} records");
events.EventsDropped += (sender, count) => Console.WriteLine($"dropped {count} records");

LogManager.SetContext("Region", "example-region");
LogManager.SetContext("Attempt", 1L);
LogManager.SemanticContext.AppId = "ExampleApp";
logger.LogStateTransition("ExampleJob", "Running");
LogManager.GetLogger("other-tenant-token", "OtherSource").LogStateTransition("ExampleJob", "Done");

LogManager.Metrics.ConfigureAggregators(TimeSpan.FromMilliseconds(200));
var latency = LogManager.Metrics.AggregatorBuilder.Build("RequestLatencyMs");
latency.Add(12);
latency.Add(30);

var traceListener = new AriaTraceListener("ExampleTraces", "example-tenant-token");
Trace.Listeners.Add(traceListener);
Trace.TraceWarning("Disk {0} is almost full", "D:");
Trace.TraceInformation("Below the listener's level: not sent");
traceListener.Flush();

Thread.Sleep(500); // one metrics period and the first performance counter samples
LogManager.Flush();
RoleEnvironment.RaiseStopping();
LogManager.FlushAndTearDown();
