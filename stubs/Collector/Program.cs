/*
 * Stand-in for the telemetry collector server: listens on 127.0.0.1 at the port given as its
 * argument (5170 by default), prints each record of each JSON batch it receives, one line a
 * record, and answers 200.
 */
using System;
using System.IO;
using System.Net;
using System.Text.Json;

var port = args.Length > 0 ? int.Parse(args[0]) : 5170;
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Collector listening on http://127.0.0.1:{port}/");
while (true)
{
    var context = listener.GetContext();
    using (var reader = new StreamReader(context.Request.InputStream))
    using (var batch = JsonDocument.Parse(reader.ReadToEnd()))
    {
        var identifiers = batch.RootElement.GetProperty("identifiers").GetRawText();
        foreach (var record in batch.RootElement.GetProperty("records").EnumerateArray())
            Console.WriteLine($"{record.GetProperty("name")} tenantToken={record.GetProperty("tenantToken")} " +
                $"source={record.GetProperty("source")} identifiers={identifiers} properties={record.GetProperty("properties").GetRawText()}");
    }
    context.Response.StatusCode = 200;
    context.Response.Close();
}
