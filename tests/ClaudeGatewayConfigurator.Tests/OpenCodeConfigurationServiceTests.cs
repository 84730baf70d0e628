/*
 * Checks that OpenCodeConfigurationService keeps a hand edit through a second apply. A key is
 * inserted into the config, the service is applied again with another model and then deactivated.
 * The result must still contain the edit and the original theme, and nothing of the gateway.
 */
using ClaudeGatewayConfigurator.Services;
using Xunit;

namespace ClaudeGatewayConfigurator.Tests;

public class OpenCodeConfigurationServiceTests
{
    [Fact]
    public async Task ApplyAgainAfterAnEditKeepsTheEditOnDeactivate()
    {
        Scratch.Reset();
        var paths = ConfigurationPaths.CreateDefault();
        var config = paths.OpenCodeConfigPath;
        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        File.WriteAllText(config, "{ \"theme\": \"opencode\" }");
        var service = new OpenCodeConfigurationService(paths);

        await service.ApplyAsync("https://gateway-primary.example", LoopbackGateway.Key, "auto");
        File.WriteAllText(config, File.ReadAllText(config).Replace("\"theme\"", "\"autoupdate\": false, \"theme\""));
        await service.ApplyAsync("https://gateway-primary.example", LoopbackGateway.Key, "claude-opus-5");
        await service.DeactivateAsync();

        var text = File.ReadAllText(config);
        Assert.Contains("\"autoupdate\": false", text);
        Assert.Contains("\"theme\": \"opencode\"", text);
        // The gateway URL contains "gateway", so any leftover applied value makes this fail.
        Assert.DoesNotContain("gateway", text);
    }
}
