/*
 * Provides a tiny HTTP server for tests that bind to a free loopback port. The constructor chooses
 * the port, starts the listener and launches ServeAsync on a background task. That task answers
 * each request and records the request's path and key headers in LastRequest until Dispose closes
 * the listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ClaudeGatewayConfigurator.Tests;

/// <summary>
/// The gateway for tests: answers GET /v1/models on 127.0.0.1 with two models for its key (Bearer
/// or x-api-key) and 401 for any other, keeping the last request's path and key headers.
/// </summary>
public sealed class LoopbackGateway : IDisposable
{
    public const string Key = "test-key-0123456789abcdefghij";
    private readonly HttpListener _listener = new();

    public LoopbackGateway()
    {
        // Port 0 lets the OS choose a free port; the probe is stopped right away so that
        // HttpListener can bind the same port by URL.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Url { get; }
    public (string? Path, string? Authorization, string? ApiKey) LastRequest { get; private set; }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose closes the listener, which ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            var request = context.Request;
            LastRequest = (request.Url?.AbsolutePath, request.Headers["Authorization"], request.Headers["x-api-key"]);
            // Either header with the exact key is accepted, so a client sending only one of them
            // still gets the two-model list.
            var known = request.Headers["Authorization"] == "Bearer " + Key || request.Headers["x-api-key"] == Key;
            context.Response.StatusCode = known ? 200 : 401;
            var body = Encoding.UTF8.GetBytes(known
                ? "{\"data\":[{\"id\":\"claude-sonnet-4-6\"},{\"id\":\"claude-opus-4-8\"}]}"
                : "{\"error\":\"invalid key\"}");
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            // Closing the response sends it and frees the context before the next request is
            // awaited.
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
