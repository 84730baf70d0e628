/*
 * Points Antigravity at a gateway by writing "gateway" and "models" sections into a JSON settings
 * file, setting four user environment variables, and, where shell management applies, adding
 * export lines to .zshrc and .bashrc and mirroring them through launchctl on macOS. The first
 * ApplyAsync records the original file, the original property JSON and the original variable
 * values in a state file, and takes a backup copy of the settings file. DeactivateAsync reads that
 * state to choose between copying the backup back, when the file's hash still matches what the
 * last apply wrote, and reverting only the managed properties. It then restores the variables and
 * shell exports and resets the state. With no captured state, DeactivateAsync only strips settings
 * whose gateway URL ClaudeConfigurationService recognizes.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ClaudeGatewayConfigurator.Services;

public sealed class AntigravityConfigurationService
{
    /// <summary>
    /// BuildModelIds appends these after the primary model and skips any that match it
    /// case-insensitively.
    /// </summary>
    public static readonly string[] DefaultModelIds = ["claude-sonnet-5", "claude-opus-5", "gpt-6.1-sol", "gpt-6-luna", "claude-opus-4.8", "claude-opus-4.7", "claude-opus-4.6", "claude-sonnet-4.6", "claude-haiku-4.5", "claude-fable-5"];

    public const string UrlEnvKey = "AGY_LLM_GATEWAY_URL";
    public const string ApiKeyEnvKey = "AGY_LLM_GATEWAY_API_KEY";
    public const string WireProtocolEnvKey = "AGY_LLM_GATEWAY_WIRE_PROTOCOL";
    public const string ModelsEnvKey = "AGY_LLM_GATEWAY_MODELS";

    /// <summary>
    /// Capture, environment restore, shell export writing, shell line filtering and launchctl
    /// clearing all iterate this array. A variable that ApplyAsync sets but that is missing here is
    /// not exported to the rc files and is never restored.
    /// </summary>
    public static readonly string[] ManagedEnvNames =
    [
        UrlEnvKey,
        ApiKeyEnvKey,
        WireProtocolEnvKey,
        ModelsEnvKey
    ];

    public const string OpenAiWireProtocol = "openai";
    /// <summary>
    /// NormalizeModel returns this for a blank model or for "auto".
    /// </summary>
    public const string DefaultModelId = "claude-sonnet-5";

    // Marcador do bloco Antigravity no rc do shell.
    private const string UnixExportMarker = "# Antigravity Enterprise Gateway (Claude Gateway)";
    private readonly ConfigurationPaths _paths;
    private readonly IUserEnvironment _environment;
    /// <summary>
    /// Persisted AntigravityState. It is the only link between an ApplyAsync and a later
    /// DeactivateAsync, including across process restarts.
    /// </summary>
    private readonly string _stateFile;
    /// <summary>
    /// When set, the rc files are written under this folder and shell management is forced on, even
    /// on Windows, while launchctl is skipped.
    /// </summary>
    private readonly string? _unixShellHomeOverride;

    public AntigravityConfigurationService(ConfigurationPaths paths, IUserEnvironment environment, string? unixShellHomeOverride = null)
    {
        _paths = paths;
        _environment = environment;
        _stateFile = paths.AntigravityStateFile;
        _unixShellHomeOverride = unixShellHomeOverride;
    }

    public string SettingsPath => _paths.AntigravityGatewaySettingsPath;
    public bool WasEnabled() => LoadState().Enabled;
    /// <summary>
    /// A blank or missing recorded model yields null, not an empty string.
    /// </summary>
    public string? GetConfiguredModel() => LoadState() is { DefaultModel: var value } && !string.IsNullOrWhiteSpace(value) ? value : null;

    /// <summary>
    /// True when either the URL variable or the settings file's gateway.url is a gateway URL that
    /// ClaudeConfigurationService recognizes. A settings file that cannot be parsed counts as no
    /// residue.
    /// </summary>
    public bool HasResidualConfiguration()
    {
        if (ClaudeConfigurationService.IsKnownGatewayUrl(_environment.Get(UrlEnvKey))) return true;
        if (!File.Exists(SettingsPath)) return false;
        try
        {
            return ClaudeConfigurationService.IsKnownGatewayUrl(
                LoadObject(SettingsPath)["gateway"] is JsonObject gateway ? gateway["url"]?.GetValue<string>() : null);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Compares normalized URLs, so an expected base with a trailing "/v1/" still matches the base
    /// without it that ApplyAsync stored.
    /// </summary>
    public bool IsConfigured(string expectedBaseUrl)
    {
        var expected = NormalizeGatewayBaseUrl(expectedBaseUrl);
        if (!File.Exists(SettingsPath)) return false;
        try
        {
            var root = LoadObject(SettingsPath);
            var gateway = root["gateway"] as JsonObject;
            var enabled = gateway?["enabled"]?.GetValue<bool>() ?? false;
            var url = gateway?["url"]?.GetValue<string>();
            var apiKey = gateway?["apiKey"]?.GetValue<string>();
            var protocol = gateway?["wireProtocol"]?.GetValue<string>();
            var models = root["models"]?["list"] as JsonArray;
            if (!enabled
                || !string.Equals(NormalizeGatewayBaseUrlOrNull(url), expected, StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(apiKey)
                || !string.Equals(protocol, OpenAiWireProtocol, StringComparison.OrdinalIgnoreCase)
                || models is null || models.Count == 0)
            {
                return false;
            }
            // Windows always requires the four variables. Elsewhere they are checked only when the
            // URL variable is visible, so a process that never loaded the shell exports still
            // counts as configured from the file alone.
            if (OperatingSystem.IsWindows() || !string.IsNullOrWhiteSpace(_environment.Get(UrlEnvKey)))
            {
                return string.Equals(NormalizeGatewayBaseUrlOrNull(_environment.Get(UrlEnvKey)), expected, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(_environment.Get(ApiKeyEnvKey))
                    && string.Equals(_environment.Get(WireProtocolEnvKey), OpenAiWireProtocol, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(_environment.Get(ModelsEnvKey));
            }
            return true;
        }
        catch
        {
            // Also covers type mismatches, such as "enabled" stored as a string, which make
            // GetValue throw.
            return false;
        }
    }

    /// <summary>
    /// Validation and normalization run first, so a bad key throws before any file or variable is
    /// touched. The work is synchronous and the returned task is already complete.
    /// </summary>
    public Task ApplyAsync(string baseUrl, string apiKey, string model)
    {
        var normalizedApiKey = ValidateApiKey(apiKey);
        var normalizedBase = NormalizeGatewayBaseUrl(baseUrl);
        var normalizedModel = NormalizeModel(model);
        var modelIds = BuildModelIds(normalizedModel);
        var modelsCsv = string.Join(",", modelIds);
        var state = LoadState();
        var root = LoadObject(SettingsPath);
        // A repeated apply keeps the whole-file restore only while the file is still exactly what
        // the last apply wrote; keys added in between would otherwise be lost to the first backup.
        var wholeFileRestorable = !state.Captured || File.Exists(SettingsPath) && string.Equals(ComputeHash(SettingsPath), state.ManagedSha256, StringComparison.OrdinalIgnoreCase);
        // Records originals only on the first apply after a reset. Later applies keep the first
        // backup and the first environment snapshot.
        CaptureOriginalState(state, root);

        var gateway = new JsonObject
        {
            ["enabled"] = true,
            ["url"] = normalizedBase,
            ["apiKey"] = normalizedApiKey,
            ["wireProtocol"] = OpenAiWireProtocol
        };
        var modelsList = new JsonArray();
        foreach (var id in modelIds)
            modelsList.Add(new JsonObject { ["modelId"] = id });
        var modelsConfig = new JsonObject
        {
            ["defaultModelId"] = normalizedModel,
            ["list"] = modelsList
        };
        // Replaces both nodes wholesale. Every other top-level key in the file is kept as loaded.
        root["gateway"] = gateway;
        root["models"] = modelsConfig;
        SaveObject(SettingsPath, root);

        var envValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [UrlEnvKey] = normalizedBase,
            [ApiKeyEnvKey] = normalizedApiKey,
            [WireProtocolEnvKey] = OpenAiWireProtocol,
            [ModelsEnvKey] = modelsCsv
        };
        foreach (var pair in envValues)
            _environment.Set(pair.Key, pair.Value);
        // Announced once after all four variables are set, not once per variable.
        _environment.BroadcastChange();
        if (ShouldManageUnixShell())
        {
            WriteUnixShellExports(envValues);
            if (ShouldManageMacLaunchctl())
                ApplyMacLaunchctlEnv(envValues);
        }

        state.Enabled = true;
        state.BaseUrl = normalizedBase;
        state.DefaultModel = normalizedModel;
        state.ManagedGatewayJson = gateway.ToJsonString();
        state.ManagedModelsJson = modelsConfig.ToJsonString();
        // The hash is taken after the save, so it matches the exact bytes DeactivateAsync will
        // compare against. Without it, DeactivateAsync restores only the managed properties.
        state.ManagedSha256 = wholeFileRestorable ? ComputeHash(SettingsPath) : null;
        // RestoreEnvironmentVariables uses these values to tell whether a variable still holds
        // what was written here.
        state.ManagedEnvValues = envValues;
        SaveState(state);
        return Task.CompletedTask;
    }

    public Task DeactivateAsync()
    {
        var state = LoadState();
        if (!state.Captured)
        {
            if (HasResidualConfiguration()) CleanResidualConfiguration();
        }
        else if (File.Exists(SettingsPath) && string.Equals(ComputeHash(SettingsPath), state.ManagedSha256, StringComparison.OrdinalIgnoreCase))
        {
            RestoreWholeFile(state);
        }
        else
        {
            RestoreManagedProperties(state);
        }
        RestoreEnvironmentVariables(state);
        if (ShouldManageUnixShell())
        {
            RemoveUnixShellExports();
            if (ShouldManageMacLaunchctl())
                ClearMacLaunchctlEnv(state);
        }
        // A default state has Captured false, so the next apply snapshots the system afresh.
        SaveState(new AntigravityState());
        return Task.CompletedTask;
    }

    /// <summary>
    /// Strips a trailing "/v1" after trimming slashes. A normalized base ending in "/v1/" loses the
    /// slash, then its last three characters, then any slash exposed by that cut.
    /// </summary>
    public static string NormalizeGatewayBaseUrl(string? baseUrl)
    {
        var normalized = GatewayApiClient.NormalizeBaseUrl(baseUrl).TrimEnd('/');
        if (normalized.EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
            normalized = normalized[..^3].TrimEnd('/');
        return normalized;
    }

    /// <summary>
    /// If NormalizeBaseUrl throws, the raw value is trimmed of spaces and trailing slashes instead,
    /// so comparisons still work on input it rejects.
    /// </summary>
    private static string? NormalizeGatewayBaseUrlOrNull(string? baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl)) return null;
        try
        {
            return NormalizeGatewayBaseUrl(baseUrl);
        }
        catch
        {
            return baseUrl.Trim().TrimEnd('/');
        }
    }

    /// <summary>
    /// The "auto" test is made before trimming, so "AUTO" maps to the default model, while " auto "
    /// becomes "auto".
    /// </summary>
    public static string NormalizeModel(string? model)
        => string.IsNullOrWhiteSpace(model) || model.Equals("auto", StringComparison.OrdinalIgnoreCase) ? DefaultModelId : model.Trim();

    /// <summary>
    /// The primary model always comes first. For "claude-opus-4.7" the result holds the ten
    /// defaults with that id moved to the front. For an id not in the defaults, the result holds
    /// eleven entries.
    /// </summary>
    public static string[] BuildModelIds(string? primaryModel)
    {
        var primary = NormalizeModel(primaryModel);
        var ids = new List<string>(DefaultModelIds.Length + 1) { primary };
        foreach (var id in DefaultModelIds)
            if (!ids.Any(existing => existing.Equals(id, StringComparison.OrdinalIgnoreCase)))
                ids.Add(id);
        return ids.ToArray();
    }

    /// <summary>
    /// Produces the same comma-joined list that ApplyAsync stores in the models variable.
    /// </summary>
    public static string BuildModelsCsv(string? primaryModel) => string.Join(",", BuildModelIds(primaryModel));

    /// <summary>
    /// The key ends up in environment variables and in shell export lines, where CR, LF or NUL
    /// would break or split the line, so those characters are rejected after trimming.
    /// </summary>
    private static string ValidateApiKey(string apiKey)
    {
        var normalized = (apiKey ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
            throw new ArgumentException("Informe uma chave de API valida para configurar o Antigravity.");
        if (normalized.IndexOfAny(['\r', '\n', '\0']) >= 0)
            throw new ArgumentException("A chave de API contem caracteres de controle invalidos.");
        return normalized;
    }

    /// <summary>
    /// Receives the root as it was loaded, before the new gateway and models are assigned, so the
    /// previous JSON is the user's own.
    /// </summary>
    private void CaptureOriginalState(AntigravityState state, JsonObject root)
    {
        if (state.Captured) return;
        state.Captured = true;
        state.FileExisted = File.Exists(SettingsPath);
        state.GatewayExisted = root["gateway"] is not null;
        state.PreviousGatewayJson = root["gateway"]?.ToJsonString();
        state.ModelsExisted = root["models"] is not null;
        state.PreviousModelsJson = root["models"]?.ToJsonString();
        // A variable that was unset is recorded as null, and restoring it later unsets it again.
        foreach (var name in ManagedEnvNames)
            state.PreviousEnvValues[name] = _environment.Get(name);
        if (state.FileExisted)
        {
            Directory.CreateDirectory(_paths.BackupRoot);
            // The timestamp goes down to milliseconds, so each capture writes a separate backup
            // instead of replacing an older one.
            state.BackupPath = Path.Combine(_paths.BackupRoot, $"antigravity-settings-{DateTime.Now:yyyyMMdd-HHmmssfff}.json.bak");
            File.Copy(SettingsPath, state.BackupPath, true);
        }
    }

    /// <summary>
    /// If the file existed but its backup has since been deleted, neither branch runs and the
    /// managed file is left in place.
    /// </summary>
    private void RestoreWholeFile(AntigravityState state)
    {
        if (state.FileExisted && !string.IsNullOrWhiteSpace(state.BackupPath) && File.Exists(state.BackupPath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.Copy(state.BackupPath, SettingsPath, true);
        }
        else if (!state.FileExisted && File.Exists(SettingsPath))
        {
            File.Delete(SettingsPath);
        }
    }

    /// <summary>
    /// The gateway is reverted when its JSON is unchanged or its URL is still recognized against
    /// the recorded base. The models node is reverted only when it is byte-for-byte unchanged, so
    /// user edits to the list survive.
    /// </summary>
    private void RestoreManagedProperties(AntigravityState state)
    {
        if (!File.Exists(SettingsPath)) return;
        // A file that no longer parses throws here, before DeactivateAsync resets the state, so
        // the failure is reported and the backup record is kept.
        var root = LoadObject(SettingsPath);
        if (NodeMatches(root["gateway"], state.ManagedGatewayJson)
            || ClaudeConfigurationService.IsKnownGatewayUrl(root["gateway"]?["url"]?.GetValue<string>(), state.BaseUrl))
            RestoreProperty(root, "gateway", state.GatewayExisted, state.PreviousGatewayJson);
        if (NodeMatches(root["models"], state.ManagedModelsJson))
            RestoreProperty(root, "models", state.ModelsExisted, state.PreviousModelsJson);
        // A file created only by ApplyAsync is deleted once it has no keys left, rather than left
        // as an empty object.
        if (!state.FileExisted && root.Count == 0)
            File.Delete(SettingsPath);
        else
            SaveObject(SettingsPath, root);
    }

    /// <summary>
    /// Used when no state was captured. An unparseable file is left untouched, and both keys are
    /// removed only when gateway.url is recognized.
    /// </summary>
    private void CleanResidualConfiguration()
    {
        if (!File.Exists(SettingsPath)) return;
        JsonObject root;
        try { root = LoadObject(SettingsPath); } catch { return; }
        if (!ClaudeConfigurationService.IsKnownGatewayUrl(root["gateway"]?["url"]?.GetValue<string>())) return;
        root.Remove("gateway");
        root.Remove("models");
        if (root.Count == 0) File.Delete(SettingsPath);
        else SaveObject(SettingsPath, root);
    }

    /// <summary>
    /// A variable is reset when it still equals the value written, or when it is the URL variable
    /// and its URL is recognized. Once the URL variable itself is recognized, every non-null
    /// managed variable is reset, even if the user changed it.
    /// </summary>
    private void RestoreEnvironmentVariables(AntigravityState state)
    {
        var changed = false;
        var currentBase = _environment.Get(UrlEnvKey);
        var canRestoreCompat = ClaudeConfigurationService.IsKnownGatewayUrl(currentBase, state.BaseUrl)
                               || state.ManagedEnvValues.TryGetValue(UrlEnvKey, out var managedBaseValue)
                               && string.Equals(currentBase, managedBaseValue, StringComparison.OrdinalIgnoreCase);
        foreach (var name in ManagedEnvNames)
        {
            var current = _environment.Get(name);
            var isCurrent = (state.ManagedEnvValues.TryGetValue(name, out var managed) && string.Equals(current, managed, StringComparison.Ordinal))
                            || (name == UrlEnvKey && ClaudeConfigurationService.IsKnownGatewayUrl(current, state.BaseUrl))
                            || (canRestoreCompat && current is not null);
            if (!isCurrent) continue;
            var previous = state.PreviousEnvValues.GetValueOrDefault(name);
            // A blank previous value is passed as null, so an originally empty variable is removed
            // rather than set to empty.
            _environment.Set(name, string.IsNullOrWhiteSpace(previous) ? null : previous);
            changed = true;
        }
        if (changed) _environment.BroadcastChange();
    }

    /// <summary>
    /// The environment is matched by type name, so only an IUserEnvironment whose class is named
    /// MemoryUserEnvironment disables shell management.
    /// </summary>
    private bool ShouldManageUnixShell()
    {
        return !string.IsNullOrWhiteSpace(_unixShellHomeOverride) || !OperatingSystem.IsWindows() && _environment.GetType().Name != nameof(MemoryUserEnvironment);
    }

    private bool ShouldManageMacLaunchctl()
    {
        return OperatingSystem.IsMacOS() && string.IsNullOrWhiteSpace(_unixShellHomeOverride) && _environment.GetType().Name != nameof(MemoryUserEnvironment);
    }

    /// <summary>
    /// Both files are always targeted, whichever shell is in use.
    /// </summary>
    private IEnumerable<string> UnixShellRcFiles()
    {
        var home = string.IsNullOrWhiteSpace(_unixShellHomeOverride)
            ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            : _unixShellHomeOverride!;
        yield return Path.Combine(home, ".zshrc");
        yield return Path.Combine(home, ".bashrc");
    }

    /// <summary>
    /// Wraps the value in single quotes and turns each embedded quote into '"'"', which closes the
    /// quote, adds a double-quoted quote and reopens. For example, ab'c becomes 'ab'"'"'c'. Line
    /// breaks are rejected because the filter that removes these lines works line by line.
    /// </summary>
    private static string ShellSingleQuote(string value)
    {
        if (value.IndexOfAny(['\r', '\n', '\0']) >= 0)
            throw new ArgumentException("Valor de ambiente contem caracteres de controle invalidos.");
        return "'" + value.Replace("'", "'\"'\"'", StringComparison.Ordinal) + "'";
    }

    /// <summary>
    /// Old managed lines are filtered out before the block is appended, so repeated applies replace
    /// the block instead of stacking copies. Exports follow ManagedEnvNames order under the marker
    /// line.
    /// </summary>
    private void WriteUnixShellExports(IReadOnlyDictionary<string, string> envValues)
    {
        var block = new List<string> { UnixExportMarker };
        foreach (var name in ManagedEnvNames)
        {
            if (!envValues.TryGetValue(name, out var value)) continue;
            block.Add($"export {name}={ShellSingleQuote(value)}");
        }
        var blockText = "\n" + string.Join("\n", block) + "\n";
        foreach (var rc in UnixShellRcFiles())
        {
            Directory.CreateDirectory(Path.GetDirectoryName(rc)!);
            var existing = File.Exists(rc) ? File.ReadAllLines(rc) : [];
            var cleaned = FilterOutManagedShellLines(existing);
            var content = string.Join('\n', cleaned).TrimEnd('\n');
            // An otherwise empty rc file gets the block without a leading newline. Otherwise the
            // block starts on the line right after the existing content.
            var updated = string.IsNullOrEmpty(content) ? blockText.TrimStart('\n') : content + blockText;
            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(rc, updated, new UTF8Encoding(false));
        }
    }

    /// <summary>
    /// A file left empty after filtering is truncated, not deleted.
    /// </summary>
    private void RemoveUnixShellExports()
    {
        foreach (var rc in UnixShellRcFiles())
        {
            if (!File.Exists(rc)) continue;
            var cleaned = FilterOutManagedShellLines(File.ReadAllLines(rc));
            var content = string.Join('\n', cleaned).TrimEnd('\n');
            File.WriteAllText(rc, string.IsNullOrEmpty(content) ? string.Empty : content + "\n", new UTF8Encoding(false));
        }
    }

    /// <summary>
    /// Drops any line containing the marker or "export NAME=" for a managed name anywhere in the
    /// line, including such lines the user wrote outside the block.
    /// </summary>
    private static IEnumerable<string> FilterOutManagedShellLines(IEnumerable<string> lines)
    {
        return lines.Where(line =>
            !line.Contains(UnixExportMarker, StringComparison.Ordinal)
            && !ManagedEnvNames.Any(name => line.Contains($"export {name}=", StringComparison.Ordinal)));
    }

    /// <summary>
    /// Sets each variable in the launchd session so GUI-launched apps see it without reading a
    /// shell rc file.
    /// </summary>
    private static void ApplyMacLaunchctlEnv(IReadOnlyDictionary<string, string> envValues)
    {
        foreach (var pair in envValues)
            TryRunLaunchctl("setenv", pair.Key, pair.Value);
    }

    /// <summary>
    /// Puts back a non-blank pre-apply value, otherwise unsets the variable.
    /// </summary>
    private static void ClearMacLaunchctlEnv(AntigravityState state)
    {
        foreach (var name in ManagedEnvNames)
        {
            var previous = state.PreviousEnvValues.GetValueOrDefault(name);
            if (!string.IsNullOrWhiteSpace(previous))
                TryRunLaunchctl("setenv", name, previous!);
            else
                TryRunLaunchctl("unsetenv", name);
        }
    }

    /// <summary>
    /// Arguments go through ArgumentList, so no shell quoting is involved. Each call waits up to
    /// 2000 ms, and every exception is swallowed, so a missing launchctl or a failure has no effect
    /// on the caller.
    /// </summary>
    private static void TryRunLaunchctl(params string[] arguments)
    {
        try
        {
            var psi = new ProcessStartInfo("launchctl")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            foreach (var arg in arguments)
                psi.ArgumentList.Add(arg);
            using var process = Process.Start(psi);
            process?.WaitForExit(2000);
        }
        catch { }
    }

    /// <summary>
    /// Compares compact serializations ordinally. A node whose values, keys or key order changed no
    /// longer matches.
    /// </summary>
    private static bool NodeMatches(JsonNode? current, string? expectedJson)
    {
        return current is not null && !string.IsNullOrWhiteSpace(expectedJson) && string.Equals(current.ToJsonString(), expectedJson, StringComparison.Ordinal);
    }

    /// <summary>
    /// Deletes the key when it did not exist before or when its saved JSON is blank.
    /// </summary>
    private static void RestoreProperty(JsonObject parent, string key, bool existed, string? previousJson)
    {
        if (existed && !string.IsNullOrWhiteSpace(previousJson))
            parent[key] = JsonNode.Parse(previousJson);
        else
            parent.Remove(key);
    }

    /// <summary>
    /// A missing or blank file yields an empty object, and a literal null yields one too. Invalid
    /// JSON throws, and so does a non-object root, through AsObject.
    /// </summary>
    private static JsonObject LoadObject(string path)
    {
        if (!File.Exists(path)) return new JsonObject();
        var raw = File.ReadAllText(path);
        if (string.IsNullOrWhiteSpace(raw)) return new JsonObject();
        return JsonNode.Parse(raw)?.AsObject() ?? new JsonObject();
    }

    /// <summary>
    /// Output is indented, ends in a newline and has no byte order mark. The hash recorded after
    /// saving depends on these exact bytes.
    /// </summary>
    private static void SaveObject(string path, JsonObject root)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var content = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(path, content + "\n", new UTF8Encoding(false));
    }

    private static string ComputeHash(string path)
    {
        using var stream = File.OpenRead(path);
        // Yields uppercase hex. Hash comparisons elsewhere ignore case.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    /// <summary>
    /// A missing or corrupt state file yields a default state with Captured false, which sends
    /// DeactivateAsync down the residual-cleanup path.
    /// </summary>
    private AntigravityState LoadState()
    {
        if (!File.Exists(_stateFile)) return new AntigravityState();
        try
        {
            return JsonSerializer.Deserialize<AntigravityState>(File.ReadAllText(_stateFile)) ?? new AntigravityState();
        }
        catch
        {
            return new AntigravityState();
        }
    }

    /// <summary>
    /// Written indented as UTF-8 without a byte order mark, replacing the previous state file in
    /// full.
    /// </summary>
    private void SaveState(AntigravityState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_stateFile)!);
        var content = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(_stateFile, content, new UTF8Encoding(false));
    }

    /// <summary>
    /// Holds everything needed to undo an apply. Captured guards the one-time snapshot, the
    /// Previous fields hold the originals, and the Managed fields hold what was last written.
    /// </summary>
    private sealed class AntigravityState
    {
        public bool Enabled { get; set; }
        public bool Captured { get; set; }
        public bool FileExisted { get; set; }
        public string? BackupPath { get; set; }
        public string? BaseUrl { get; set; }
        public string? DefaultModel { get; set; }
        public bool GatewayExisted { get; set; }
        public string? PreviousGatewayJson { get; set; }
        public bool ModelsExisted { get; set; }
        public string? PreviousModelsJson { get; set; }
        public string? ManagedGatewayJson { get; set; }
        public string? ManagedModelsJson { get; set; }
        /// <summary>
        /// Null disables whole-file restore, so DeactivateAsync reverts only the managed
        /// properties.
        /// </summary>
        public string? ManagedSha256 { get; set; }
        /// <summary>
        /// Values are nullable so a variable that was unset before the apply is recorded and
        /// restored as unset.
        /// </summary>
        public Dictionary<string, string?> PreviousEnvValues { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> ManagedEnvValues { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
