/*
 * Checks that AntigravityConfigurationService keeps a user's edit when the settings are applied
 * twice. The service is applied, the file is edited by hand, the service is applied again with
 * another model, and then it is deactivated. The result must hold the edit and the original key,
 * and no gateway value.
 */
using ClaudeGatewayConfigurator.Services;
using Xunit;

namespace ClaudeGatewayConfigurator.Tests;

public class AntigravityConfigurationServiceTests
{
    [Fact]
    public async Task ApplyAgainAfterAnEditKeepsTheEditOnDeactivate()
    {
        Scratch.Reset();
        var paths = ConfigurationPaths.CreateDefault();
        var settings = paths.AntigravityGatewaySettingsPath;
        Directory.CreateDirectory(Path.GetDirectoryName(settings)!);
        File.WriteAllText(settings, "{ \"theme\": \"dark\" }");
        var service = new AntigravityConfigurationService(paths, new MemoryUserEnvironment());

        await service.ApplyAsync("https://gateway-primary.example", LoopbackGateway.Key, "auto");
        // The new key goes in ahead of the existing one, so the second apply reads a file that
        // differs from what the first apply wrote.
        File.WriteAllText(settings, File.ReadAllText(settings).Replace("\"theme\"", "\"editor.fontSize\": 14, \"theme\""));
        await service.ApplyAsync("https://gateway-primary.example", LoopbackGateway.Key, "claude-opus-5");
        await service.DeactivateAsync();

        var text = File.ReadAllText(settings);
        Assert.Contains("\"editor.fontSize\": 14", text);
        Assert.Contains("\"theme\": \"dark\"", text);
        // The applied URL contains "gateway", so this check fails if any applied value is left in
        // the file.
        Assert.DoesNotContain("gateway", text);
    }
}
