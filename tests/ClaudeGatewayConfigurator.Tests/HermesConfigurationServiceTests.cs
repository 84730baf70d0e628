/*
 * Tests for HermesConfigurationService on a YAML config under a fresh scratch root. Each test
 * writes the original text, applies, optionally edits or applies again, and deactivates. The tests
 * check that an untouched file comes back exactly and that a file edited after the apply keeps the
 * edit while getting its original model section back. A leftover gateway model with no saved state
 * is also detected and removed.
 */
using ClaudeGatewayConfigurator.Services;
using Xunit;

namespace ClaudeGatewayConfigurator.Tests;

public class HermesConfigurationServiceTests
{
    const string Url = "https://gateway-primary.example";
    /// <summary>
    /// The model section has sibling keys, and the terminal section follows it, so the tests can
    /// check that only the model section is replaced.
    /// </summary>
    const string Original = "# meu config\nmodel:\n  provider: openrouter\n  default: \"x/y\"\nterminal:\n  backend: local\n";

    static (HermesConfigurationService Service, string Config) Create()
    {
        var root = Scratch.Reset();
        var paths = new ConfigurationPaths(
            ClaudeDesktopConfig: Path.Combine(root, "desktop.json"),
            ClaudeSettings: Path.Combine(root, "settings.json"),
            ClaudeConfig: Path.Combine(root, ".claude.json"),
            ClaudeCredentials: Path.Combine(root, "credentials"),
            VsCodeSettings: Path.Combine(root, "vscode.json"),
            StateFile: Path.Combine(root, "state", "state.json"),
            BackupRoot: Path.Combine(root, "state", "Backups"),
            HermesConfig: Path.Combine(root, ".hermes", "config.yaml"));
        // Only the folder is created; each test writes its own config text.
        Directory.CreateDirectory(Path.GetDirectoryName(paths.HermesConfigPath)!);
        return (new HermesConfigurationService(paths), paths.HermesConfigPath);
    }

    [Fact]
    public async Task ApplyThenDeactivateRestoresTheOriginalBytes()
    {
        var (service, config) = Create();
        File.WriteAllText(config, Original);

        await service.ApplyAsync(Url, "key", "auto");
        Assert.True(service.IsConfigured(Url));
        // The apply replaces the model section and leaves the terminal section in place.
        Assert.Contains("backend: local", File.ReadAllText(config));

        await service.DeactivateAsync();
        // With no edit in between, deactivation gives back the original text exactly.
        Assert.Equal(Original, File.ReadAllText(config));
    }

    [Fact]
    public async Task DeactivateKeepsAUserEditAndRestoresTheModelSection()
    {
        var (service, config) = Create();
        File.WriteAllText(config, Original);
        await service.ApplyAsync(Url, "key", "claude-opus-5");
        File.AppendAllText(config, "display:\n  skin: mono\n");

        await service.DeactivateAsync();

        // Line endings are normalized before comparing, so only the content is checked after an
        // edit.
        var text = File.ReadAllText(config).ReplaceLineEndings("\n");
        Assert.Contains("skin: mono", text);
        Assert.Contains("model:\n  provider: openrouter\n  default: \"x/y\"\n", text);
        Assert.DoesNotContain("gateway-primary", text);
    }

    [Fact]
    public async Task ApplyAgainAfterAnEditKeepsTheEditOnDeactivate()
    {
        var (service, config) = Create();
        File.WriteAllText(config, Original);
        await service.ApplyAsync(Url, "key", "auto");
        File.AppendAllText(config, "display:\n  skin: mono\n");
        // The second apply runs over a file that the user changed after the first apply; its
        // deactivation must still restore the pre-apply model section.
        await service.ApplyAsync(Url, "key", "claude-opus-5");

        await service.DeactivateAsync();

        var text = File.ReadAllText(config).ReplaceLineEndings("\n");
        Assert.Contains("skin: mono", text);
        Assert.Contains("model:\n  provider: openrouter\n  default: \"x/y\"\n", text);
        Assert.DoesNotContain("gateway-primary", text);
    }

    [Fact]
    public async Task LeftoverGatewayModelWithoutStateIsFoundAndRemoved()
    {
        var (service, config) = Create();
        File.WriteAllText(config, "model:\n  provider: custom\n  base_url: https://gateway-primary.example/v1\nterminal:\n  backend: local\n");

        Assert.True(service.HasResidualConfiguration());
        await service.DeactivateAsync();

        // Only the gateway's model section is removed; the terminal section remains as the whole
        // file.
        Assert.Equal("terminal:\n  backend: local\n", File.ReadAllText(config).ReplaceLineEndings("\n"));
        Assert.False(service.HasResidualConfiguration());
    }
}
