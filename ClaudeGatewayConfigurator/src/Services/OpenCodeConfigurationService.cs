/*
 * Writes a provider entry and a default model into OpenCode's global JSON config, and later undoes
 * that write. On the first apply only, ApplyAsync records what the file held: a backup copy plus
 * the earlier $schema, model and provider values. These go to a separate state file, and the
 * method then writes the managed entries and a SHA-256 of the result. DeactivateAsync compares the
 * file's current hash with that stored hash. When they are equal it restores the backup or deletes
 * the file; otherwise it reverts only entries still equal to what was written, and with no capture
 * record it strips gateway-looking residue.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ClaudeGatewayConfigurator.Services;

/// <summary>
/// Configura a CLI OpenCode apontando para o endpoint OpenAI-compatible bruto
/// do kiro-gateway.
/// </summary>
public sealed class OpenCodeConfigurationService
{
    /// <summary>
    /// The key this service owns under "provider"; the default model is also written as
    /// "kiro-gateway/&lt;model&gt;", and cleanup matches that prefix.
    /// </summary>
    const string ProviderId = "kiro-gateway";
    readonly ConfigurationPaths _paths;
    readonly string _stateFile;

    public OpenCodeConfigurationService(ConfigurationPaths paths)
    {
        _paths = paths;
        // The state file sits beside paths.StateFile under its own name; only when
        // GetDirectoryName returns null does it fall back to the system temp folder.
        var dir = Path.GetDirectoryName(paths.StateFile) ?? Path.GetTempPath();
        _stateFile = Path.Combine(dir, "opencode-state.json");
    }

    /// <summary>
    /// The state file is read on every call, so a missing or unreadable state file reads as false.
    /// </summary>
    public bool WasEnabled() => LoadState().Enabled;

    /// <summary>
    /// Informa se há configuração do gateway no arquivo global do OpenCode,
    /// mesmo quando o estado local foi perdido ou removido manualmente.
    /// </summary>
    public bool HasResidualConfiguration()
    {
        if (!File.Exists(_paths.OpenCodeConfigPath)) return false;
        try
        {
            // Any read or parse failure, or a provider entry that is not an object, counts as no
            // residue.
            if (LoadObject(_paths.OpenCodeConfigPath)["provider"]?[ProviderId] is not JsonObject provider) return false;
            var baseUrl = provider["options"]?["baseURL"]?.GetValue<string>();
            var name = provider["name"]?.GetValue<string>() ?? string.Empty;
            // Either the known URL or a display name carrying one of the two markers is enough, so
            // an entry whose URL was edited is still recognised by its name.
            return ClaudeConfigurationService.IsKnownGatewayUrl(baseUrl)
                || name.Contains("Claude Gateway", StringComparison.OrdinalIgnoreCase)
                || name.Contains("Nimbus Sul", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    public bool IsConfigured(string expectedBaseUrl)
    {
        try
        {
            var root = LoadObject(_paths.OpenCodeConfigPath);
            if (root["provider"]?[ProviderId] is not JsonObject provider) return false;
            var actual = provider["options"]?["baseURL"]?.GetValue<string>()?.TrimEnd('/');
            return string.Equals(actual, NormalizeOpenAiBaseUrl(expectedBaseUrl),
                StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    public Task ApplyAsync(string baseUrl, string apiKey, string model)
    {
        var state = LoadState();
        // LoadObject throws on content that is not a JSON object; the exception leaves ApplyAsync
        // before the config or the state is written.
        var root = LoadObject(_paths.OpenCodeConfigPath);
        // A repeated apply keeps the whole-file restore only while the file is still exactly what
        // the last apply wrote; keys added in between would otherwise be lost to the first backup.
        var wholeFileRestorable = !state.Captured || File.Exists(_paths.OpenCodeConfigPath) &&
            string.Equals(ComputeHash(_paths.OpenCodeConfigPath), state.ManagedSha256, StringComparison.OrdinalIgnoreCase);
        // This must run after wholeFileRestorable is computed, because it sets Captured and the
        // first apply would otherwise compare against a null hash. Later applies keep the original
        // backup and previous values.
        CaptureOriginalState(state, root);

        // Null, blank or "auto" becomes claude-sonnet-5; any other value is only trimmed.
        var selectedModel = NormalizeModel(model);
        var endpoint = NormalizeOpenAiBaseUrl(baseUrl);

        var models = new JsonObject
        {
            ["claude-sonnet-5"] = new JsonObject { ["name"] = "Claude Sonnet 5" },
            ["claude-opus-5"] = new JsonObject { ["name"] = "Claude Opus 5" },
            ["claude-opus-4.8"] = new JsonObject { ["name"] = "Claude Opus 4.8" },
            ["claude-opus-4.7"] = new JsonObject { ["name"] = "Claude Opus 4.7" },
            ["claude-opus-4.6"] = new JsonObject { ["name"] = "Claude Opus 4.6" },
            ["claude-sonnet-4.6"] = new JsonObject { ["name"] = "Claude Sonnet 4.6" },
            ["claude-haiku-4.5"] = new JsonObject { ["name"] = "Claude Haiku 4.5" },
            ["claude-fable-5"] = new JsonObject { ["name"] = "Claude Fable 5" },
            ["gpt-6.1-sol"] = new JsonObject { ["name"] = "GPT-6.1 Sol" },
            ["gpt-6-luna"] = new JsonObject { ["name"] = "GPT-6 Luna" }
        };
        // A model outside the fixed list is added with its own id as display name, so the default
        // model always names an entry in this provider.
        if (!models.ContainsKey(selectedModel))
            models[selectedModel] = new JsonObject { ["name"] = selectedModel };

        var managedProvider = new JsonObject
        {
            ["npm"] = "@ai-sdk/openai-compatible",
            ["name"] = "Nimbus Sul · Claude Gateway",
            ["options"] = new JsonObject
            {
                ["baseURL"] = endpoint,
                ["apiKey"] = apiKey.Trim()
            },
            ["models"] = models
        };
        // For example, model "auto" gives "kiro-gateway/claude-sonnet-5".
        var managedModel = $"{ProviderId}/{selectedModel}";

        // Only an absent $schema is set, so an existing value is kept; deactivation removes it
        // only if it was absent before and still equals this URL.
        root["$schema"] ??= "https://opencode.ai/config.json";
        // A "provider" value that is not an object is replaced by an empty one; other providers
        // inside an existing object stay.
        var provider = root["provider"] as JsonObject ?? new JsonObject();
        root["provider"] = provider;
        // The whole entry is replaced, so edits made inside it are overwritten by each apply.
        provider[ProviderId] = managedProvider;
        root["model"] = managedModel;

        SaveObject(_paths.OpenCodeConfigPath, root);

        // Both are kept as JSON text so deactivation can deep-compare them with the file; the
        // model is stored as a quoted JSON string literal.
        state.ManagedProviderJson = managedProvider.ToJsonString();
        state.ManagedModelJson = JsonSerializer.Serialize(managedModel);
        // The hash is taken from the bytes just written, so it matches only while the file is
        // untouched. Without it, DeactivateAsync restores only the managed entries.
        state.ManagedSha256 = wholeFileRestorable ? ComputeHash(_paths.OpenCodeConfigPath) : null;
        // The state is saved only after the config write succeeds, so a failed write leaves the
        // previous state file untouched.
        state.Enabled = true;
        SaveState(state);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Ao desativar, prefere restaurar o backup integral quando o usuário não
    /// alterou o arquivo depois da aplicação. Se o usuário alterou outros campos,
    /// preserva a edição e remove apenas as propriedades administradas.
    /// </summary>
    public Task DeactivateAsync()
    {
        var state = LoadState();
        // No capture record means the state file was missing, unreadable or reset; only residue
        // that looks like the gateway's is removed.
        if (!state.Captured)
        {
            if (HasResidualConfiguration()) CleanResidualConfiguration();
            state.Enabled = false;
            SaveState(state);
            return Task.CompletedTask;
        }

        // A null ManagedSha256 never equals a computed hash, so it always takes the per-property
        // path.
        if (File.Exists(_paths.OpenCodeConfigPath) &&
            string.Equals(ComputeHash(_paths.OpenCodeConfigPath), state.ManagedSha256,
                StringComparison.OrdinalIgnoreCase))
        {
            RestoreWholeFile(state);
        }
        else
        {
            RestoreManagedProperties(state);
        }

        // Reached only if the restore did not throw; the fresh state makes the next apply capture
        // again from the current file.
        SaveState(new OpenCodeState());
        return Task.CompletedTask;
    }

    void CleanResidualConfiguration()
    {
        if (!File.Exists(_paths.OpenCodeConfigPath)) return;

        JsonObject root;
        try { root = LoadObject(_paths.OpenCodeConfigPath); }
        catch { return; }

        var model = root["model"]?.GetValue<string>();
        // The model is removed only when it points at this provider, so a model the user chose
        // elsewhere stays.
        if (model != null && model.StartsWith($"{ProviderId}/", StringComparison.OrdinalIgnoreCase))
            root.Remove("model");

        if (root["provider"] is JsonObject provider)
        {
            provider.Remove(ProviderId);
            if (provider.Count == 0) root.Remove("provider");
        }

        // A file left with nothing but $schema is deleted rather than saved.
        if (root.Count == 0 ||
            (root.Count == 1 && root.ContainsKey("$schema")))
        {
            File.Delete(_paths.OpenCodeConfigPath);
            return;
        }

        SaveObject(_paths.OpenCodeConfigPath, root);
    }

    // -------------------------------------------------------------------
    // Estado, backup e restauração
    // -------------------------------------------------------------------

    void CaptureOriginalState(OpenCodeState state, JsonObject root)
    {
        // Capture happens once per apply cycle; only DeactivateAsync's fresh state clears
        // Captured.
        if (state.Captured) return;
        state.Captured = true;
        state.FileExisted = File.Exists(_paths.OpenCodeConfigPath);
        // A property holding JSON null reads as C# null here, so it is recorded as not existing.
        state.SchemaExisted = root["$schema"] != null;
        state.PreviousSchemaJson = root["$schema"]?.ToJsonString();
        state.ModelExisted = root["model"] != null;
        state.PreviousModelJson = root["model"]?.ToJsonString();
        var provider = (root["provider"] as JsonObject)?[ProviderId];
        state.ProviderExisted = provider != null;
        state.PreviousProviderJson = provider?.ToJsonString();

        if (state.FileExisted)
        {
            Directory.CreateDirectory(_paths.BackupRoot);
            // The name uses local time to the millisecond; the overwrite flag lets a
            // same-millisecond name replace an older copy.
            state.BackupPath = Path.Combine(_paths.BackupRoot,
                $"opencode-config-{DateTime.Now:yyyyMMdd-HHmmssfff}.json.bak");
            File.Copy(_paths.OpenCodeConfigPath, state.BackupPath, true);
        }
    }

    void RestoreWholeFile(OpenCodeState state)
    {
        // If the file existed but its backup is gone, neither branch runs and the applied content
        // stays in place.
        if (state.FileExisted && !string.IsNullOrWhiteSpace(state.BackupPath) &&
            File.Exists(state.BackupPath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_paths.OpenCodeConfigPath)!);
            File.Copy(state.BackupPath, _paths.OpenCodeConfigPath, true);
        }
        else if (!state.FileExisted)
        {
            File.Delete(_paths.OpenCodeConfigPath);
        }
    }

    void RestoreManagedProperties(OpenCodeState state)
    {
        if (!File.Exists(_paths.OpenCodeConfigPath)) return;
        // A file that no longer parses throws here, before DeactivateAsync resets the state, so
        // the failure is reported and the backup record is kept.
        var root = LoadObject(_paths.OpenCodeConfigPath);

        // Each entry is reverted only while it still deep-equals what apply wrote, so a user's
        // changes to it survive.
        if (NodeMatches(root["model"], state.ManagedModelJson))
            RestoreProperty(root, "model", state.ModelExisted, state.PreviousModelJson);

        if (root["provider"] is JsonObject provider &&
            NodeMatches(provider[ProviderId], state.ManagedProviderJson))
        {
            RestoreProperty(provider, ProviderId, state.ProviderExisted, state.PreviousProviderJson);
            if (provider.Count == 0) root.Remove("provider");
        }

        // A $schema that existed before is put back to its earlier value, even if it was changed
        // since.
        if (!state.SchemaExisted && root["$schema"]?.GetValue<string>() == "https://opencode.ai/config.json")
            root.Remove("$schema");
        else if (state.SchemaExisted)
            RestoreProperty(root, "$schema", true, state.PreviousSchemaJson);

        // The file is deleted only when apply created it and nothing is left; otherwise it is
        // rewritten.
        if (!state.FileExisted && root.Count == 0)
        {
            File.Delete(_paths.OpenCodeConfigPath);
            return;
        }

        SaveObject(_paths.OpenCodeConfigPath, root);
    }

    static void RestoreProperty(JsonObject target, string name, bool existed, string? json)
    {
        if (!existed)
        {
            target.Remove(name);
            return;
        }

        // When existed is true the captured JSON was non-null, so the node is rebuilt from that
        // text.
        target[name] = json == null ? null : JsonNode.Parse(json);
    }

    static bool NodeMatches(JsonNode? node, string? expectedJson)
    {
        // The comparison is structural, so property order and whitespace do not matter; a blank
        // record or a parse failure gives false, and nothing is reverted.
        if (node == null || string.IsNullOrWhiteSpace(expectedJson)) return false;
        try { return JsonNode.DeepEquals(node, JsonNode.Parse(expectedJson)); }
        catch { return false; }
    }

    // -------------------------------------------------------------------
    // JSONC leve: a leitura ignora comentários e aceita vírgulas finais.
    // -------------------------------------------------------------------

    static JsonObject LoadObject(string path)
    {
        // A missing file yields an empty object, so an apply creates the file from scratch.
        if (!File.Exists(path)) return new JsonObject();
        var options = new JsonDocumentOptions
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip
        };
        return JsonNode.Parse(File.ReadAllText(path), documentOptions: options) as JsonObject
               ?? throw new InvalidDataException("A configuração global do OpenCode não é um objeto JSON válido.");
    }

    static void SaveObject(string path, JsonObject root)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The node tree holds no comments, so comments and trailing commas in the user's file are
        // gone after any save.
        File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    static string NormalizeOpenAiBaseUrl(string? baseUrl)
    {
        var normalized = GatewayApiClient.NormalizeBaseUrl(baseUrl);
        // The check ignores case, so ".../V1" is kept and ".../api" becomes ".../api/v1".
        return normalized.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)
            ? normalized
            : normalized + "/v1";
    }

    static string NormalizeModel(string? model)
    {
        return string.IsNullOrWhiteSpace(model) || model.Equals("auto", StringComparison.OrdinalIgnoreCase)
            ? "claude-sonnet-5"
            : model.Trim();
    }

    static string ComputeHash(string path)
    {
        // ToHexString gives uppercase hex, which is why every comparison of hashes ignores case.
        return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
    }

    OpenCodeState LoadState()
    {
        try
        {
            if (!File.Exists(_stateFile)) return new OpenCodeState();
            // Any read or deserialize failure gives a fresh state, which DeactivateAsync treats as
            // not captured.
            return JsonSerializer.Deserialize<OpenCodeState>(File.ReadAllText(_stateFile)) ?? new OpenCodeState();
        }
        catch { return new OpenCodeState(); }
    }

    void SaveState(OpenCodeState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_stateFile)!);
        File.WriteAllText(_stateFile, JsonSerializer.Serialize(state));
    }

    /// <summary>
    /// The Existed flags separate an absent property from a stored value; the Previous*Json fields
    /// hold each original node's raw JSON, and the Managed* fields hold what the last apply wrote.
    /// </summary>
    sealed class OpenCodeState
    {
        public bool Enabled { get; set; }
        public bool Captured { get; set; }
        public bool FileExisted { get; set; }
        public string? BackupPath { get; set; }
        public string? ManagedSha256 { get; set; }
        public bool SchemaExisted { get; set; }
        public string? PreviousSchemaJson { get; set; }
        public bool ModelExisted { get; set; }
        public string? PreviousModelJson { get; set; }
        public bool ProviderExisted { get; set; }
        public string? PreviousProviderJson { get; set; }
        public string? ManagedProviderJson { get; set; }
        public string? ManagedModelJson { get; set; }
    }
}
