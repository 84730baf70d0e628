using System.Net;
using System.Net.Sockets;
using System.Text;
using ClaudeGatewayConfigurator.Services;
using Xunit;

namespace ClaudeGatewayConfigurator.Tests;

public class GatewayApiClientTests
{
    private const string Key = "kp_user_test_key_0123456789";

    [Fact]
    public async Task TestAsyncCountsModelsAndSendsKeyInBothHeaders()
    {
        using var gateway = new LoopbackGateway(200, """{"data":[{"id":"a"},{"id":"b"},{"id":"c"}]}""");
        var result = await new GatewayApiClient().TestAsync(gateway.BaseUrl, Key);
        var request = await gateway.Request;

        Assert.True(result.Success);
        Assert.Equal(3, result.ModelCount);
        Assert.Equal("/v1/models", request.Path);
        Assert.Equal("Bearer " + Key, request.Authorization);
        Assert.Equal(Key, request.ApiKey);
    }

    [Fact]
    public async Task TestAsyncReportsUnrecognisedKeyOn401()
    {
        using var gateway = new LoopbackGateway(401, """{"error":"unauthorized"}""");
        var result = await new GatewayApiClient().TestAsync(gateway.BaseUrl, Key);

        Assert.False(result.Success);
        Assert.Equal(401, result.StatusCode);
        // The message must be built from the EnMap fragments in MainWindow.axaml.cs.
        Assert.Matches(@"^O gateway respondeu em \d+ms, mas o token informado não foi reconhecido\.\n\n", result.Message);
    }

    [Fact]
    public async Task TestAsyncFailsWithReasonWhenNothingListens()
    {
        var port = FreePort();
        var result = await new GatewayApiClient().TestAsync($"http://127.0.0.1:{port}", Key);

        Assert.False(result.Success);
        Assert.Equal(0, result.StatusCode);
        Assert.StartsWith("Não foi possível conectar ao gateway: ", result.Message);
    }

    [Fact]
    public void NormalizeBaseUrlTrimsSlashAndV1AndRejectsNonHttp()
    {
        Assert.Equal("https://gw.example", GatewayApiClient.NormalizeBaseUrl("https://gw.example/"));
        Assert.Equal("https://gw.example/api", GatewayApiClient.NormalizeBaseUrl("https://gw.example/api/v1/"));
        Assert.Equal("http://127.0.0.1:8787", GatewayApiClient.NormalizeBaseUrl("  http://127.0.0.1:8787/V1 \n"));
        foreach (var bad in new[] { "ftp://gw.example", "gw.example/v1", "/v1", " ", null })
            Assert.Throws<ArgumentException>(() => GatewayApiClient.NormalizeBaseUrl(bad));
    }

    // A port that was just free: bound to port 0, read, and released.
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private sealed record SeenRequest(string Path, string? Authorization, string? ApiKey);

    /// <summary>
    /// Answers one request on 127.0.0.1 with a fixed status and JSON body, recording what it saw.
    /// </summary>
    private sealed class LoopbackGateway : IDisposable
    {
        private readonly HttpListener _listener = new();

        public LoopbackGateway(int status, string body)
        {
            BaseUrl = $"http://127.0.0.1:{FreePort()}";
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            Request = AnswerOnceAsync(status, body);
        }

        public string BaseUrl { get; }
        public Task<SeenRequest> Request { get; }

        private async Task<SeenRequest> AnswerOnceAsync(int status, string body)
        {
            var context = await _listener.GetContextAsync();
            var seen = new SeenRequest(context.Request.Url!.AbsolutePath,
                context.Request.Headers["Authorization"], context.Request.Headers["x-api-key"]);
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
            return seen;
        }

        public void Dispose() => _listener.Close();
    }
}
