/*
 * Round-trip tests for ClaudeConfigurationService against four seeded config files in the scratch
 * home. Each test seeds the files, applies a configuration and then deactivates, inspects, or
 * expects a throw. It then compares the files byte for byte with the seeded text, or checks what
 * Inspect and LoadState report. The tests use in-memory environment and policy stores, so only
 * files on disk change.
 */
using ClaudeGatewayConfigurator.Models;
using ClaudeGatewayConfigurator.Services;
using Xunit;

namespace ClaudeGatewayConfigurator.Tests;

public class ClaudeConfigurationServiceTests
{
    /// <summary>
    /// Every test starts from a fresh scratch home, and the originals map is returned so a test can
    /// compare each path with its seeded text afterwards.
    /// </summary>
    private static (ClaudeConfigurationService Service, ConfigurationPaths Paths, Dictionary<string, string> Originals) Seed()
    {
        Scratch.Reset();
        var paths = ConfigurationPaths.CreateDefault();
        var originals = new Dictionary<string, string>
        {
            [paths.ClaudeSettings] = "{\n  \"theme\": \"dark\"\n}",
            [paths.ClaudeConfig] = "{ \"numStartups\": 3 }",
            [paths.VsCodeSettings] = "{ \"editor.fontSize\": 14, // comentário\n}",
            [paths.ClaudeDesktopConfig] = "{ \"mcpServers\": {} }",
        };
        foreach (var (path, content) in originals)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, content);
        }
        return (new ClaudeConfigurationService(paths, new MemoryUserEnvironment(), new MemoryClaudePolicyStore()), paths, originals);
    }

    /// <summary>
    /// Turns on the desktop, code and developer targets together, so one apply touches every seeded
    /// file.
    /// </summary>
    private static GatewayConfiguration Configuration(string apiKey) => new()
    {
        BaseUrl = "https://gateway-primary.example/v1/",
        ApiKey = apiKey,
        ClaudeDesktopEnabled = true,
        ClaudeCodeEnabled = true,
        DeveloperModeEnabled = true,
    };

    [Fact]
    public async Task ApplyThenDeactivatePutsEveryOriginalBack()
    {
        var (service, paths, originals) = Seed();

        await service.ApplyAsync(Configuration(LoopbackGateway.Key));
        var snapshot = service.Inspect();
        Assert.True(snapshot.Activated);
        Assert.Equal("https://gateway-primary.example", service.LoadState().BaseUrl);
        Assert.Contains("ANTHROPIC_BASE_URL", File.ReadAllText(paths.ClaudeSettings));
        Assert.True(File.Exists(paths.DesktopLocalProfilePath));

        await service.DeactivateAsync();
        // This includes the VS Code text with a line comment and a trailing comma, so deactivation
        // has to restore the exact bytes rather than a reparsed copy.
        foreach (var (path, content) in originals)
            Assert.Equal(content, File.ReadAllText(path));
        // The desktop profile did not exist before the apply, so deactivation removes it instead
        // of leaving an empty file.
        Assert.False(File.Exists(paths.DesktopLocalProfilePath));
        Assert.False(service.LoadState().Activated);
        Assert.False(service.Inspect().Activated);
    }

    [Fact]
    public async Task DeactivateKeepsAnEditMadeAfterApply()
    {
        var (service, paths, _) = Seed();
        await service.ApplyAsync(Configuration(LoopbackGateway.Key));
        // The hand edit replaces a value that was already in the original file, so a plain restore
        // of the backup would throw it away.
        File.WriteAllText(paths.ClaudeSettings, File.ReadAllText(paths.ClaudeSettings).Replace("\"dark\"", "\"light\""));

        await service.DeactivateAsync();
        var settings = File.ReadAllText(paths.ClaudeSettings);
        Assert.Contains("\"light\"", settings);
        Assert.DoesNotContain("ANTHROPIC_BASE_URL", settings);
    }

    [Fact]
    public async Task InspectWithoutABaseUrlReportsALeftoverProfileAsNotConfigured()
    {
        var (service, paths, _) = Seed();
        await service.ApplyAsync(Configuration(LoopbackGateway.Key));
        // The saved state loses its base URL while the desktop profile still points at the gateway.
        File.WriteAllText(paths.StateFile, File.ReadAllText(paths.StateFile).Replace("\"BaseUrl\": \"https://gateway-primary.example\"", "\"BaseUrl\": null"));

        // A profile that still points at the gateway does not count as configured unless the saved
        // state also holds a base URL.
        var snapshot = service.Inspect();
        Assert.False(snapshot.DesktopConfigured);
        Assert.False(snapshot.Activated);
    }

    [Fact]
    public async Task ShortKeyChangesNothing()
    {
        var (service, paths, originals) = Seed();
        // "short-key-123" is rejected with an ArgumentException before any write.
        await Assert.ThrowsAsync<ArgumentException>(() => service.ApplyAsync(Configuration("short-key-123")));
        foreach (var (path, content) in originals)
            Assert.Equal(content, File.ReadAllText(path));
        // Not even the state file is created, so the key check runs before anything is saved.
        Assert.False(File.Exists(paths.StateFile));
    }
}
