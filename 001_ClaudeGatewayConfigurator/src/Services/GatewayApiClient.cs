using ClaudeGatewayConfigurator.Models;

namespace ClaudeGatewayConfigurator.Services;

public sealed class GatewayApiClient
{
    public GatewayApiClient(HttpClient? httpClient = null) { }
    public static string NormalizeBaseUrl(string? baseUrl) => throw new NotImplementedException();
    public Task<GatewayTestResult> TestAsync(string baseUrl, string apiKey) => throw new NotImplementedException();
}
