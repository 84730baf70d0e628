/*
 * Edits the OpenCode global JSON config so it points at the gateway through an OpenAI-compatible
 * provider entry, and can later undo that edit. ApplyAsync loads the file, records the
 * pre-existing `$schema`, `model` and provider values plus a backup copy the first time, then
 * writes its own values and stores their JSON and a SHA-256 of the result in opencode-state.json.
 * DeactivateAsync puts the backup back when the file is unchanged since apply. If the file has
 * changed, it reverts only the properties that still hold the values it wrote. Reading and writing
 * keep any other providers and keys.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ClaudeGatewayConfigurator.Services;

/// <summary>
/// Configura o OpenCode para usar o gateway como provider OpenAI-compatível.
/// Preserva os demais campos do configuração global (outros providers, plugins,
/// agentes e modelos) e remove apenas as propriedades que esta aplicação inseriu.
/// </summary>
public sealed class OpenCodeConfigurationService
{
    /// <summary>
    /// Key under `provider`, and also the prefix of the model reference, e.g.
    /// `kiro-gateway/claude-sonnet-4-6`.
    /// </summary>
    private const string ProviderId = "kiro-gateway";
    private readonly ConfigurationPaths _paths;
    private readonly string _stateFile;

    /// <summary>
    /// Previous* fields snapshot the values from before the first apply; Managed* fields hold what
    /// the latest apply wrote, so deactivation can tell whether the user has since changed them.
    /// </summary>
    private sealed class OpenCodeState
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

    public OpenCodeConfigurationService(ConfigurationPaths paths)
    {
        _paths = paths;
        // Falls back to the temp directory when the main state file path has no directory part.
        _stateFile = Path.Combine(Path.GetDirectoryName(paths.StateFile) ?? Path.GetTempPath(), "opencode-state.json");
    }

    public bool WasEnabled() => LoadState().Enabled;

    public bool IsConfigured(string expectedBaseUrl)
    {
        try
        {
            // A missing file yields an empty object, so `actual` is null and the comparison fails;
            // a parse error is caught and also returns false.
            var root = LoadObject(_paths.OpenCodeConfigPath);
            var provider = root["provider"] as JsonObject;
            var actual = (provider?[ProviderId] as JsonObject)?["options"]?["baseURL"]?.GetValue<string>();
            return string.Equals(actual?.TrimEnd('/'), NormalizeOpenAiBaseUrl(expectedBaseUrl), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    public Task ApplyAsync(string baseUrl, string apiKey, string model)
    {
        var state = LoadState();
        var root = LoadObject(_paths.OpenCodeConfigPath);
        // Runs before any mutation so the snapshot reflects the user's file; later applies skip it
        // until deactivation resets Captured.
        CaptureOriginalState(state, root);
        var normalizedModel = NormalizeModel(model);
        var normalizedBaseUrl = NormalizeOpenAiBaseUrl(baseUrl);
        var provider = new JsonObject
        {
            ["npm"] = "@ai-sdk/openai-compatible",
            ["name"] = "Claude Gateway",
            ["options"] = new JsonObject { ["baseURL"] = normalizedBaseUrl, ["apiKey"] = apiKey },
            ["models"] = new JsonObject { [normalizedModel] = new JsonObject { ["name"] = normalizedModel } }
        };
        var modelRef = $"{ProviderId}/{normalizedModel}";
        // An existing schema value is kept as is.
        root["$schema"] ??= "https://opencode.ai/config.json";
        // Reusing the existing provider object keeps the other providers; a `provider` value that
        // is not an object is replaced.
        var providers = root["provider"] as JsonObject ?? new JsonObject();
        root["provider"] = providers;
        providers[ProviderId] = provider;
        root["model"] = modelRef;
        SaveObject(_paths.OpenCodeConfigPath, root);

        state.ManagedProviderJson = provider.ToJsonString();
        // Stored as a JSON string literal so NodeMatches can compare it against the `model` node.
        state.ManagedModelJson = JsonSerializer.Serialize(modelRef);
        state.ManagedSha256 = ComputeHash(_paths.OpenCodeConfigPath);
        state.Enabled = true;
        SaveState(state);
        return Task.CompletedTask;
    }

    public Task DeactivateAsync()
    {
        var state = LoadState();
        if (!state.Captured)
        {
            state.Enabled = false;
            SaveState(state);
            return Task.CompletedTask;
        }

        // A hash match means the file is byte-identical to what apply wrote, so the whole file can
        // be restored; a null ManagedSha256 never matches and takes the per-property path.
        if (File.Exists(_paths.OpenCodeConfigPath) &&
            string.Equals(ComputeHash(_paths.OpenCodeConfigPath), state.ManagedSha256, StringComparison.OrdinalIgnoreCase))
        {
            RestoreWholeFile(state);
        }
        else
        {
            RestoreManagedProperties(state);
        }

        // A fresh state clears Captured, so the next apply takes a new snapshot and backup.
        SaveState(new OpenCodeState());
        return Task.CompletedTask;
    }

    private void CaptureOriginalState(OpenCodeState state, JsonObject root)
    {
        if (state.Captured)
        {
            return;
        }

        state.Captured = true;
        state.FileExisted = File.Exists(_paths.OpenCodeConfigPath);
        // The indexer returns null both for a missing key and for an explicit JSON null, so both
        // count as not existing.
        state.SchemaExisted = root["$schema"] != null;
        state.PreviousSchemaJson = root["$schema"]?.ToJsonString();
        state.ModelExisted = root["model"] != null;
        state.PreviousModelJson = root["model"]?.ToJsonString();
        var provider = root["provider"] as JsonObject;
        var existingProvider = provider?[ProviderId];
        state.ProviderExisted = existingProvider != null;
        state.PreviousProviderJson = existingProvider?.ToJsonString();

        if (state.FileExisted)
        {
            Directory.CreateDirectory(_paths.BackupRoot);
            // The millisecond timestamp keeps successive backups from colliding.
            state.BackupPath = Path.Combine(_paths.BackupRoot, $"opencode-config-{DateTime.Now:yyyyMMdd-HHmmssfff}.json.bak");
            File.Copy(_paths.OpenCodeConfigPath, state.BackupPath, overwrite: true);
        }
    }

    private void RestoreWholeFile(OpenCodeState state)
    {
        // When the file existed but the backup is gone, the file is left as apply wrote it.
        if (state.FileExisted && !string.IsNullOrWhiteSpace(state.BackupPath) && File.Exists(state.BackupPath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_paths.OpenCodeConfigPath)!);
            File.Copy(state.BackupPath, _paths.OpenCodeConfigPath, overwrite: true);
        }
        else if (!state.FileExisted)
        {
            File.Delete(_paths.OpenCodeConfigPath);
        }
    }

    private void RestoreManagedProperties(OpenCodeState state)
    {
        if (!File.Exists(_paths.OpenCodeConfigPath))
        {
            return;
        }

        // A file that no longer parses throws here, before DeactivateAsync resets the state, so
        // the failure is reported and the backup record is kept.
        var root = LoadObject(_paths.OpenCodeConfigPath);

        // Each property is reverted only while it still deep-equals what apply wrote; a value the
        // user changed is kept.
        if (NodeMatches(root["model"], state.ManagedModelJson))
        {
            RestoreProperty(root, "model", state.ModelExisted, state.PreviousModelJson);
        }

        if (root["provider"] is JsonObject provider && NodeMatches(provider[ProviderId], state.ManagedProviderJson))
        {
            RestoreProperty(provider, ProviderId, state.ProviderExisted, state.PreviousProviderJson);
            // Drops the `provider` object when removing this entry empties it.
            if (provider.Count == 0)
            {
                root.Remove("provider");
            }
        }

        // Removes the schema only when it was absent before and still holds the URL that apply
        // inserts.
        if (!state.SchemaExisted && root["$schema"]?.GetValue<string>() == "https://opencode.ai/config.json")
        {
            root.Remove("$schema");
        }
        else if (state.SchemaExisted)
        {
            RestoreProperty(root, "$schema", true, state.PreviousSchemaJson);
        }

        // A file that apply created and that is now empty is deleted, not saved as "{}".
        if (!state.FileExisted && root.Count == 0)
        {
            File.Delete(_paths.OpenCodeConfigPath);
            return;
        }

        SaveObject(_paths.OpenCodeConfigPath, root);
    }

    private static void RestoreProperty(JsonObject target, string name, bool existed, string? json)
    {
        if (!existed)
        {
            target.Remove(name);
            return;
        }
        // A property that existed with a JSON null value, or with no recorded JSON, is restored as
        // JSON null.
        target[name] = json == null ? null : JsonNode.Parse(json);
    }

    private static bool NodeMatches(JsonNode? node, string? expectedJson)
    {
        if (node == null || string.IsNullOrWhiteSpace(expectedJson))
        {
            return false;
        }

        // Structural comparison, so indentation and whitespace from SaveObject do not affect the
        // match; unparsable expected JSON counts as no match.
        try { return JsonNode.DeepEquals(node, JsonNode.Parse(expectedJson)); }
        catch { return false; }
    }

    private static JsonObject LoadObject(string path)
    {
        if (!File.Exists(path))
        {
            return new JsonObject();
        }
        // Accepts JSONC-style comments and trailing commas; skipped comments are not preserved
        // when SaveObject rewrites the file.
        var options = new JsonDocumentOptions
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip
        };
        // A top-level array, a scalar or the literal null is not a JsonObject, so it throws, and
        // the caller sees that error.
        return JsonNode.Parse(File.ReadAllText(path), null, options) as JsonObject
               ?? throw new InvalidDataException("A configuração global do OpenCode não é um objeto JSON válido.");
    }

    private static void SaveObject(string path, JsonObject root)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    private static string NormalizeOpenAiBaseUrl(string baseUrl)
    {
        var normalized = GatewayApiClient.NormalizeBaseUrl(baseUrl);
        return normalized.EndsWith("/v1", StringComparison.OrdinalIgnoreCase) ? normalized : normalized + "/v1";
    }

    /// <summary>
    /// "auto" in any casing, or a blank value, selects the default model.
    /// </summary>
    private static string NormalizeModel(string model)
        => string.IsNullOrWhiteSpace(model) || model.Equals("auto", StringComparison.OrdinalIgnoreCase)
            ? "claude-sonnet-4-6"
            : model.Trim();

    private static string ComputeHash(string path)
        => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    private OpenCodeState LoadState()
    {
        try
        {
            // A missing, unreadable or corrupt state file gives a default state with Captured
            // false.
            return File.Exists(_stateFile)
                ? JsonSerializer.Deserialize<OpenCodeState>(File.ReadAllText(_stateFile)) ?? new OpenCodeState()
                : new OpenCodeState();
        }
        catch
        {
            return new OpenCodeState();
        }
    }

    private void SaveState(OpenCodeState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_stateFile)!);
        File.WriteAllText(_stateFile, JsonSerializer.Serialize(state));
    }
}
