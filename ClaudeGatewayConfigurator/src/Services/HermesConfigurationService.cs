using System.Security.Cryptography;
using System.Text.Json;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.RepresentationModel;

namespace ClaudeGatewayConfigurator.Services;

/// <summary>
/// Configura o Hermes Agent (~/.hermes/config.yaml) apontando a seção model
/// para o endpoint OpenAI-compatible do gateway.
/// </summary>
public sealed class HermesConfigurationService
{
    readonly ConfigurationPaths _paths;

    public HermesConfigurationService(ConfigurationPaths paths)
    {
        _paths = paths;
    }

    public bool WasEnabled() => LoadState().Enabled;

    /// <summary>
    /// Informa se a seção model do config.yaml ainda aponta para um gateway
    /// conhecido, mesmo quando o estado local foi perdido ou removido manualmente.
    /// </summary>
    public bool HasResidualConfiguration()
    {
        if (!File.Exists(_paths.HermesConfigPath)) return false;
        // A file that fails to parse counts as no residue.
        try { return ClaudeConfigurationService.IsKnownGatewayUrl(ReadBaseUrl(LoadRoot(_paths.HermesConfigPath).Root), LoadState().BaseUrl); }
        catch { return false; }
    }

    public bool IsConfigured(string expectedBaseUrl)
    {
        try
        {
            // A trailing slash is ignored and case is ignored, so "…/v1/" equals "…/v1".
            var actual = ReadBaseUrl(LoadRoot(_paths.HermesConfigPath).Root)?.TrimEnd('/');
            return string.Equals(actual, NormalizeOpenAiBaseUrl(expectedBaseUrl),
                StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    public Task ApplyAsync(string baseUrl, string apiKey, string model)
    {
        var state = LoadState();
        var (stream, root) = LoadRoot(_paths.HermesConfigPath);
        // A repeated apply keeps the whole-file restore only while the file is still exactly what
        // the last apply wrote; keys added in between would otherwise be lost to the first backup.
        var wholeFileRestorable = !state.Captured || File.Exists(_paths.HermesConfigPath) &&
            string.Equals(ComputeHash(_paths.HermesConfigPath), state.ManagedSha256, StringComparison.OrdinalIgnoreCase);
        CaptureOriginalState(state, root);

        var endpoint = NormalizeOpenAiBaseUrl(baseUrl);
        // The whole model section is replaced, because keys left from another provider would mix
        // with the gateway's; every other top-level key is kept as it was.
        root.Children[new YamlScalarNode("model")] = new YamlMappingNode
        {
            { "provider", "custom" },
            { "base_url", endpoint },
            { "api_key", apiKey.Trim() },
            { "default", NormalizeModel(model) }
        };
        SaveRoot(_paths.HermesConfigPath, stream);

        state.BaseUrl = endpoint;
        // The hash is taken from the bytes just written, so it matches only while the file is
        // untouched. Without it, DeactivateAsync restores only the managed entries.
        state.ManagedSha256 = wholeFileRestorable ? ComputeHash(_paths.HermesConfigPath) : null;
        state.Enabled = true;
        SaveState(state);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Ao desativar, restaura o backup integral quando o usuário não alterou o
    /// arquivo depois da aplicação. Se o usuário alterou o arquivo, preserva a
    /// edição e devolve apenas a seção model anterior.
    /// </summary>
    public Task DeactivateAsync()
    {
        var state = LoadState();
        // With no snapshot (state lost, unreadable or never captured), cleanup falls back to
        // matching the gateway URL.
        if (!state.Captured)
        {
            if (HasResidualConfiguration()) CleanResidualConfiguration();
            state.Enabled = false;
            SaveState(state);
            return Task.CompletedTask;
        }

        // A hash equal to the one stored right after apply means the file has not been edited
        // since, so the backup can replace it whole; any edit keeps the file and undoes only the
        // model section.
        if (File.Exists(_paths.HermesConfigPath) &&
            string.Equals(ComputeHash(_paths.HermesConfigPath), state.ManagedSha256,
                StringComparison.OrdinalIgnoreCase))
        {
            RestoreWholeFile(state);
        }
        else
        {
            RestoreModelSection(state);
        }

        // Resetting the whole state clears Captured, so the next apply takes a fresh backup and
        // snapshot instead of reusing this one.
        SaveState(new HermesState());
        return Task.CompletedTask;
    }

    void CleanResidualConfiguration()
    {
        YamlStream stream;
        YamlMappingNode root;
        try { (stream, root) = LoadRoot(_paths.HermesConfigPath); }
        catch { return; }

        root.Children.Remove(new YamlScalarNode("model"));
        // Without a snapshot, a file left empty is treated as created by apply and deleted.
        if (root.Children.Count == 0)
        {
            File.Delete(_paths.HermesConfigPath);
            return;
        }

        SaveRoot(_paths.HermesConfigPath, stream);
    }

    // -------------------------------------------------------------------
    // Estado, backup e restauração
    // -------------------------------------------------------------------

    void CaptureOriginalState(HermesState state, YamlMappingNode root)
    {
        // Capture runs once per activation, so a repeated apply never overwrites the backup or
        // snapshot with an already-managed file.
        if (state.Captured) return;
        state.Captured = true;
        // This is read from disk, because a missing file still yields an empty root here.
        state.FileExisted = File.Exists(_paths.HermesConfigPath);
        // The previous section is kept as YAML text, so any node type can be parsed back on
        // restore; null means there was no model section.
        state.PreviousModelYaml = root.Children.TryGetValue(new YamlScalarNode("model"), out var model)
            ? ToYaml(model)
            : null;

        if (state.FileExisted)
        {
            Directory.CreateDirectory(_paths.BackupRoot);
            state.BackupPath = Path.Combine(_paths.BackupRoot,
                $"hermes-config-{DateTime.Now:yyyyMMdd-HHmmssfff}.yaml.bak");
            File.Copy(_paths.HermesConfigPath, state.BackupPath, true);
        }
    }

    void RestoreWholeFile(HermesState state)
    {
        // If the file existed but its backup is gone, the file is left unchanged.
        if (state.FileExisted && !string.IsNullOrWhiteSpace(state.BackupPath) &&
            File.Exists(state.BackupPath))
        {
            File.Copy(state.BackupPath, _paths.HermesConfigPath, true);
        }
        else if (!state.FileExisted)
        {
            File.Delete(_paths.HermesConfigPath);
        }
    }

    void RestoreModelSection(HermesState state)
    {
        if (!File.Exists(_paths.HermesConfigPath)) return;
        YamlStream stream;
        YamlMappingNode root;
        try { (stream, root) = LoadRoot(_paths.HermesConfigPath); }
        catch { return; }

        // The section is restored only while it still points at the gateway; a model the user
        // pointed elsewhere afterwards is kept.
        if (ClaudeConfigurationService.IsKnownGatewayUrl(ReadBaseUrl(root), state.BaseUrl))
        {
            var key = new YamlScalarNode("model");
            if (state.PreviousModelYaml == null) root.Children.Remove(key);
            else root.Children[key] = FromYaml(state.PreviousModelYaml);
        }

        // The file is deleted only if apply created it and nothing is left in it.
        if (!state.FileExisted && root.Children.Count == 0)
        {
            File.Delete(_paths.HermesConfigPath);
            return;
        }

        SaveRoot(_paths.HermesConfigPath, stream);
    }

    // -------------------------------------------------------------------
    // YAML: o modelo de representação mantém as chaves desconhecidas.
    // -------------------------------------------------------------------

    static (YamlStream Stream, YamlMappingNode Root) LoadRoot(string path)
    {
        // A missing or empty file reads as an empty mapping; a root that is not a mapping throws.
        var stream = new YamlStream();
        if (File.Exists(path)) stream.Load(new StringReader(File.ReadAllText(path)));
        if (stream.Documents.Count == 0) stream.Add(new YamlDocument(new YamlMappingNode()));
        return (stream, stream.Documents[0].RootNode as YamlMappingNode
                        ?? throw new InvalidDataException("A configuração do Hermes Agent não é um mapeamento YAML válido."));
    }

    static void SaveRoot(string path, YamlStream stream)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var writer = new StreamWriter(path);
        Save(stream, writer);
    }

    static void Save(YamlStream stream, TextWriter writer)
    {
        // Anchors are not assigned, so repeated values are written out rather than turned into
        // aliases the user never wrote.
        stream.Save(new ImplicitDocumentEndEmitter(new Emitter(writer)), assignAnchors: false);
    }

    static string? ReadBaseUrl(YamlMappingNode root)
    {
        return root.Children.TryGetValue(new YamlScalarNode("model"), out var model) &&
               model is YamlMappingNode section &&
               section.Children.TryGetValue(new YamlScalarNode("base_url"), out var url)
            ? (url as YamlScalarNode)?.Value
            : null;
    }

    static string ToYaml(YamlNode node)
    {
        var writer = new StringWriter();
        Save(new YamlStream(new YamlDocument(node)), writer);
        return writer.ToString();
    }

    static YamlNode FromYaml(string yaml)
    {
        var stream = new YamlStream();
        stream.Load(new StringReader(yaml));
        return stream.Documents[0].RootNode;
    }

    static string NormalizeOpenAiBaseUrl(string? baseUrl) => GatewayApiClient.NormalizeBaseUrl(baseUrl) + "/v1";

    static string NormalizeModel(string? model)
    {
        // Empty, whitespace or "auto" in any case selects the same default model as OpenCode.
        return string.IsNullOrWhiteSpace(model) || model.Equals("auto", StringComparison.OrdinalIgnoreCase)
            ? "claude-sonnet-5"
            : model.Trim();
    }

    static string ComputeHash(string path)
    {
        return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
    }

    HermesState LoadState()
    {
        try
        {
            if (!File.Exists(_paths.HermesStateFile)) return new HermesState();
            // An unreadable or empty state file yields a fresh state with Captured false.
            return JsonSerializer.Deserialize<HermesState>(File.ReadAllText(_paths.HermesStateFile)) ?? new HermesState();
        }
        catch { return new HermesState(); }
    }

    void SaveState(HermesState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_paths.HermesStateFile)!);
        File.WriteAllText(_paths.HermesStateFile, JsonSerializer.Serialize(state));
    }

    // YamlStream ends every document with an explicit "..." marker; an implicit end keeps that
    // marker out of a file the user edits by hand.
    sealed class ImplicitDocumentEndEmitter(IEmitter inner) : IEmitter
    {
        public void Emit(ParsingEvent @event) => inner.Emit(@event is DocumentEnd ? new DocumentEnd(true) : @event);
    }

    sealed class HermesState
    {
        public bool Enabled { get; set; }
        public bool Captured { get; set; }
        public bool FileExisted { get; set; }
        public string? BackupPath { get; set; }
        public string? ManagedSha256 { get; set; }
        public string? BaseUrl { get; set; }
        public string? PreviousModelYaml { get; set; }
    }
}
