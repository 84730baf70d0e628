namespace ClaudeGatewayConfigurator.Services;

public sealed class HermesConfigurationService
{
    public HermesConfigurationService(ConfigurationPaths paths) { }
    public bool WasEnabled() => false;
    public bool HasResidualConfiguration() => false;
    public bool IsConfigured(string expectedBaseUrl) => throw new NotImplementedException();
    public Task ApplyAsync(string baseUrl, string apiKey, string model) => throw new NotImplementedException();
    public Task DeactivateAsync() => throw new NotImplementedException();
}
