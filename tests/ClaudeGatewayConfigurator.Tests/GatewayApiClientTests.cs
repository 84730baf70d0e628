/*
 * Tests for GatewayApiClient against a LoopbackGateway on 127.0.0.1. The tests cover a successful
 * model count, the 401 message for an unknown key, the result when nothing is listening, and base
 * URL normalization. TestAsync returns a result with Success, StatusCode, ModelCount and Message
 * instead of throwing on these failures.
 */
using ClaudeGatewayConfigurator.Services;
using Xunit;

namespace ClaudeGatewayConfigurator.Tests;

public class GatewayApiClientTests
{
    [Fact]
    public async Task TestAsyncCountsModelsAndSendsKeyInBothHeaders()
    {
        using var gateway = new LoopbackGateway();
        var result = await new GatewayApiClient().TestAsync(gateway.Url, LoopbackGateway.Key);

        Assert.True(result.Success);
        Assert.Equal(2, result.ModelCount);
        // The request goes to /v1/models and carries the key both as a Bearer token and as
        // x-api-key.
        Assert.Equal(("/v1/models", "Bearer " + LoopbackGateway.Key, LoopbackGateway.Key), gateway.LastRequest);
    }

    [Fact]
    public async Task TestAsyncReportsUnrecognisedKeyOn401()
    {
        using var gateway = new LoopbackGateway();
        var result = await new GatewayApiClient().TestAsync(gateway.Url, "refused-key-0123456789abcdef");

        Assert.False(result.Success);
        Assert.Equal(401, result.StatusCode);
        // The message must be built from the EnMap fragments in MainWindow.axaml.cs.
        Assert.Matches(@"^O gateway respondeu em \d+ms, mas o token informado não foi reconhecido\.\n\n", result.Message);
    }

    [Fact]
    public async Task TestAsyncFailsWithReasonWhenNothingListens()
    {
        // A port that was just listened on, and closed again.
        var gateway = new LoopbackGateway();
        // Disposing closes the listener, so connecting to its URL fails.
        gateway.Dispose();
        var result = await new GatewayApiClient().TestAsync(gateway.Url, LoopbackGateway.Key);

        Assert.False(result.Success);
        // With no HTTP answer at all, StatusCode stays 0 and the message states the connection
        // failure.
        Assert.Equal(0, result.StatusCode);
        Assert.StartsWith("Não foi possível conectar ao gateway: ", result.Message);
    }

    [Fact]
    public void NormalizeBaseUrlTrimsSlashAndV1AndRejectsNonHttp()
    {
        Assert.Equal("https://gw.example", GatewayApiClient.NormalizeBaseUrl("https://gw.example/"));
        // A trailing "/v1/" is removed after the slash, and any path before it is kept.
        Assert.Equal("https://gw.example/api", GatewayApiClient.NormalizeBaseUrl("https://gw.example/api/v1/"));
        // Surrounding whitespace is trimmed and "/V1" is matched without regard to case.
        Assert.Equal("http://127.0.0.1:8787", GatewayApiClient.NormalizeBaseUrl("  http://127.0.0.1:8787/V1 \n"));
        // Schemes other than http and https, URLs without a scheme, blank strings and null all
        // throw ArgumentException.
        foreach (var bad in new[] { "ftp://gw.example", "gw.example/v1", "/v1", " ", null })
            Assert.Throws<ArgumentException>(() => GatewayApiClient.NormalizeBaseUrl(bad));
    }
}
