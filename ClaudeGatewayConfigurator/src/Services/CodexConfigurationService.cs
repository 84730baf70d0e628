using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ClaudeGatewayConfigurator.Services;

/// <summary>
/// Configura o Codex (OpenAI CLI) para usar o gateway e/ou um servidor MCP via config.toml e
/// uma variável de ambiente com a chave.
/// </summary>

public sealed class CodexConfigurationService
{
    private const string ProviderId = "kiroproxy";
    private const string ProviderName = "Kiro Proxy";
    private const string EnvKey = "KIRO_PROXY_API_KEY";
    private readonly ConfigurationPaths _paths;
    private readonly IUserEnvironment _environment;
    private readonly string _stateFile;
    private sealed class CodexState
    {
        public bool Enabled { get; set; }
        public bool GatewayEnabled { get; set; }
        public Models.McpServerConfiguration? Mcp { get; set; }
        public bool? ExistedBefore { get; set; }
        public string? BackupPath { get; set; }
        public string? ManagedSha256 { get; set; }
    }
    // Fora do Windows a chave é exportada no ~/.zshrc e ~/.bashrc como
    // KIRO_PROXY_API_KEY.
    private const string MacExportMarker = $"export {EnvKey}=";
    private const string MacExportComment = "# Codex CLI (Claude Gateway)";
    private const string GeneratedHeader = "# Gerado pelo Claude Gateway";

    public CodexConfigurationService(ConfigurationPaths paths, IUserEnvironment environment)
    {
        _paths = paths;
        _environment = environment;
        // The state file sits next to the shared state file, so each tool keeps its own backup
        // data.
        _stateFile = Path.Combine(Path.GetDirectoryName(paths.StateFile) ?? Path.GetTempPath(), "codex-state.json");
    }

    public bool WasEnabled() => LoadState().Enabled;
    public bool WasGatewayEnabled() => LoadState().GatewayEnabled;
    public bool WasMcpEnabled() => LoadState().Mcp is not null;

    /// <summary>
    /// The MCP server last applied, or null when the last apply (or a deactivation) left none.
    /// </summary>
    public Models.McpServerConfiguration? GetMcpConfiguration() => LoadState().Mcp;

    /// <summary>
    /// True when, whatever the saved state says, config.toml is still this program's generated
    /// file with the kiroproxy provider at a known gateway URL, or a shell rc file still exports
    /// the key. DeactivateAsync removes both.
    /// </summary>
    public bool HasResidualConfiguration()
        => IsGeneratedGatewayConfig()
           || (!OperatingSystem.IsWindows() && MacShellRcFiles().Any(rc =>
               File.Exists(rc) && File.ReadAllText(rc).Contains(MacExportMarker, StringComparison.Ordinal)));

    /// <summary>
    /// Checks the provider lines only when gatewayEnabled, and the MCP table (header and url)
    /// only when mcp is given; with neither, an existing config.toml is enough.
    /// </summary>
    public bool IsConfigured(string expectedBaseUrl, bool gatewayEnabled, Models.McpServerConfiguration? mcp)
    {
        if (!File.Exists(_paths.CodexConfigPath))
        {
            return false;
        }

        try
        {
            var content = File.ReadAllText(_paths.CodexConfigPath);
            // This is a plain text match against the line ApplyAsync writes, so a hand-formatted
            // equivalent line is not recognised.
            return (!gatewayEnabled ||
                    content.Contains($"[model_providers.{ProviderId}]", StringComparison.Ordinal) &&
                    content.Contains($"base_url = \"{NormalizeOpenAiBaseUrl(expectedBaseUrl)}\"", StringComparison.Ordinal)) &&
                   (mcp is null || content.Contains(McpTableStart(mcp), StringComparison.Ordinal));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Rewrites config.toml with the model and provider lines when configureGateway, and an
    /// [mcp_servers.&lt;name&gt;] table when mcp is given; the key is exported either way, since
    /// the MCP server reads it too.
    /// </summary>
    public Task ApplyAsync(string baseUrl, string apiKey, string model, bool configureGateway, Models.McpServerConfiguration? mcp)
    {
        var normalizedBaseUrl = NormalizeOpenAiBaseUrl(baseUrl);
        // An empty value or "auto" falls back to a fixed model, because the config needs a
        // concrete name; this check is case-sensitive, unlike the OpenCode one.
        var normalizedModel = string.IsNullOrWhiteSpace(model) || model == "auto"
            ? "claude-sonnet-4-6"
            : model.Trim();
        var state = LoadState();
        RegisterManagedFile(state);
        Directory.CreateDirectory(Path.GetDirectoryName(_paths.CodexConfigPath)!);
        var content = $"{GeneratedHeader} em {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n";
        if (configureGateway)
        {
            content +=
                $"# Aponta o Codex CLI para {normalizedBaseUrl} (compativel com OpenAI).\n\n" +
                $"model = \"{TomlEscape(normalizedModel)}\"\n" +
                $"model_provider = \"{ProviderId}\"\n\n" +
                $"[model_providers.{ProviderId}]\n" +
                $"name = \"{TomlEscape(ProviderName)}\"\n" +
                $"base_url = \"{TomlEscape(normalizedBaseUrl)}\"\n" +
                $"env_key = \"{EnvKey}\"\n" +
                "wire_api = \"chat\"\n";
        }
        if (mcp is not null)
        {
            // O servidor MCP autentica-se com a mesma chave, lida da mesma variável de ambiente.
            content += $"\n{McpTableStart(mcp)}bearer_token_env_var = \"{EnvKey}\"\n";
        }
        File.WriteAllText(_paths.CodexConfigPath, content);
        // The hash of the exact bytes written lets deactivation tell whether the user changed the
        // file in between.
        state.ManagedSha256 = ComputeHash(_paths.CodexConfigPath);

        if (OperatingSystem.IsWindows())
        {
            // On Windows the key goes into a user environment variable, and the broadcast tells
            // running programs about the change.
            _environment.Set(EnvKey, apiKey);
            _environment.BroadcastChange();
        }
        else
        {
            WriteMacShellExport(apiKey);
        }
        state.Enabled = true;
        state.GatewayEnabled = configureGateway;
        state.Mcp = mcp;
        SaveState(state);
        return Task.CompletedTask;
    }

    public Task DeactivateAsync()
    {
        var state = LoadState();
        // Sem estado gravado não há backup a restaurar: o config.toml gerado por este programa
        // para um gateway conhecido é apagado.
        if (state.ExistedBefore == null && IsGeneratedGatewayConfig())
        {
            File.Delete(_paths.CodexConfigPath);
        }
        RestoreManagedFile(state);

        if (OperatingSystem.IsWindows())
        {
            _environment.Set(EnvKey, null);
            _environment.BroadcastChange();
        }
        else
        {
            RemoveMacShellExport();
        }
        state.Enabled = false;
        state.GatewayEnabled = false;
        state.Mcp = null;
        SaveState(state);
        return Task.CompletedTask;
    }

    // Arquivos de shell do utilizador onde a chave é exportada.
    private static IEnumerable<string> MacShellRcFiles()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        yield return Path.Combine(home, ".zshrc");
        yield return Path.Combine(home, ".bashrc");
    }

    private static void WriteMacShellExport(string apiKey)
    {
        // Single-quoting with each quote written as '\'' keeps the key literal in the shell; for
        // example, ab'c becomes 'ab'\''c'.
        var quotedKey = "'" + (apiKey ?? string.Empty).Replace("'", "'\\''") + "'";
        var block = $"\n{MacExportComment}\nexport {EnvKey}={quotedKey}\n";
        foreach (var rc in MacShellRcFiles())
        {
            // Removing every line that holds the marker or comment before appending keeps a single
            // export even after repeated applies.
            var kept = (File.Exists(rc) ? File.ReadAllLines(rc) : Array.Empty<string>())
                .Where(line => !line.Contains(MacExportMarker, StringComparison.Ordinal)
                    && !line.Contains(MacExportComment, StringComparison.Ordinal));
            // Lines are rejoined with LF, so any CRLF endings collapse, and exactly one block is
            // appended after the trimmed content.
            File.WriteAllText(rc, string.Join('\n', kept).TrimEnd('\n') + block);
        }
    }

    private static void RemoveMacShellExport()
    {
        foreach (var rc in MacShellRcFiles())
        {
            if (!File.Exists(rc))
            {
                continue;
            }

            var kept = File.ReadAllLines(rc)
                .Where(line => !line.Contains(MacExportMarker, StringComparison.Ordinal)
                    && !line.Contains(MacExportComment, StringComparison.Ordinal));
            // This rewrites the file even when no line was removed, leaving a single trailing
            // newline; a file left with nothing else (as one created by apply) is deleted.
            var text = string.Join('\n', kept).TrimEnd('\n');
            if (text.Length == 0) File.Delete(rc);
            else File.WriteAllText(rc, text + "\n");
        }
    }

    private static string NormalizeOpenAiBaseUrl(string baseUrl)
    {
        var normalized = GatewayApiClient.NormalizeBaseUrl(baseUrl);
        return normalized.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)
            ? normalized
            : normalized + "/v1";
    }

    private static string TomlEscape(string value)
        => value.Replace("\\", "\\\\").Replace("\"", "\\\"");

    // The table header and url line, written together by ApplyAsync and matched as one text by
    // IsConfigured.
    private static string McpTableStart(Models.McpServerConfiguration mcp)
        => $"[mcp_servers.{mcp.Name}]\nurl = \"{TomlEscape(mcp.Url)}\"\n";

    private bool IsGeneratedGatewayConfig()
    {
        if (!File.Exists(_paths.CodexConfigPath))
        {
            return false;
        }

        var content = File.ReadAllText(_paths.CodexConfigPath);
        // The base_url is taken from the kiroproxy table only: [^\[] stops at the next table.
        var match = Regex.Match(content, @"\[model_providers\.kiroproxy\][^\[]*?base_url = ""([^""]*)""");
        return content.StartsWith(GeneratedHeader, StringComparison.Ordinal) && match.Success &&
               ClaudeConfigurationService.IsKnownGatewayUrl(match.Groups[1].Value);
    }

    private void RegisterManagedFile(CodexState state)
    {
        // Only the first apply records the original file; later applies would otherwise back up
        // this tool's own output as the user's settings.
        if (state.ExistedBefore != null)
        {
            return;
        }

        var existed = File.Exists(_paths.CodexConfigPath);
        state.ExistedBefore = existed;
        if (existed)
        {
            Directory.CreateDirectory(_paths.BackupRoot);
            var backup = Path.Combine(_paths.BackupRoot, $"codex-config-{DateTime.Now:yyyyMMdd-HHmmssfff}.toml.bak");
            File.Copy(_paths.CodexConfigPath, backup, overwrite: true);
            state.BackupPath = backup;
        }
    }

    private void RestoreManagedFile(CodexState state)
    {
        // An empty ManagedSha256 skips this check, so the file is restored or deleted without
        // comparing contents.
        if (File.Exists(_paths.CodexConfigPath) &&
            !string.IsNullOrWhiteSpace(state.ManagedSha256) &&
            !string.Equals(ComputeHash(_paths.CodexConfigPath), state.ManagedSha256, StringComparison.OrdinalIgnoreCase))
        {
            // O utilizador editou o ficheiro depois do aplicador. Preservar as
            // alterações é prioritário sobre restaurar bytes antigos.
            state.ExistedBefore = null;
            state.BackupPath = null;
            state.ManagedSha256 = null;
            return;
        }

        // A missing backup file leaves the current config in place rather than failing.
        if (state.ExistedBefore == true && !string.IsNullOrWhiteSpace(state.BackupPath) && File.Exists(state.BackupPath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_paths.CodexConfigPath)!);
            File.Copy(state.BackupPath, _paths.CodexConfigPath, overwrite: true);
        }
        else if (state.ExistedBefore == false && File.Exists(_paths.CodexConfigPath))
        {
            File.Delete(_paths.CodexConfigPath);
        }
        state.ExistedBefore = null;
        state.BackupPath = null;
        state.ManagedSha256 = null;
    }

    private static string ComputeHash(string path)
        => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    private CodexState LoadState()
    {
        try
        {
            // A missing, unreadable or null state counts as never applied, which also forgets any
            // earlier backup.
            return File.Exists(_stateFile)
                ? JsonSerializer.Deserialize<CodexState>(File.ReadAllText(_stateFile)) ?? new CodexState()
                : new CodexState();
        }
        catch
        {
            return new CodexState();
        }
    }

    private void SaveState(CodexState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_stateFile)!);
        File.WriteAllText(_stateFile, JsonSerializer.Serialize(state));
    }
}
