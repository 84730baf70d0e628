/*
 * Points a desktop app profile, a command-line tool settings file and several IDE settings files
 * at a gateway base URL and API key, and later undoes those edits. ApplyAsync validates the input
 * and restores prior edits for targets that are now disabled or were set up through older
 * mechanisms. It then writes each enabled target. DeactivateAsync and the failure rollback run the
 * same restore helpers. Writes made while applying go through RegisterManagedFile, which takes a
 * backup, and SaveManagedJson, which records a SHA-256 of the written file; a restore copies the
 * original back when the hash still matches, or otherwise removes only values still equal to what
 * was recorded as managed. A PersistedState loaded from and saved to the state file carries
 * backups, hashes, previous values and managed values between runs, and Inspect reads files,
 * environment and policy store to report which targets match the saved base URL.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using ClaudeGatewayConfigurator.Models;

namespace ClaudeGatewayConfigurator.Services;

/// <summary>
/// The primary constructor captures paths, which supplies every file location and the backup
/// folder; environment, which reads, writes and broadcasts user variables; and policies, which
/// reads and writes named DWORD and string values. All three are used directly by the methods
/// below.
/// </summary>
public sealed class ClaudeConfigurationService(
    ConfigurationPaths paths,
    IUserEnvironment environment,
    IClaudePolicyStore policies)
{
    /// <summary>
    /// Base list of three connection variables; the next arrays spread it, so adding a name here
    /// extends every list built from it.
    /// </summary>
    private static readonly string[] ManagedClaudeSettingEnvironmentNames =
    [
        "ANTHROPIC_BASE_URL",
        "ANTHROPIC_AUTH_TOKEN",
        "ANTHROPIC_API_KEY"
    ];

    /// <summary>
    /// Adds the custom-headers variable, which the environment restore paths skip in their main
    /// loop and handle separately, because it can hold several header lines and only the x-api-key
    /// line belongs to the gateway.
    /// </summary>
    private static readonly string[] ManagedDesktopEnvironmentNames =
    [
        .. ManagedClaudeSettingEnvironmentNames,
        "ANTHROPIC_CUSTOM_HEADERS"
    ];

    /// <summary>
    /// Names CleanDesktopConfiguration walks when removing managed values from the desktop config
    /// env block, again with the headers variable handled on its own.
    /// </summary>
    private static readonly string[] ManagedDesktopConfigEnvironmentNames =
    [
        .. ManagedDesktopEnvironmentNames,
        "CLAUDE_CODE_DISABLE_NONESSENTIAL_TRAFFIC"
    ];

    /// <summary>
    /// Every variable UpdateClaudeSettings touches; all of them are captured as previous values
    /// before the first write, so CleanClaudeSettings can put each one back, including the API key
    /// variable that the apply removes instead of setting.
    /// </summary>
    private static readonly string[] ManagedClaudeSettingsEnvironmentNames =
    [
        .. ManagedClaudeSettingEnvironmentNames,
        "CLAUDE_CODE_DISABLE_NONESSENTIAL_TRAFFIC",
        "CLAUDE_CODE_ENABLE_GATEWAY_MODEL_DISCOVERY",
        "CLAUDE_CODE_DISABLE_EXPERIMENTAL_BETAS",
        "ANTHROPIC_DEFAULT_OPUS_MODEL",
        "ANTHROPIC_DEFAULT_SONNET_MODEL",
        "ANTHROPIC_DEFAULT_HAIKU_MODEL",
        "ANTHROPIC_SMALL_FAST_MODEL"
    ];

    /// <summary>
    /// Developer switches: ApplyPolicies writes 1 or 0 for all four from DeveloperModeEnabled,
    /// while the local profile ties only the first two to that flag and sets the last two to true.
    /// </summary>
    private static readonly string[] DeveloperPolicyNames =
    [
        "isLocalDevMcpEnabled",
        "isClaudeCodeForDesktopEnabled",
        "isDesktopExtensionEnabled",
        "isDesktopExtensionDirectoryEnabled"
    ];

    /// <summary>
    /// Used both as policy string names and as keys in the desktop local profile, so the same list
    /// drives the policy restore and the profile value tracking.
    /// </summary>
    private static readonly string[] GatewayPolicyStringNames =
    [
        "inferenceProvider",
        "inferenceGatewayBaseUrl",
        "inferenceCredentialKind",
        "inferenceGatewayApiKey",
        "inferenceGatewayAuthScheme"
    ];
    /// <summary>
    /// Case-insensitive, so an existing IDE entry named in any casing is dropped before managed
    /// entries are appended; it includes the API key name, so such an entry is removed and not
    /// re-added.
    /// </summary>
    private static readonly HashSet<string> IdeEnvironmentNames = new(
        ManagedClaudeSettingEnvironmentNames.Append("CLAUDE_CODE_ENABLE_GATEWAY_MODEL_DISCOVERY"),
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Each public method reloads state through this repository, so nothing is cached in memory
    /// between calls.
    /// </summary>
    private readonly StateRepository _states = new(paths.StateFile);

    public PersistedState LoadState() => _states.Load();

    public ConfigurationSnapshot Inspect()
    {
        // Inspect compares targets against state.BaseUrl, the last applied URL, not against the
        // effective URL computed below.
        var state = _states.Load();
        var claudeSettings = ReadClaudeSettingsConnection();
        var local = ReadDesktopLocalConnection();
        var environmentBaseUrl = environment.Get("ANTHROPIC_BASE_URL");
        // Only the value of an x-api-key line inside the custom-headers variable is taken; other
        // header lines are ignored.
        var environmentApiKey = ReadCustomHeader(environment.Get("ANTHROPIC_CUSTOM_HEADERS"), "x-api-key");
        var environmentTerminalKey = environment.Get("ANTHROPIC_AUTH_TOKEN") ?? environment.Get("ANTHROPIC_API_KEY");
        var desktop = ReadDesktopConfigConnection();
        // First non-null wins: local profile, settings file, environment, then saved state. If
        // only the environment and the state carry a URL, the environment one is reported.
        var effectiveBaseUrl = local.BaseUrl ?? claudeSettings.BaseUrl ?? environmentBaseUrl ?? state.BaseUrl;
        // Key precedence ends with the desktop config file, which itself prefers the x-api-key
        // header over the token and key variables.
        var effectiveApiKey = local.ApiKey ?? claudeSettings.ApiKey ?? environmentApiKey ?? environmentTerminalKey ?? desktop.ApiKey;
        // The desktop counts as configured if either the policy store or the local profile
        // matches; either mechanism is enough.
        var desktopConfigured = IsDesktopPolicyConfigured(state.BaseUrl) || IsDesktopLocalConfigured(state.BaseUrl);
        var claudeCode = IsClaudeSettingsConfigured(state.BaseUrl);
        // An IDE target is reported only when the settings file is configured and every path for
        // it, the primary settings file plus each profile folder's settings file, carries the
        // settings file's token; a missing primary folder makes the result false.
        var vscode = claudeCode && GetIdeSettingsPaths(paths.VsCodeSettings)
            .All(path => IsIdeSettingsConfigured(path, state.BaseUrl, claudeSettings.ApiKey));
        var antigravity = claudeCode && GetIdeSettingsPaths(paths.AntigravitySettingsPath)
            .All(path => IsIdeSettingsConfigured(path, state.BaseUrl, claudeSettings.ApiKey));
        var cursor = claudeCode && GetIdeSettingsPaths(paths.CursorSettingsPath)
            .All(path => IsIdeSettingsConfigured(path, state.BaseUrl, claudeSettings.ApiKey));
        // && binds tighter than ||, so this reads as local profile flag, or both policy DWORDs
        // equal to 1.
        var developer = local.DeveloperModeEnabled ||
            ReadPolicyDword("isLocalDevMcpEnabled") == 1 &&
            ReadPolicyDword("isClaudeCodeForDesktopEnabled") == 1;
        var folderAccess = local.FolderAccessEnabled ||
            !string.IsNullOrWhiteSpace(ReadPolicyString("allowedWorkspaceFolders"));

        // A disabled target does not block activation, and an enabled one must be verified on
        // disk. Example: desktop enabled but neither policy nor profile matches gives Activated
        // false even if state.Activated is true.
        return new ConfigurationSnapshot(
            Activated: state.Activated &&
                (!state.ClaudeDesktopEnabled || desktopConfigured) &&
                (!state.ClaudeCodeEnabled || vscode) &&
                (!state.AntigravityEnabled || antigravity) &&
                (!state.CursorEnabled || cursor),
            DesktopConfigured: desktopConfigured,
            ClaudeCodeConfigured: vscode,
            AntigravityConfigured: antigravity,
            CursorConfigured: cursor,
            DeveloperModeConfigured: developer,
            FolderAccessConfigured: folderAccess,
            ConfiguredFolderCount: state.WorkspaceFolders.Count,
            EffectiveBaseUrl: effectiveBaseUrl,
            EffectiveApiKey: effectiveApiKey);
    }

    public Task ApplyAsync(GatewayConfiguration configuration)
    {
        var baseUrl = GatewayApiClient.NormalizeBaseUrl(configuration.BaseUrl);
        // Validation throws before any file or state is touched, so bad input leaves everything as
        // it was.
        var apiKey = ValidateApiKey(configuration.ApiKey);
        if (configuration.AntigravityEnabled)
        {
            var antigravityDirectory = Path.GetDirectoryName(paths.AntigravitySettingsPath)!;
            // UpdateIdeSettings skips paths whose folder is missing, so the folder is created here
            // once the installation path exists as a file or directory; otherwise the exception
            // stops the apply before any change.
            if (!Directory.Exists(antigravityDirectory))
            {
                var installation = paths.AntigravityInstallationPath;
                if (String.IsNullOrWhiteSpace(installation) || !File.Exists(installation) && !Directory.Exists(installation))
                    throw new DirectoryNotFoundException("Antigravity IDE nao encontrado. Instale ou abra o Antigravity IDE e tente novamente.");

                Directory.CreateDirectory(antigravityDirectory);
            }
        }
        var state = _states.Load();
        // Captured before state.BaseUrl is overwritten, so legacy environment cleanup can
        // recognise variables that still carry the previously applied URL.
        var previousBaseUrl = state.BaseUrl;
        // Token variable, then key variable, then settings file token; passed down so
        // CleanClaudeConfig can still recognise a primaryApiKey when state holds no record of it.
        var currentKey = environment.Get("ANTHROPIC_AUTH_TOKEN") ??
            environment.Get("ANTHROPIC_API_KEY") ??
            ReadClaudeSettingsConnection().ApiKey;

        // Any exception below undoes every target using the state as mutated so far, then rethrows
        // the original exception.
        try
        {
            // Both branches drop older desktop mechanisms; only the disabled case also restores
            // the local profile files, so an enabled re-apply keeps the existing registrations and
            // takes rolling backups instead of new originals.
            if (!configuration.ClaudeDesktopEnabled)
            {
                RestoreLegacyDesktopState(state, previousBaseUrl);
                RestoreDesktopLocalConfiguration(state);
            }
            else
            {
                RestoreLegacyDesktopState(state, previousBaseUrl);
            }

            // The IDE targets rely on the shared settings file, so it is written when any of the
            // three is enabled.
            var needsClaudeCodeBaseline = configuration.ClaudeCodeEnabled ||
                configuration.AntigravityEnabled ||
                configuration.CursorEnabled;
            if (!needsClaudeCodeBaseline)
            {
                // Nothing needs the settings file, so the settings file, config file, every IDE
                // file and the credentials backup are all restored.
                RestoreClaudeCodeConfiguration(state, currentKey);
            }
            else
            {
                // The settings file stays registered and is overwritten below; only the config
                // file, the credentials and each disabled IDE target are restored.
                RestoreLegacyClaudeCodeState(state, currentKey);
                if (!configuration.ClaudeCodeEnabled)
                    RestoreVsCodeConfiguration(state);
                if (!configuration.AntigravityEnabled)
                    RestoreAntigravityConfiguration(state);
                if (!configuration.CursorEnabled)
                    RestoreCursorConfiguration(state);
            }

            state.BaseUrl = baseUrl;
            // Blank becomes "auto", which UpdateClaudeSettings turns into removing the model key.
            state.DefaultModel = String.IsNullOrWhiteSpace(configuration.DefaultModel) ? "auto" : configuration.DefaultModel.Trim();
            state.ClaudeDesktopEnabled = configuration.ClaudeDesktopEnabled;
            state.DeveloperModeEnabled = configuration.DeveloperModeEnabled;
            state.ClaudeCodeEnabled = configuration.ClaudeCodeEnabled;
            state.AntigravityEnabled = configuration.AntigravityEnabled;
            state.CursorEnabled = configuration.CursorEnabled;
            state.FolderAccessEnabled = configuration.FolderAccessEnabled;
            // Only folders that exist now are kept, and duplicates differing by case collapse to
            // the first spelling. Example: an existing A, then a, then a missing folder give just
            // A.
            state.WorkspaceFolders =
                configuration.WorkspaceFolders
                    .Where(Directory.Exists)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

            // The state fields above must be set first, because the writers read
            // DeveloperModeEnabled, FolderAccessEnabled, WorkspaceFolders and DefaultModel from
            // state.
            if (configuration.ClaudeDesktopEnabled)
                ApplyDesktopLocalConfiguration(state, baseUrl, apiKey);

            if (needsClaudeCodeBaseline)
                UpdateClaudeSettings(state, baseUrl, apiKey);

            if (configuration.ClaudeCodeEnabled)
            {
                // Covers the primary settings file and each profile's settings file;
                // UpdateIdeSettings skips any whose folder is missing.
                foreach (var path in GetIdeSettingsPaths(paths.VsCodeSettings))
                    UpdateIdeSettings(state, path, baseUrl, apiKey);
            }

            if (configuration.AntigravityEnabled)
            {
                foreach (var path in GetIdeSettingsPaths(paths.AntigravitySettingsPath))
                    UpdateIdeSettings(state, path, baseUrl, apiKey);
            }

            if (configuration.CursorEnabled)
            {
                foreach (var path in GetIdeSettingsPaths(paths.CursorSettingsPath))
                    UpdateIdeSettings(state, path, baseUrl, apiKey);
            }

            // Announced once after all edits, including environment variables reset by the restore
            // steps above.
            environment.BroadcastChange();

            // Activation and timestamp are recorded only after every step succeeded, and this
            // final save persists them.
            state.Activated = true;
            state.LastAppliedAt = DateTimeOffset.Now;
            _states.Save(state);
            return Task.CompletedTask;
        }
        catch
        {
            RollBackFailedApply(state, currentKey);
            throw;
        }
    }

    public Task DeactivateAsync()
    {
        var state = _states.Load();
        var currentKey = environment.Get("ANTHROPIC_AUTH_TOKEN") ??
            environment.Get("ANTHROPIC_API_KEY") ??
            ReadClaudeSettingsConnection().ApiKey;
        // The guard skips the URL-matching fallback inside RestoreDesktopEnvironment, so
        // deactivation clears environment variables only when it holds recorded values for them.
        if (state.PreviousEnvironmentValues.Count > 0 || state.ManagedEnvironmentValues.Count > 0)
            RestoreDesktopEnvironment(state, state.BaseUrl);

        // Every target is restored regardless of which were enabled; each helper returns early for
        // files with no ManagedFiles record.
        RestoreDesktopConfiguration(state);
        RestoreDesktopLocalConfiguration(state);
        RestoreClaudeCodeConfiguration(state, currentKey);
        RestorePolicies(state);
        environment.BroadcastChange();

        state.Activated = false;
        state.LastAppliedAt = DateTimeOffset.Now;
        _states.Save(state);
        return Task.CompletedTask;
    }

    private void RollBackFailedApply(PersistedState state, string? currentKey)
    {
        // Unlike DeactivateAsync this runs unguarded, so with no recorded values it falls back to
        // clearing variables whose base URL equals state.BaseUrl, which is the new URL if the
        // failure came after it was assigned.
        TryRollback(() => RestoreDesktopEnvironment(state, state.BaseUrl));
        TryRollback(() => RestoreDesktopConfiguration(state));
        TryRollback(() => RestoreDesktopLocalConfiguration(state));
        TryRollback(() => RestoreClaudeCodeConfiguration(state, currentKey));
        TryRollback(() => RestorePolicies(state));
        state.Activated = false;
        state.LastAppliedAt = DateTimeOffset.Now;
        // The save is wrapped too, so a failed save cannot replace the exception that ApplyAsync
        // rethrows.
        TryRollback(() => _states.Save(state));
    }

    /// <summary>
    /// Swallows every exception type, unlike TrySetPolicyDword, which swallows only access-denied
    /// errors.
    /// </summary>
    private static void TryRollback(Action action)
    {
        try
        {
            action();
        }
        catch
        {
            // Keep restoring the remaining targets even if one rollback step fails.
        }
    }

    public string BackupRoot => paths.BackupRoot;

    private void ApplyDesktopLocalConfiguration(PersistedState state, string baseUrl, string apiKey)
    {
        // Registration happens before any read or write, so the original backup reflects the files
        // as they were before this apply.
        RegisterManagedFile(state, paths.DesktopLocalProfilePath);
        RegisterManagedFile(state, paths.DesktopLocalMetadataPath);
        if (paths.UsesDesktopDeploymentModeFile)
            RegisterManagedFile(state, paths.DesktopDeploymentConfigPath);

        var metadata = LoadObject(paths.DesktopLocalMetadataPath);
        // Captured once and kept across re-applies, so the recorded previous id is never the
        // gateway's own id; RestoreDesktopLocalConfiguration resets the flag.
        if (!state.CapturedDesktopLocalAppliedId)
        {
            state.PreviousDesktopLocalAppliedId = metadata["appliedId"]?.GetValue<string>();
            state.CapturedDesktopLocalAppliedId = true;
        }

        var profile = LoadObject(paths.DesktopLocalProfilePath);
        profile["inferenceProvider"] = "gateway";
        profile["inferenceGatewayBaseUrl"] = baseUrl;
        profile["inferenceCredentialKind"] = "static";
        profile["inferenceGatewayApiKey"] = apiKey;
        profile["inferenceGatewayAuthScheme"] = "bearer";
        // The first two flags follow developer mode; the extension flags are set to true on every
        // apply.
        profile["isLocalDevMcpEnabled"] = state.DeveloperModeEnabled;
        profile["isClaudeCodeForDesktopEnabled"] = state.DeveloperModeEnabled;
        profile["isDesktopExtensionEnabled"] = true;
        profile["isDesktopExtensionDirectoryEnabled"] = true;
        // The folder list is written only when access is enabled and at least one folder survived
        // filtering; otherwise any existing key is removed.
        if (state.FolderAccessEnabled && state.WorkspaceFolders.Count > 0)
        {
            profile["allowedWorkspaceFolders"] = new JsonArray(state.WorkspaceFolders
                .Select(folder => (JsonNode?)JsonValue.Create(folder))
                .ToArray());
        }
        else
        {
            profile.Remove("allowedWorkspaceFolders");
        }

        // Rebuilt from scratch as the JSON text of each key present, such as true or "gateway"
        // with quotes; CleanDesktopLocalProfile reverts a key only when its current text is
        // identical.
        state.ManagedDesktopLocalProfileValues.Clear();
        foreach (var name in GatewayPolicyStringNames.Concat(DeveloperPolicyNames).Append("allowedWorkspaceFolders"))
        {
            var value = profile[name];
            if (value is not null)
                state.ManagedDesktopLocalProfileValues[name] = value.ToJsonString();
        }

        var entries = metadata["entries"] as JsonArray ?? new JsonArray();
        metadata["entries"] = entries;
        // Any gateway entry is dropped case-insensitively and one is appended at the end, so
        // repeated applies leave a single entry. Example: entries [A, gateway] become [A,
        // gateway].
        var retained = entries.OfType<JsonObject>()
            .Where(item => !string.Equals(item["id"]?.GetValue<string>(), ConfigurationPaths.GatewayProfileId, StringComparison.OrdinalIgnoreCase))
            .Select(item => item.DeepClone())
            .ToArray();
        metadata["entries"] = new JsonArray([.. retained, new JsonObject { ["id"] = ConfigurationPaths.GatewayProfileId, ["name"] = "Claude Gateway" }]);
        metadata["appliedId"] = ConfigurationPaths.GatewayProfileId;

        JsonObject? deployment = null;
        if (paths.UsesDesktopDeploymentModeFile)
        {
            deployment = LoadObject(paths.DesktopDeploymentConfigPath);
            // As with appliedId, the prior mode is captured only on the first apply after a
            // restore.
            if (!state.CapturedDesktopDeploymentMode)
            {
                state.PreviousDesktopDeploymentMode = deployment["deploymentMode"]?.GetValue<string>();
                state.CapturedDesktopDeploymentMode = true;
            }
            deployment["deploymentMode"] = "3p";
        }

        // Each save hashes the file and persists state, so a failure between saves still leaves
        // the earlier files recorded as managed.
        SaveManagedJson(state, paths.DesktopLocalProfilePath, profile);
        SaveManagedJson(state, paths.DesktopLocalMetadataPath, metadata);
        if (deployment is not null)
            SaveManagedJson(state, paths.DesktopDeploymentConfigPath, deployment);
    }

    private void RestoreDesktopLocalConfiguration(PersistedState state)
    {
        // Each file is either restored whole from its original backup or cleaned key by key,
        // depending on whether its hash still matches the last write.
        RestoreOrCleanManagedFile(state, paths.DesktopLocalMetadataPath, () => CleanDesktopLocalMetadata(state));
        RestoreOrCleanManagedFile(state, paths.DesktopLocalProfilePath, () => CleanDesktopLocalProfile(state));
        if (paths.UsesDesktopDeploymentModeFile)
            RestoreOrCleanManagedFile(state, paths.DesktopDeploymentConfigPath, () => CleanDesktopDeploymentConfig(state));
        // Cleared so the next apply captures fresh previous values instead of reusing ones from an
        // earlier cycle.
        state.CapturedDesktopLocalAppliedId = false;
        state.PreviousDesktopLocalAppliedId = null;
        state.CapturedDesktopDeploymentMode = false;
        state.PreviousDesktopDeploymentMode = null;
        state.ManagedDesktopLocalProfileValues.Clear();
    }

    /// <summary>
    /// Runs only when the metadata changed since the last write; user changes survive, and only
    /// gateway traces are removed.
    /// </summary>
    private void CleanDesktopLocalMetadata(PersistedState state)
    {
        if (!File.Exists(paths.DesktopLocalMetadataPath))
            return;

        var metadata = LoadObject(paths.DesktopLocalMetadataPath);
        // appliedId is touched only if it still points at the gateway profile; a user who switched
        // to another profile keeps that choice.
        if (string.Equals(metadata["appliedId"]?.GetValue<string>(), ConfigurationPaths.GatewayProfileId, StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(state.PreviousDesktopLocalAppliedId))
                metadata.Remove("appliedId");
            else
                metadata["appliedId"] = state.PreviousDesktopLocalAppliedId;
        }

        if (metadata["entries"] is JsonArray entries)
        {
            metadata["entries"] = new JsonArray(entries.OfType<JsonObject>()
                .Where(item => !string.Equals(item["id"]?.GetValue<string>(), ConfigurationPaths.GatewayProfileId, StringComparison.OrdinalIgnoreCase))
                .Select(item => item.DeepClone()).ToArray());
        }

        SaveJson(paths.DesktopLocalMetadataPath, metadata);
    }

    /// <summary>
    /// Each tracked key is reverted only if its JSON text still equals what was written. It goes
    /// back to the original backup's value or is removed. Example: a user-edited base URL stays, an
    /// untouched API key is removed.
    /// </summary>
    private void CleanDesktopLocalProfile(PersistedState state)
    {
        if (!File.Exists(paths.DesktopLocalProfilePath))
            return;

        var profile = LoadObject(paths.DesktopLocalProfilePath);
        var original = LoadOriginalManagedObject(state, paths.DesktopLocalProfilePath);
        foreach (var (name, managedValue) in state.ManagedDesktopLocalProfileValues)
        {
            if (!string.Equals(profile[name]?.ToJsonString(), managedValue, StringComparison.Ordinal))
                continue;
            var originalValue = original?[name];
            if (originalValue is not null)
                profile[name] = originalValue.DeepClone();
            else
                profile.Remove(name);
        }

        // A profile left with no keys is deleted instead of being saved as an empty object.
        if (profile.Count == 0)
        {
            File.Delete(paths.DesktopLocalProfilePath);
            return;
        }

        SaveJson(paths.DesktopLocalProfilePath, profile);
    }

    /// <summary>
    /// Returns null when no record, backup path or backup file exists; callers then remove keys
    /// instead of restoring them.
    /// </summary>
    private static JsonObject? LoadOriginalManagedObject(PersistedState state, string path)
    {
        if (!state.ManagedFiles.TryGetValue(path, out var managed) ||
            string.IsNullOrWhiteSpace(managed.OriginalBackupPath) ||
            !File.Exists(managed.OriginalBackupPath))
        {
            return null;
        }

        return LoadObject(managed.OriginalBackupPath);
    }

    private void CleanDesktopDeploymentConfig(PersistedState state)
    {
        if (!File.Exists(paths.DesktopDeploymentConfigPath))
            return;

        var config = LoadObject(paths.DesktopDeploymentConfigPath);
        // Only the mode value this code writes is reverted; a different mode set since is left
        // alone.
        if (!string.Equals(config["deploymentMode"]?.GetValue<string>(), "3p", StringComparison.OrdinalIgnoreCase))
            return;

        if (string.IsNullOrWhiteSpace(state.PreviousDesktopDeploymentMode))
            config.Remove("deploymentMode");
        else
            config["deploymentMode"] = state.PreviousDesktopDeploymentMode;
        SaveJson(paths.DesktopDeploymentConfigPath, config);
    }

    /// <summary>
    /// Records managed values but no previous ones, so CleanDesktopConfiguration removes these
    /// variables instead of restoring older values.
    /// </summary>
    private void UpdateDesktopConfiguration(PersistedState state, string baseUrl, string apiKey)
    {
        RegisterManagedFile(state, paths.ClaudeDesktopConfig);
        var root = LoadObject(paths.ClaudeDesktopConfig);
        // ??= adds mcpServers only when it is missing or null; an existing object is kept.
        root["mcpServers"] ??= new JsonObject();
        var env = root["env"] as JsonObject ?? new JsonObject();
        root["env"] = env;
        SetManagedJsonEnvironmentValue(env, state.ManagedDesktopConfigEnvironmentValues, "ANTHROPIC_BASE_URL", baseUrl);
        SetManagedJsonEnvironmentValue(env, state.ManagedDesktopConfigEnvironmentValues, "ANTHROPIC_AUTH_TOKEN", apiKey);
        SetManagedJsonEnvironmentValue(env, state.ManagedDesktopConfigEnvironmentValues, "ANTHROPIC_API_KEY", apiKey);
        SetManagedJsonEnvironmentValue(
            env, state.ManagedDesktopConfigEnvironmentValues, "ANTHROPIC_CUSTOM_HEADERS",
            UpsertCustomHeader(env["ANTHROPIC_CUSTOM_HEADERS"]?.GetValue<string>(), "x-api-key", apiKey));
        SetManagedJsonEnvironmentValue(env, state.ManagedDesktopConfigEnvironmentValues, "CLAUDE_CODE_DISABLE_NONESSENTIAL_TRAFFIC", "1");
        SaveManagedJson(state, paths.ClaudeDesktopConfig, root);
    }

    private void UpdateClaudeSettings(PersistedState state, string baseUrl, string apiKey)
    {
        RegisterManagedFile(state, paths.ClaudeSettings);
        var root = LoadObject(paths.ClaudeSettings);
        root["$schema"] ??= "https://json.schemastore.org/claude-code-settings.json";
        var env = root["env"] as JsonObject ?? new JsonObject();
        root["env"] = env;

        // Previous values are captured before any write and only for names not yet recorded, so
        // the values from before the first apply survive re-applies.
        CapturePreviousJsonEnvironmentValues(
            env, state.PreviousClaudeSettingsEnvironmentValues, ManagedClaudeSettingsEnvironmentNames);
        SetManagedJsonEnvironmentValue(env, state.ManagedClaudeSettingsEnvironmentValues, "ANTHROPIC_BASE_URL", baseUrl);
        SetManagedJsonEnvironmentValue(env, state.ManagedClaudeSettingsEnvironmentValues, "ANTHROPIC_AUTH_TOKEN", apiKey);
        // An empty managed value stands for removed: RestoreJsonValueIfManaged treats a missing
        // key as still managed and puts back the user's previous key, if any.
        state.ManagedClaudeSettingsEnvironmentValues["ANTHROPIC_API_KEY"] = string.Empty;
        env.Remove("ANTHROPIC_API_KEY");
        SetManagedJsonEnvironmentValue(env, state.ManagedClaudeSettingsEnvironmentValues, "CLAUDE_CODE_ENABLE_GATEWAY_MODEL_DISCOVERY", "1");
        SetManagedJsonEnvironmentValue(env, state.ManagedClaudeSettingsEnvironmentValues, "CLAUDE_CODE_DISABLE_EXPERIMENTAL_BETAS", "1");
        SetManagedJsonEnvironmentValue(env, state.ManagedClaudeSettingsEnvironmentValues, "ANTHROPIC_DEFAULT_OPUS_MODEL", "claude-opus-4-8");
        SetManagedJsonEnvironmentValue(env, state.ManagedClaudeSettingsEnvironmentValues, "ANTHROPIC_DEFAULT_SONNET_MODEL", "claude-sonnet-4-6");
        SetManagedJsonEnvironmentValue(env, state.ManagedClaudeSettingsEnvironmentValues, "ANTHROPIC_DEFAULT_HAIKU_MODEL", "claude-haiku-4-5");
        SetManagedJsonEnvironmentValue(env, state.ManagedClaudeSettingsEnvironmentValues, "ANTHROPIC_SMALL_FAST_MODEL", "claude-haiku-4-5");

        // With "auto" the model key is removed and ManagedDefaultModel is null, so
        // CleanClaudeSettings leaves any later model value alone.
        if (string.Equals(state.DefaultModel, "auto", StringComparison.OrdinalIgnoreCase))
        {
            state.ManagedDefaultModel = null;
            root.Remove("model");
        }
        else
        {
            state.ManagedDefaultModel = state.DefaultModel;
            root["model"] = state.DefaultModel;
        }

        SaveManagedJson(state, paths.ClaudeSettings, root);
    }

    /// <summary>
    /// Stores the key both in state and in the file so CleanClaudeConfig can recognise and remove
    /// it later only while it is unchanged.
    /// </summary>
    private void UpdateClaudeConfig(PersistedState state, string apiKey)
    {
        RegisterManagedFile(state, paths.ClaudeConfig);
        var root = LoadObject(paths.ClaudeConfig);
        state.ManagedClaudeConfigPrimaryApiKey = apiKey;
        root["primaryApiKey"] = apiKey;
        SaveManagedJson(state, paths.ClaudeConfig, root);
    }

    private void UpdateIdeSettings(PersistedState state, string path, string baseUrl, string apiKey)
    {
        // A missing folder means the IDE target is absent for this path, so nothing is registered
        // or created.
        if (!Directory.Exists(Path.GetDirectoryName(path)))
            return;

        RegisterManagedFile(state, path);
        var root = LoadObject(path);
        root["claudeCode.disableLoginPrompt"] = true;
        root["claudeCode.preferredLocation"] = "panel";
        var variables = new JsonArray();
        // Entries are read before filtering, so the previous values captured next still see the
        // user's originals.
        var existingVariables = root["claudeCode.environmentVariables"] as JsonArray ?? [];
        var managedValues = GetOrCreateManagedIdeValues(state, path);
        CapturePreviousIdeEnvironmentValues(GetOrCreatePreviousIdeValues(state, path), existingVariables);
        // Copies every entry except objects whose name is managed; non-object items are copied
        // too, as deep clones, since the new array cannot share nodes.
        foreach (var item in existingVariables)
        {
            if (item is JsonObject obj && IdeEnvironmentNames.Contains(obj["name"]?.GetValue<string>() ?? string.Empty))
                continue;
            variables.Add(item?.DeepClone());
        }
        AddManagedIdeEnvironmentValue(managedValues, variables, "ANTHROPIC_BASE_URL", baseUrl);
        AddManagedIdeEnvironmentValue(managedValues, variables, "ANTHROPIC_AUTH_TOKEN", apiKey);
        // Recorded as empty with no entry added, matching the settings file's removed-variable
        // convention.
        managedValues["ANTHROPIC_API_KEY"] = string.Empty;
        AddManagedIdeEnvironmentValue(managedValues, variables, "CLAUDE_CODE_ENABLE_GATEWAY_MODEL_DISCOVERY", "1");
        root["claudeCode.environmentVariables"] = variables;
        SaveManagedJson(state, path, root);
    }

    /// <summary>
    /// The record goes into state before the file object changes, so the two stay in step for the
    /// later restore.
    /// </summary>
    private static void SetManagedJsonEnvironmentValue(
        JsonObject env, Dictionary<string, string?> managedValues, string name, string value)
    {
        managedValues[name] = value;
        env[name] = value;
    }

    /// <summary>
    /// Null is stored when a name is absent, which later means remove rather than restore.
    /// </summary>
    private static void CapturePreviousJsonEnvironmentValues(
        JsonObject env, Dictionary<string, string?> previousValues, IEnumerable<string> names)
    {
        foreach (var name in names)
        {
            if (!previousValues.ContainsKey(name))
                previousValues[name] = env[name]?.GetValue<string>();
        }
    }

    /// <summary>
    /// Created dictionaries are stored on state and use case-insensitive keys, so later writes
    /// through the returned reference are persisted with the state.
    /// </summary>
    private static Dictionary<string, string?> GetOrCreateManagedIdeValues(PersistedState state, string path)
    {
        if (!state.ManagedIdeEnvironmentValuesByPath.TryGetValue(path, out var values))
            state.ManagedIdeEnvironmentValuesByPath[path] = values = new(StringComparer.OrdinalIgnoreCase);

        return values;
    }

    private static Dictionary<string, string?> GetOrCreatePreviousIdeValues(PersistedState state, string path)
    {
        if (!state.PreviousIdeEnvironmentValuesByPath.TryGetValue(path, out var values))
            state.PreviousIdeEnvironmentValuesByPath[path] = values = new(StringComparer.OrdinalIgnoreCase);

        return values;
    }

    /// <summary>
    /// Takes the value of the first entry whose name matches case-insensitively; only names not yet
    /// recorded are filled in, so earlier captures win.
    /// </summary>
    private static void CapturePreviousIdeEnvironmentValues(
        Dictionary<string, string?> previousValues, JsonArray variables)
    {
        foreach (var name in IdeEnvironmentNames)
        {
            if (!previousValues.ContainsKey(name))
            {
                previousValues[name] = variables.OfType<JsonObject>()
                    .FirstOrDefault(item => string.Equals(item["name"]?.GetValue<string>(), name, StringComparison.OrdinalIgnoreCase))
                    ?["value"]?.GetValue<string>();
            }
        }
    }

    /// <summary>
    /// Appended after the copied user entries, so the managed ones end up last in the array.
    /// </summary>
    private static void AddManagedIdeEnvironmentValue(
        Dictionary<string, string?> managedValues, JsonArray variables, string name, string value)
    {
        managedValues[name] = value;
        variables.Add(new JsonObject { ["name"] = name, ["value"] = value });
    }

    /// <summary>
    /// The timestamp has second resolution and overwrite is allowed, so two backups within the same
    /// second share one file.
    /// </summary>
    private void BackupAndDisableOAuthCredentials(PersistedState state)
    {
        if (!File.Exists(paths.ClaudeCredentials))
            return;

        Directory.CreateDirectory(paths.BackupRoot);
        var destination = Path.Combine(paths.BackupRoot, $"credentials-{DateTime.Now:yyyyMMdd-HHmmss}.json");
        File.Copy(paths.ClaudeCredentials, destination, overwrite: true);
        File.Delete(paths.ClaudeCredentials);
        state.CredentialsBackupPath = destination;
    }

    private void RestoreOAuthCredentials(PersistedState state)
    {
        // If the credentials file exists again, it is left in place and the backup reference is
        // dropped without copying.
        if (File.Exists(paths.ClaudeCredentials))
        {
            state.CredentialsBackupPath = null;
            return;
        }

        if (string.IsNullOrWhiteSpace(state.CredentialsBackupPath) || !File.Exists(state.CredentialsBackupPath))
            return;

        Directory.CreateDirectory(Path.GetDirectoryName(paths.ClaudeCredentials)!);
        // overwrite false matches the existence check above; the backup file itself stays in the
        // backup folder.
        File.Copy(state.CredentialsBackupPath, paths.ClaudeCredentials, overwrite: false);
        state.CredentialsBackupPath = null;
    }

    private void ApplyPolicies(PersistedState state, string baseUrl, string apiKey)
    {
        // The first value seen per name is kept as previous, including null for an unset value,
        // which RestorePolicies then writes back to clear it.
        foreach (var name in DeveloperPolicyNames)
        {
            if (!state.PreviousPolicyValues.ContainsKey(name))
                state.PreviousPolicyValues[name] = policies.GetDword(name);

            var enabled = state.DeveloperModeEnabled;
            var managedValue = enabled ? 1 : 0;
            state.ManagedPolicyValues[name] = managedValue;
            policies.SetDword(name, managedValue);
        }

        SetManagedPolicyString(state, "inferenceProvider", "gateway");
        SetManagedPolicyString(state, "inferenceGatewayBaseUrl", baseUrl);
        SetManagedPolicyString(state, "inferenceCredentialKind", "static");
        SetManagedPolicyString(state, "inferenceGatewayApiKey", apiKey);
        SetManagedPolicyString(state, "inferenceGatewayAuthScheme", "bearer");
        if (!state.CapturedAllowedWorkspaceFolders)
        {
            state.PreviousAllowedWorkspaceFolders = policies.GetString("allowedWorkspaceFolders");
            state.CapturedAllowedWorkspaceFolders = true;
        }

        // Folders are stored as a JSON array string; null is written when access is off or the
        // list is empty.
        var folders = state.FolderAccessEnabled && state.WorkspaceFolders.Count > 0
            ? JsonSerializer.Serialize(state.WorkspaceFolders)
            : null;
        policies.SetString("allowedWorkspaceFolders", folders);
    }

    /// <summary>
    /// The previous string is captured once per name before the first overwrite, as with the
    /// DWORDs.
    /// </summary>
    private void SetManagedPolicyString(PersistedState state, string name, string value)
    {
        if (!state.PreviousPolicyStringValues.ContainsKey(name))
            state.PreviousPolicyStringValues[name] = policies.GetString(name);

        state.ManagedPolicyStringValues[name] = value;
        policies.SetString(name, value);
    }

    private void RestorePolicies(PersistedState state)
    {
        foreach (var name in DeveloperPolicyNames)
        {
            // A recorded previous value wins and is written back even when it is null. Without
            // one, the value is cleared only if it still equals the managed value.
            if (state.PreviousPolicyValues.TryGetValue(name, out var previous))
            {
                TrySetPolicyDword(name, previous);
            }
            else if (state.ManagedPolicyValues.TryGetValue(name, out var managed) &&
                     ReadPolicyDword(name) == managed)
            {
                TrySetPolicyDword(name, null);
            }
        }
        // Records are cleared even when a write was refused for lack of access, since those
        // refusals are swallowed.
        state.PreviousPolicyValues.Clear();
        state.ManagedPolicyValues.Clear();

        foreach (var name in GatewayPolicyStringNames)
        {
            if (state.PreviousPolicyStringValues.TryGetValue(name, out var previous))
            {
                TrySetPolicyString(name, previous);
            }
            else if (state.ManagedPolicyStringValues.TryGetValue(name, out var managed) &&
                     string.Equals(ReadPolicyString(name), managed, StringComparison.Ordinal))
            {
                TrySetPolicyString(name, null);
            }
        }
        state.PreviousPolicyStringValues.Clear();
        state.ManagedPolicyStringValues.Clear();

        // The folder policy is written back whenever it was captured, whatever its current value.
        if (state.CapturedAllowedWorkspaceFolders)
            TrySetPolicyString("allowedWorkspaceFolders", state.PreviousAllowedWorkspaceFolders);
        state.CapturedAllowedWorkspaceFolders = false;
        state.PreviousAllowedWorkspaceFolders = null;
    }

    /// <summary>
    /// Only access-denied errors are swallowed; any other exception from the store reaches the
    /// caller.
    /// </summary>
    private void TrySetPolicyDword(string name, int? value)
    {
        try
        {
            policies.SetDword(name, value);
        }
        catch (Exception ex) when (IsPolicyAccessDenied(ex))
        {
        }
    }

    private void TrySetPolicyString(string name, string? value)
    {
        try
        {
            policies.SetString(name, value);
        }
        catch (Exception ex) when (IsPolicyAccessDenied(ex))
        {
        }
    }

    /// <summary>
    /// Runs only when the file changed since the last write; each variable is restored only while
    /// it still holds its managed value.
    /// </summary>
    private void CleanClaudeSettings(PersistedState state)
    {
        if (!File.Exists(paths.ClaudeSettings))
            return;

        var root = LoadObject(paths.ClaudeSettings);
        if (root["env"] is JsonObject env)
        {
            foreach (var name in ManagedClaudeSettingsEnvironmentNames)
            {
                RestoreJsonValueIfManaged(
                    env, state.ManagedClaudeSettingsEnvironmentValues,
                    state.PreviousClaudeSettingsEnvironmentValues, name);
            }
            // An env block emptied by the restore is removed rather than left as an empty object.
            if (env.Count == 0)
                root.Remove("env");
        }

        if (!string.IsNullOrWhiteSpace(state.ManagedDefaultModel))
        {
            // The model key is removed only when it still equals the value written; a model chosen
            // by the user since is kept.
            if (string.Equals(root["model"]?.GetValue<string>(), state.ManagedDefaultModel, StringComparison.Ordinal))
                root.Remove("model");
        }

        SaveJson(paths.ClaudeSettings, root);
    }

    private void CleanClaudeConfig(PersistedState state, string? managedKey)
    {
        if (!File.Exists(paths.ClaudeConfig))
            return;

        var root = LoadObject(paths.ClaudeConfig);
        // The key recorded in state is preferred; the caller's current key covers state that has
        // no record of it.
        var managedPrimaryApiKey = state.ManagedClaudeConfigPrimaryApiKey ?? managedKey;
        if (!string.IsNullOrWhiteSpace(managedPrimaryApiKey) &&
            string.Equals(root["primaryApiKey"]?.GetValue<string>(), managedPrimaryApiKey, StringComparison.Ordinal))
        {
            root.Remove("primaryApiKey");
        }

        SaveJson(paths.ClaudeConfig, root);
    }

    private void CleanIdeSettings(PersistedState state, string path)
    {
        if (!File.Exists(path))
            return;

        var root = LoadObject(path);
        var original = LoadOriginalManagedObject(state, path);
        // Each setting is reverted only while it still holds the value written, true and "panel";
        // TryGetJsonValue keeps a wrong-typed value from throwing.
        if (TryGetJsonValue<bool>(root["claudeCode.disableLoginPrompt"], out var disableLoginPrompt) && disableLoginPrompt)
            RestoreOriginalIdeValue(root, original, "claudeCode.disableLoginPrompt");
        if (TryGetJsonValue<string>(root["claudeCode.preferredLocation"], out var preferredLocation) && preferredLocation == "panel")
            RestoreOriginalIdeValue(root, original, "claudeCode.preferredLocation");
        // Per-path records are preferred; the flat dictionaries cover state that has no per-path
        // entry.
        var managedValues = state.ManagedIdeEnvironmentValuesByPath.GetValueOrDefault(path)
            ?? state.ManagedIdeEnvironmentValues;
        var previousValues = state.PreviousIdeEnvironmentValuesByPath.GetValueOrDefault(path)
            ?? state.PreviousIdeEnvironmentValues;
        if (root["claudeCode.environmentVariables"] is JsonArray variables)
        {
            // Drops entries whose name and exact value match a managed record, and drops
            // non-object items because of OfType. A user-edited base URL entry is kept.
            var cleaned = variables.OfType<JsonObject>()
                .Where(item => !IsManagedIdeEnvironmentValue(managedValues, item))
                .Select(item => item.DeepClone())
                .ToList();
            // A previous value is re-added only if non-blank and no entry of that name remains.
            // Example: a user's base URL X was replaced by the gateway's, so removing the gateway
            // entry re-adds X.
            foreach (var (name, value) in previousValues)
            {
                if (!string.IsNullOrWhiteSpace(value) &&
                    !cleaned.OfType<JsonObject>().Any(item => string.Equals(item["name"]?.GetValue<string>(), name, StringComparison.OrdinalIgnoreCase)))
                    cleaned.Add(new JsonObject { ["name"] = name, ["value"] = value });
            }
            if (cleaned.Count == 0)
                root.Remove("claudeCode.environmentVariables");
            else
                root["claudeCode.environmentVariables"] = new JsonArray(cleaned.ToArray());
        }

        SaveJson(path, root);
    }

    private static void RestoreOriginalIdeValue(JsonObject root, JsonObject? original, string name)
    {
        // The original backup's value is restored when present; otherwise the key is removed.
        var originalValue = original?[name];
        if (originalValue is not null)
            root[name] = originalValue.DeepClone();
        else
            root.Remove(name);
    }

    /// <summary>
    /// Name lookup is case-insensitive through the dictionary; value comparison is ordinal. An
    /// entry with a null value does not match an empty managed value.
    /// </summary>
    private static bool IsManagedIdeEnvironmentValue(Dictionary<string, string?> managedValues, JsonObject item)
    {
        var name = item["name"]?.GetValue<string>() ?? string.Empty;
        if (!managedValues.TryGetValue(name, out var managedValue))
            return false;

        return string.Equals(item["value"]?.GetValue<string>(), managedValue, StringComparison.Ordinal);
    }

    /// <summary>
    /// Example: API key managed as empty and absent now counts as managed, so a previous value abc
    /// is written back; if the user set it to def since, nothing changes.
    /// </summary>
    private static void RestoreJsonValueIfManaged(
        JsonObject env, Dictionary<string, string?> managedValues, Dictionary<string, string?> previousValues, string name)
    {
        if (!managedValues.TryGetValue(name, out var managedValue))
            return;

        var currentValue = env[name]?.GetValue<string>();
        var currentIsManaged = managedValue.Length == 0 && currentValue is null ||
            string.Equals(currentValue, managedValue, StringComparison.Ordinal);
        if (!currentIsManaged)
            return;

        if (previousValues.TryGetValue(name, out var previousValue) && previousValue is not null)
            env[name] = previousValue;
        else
            env.Remove(name);
    }

    /// <summary>
    /// Removes without restoring anything; used where no previous values were recorded.
    /// </summary>
    private static void RemoveJsonValueIfManaged(
        JsonObject env, Dictionary<string, string?> managedValues, string name)
    {
        if (!managedValues.TryGetValue(name, out var managedValue))
            return;
        if (string.Equals(env[name]?.GetValue<string>(), managedValue, StringComparison.Ordinal))
            env.Remove(name);
    }

    /// <summary>
    /// Returns false for a missing node or a value of the wrong JSON type. Example: the string
    /// "true" read as bool gives false instead of throwing.
    /// </summary>
    private static bool TryGetJsonValue<T>(JsonNode? node, out T? value)
    {
        try
        {
            value = node is null
                ? default
                : node.GetValue<T>();
            return node is not null;
        }
        catch (InvalidOperationException)
        {
            value = default;
            return false;
        }
        catch (FormatException)
        {
            value = default;
            return false;
        }
    }

    private void CleanDesktopConfiguration(PersistedState state)
    {
        if (!File.Exists(paths.ClaudeDesktopConfig))
            return;

        var root = LoadObject(paths.ClaudeDesktopConfig);
        if (root["env"] is JsonObject env)
        {
            // Plain variables are removed only while they still equal the managed values; the
            // headers variable follows separately.
            foreach (var name in ManagedDesktopConfigEnvironmentNames.Where(name => name != "ANTHROPIC_CUSTOM_HEADERS"))
                RemoveJsonValueIfManaged(env, state.ManagedDesktopConfigEnvironmentValues, name);
            var currentHeaders = env["ANTHROPIC_CUSTOM_HEADERS"]?.GetValue<string>();
            if (currentHeaders is not null)
            {
                var managedHeaders = state.ManagedDesktopConfigEnvironmentValues.GetValueOrDefault("ANTHROPIC_CUSTOM_HEADERS");
                var currentKey = ReadCustomHeader(currentHeaders, "x-api-key");
                var expectedKey = ReadCustomHeader(managedHeaders, "x-api-key");
                // Only the x-api-key line is removed, and only if its value equals the managed
                // one; other header lines stay, and the variable is removed once none remain.
                if (!string.IsNullOrWhiteSpace(currentKey) && string.Equals(currentKey, expectedKey, StringComparison.Ordinal))
                {
                    var remaining = RemoveCustomHeader(currentHeaders, "x-api-key");
                    if (remaining is null)
                        env.Remove("ANTHROPIC_CUSTOM_HEADERS");
                    else
                        env["ANTHROPIC_CUSTOM_HEADERS"] = remaining;
                }
            }
            if (env.Count == 0)
                root.Remove("env");
        }

        SaveJson(paths.ClaudeDesktopConfig, root);
    }

    /// <summary>
    /// A second registration of the same path only takes a rolling backup, so the first original
    /// backup and ExistedBefore flag remain the restore target.
    /// </summary>
    private void RegisterManagedFile(PersistedState state, string path)
    {
        if (state.ManagedFiles.ContainsKey(path))
        {
            BackupRolling(path);
            return;
        }

        var exists = File.Exists(path);
        string? backupPath = null;
        if (exists)
        {
            Directory.CreateDirectory(paths.BackupRoot);
            // Millisecond timestamps and sanitised file names keep backups of different files and
            // runs apart.
            backupPath = Path.Combine(paths.BackupRoot, $"original-{SanitizeFileName(path)}-{DateTime.Now:yyyyMMdd-HHmmssfff}.bak");
            File.Copy(path, backupPath, overwrite: true);
        }

        state.ManagedFiles[path] = new ManagedFileState
        {
            ExistedBefore = exists,
            OriginalBackupPath = backupPath
        };
        // Saved before the caller writes the file, so a crash after the write still leaves a
        // record of the file and its original.
        _states.Save(state);
    }

    /// <summary>
    /// Precondition: the path must already be registered, since the ManagedFiles indexer throws for
    /// an unknown key.
    /// </summary>
    private void SaveManagedJson(PersistedState state, string path, JsonObject root)
    {
        SaveJson(path, root);
        state.ManagedFiles[path].ManagedSha256 = ComputeHash(path);
        _states.Save(state);
    }

    private void RestoreOrCleanManagedFile(PersistedState state, string path, Action clean)
    {
        if (!state.ManagedFiles.TryGetValue(path, out var managed))
            return;

        // A missing file with no recorded hash compares equal, null to null, and takes the
        // unchanged branch; a missing file with a hash goes to clean, which returns early.
        var currentHash = File.Exists(path) ? ComputeHash(path) : null;
        var unchanged = string.Equals(currentHash, managed.ManagedSha256, StringComparison.OrdinalIgnoreCase);
        if (unchanged)
        {
            // Whole-file restore copies the original back only if the file existed before and its
            // backup is still on disk; otherwise the file is deleted.
            if (managed.ExistedBefore && !string.IsNullOrWhiteSpace(managed.OriginalBackupPath) && File.Exists(managed.OriginalBackupPath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.Copy(managed.OriginalBackupPath, path, overwrite: true);
            }
            else if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        else
        {
            clean();
        }

        // The record is dropped after either path, so a later apply registers the file afresh and
        // takes a new original backup.
        state.ManagedFiles.Remove(path);
    }

    private void BackupRolling(string path)
    {
        if (!File.Exists(path))
            return;

        Directory.CreateDirectory(paths.BackupRoot);
        var backup = Path.Combine(paths.BackupRoot, $"update-{SanitizeFileName(path)}-{DateTime.Now:yyyyMMdd-HHmmssfff}.bak");
        File.Copy(path, backup, overwrite: true);
    }

    private static JsonObject LoadObject(string path)
    {
        // A missing or zero-length file yields an empty object, so writers start fresh and readers
        // see no keys.
        if (!File.Exists(path) || new FileInfo(path).Length == 0)
            return [];

        try
        {
            // Comments and trailing commas are accepted; a parse error or a non-object root
            // becomes InvalidDataException naming the path.
            var options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
            return JsonNode.Parse(File.ReadAllText(path), documentOptions: options) as JsonObject
                ?? throw new InvalidDataException("A raiz do arquivo não é um objeto JSON.");
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException)
        {
            throw new InvalidDataException($"Não foi possível editar o JSON com segurança: {path}", ex);
        }
    }

    private static void SaveJson(string path, JsonObject root)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Written to a temporary file first and then moved over the target with overwrite.
        var temporary = path + ".gateway.tmp";
        File.WriteAllText(temporary, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        // On non-Windows systems the temporary file is limited to owner read and write before the
        // move, so the final file carries those permissions.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(temporary, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(temporary, path, overwrite: true);
    }

    private static string ValidateApiKey(string? value)
    {
        var apiKey = (value ?? string.Empty).Trim();
        // The trimmed key must be at least 20 characters with no whitespace inside. Example: a
        // 19-character key, or a key with an inner space, throws.
        if (apiKey.Length < 20 || apiKey.Any(char.IsWhiteSpace))
            throw new ArgumentException("Informe uma chave de API válida.");
        return apiKey;
    }

    private static string ComputeHash(string path)
    {
        using var stream = File.OpenRead(path);
        // Uppercase hex; RestoreOrCleanManagedFile compares hashes ignoring case.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Only the file name part is used, with each invalid character replaced by an underscore.
    /// </summary>
    private static string SanitizeFileName(string path) =>
        string.Concat(Path.GetFileName(path).Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));

    private static string? ReadCustomHeader(string? current, string name)
    {
        // Returns the first matching line with a non-blank value. Example: "other: v" and
        // "X-Api-Key: k1" give k1; a line starting with a colon is skipped.
        foreach (var line in ParseCustomHeaderLines(current))
        {
            var separator = line.IndexOf(':');
            if (separator <= 0)
                continue;

            var headerName = line[..separator].Trim();
            if (!headerName.Equals(name, StringComparison.OrdinalIgnoreCase))
                continue;

            var value = line[(separator + 1)..].Trim();
            if (!string.IsNullOrWhiteSpace(value))
                return value;
        }

        return null;
    }

    private static string UpsertCustomHeader(string? current, string name, string value)
    {
        // Every line with that name is dropped and one new line appended at the end. Example: "a:
        // 1" and "x-api-key: old" become "a: 1" then "x-api-key: new", joined by the platform
        // newline.
        var lines = ParseCustomHeaderLines(current)
            .Where(line => !HeaderNameEquals(line, name))
            .ToList();
        lines.Add($"{name}: {value}");
        return string.Join(Environment.NewLine, lines);
    }

    private static string? RemoveCustomHeader(string? current, string name)
    {
        var remaining = ParseCustomHeaderLines(current)
            .Where(line => !HeaderNameEquals(line, name))
            .ToArray();
        // Returns null when no lines remain, which lets callers remove or clear the variable.
        return remaining.Length == 0 ? null : string.Join(Environment.NewLine, remaining);
    }

    /// <summary>
    /// Splits on CR and LF, trims, drops empty lines, and discards lines without a colon, so those
    /// lines are lost when a value is rebuilt.
    /// </summary>
    private static IEnumerable<string> ParseCustomHeaderLines(string? current) =>
        (current ?? string.Empty)
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => line.Contains(':'));

    private static bool HeaderNameEquals(string line, string name)
    {
        var separator = line.IndexOf(':');
        return separator > 0 && line[..separator].Trim().Equals(name, StringComparison.OrdinalIgnoreCase);
    }

    private void RestoreClaudeCodeConfiguration(PersistedState state, string? currentKey)
    {
        // Files are restored first, while the managed and previous records they rely on are still
        // present; the records are cleared afterwards.
        RestoreOrCleanManagedFile(state, paths.ClaudeSettings, () => CleanClaudeSettings(state));
        RestoreOrCleanManagedFile(state, paths.ClaudeConfig, () => CleanClaudeConfig(state, currentKey));
        RestoreVsCodeConfiguration(state);
        RestoreAntigravityConfiguration(state);
        RestoreCursorConfiguration(state);
        RestoreOAuthCredentials(state);
        state.ManagedClaudeSettingsEnvironmentValues.Clear();
        state.PreviousClaudeSettingsEnvironmentValues.Clear();
        state.ManagedIdeEnvironmentValues.Clear();
        state.PreviousIdeEnvironmentValues.Clear();
        state.ManagedIdeEnvironmentValuesByPath.Clear();
        state.PreviousIdeEnvironmentValuesByPath.Clear();
        state.ManagedClaudeConfigPrimaryApiKey = null;
        state.ManagedDefaultModel = null;
    }

    private void RestoreIdeConfiguration(PersistedState state, string path)
    {
        RestoreOrCleanManagedFile(state, path, () => CleanIdeSettings(state, path));
        // Per-path records are removed with the file so a later apply captures fresh previous
        // values for this path.
        state.ManagedIdeEnvironmentValuesByPath.Remove(path);
        state.PreviousIdeEnvironmentValuesByPath.Remove(path);
    }

    private void RestoreAntigravityConfiguration(PersistedState state)
    {
        // Current profile paths plus any still-registered settings.json under the same folder, so
        // profiles deleted since the apply are still restored; ToArray is needed because restoring
        // removes keys from ManagedFiles during the loop.
        foreach (var path in GetIdeSettingsPaths(paths.AntigravitySettingsPath)
            .Concat(state.ManagedFiles.Keys.Where(IsAntigravitySettingsPath))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray())
        {
            RestoreIdeConfiguration(state, path);
        }
    }

    private void RestoreVsCodeConfiguration(PersistedState state)
    {
        foreach (var path in GetIdeSettingsPaths(paths.VsCodeSettings)
            .Concat(state.ManagedFiles.Keys.Where(IsVsCodeSettingsPath))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray())
        {
            RestoreIdeConfiguration(state, path);
        }
    }

    /// <summary>
    /// Matches any settings.json under the primary settings folder, case-insensitively; the
    /// trailing separator keeps a sibling folder sharing the same prefix from matching.
    /// </summary>
    private bool IsVsCodeSettingsPath(string path) =>
        path.StartsWith(Path.GetDirectoryName(paths.VsCodeSettings)! + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(Path.GetFileName(path), "settings.json", StringComparison.OrdinalIgnoreCase);

    private void RestoreCursorConfiguration(PersistedState state)
    {
        foreach (var path in GetIdeSettingsPaths(paths.CursorSettingsPath)
            .Concat(state.ManagedFiles.Keys.Where(IsCursorSettingsPath))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray())
        {
            RestoreIdeConfiguration(state, path);
        }
    }

    private bool IsCursorSettingsPath(string path) =>
        path.StartsWith(Path.GetDirectoryName(paths.CursorSettingsPath)! + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(Path.GetFileName(path), "settings.json", StringComparison.OrdinalIgnoreCase);

    private bool IsAntigravitySettingsPath(string path) =>
        path.StartsWith(Path.GetDirectoryName(paths.AntigravitySettingsPath)! + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(Path.GetFileName(path), "settings.json", StringComparison.OrdinalIgnoreCase);

    private static IReadOnlyList<string> GetIdeSettingsPaths(string primaryPath)
    {
        // The primary path is always listed first. A settings.json path is added for each
        // subfolder of the sibling profiles folder whether the file exists or not.
        var result = new List<string> { primaryPath };
        var profilesDirectory = Path.Combine(Path.GetDirectoryName(primaryPath)!, "profiles");
        if (Directory.Exists(profilesDirectory))
        {
            result.AddRange(Directory.EnumerateDirectories(profilesDirectory)
                .Select(directory => Path.Combine(directory, "settings.json")));
        }
        return result;
    }

    private void RestoreDesktopConfiguration(PersistedState state)
    {
        RestoreOrCleanManagedFile(state, paths.ClaudeDesktopConfig, () => CleanDesktopConfiguration(state));
        // Cleared after the file step so CleanDesktopConfiguration still sees the managed values.
        state.ManagedDesktopConfigEnvironmentValues.Clear();
    }

    private void RestoreLegacyDesktopState(PersistedState state, string managedBaseUrl)
    {
        // Each older mechanism is undone only when state shows it was used: recorded environment
        // values, a registered desktop config file, or any policy record.
        if (state.PreviousEnvironmentValues.Count > 0 || state.ManagedEnvironmentValues.Count > 0)
            RestoreDesktopEnvironment(state, managedBaseUrl);

        if (state.ManagedFiles.ContainsKey(paths.ClaudeDesktopConfig))
            RestoreDesktopConfiguration(state);

        if (state.PreviousPolicyValues.Count > 0 || state.ManagedPolicyValues.Count > 0 ||
            state.PreviousPolicyStringValues.Count > 0 || state.ManagedPolicyStringValues.Count > 0 ||
            state.CapturedAllowedWorkspaceFolders)
            RestorePolicies(state);
    }

    private void RestoreLegacyClaudeCodeState(PersistedState state, string? currentKey)
    {
        // Only the config file and credentials are undone; the settings file stays registered for
        // the upcoming rewrite.
        if (state.ManagedFiles.ContainsKey(paths.ClaudeConfig))
            RestoreOrCleanManagedFile(state, paths.ClaudeConfig, () => CleanClaudeConfig(state, currentKey));
        RestoreOAuthCredentials(state);
        state.ManagedClaudeConfigPrimaryApiKey = null;
    }

    /// <summary>
    /// The headers variable is rebuilt from the current environment value, so other header lines
    /// are kept and only x-api-key is replaced.
    /// </summary>
    private void ApplyDesktopEnvironment(PersistedState state, string baseUrl, string apiKey)
    {
        SetManagedEnvironmentValue(state, "ANTHROPIC_BASE_URL", baseUrl);
        SetManagedEnvironmentValue(state, "ANTHROPIC_AUTH_TOKEN", apiKey);
        SetManagedEnvironmentValue(state, "ANTHROPIC_API_KEY", apiKey);
        SetManagedEnvironmentValue(
            state, "ANTHROPIC_CUSTOM_HEADERS",
            UpsertCustomHeader(environment.Get("ANTHROPIC_CUSTOM_HEADERS"), "x-api-key", apiKey));
    }

    private void SetManagedEnvironmentValue(PersistedState state, string name, string value)
    {
        // The first value seen is kept as previous, so re-applying does not record the gateway's
        // own values as the user's.
        if (!state.PreviousEnvironmentValues.ContainsKey(name))
            state.PreviousEnvironmentValues[name] = environment.Get(name);

        state.ManagedEnvironmentValues[name] = value;
        environment.Set(name, value);
    }

    private void RestoreDesktopEnvironment(PersistedState state, string managedBaseUrl)
    {
        // With no records at all, the only evidence of an earlier apply is a base URL variable
        // matching managedBaseUrl, which RemoveLegacyDesktopEnvironment checks.
        if (state.PreviousEnvironmentValues.Count == 0 && state.ManagedEnvironmentValues.Count == 0)
        {
            RemoveLegacyDesktopEnvironment(managedBaseUrl);
            return;
        }

        foreach (var name in ManagedDesktopEnvironmentNames.Where(name => name != "ANTHROPIC_CUSTOM_HEADERS"))
        {
            state.ManagedEnvironmentValues.TryGetValue(name, out var managedValue);
            state.PreviousEnvironmentValues.TryGetValue(name, out var previousValue);
            // A variable is reset to its previous value, possibly null, only if it still equals
            // the managed value; one changed by the user since is left.
            if (managedValue is not null && string.Equals(environment.Get(name), managedValue, StringComparison.Ordinal))
                environment.Set(name, previousValue);
        }
        RestoreCustomHeadersEnvironment(state);
        state.PreviousEnvironmentValues.Clear();
        state.ManagedEnvironmentValues.Clear();
    }

    /// <summary>
    /// Example: managed "a: 1" with "x-api-key: k", current "a: 2" with "x-api-key: k", previous
    /// key p. Whole values differ, keys match, so the result is "a: 2" with "x-api-key: p".
    /// </summary>
    private void RestoreCustomHeadersEnvironment(PersistedState state)
    {
        state.ManagedEnvironmentValues.TryGetValue("ANTHROPIC_CUSTOM_HEADERS", out var managedValue);
        state.PreviousEnvironmentValues.TryGetValue("ANTHROPIC_CUSTOM_HEADERS", out var previousValue);
        var currentValue = environment.Get("ANTHROPIC_CUSTOM_HEADERS");
        if (managedValue is not null && string.Equals(currentValue, managedValue, StringComparison.Ordinal))
        {
            environment.Set("ANTHROPIC_CUSTOM_HEADERS", previousValue);
            return;
        }

        var currentKey = ReadCustomHeader(currentValue, "x-api-key");
        var managedKey = ReadCustomHeader(managedValue, "x-api-key");
        // If the current or managed value has no x-api-key line, or the keys differ, the variable
        // is left untouched.
        if (currentKey is null || managedKey is null || !string.Equals(currentKey, managedKey, StringComparison.Ordinal))
            return;

        var cleaned = RemoveCustomHeader(currentValue, "x-api-key");
        var previousKey = ReadCustomHeader(previousValue, "x-api-key");
        if (!string.IsNullOrWhiteSpace(previousKey))
            cleaned = UpsertCustomHeader(cleaned, "x-api-key", previousKey);
        environment.Set("ANTHROPIC_CUSTOM_HEADERS", cleaned);
    }

    private void RemoveLegacyDesktopEnvironment(string managedBaseUrl)
    {
        // URLs are compared without trailing slashes and ignoring case, so a stored value with an
        // extra final slash still matches.
        if (!string.Equals(environment.Get("ANTHROPIC_BASE_URL")?.TrimEnd('/'), managedBaseUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            return;

        foreach (var name in ManagedDesktopEnvironmentNames.Where(name => name != "ANTHROPIC_CUSTOM_HEADERS"))
            environment.Set(name, null);
        // The headers variable keeps its other lines; if only x-api-key was there,
        // RemoveCustomHeader returns null and the variable is cleared.
        environment.Set("ANTHROPIC_CUSTOM_HEADERS", RemoveCustomHeader(environment.Get("ANTHROPIC_CUSTOM_HEADERS"), "x-api-key"));
    }

    private bool IsClaudeSettingsConfigured(string expectedBaseUrl)
    {
        try
        {
            var root = LoadObject(paths.ClaudeSettings);
            if (root["env"] is not JsonObject env)
                return false;

            // Requires the saved URL, a non-blank token, no API key variable and discovery set to
            // "1", matching what UpdateClaudeSettings writes; any read error yields false.
            return string.Equals(env["ANTHROPIC_BASE_URL"]?.GetValue<string>()?.TrimEnd('/'), expectedBaseUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)
                   && !string.IsNullOrWhiteSpace(env["ANTHROPIC_AUTH_TOKEN"]?.GetValue<string>())
                   && string.IsNullOrWhiteSpace(env["ANTHROPIC_API_KEY"]?.GetValue<string>())
                   && string.Equals(env["CLAUDE_CODE_ENABLE_GATEWAY_MODEL_DISCOVERY"]?.GetValue<string>(), "1", StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    private static bool IsIdeSettingsConfigured(string path, string expectedBaseUrl, string? expectedApiKey)
    {
        if (!Directory.Exists(Path.GetDirectoryName(path)))
            return false;

        try
        {
            var root = LoadObject(path);
            if (root["claudeCode.environmentVariables"] is not JsonArray variables)
                return false;

            // Reads the first entry with a matching name, case-insensitively, and null if none
            // exists.
            string? ReadValue(string name) =>
                variables.OfType<JsonObject>()
                    .FirstOrDefault(item => string.Equals(item["name"]?.GetValue<string>(), name, StringComparison.OrdinalIgnoreCase))
                    ?["value"]?.GetValue<string>();

            // Fails when the expected key is blank, so an unconfigured settings file makes every
            // IDE target read as not configured.
            return string.Equals(ReadValue("ANTHROPIC_BASE_URL")?.TrimEnd('/'), expectedBaseUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)
                   && !string.IsNullOrWhiteSpace(expectedApiKey)
                   && string.Equals(ReadValue("ANTHROPIC_AUTH_TOKEN"), expectedApiKey, StringComparison.Ordinal)
                   && string.IsNullOrWhiteSpace(ReadValue("ANTHROPIC_API_KEY"));
        }
        catch
        {
            return false;
        }
    }

    private (string? BaseUrl, string? ApiKey) ReadClaudeSettingsConnection()
    {
        try
        {
            var root = LoadObject(paths.ClaudeSettings);
            if (root["env"] is not JsonObject env)
                return (null, null);

            return (
                env["ANTHROPIC_BASE_URL"]?.GetValue<string>(),
                env["ANTHROPIC_AUTH_TOKEN"]?.GetValue<string>() ?? env["ANTHROPIC_API_KEY"]?.GetValue<string>());
        }
        catch
        {
            return (null, null);
        }
    }

    private (string? BaseUrl, string? ApiKey) ReadDesktopConfigConnection()
    {
        try
        {
            var root = LoadObject(paths.ClaudeDesktopConfig);
            if (root["env"] is not JsonObject env)
                return (null, null);

            return (
                env["ANTHROPIC_BASE_URL"]?.GetValue<string>(),
                ReadCustomHeader(env["ANTHROPIC_CUSTOM_HEADERS"]?.GetValue<string>(), "x-api-key") ??
                    env["ANTHROPIC_AUTH_TOKEN"]?.GetValue<string>() ??
                    env["ANTHROPIC_API_KEY"]?.GetValue<string>());
        }
        catch
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Values from the currently applied local profile; DeploymentModeEnabled is true when no
    /// deployment mode file is in use.
    /// </summary>
    private sealed record DesktopLocalConnection(
        string? Provider,
        string? BaseUrl,
        string? ApiKey,
        string? CredentialKind,
        string? AuthScheme,
        bool DeploymentModeEnabled,
        bool DeveloperModeEnabled,
        bool FolderAccessEnabled);

    private DesktopLocalConnection ReadDesktopLocalConnection()
    {
        try
        {
            var metadata = LoadObject(paths.DesktopLocalMetadataPath);
            var appliedId = metadata["appliedId"]?.GetValue<string>();
            // The applied id must be a hyphenated GUID in "D" format; otherwise every field is
            // empty or false, as on any read error.
            if (!Guid.TryParseExact(appliedId, "D", out _))
                return new DesktopLocalConnection(null, null, null, null, null, false, false, false);

            // The profile is located by the applied id beside the metadata file, so whichever
            // profile is applied is read, not only the gateway one.
            var profilePath = Path.Combine(Path.GetDirectoryName(paths.DesktopLocalMetadataPath)!, appliedId + ".json");
            var profile = LoadObject(profilePath);
            var deploymentModeEnabled = true;
            if (paths.UsesDesktopDeploymentModeFile)
            {
                var deployment = LoadObject(paths.DesktopDeploymentConfigPath);
                deploymentModeEnabled = string.Equals(
                    deployment["deploymentMode"]?.GetValue<string>(), "3p",
                    StringComparison.OrdinalIgnoreCase);
            }
            // Both flags must be real JSON booleans set to true; a string "true" counts as off.
            var developerModeEnabled =
                TryGetJsonValue<bool>(profile["isLocalDevMcpEnabled"], out var localDevMcp) && localDevMcp &&
                TryGetJsonValue<bool>(profile["isClaudeCodeForDesktopEnabled"], out var claudeCodeDesktop) &&
                claudeCodeDesktop;
            var folderAccessEnabled = profile["allowedWorkspaceFolders"] is JsonArray folders && folders.Count > 0;
            return new DesktopLocalConnection(
                profile["inferenceProvider"]?.GetValue<string>(),
                profile["inferenceGatewayBaseUrl"]?.GetValue<string>(),
                profile["inferenceGatewayApiKey"]?.GetValue<string>(),
                profile["inferenceCredentialKind"]?.GetValue<string>(),
                profile["inferenceGatewayAuthScheme"]?.GetValue<string>(),
                deploymentModeEnabled,
                developerModeEnabled,
                folderAccessEnabled);
        }
        catch
        {
            return new DesktopLocalConnection(null, null, null, null, null, false, false, false);
        }
    }

    /// <summary>
    /// Retorna true quando o perfil 3P gerenciado (Desktop via arquivo de
    /// configuracao local de usuario) esta configurado e aponta para
    /// <paramref name="expectedBaseUrl"/>.
    /// </summary>
    private bool IsDesktopLocalConfigured(string expectedBaseUrl)
    {
        var local = ReadDesktopLocalConnection();
        // Every field must match what ApplyDesktopLocalConfiguration writes; the key is only
        // checked for being non-blank, not compared with any stored key.
        return local.DeploymentModeEnabled
            && string.Equals(local.Provider, "gateway", StringComparison.OrdinalIgnoreCase)
            && string.Equals(local.CredentialKind, "static", StringComparison.OrdinalIgnoreCase)
            && string.Equals(local.BaseUrl?.TrimEnd('/'), expectedBaseUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(local.ApiKey)
            && string.Equals(local.AuthScheme, "bearer", StringComparison.OrdinalIgnoreCase);
    }

    private bool IsDesktopPolicyConfigured(string expectedBaseUrl)
    {
        // The same checks as the local profile, read from the policy store; an access-denied read
        // yields null and fails the match.
        return string.Equals(ReadPolicyString("inferenceProvider"), "gateway", StringComparison.OrdinalIgnoreCase) &&
               string.Equals(ReadPolicyString("inferenceCredentialKind"), "static", StringComparison.OrdinalIgnoreCase) &&
               string.Equals(ReadPolicyString("inferenceGatewayBaseUrl")?.TrimEnd('/'), expectedBaseUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase) &&
               !string.IsNullOrWhiteSpace(ReadPolicyString("inferenceGatewayApiKey")) &&
               string.Equals(ReadPolicyString("inferenceGatewayAuthScheme"), "bearer", StringComparison.OrdinalIgnoreCase);
    }

    private int? ReadPolicyDword(string name)
    {
        try
        {
            // Access-denied errors return null, which Inspect treats as unset; any other exception
            // propagates.
            return policies.GetDword(name);
        }
        catch (Exception ex) when (IsPolicyAccessDenied(ex))
        {
            return null;
        }
    }

    private string? ReadPolicyString(string name)
    {
        try
        {
            return policies.GetString(name);
        }
        catch (Exception ex) when (IsPolicyAccessDenied(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// Groups the two exception types that the policy read and write helpers treat as a refused
    /// access.
    /// </summary>
    private static bool IsPolicyAccessDenied(Exception ex) =>
        ex is UnauthorizedAccessException or System.Security.SecurityException;
}
