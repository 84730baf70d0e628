/*
 * Tests for CodexConfigurationService on a config built under a scratch root. The tests cover an
 * apply and deactivate round trip, an MCP table that is missing after an apply, and gateway
 * leftovers found without any saved state. The fourth ApplyAsync argument turns the gateway
 * provider on or off independently of the MCP server entry. IsConfigured, WasGatewayEnabled and
 * WasMcpEnabled read back what the apply recorded.
 */
using ClaudeGatewayConfigurator.Models;
using ClaudeGatewayConfigurator.Services;
using Xunit;

namespace ClaudeGatewayConfigurator.Tests;

public class CodexConfigurationServiceTests
{
    private const string Url = "https://gateway-primary.example";

    /// <summary>
    /// Only CodexConfig is given by name, so every other optional path keeps its default.
    /// </summary>
    private static (CodexConfigurationService Service, string Config) Create(string root)
    {
        var paths = new ConfigurationPaths(
            Path.Combine(root, "desktop.json"),
            Path.Combine(root, "settings.json"),
            Path.Combine(root, "claude.json"),
            Path.Combine(root, "credentials.json"),
            Path.Combine(root, "vscode.json"),
            Path.Combine(root, "state", "state.json"),
            Path.Combine(root, "backups"),
            CodexConfig: Path.Combine(root, ".codex", "config.toml"));
        return (new CodexConfigurationService(paths, new MemoryUserEnvironment()), paths.CodexConfigPath);
    }

    [Fact]
    public async Task GatewayAndMcpRoundTripRestoresFiles()
    {
        var root = Scratch.Reset();
        var (codex, config) = Create(root);
        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        // CRLF line endings and a leading comment, written as raw bytes, let the final byte
        // comparison catch any change to line endings or lost lines.
        var original = "# meu config\r\nmodel = \"gpt-5\"\r\n"u8.ToArray();
        File.WriteAllBytes(config, original);
        var bashrc = Path.Combine(root, ".bashrc");
        File.WriteAllText(bashrc, "alias ll='ls -l'\n");
        var mcp = new McpServerConfiguration { Name = "gateway-tools", Url = Url + "/mcp" };

        // The key "kp_user_abc" is short, so for this service the key length is not checked.
        await codex.ApplyAsync(Url, "kp_user_abc", "auto", true, mcp);

        Assert.True(codex.IsConfigured(Url, true, mcp));
        Assert.True(codex.WasGatewayEnabled());
        Assert.True(codex.WasMcpEnabled());
        var recorded = codex.GetMcpConfiguration()!;
        Assert.Equal((mcp.Name, mcp.Url), (recorded.Name, recorded.Url));

        await codex.DeactivateAsync();

        // The file must come back byte for byte, while .bashrc keeps its text and no .zshrc is
        // left behind in the scratch home.
        Assert.Equal(original, File.ReadAllBytes(config));
        Assert.Equal("alias ll='ls -l'\n", File.ReadAllText(bashrc));
        Assert.False(File.Exists(Path.Combine(root, ".zshrc")));
        Assert.False(codex.WasEnabled() || codex.WasGatewayEnabled() || codex.WasMcpEnabled());
    }

    [Fact]
    public async Task IsConfiguredFailsWhenMcpTableIsGone()
    {
        var (codex, config) = Create(Scratch.Reset());
        var mcp = new McpServerConfiguration { Name = "tools", Url = "https://mcp.example/mcp" };
        // With the gateway flag false, only the MCP server table is written; the check just below
        // confirms that there is no provider table.
        await codex.ApplyAsync(Url, "key", "auto", false, mcp);
        Assert.True(codex.IsConfigured(Url, false, mcp));

        var content = File.ReadAllText(config);
        Assert.DoesNotContain("[model_providers.", content);
        // Cuts the file just before its "[mcp_servers." table, which leaves whatever came before
        // it.
        File.WriteAllText(config, content[..content.IndexOf("[mcp_servers.", StringComparison.Ordinal)]);

        // IsConfigured reads the file itself, not only the recorded state, so the missing table
        // makes it false.
        Assert.False(codex.IsConfigured(Url, false, mcp));
    }

    [Fact]
    public async Task ResidueWithoutStateIsFoundAndCleared()
    {
        var root = Scratch.Reset();
        var (codex, config) = Create(root);
        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        // A provider table pointing at the gateway, written by hand with no apply and so with no
        // saved state.
        File.WriteAllText(config,
            "# Gerado pelo Claude Gateway em 2024-01-01 00:00:00\n\n" +
            "model_provider = \"kiroproxy\"\n\n" +
            "[model_providers.kiroproxy]\n" +
            "base_url = \"https://gateway-primary.example/v1\"\n");
        File.WriteAllText(Path.Combine(root, ".zshrc"), "# Codex CLI (Claude Gateway)\nexport KIRO_PROXY_API_KEY='old'\n");

        // Residue is found from the file contents and the shell profile marker alone, and
        // DeactivateAsync clears it even though nothing was recorded.
        Assert.True(codex.HasResidualConfiguration());
        await codex.DeactivateAsync();
        Assert.False(codex.HasResidualConfiguration());
    }
}
