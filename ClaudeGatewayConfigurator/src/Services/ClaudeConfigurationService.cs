/*
 * Points several local client configurations at an inference gateway, inspects them, and later
 * undoes the changes without overwriting edits the user made in the meantime. The configurations
 * are the desktop app's local profile, metadata and deployment-mode JSON, the ClaudeSettings file,
 * the IDE settings.json files under VsCodeSettings, AntigravitySettingsPath and
 * CursorSettingsPath, the policy store and user environment variables. Every change is recorded in
 * a PersistedState loaded from and saved through StateRepository: a backup of each file's
 * original, a SHA-256 of the content last written, and the value written and the prior value for
 * each key. On restore, an unchanged file gets its backup back or is deleted, while a file edited
 * since is cleaned key by key, dropping only values that still equal what was written. ApplyAsync
 * first undoes earlier or deselected targets, then writes the selected ones, and rolls everything
 * back if any step throws.
 */
using ClaudeGatewayConfigurator.Models;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ClaudeGatewayConfigurator.Services;

/// <summary>
/// Each public operation loads PersistedState from _states afresh and saves it at the end, so the
/// only value kept on the instance between calls is LastHistoryImportResult.
/// </summary>
public sealed class ClaudeConfigurationService
{
    private readonly ConfigurationPaths _paths;
    private readonly IUserEnvironment _environment;
    private readonly IClaudePolicyStore _policies;
    /// <summary>
    /// Built here from paths.StateFile rather than injected, so every record of original backups,
    /// hashes and previous values lives in that one file.
    /// </summary>
    private readonly StateRepository _states;

    public ClaudeConfigurationService(ConfigurationPaths paths, IUserEnvironment environment, IClaudePolicyStore policies)
    {
        _paths = paths;
        _environment = environment;
        _policies = policies;
        _states = new StateRepository(paths.StateFile);
    }

    /// <summary>
    /// ApplyAsync resets this to null and sets it only when it runs the import inline;
    /// ImportHistoryAsync always replaces it.
    /// </summary>
    public HistoryImportResult? LastHistoryImportResult { get; private set; }

    /// <summary>
    /// Reads straight from the state file, so the result reflects the last Save by any operation.
    /// </summary>
    public PersistedState LoadState() => _states.Load();

    internal static bool IsKnownGatewayUrl(string? url, string? stateBaseUrl = null)
    {
        // Null, empty or whitespace-only input is never a gateway URL, even if stateBaseUrl is
        // also blank.
        if (string.IsNullOrWhiteSpace(url)) return false;
        var candidate = url.Trim().TrimEnd('/');
        if (candidate.EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
            candidate = candidate[..^3].TrimEnd('/');

        // A blank stateBaseUrl skips the state comparison, leaving the host list as the only test.
        if (!string.IsNullOrWhiteSpace(stateBaseUrl))
        {
            var stateUrl = stateBaseUrl.Trim().TrimEnd('/');
            if (stateUrl.EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
                stateUrl = stateUrl[..^3].TrimEnd('/');
            if (string.Equals(candidate, stateUrl, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        // Relative or malformed strings fail Uri.TryCreate and are rejected; the host comparison
        // ignores port, path and scheme.
        return Uri.TryCreate(candidate, UriKind.Absolute, out var uri) &&
               KnownGatewayHosts.Any(host => uri.Host.Equals(host, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Substring match over the whole text, case-insensitive, so a host named inside a longer
    /// string or as part of a longer host name also counts.
    /// </summary>
    internal static bool ContainsKnownGatewayHost(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        return KnownGatewayHosts.Any(host => text.Contains(host, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reports a conflict only when the policy store holds both a provider and a base URL, and that
    /// URL is neither a known gateway host nor equal to expectedBaseUrl. The conflict carries the
    /// trimmed URL and the display name, which may be null.
    /// </summary>
    public ExternalDesktopPolicyConflict? InspectExternalDesktopPolicyConflict(string? expectedBaseUrl)
    {
        // ReadPolicyString returns null when access is denied, so an unreadable policy store
        // yields no conflict.
        var provider = ReadPolicyString("inferenceProvider");
        var baseUrl = ReadPolicyString("inferenceGatewayBaseUrl");
        if (string.IsNullOrWhiteSpace(provider) || string.IsNullOrWhiteSpace(baseUrl))
            return null;

        return IsKnownGatewayUrl(baseUrl, expectedBaseUrl)
            ? null
            : new ExternalDesktopPolicyConflict(
                baseUrl.Trim(),
                ReadPolicyString("deploymentDisplayName"));
    }

    /// <summary>
    /// Writes null through TrySetPolicyString for the five gateway string names plus seven more
    /// display and feature names; access-denied failures are skipped name by name, so the remaining
    /// names are still attempted.
    /// </summary>
    public void ClearExternalDesktopPolicy()
    {
        var names = GatewayPolicyStringNames.Concat(new[]
        {
            "inferenceModels",
            "modelDiscoveryEnabled",
            "deploymentDisplayName",
            "toolSearchEnabled",
            "chatTabEnabled",
            "coworkTabEnabled",
            "isClaudeCodeForDesktopEnabled"
        });

        foreach (var name in names)
            TrySetPolicyString(name, null);
    }

    /// <summary>
    /// Builds a read-only snapshot from the state file, the settings file, the desktop local
    /// profile, the desktop config, the environment and the policy store. Nothing is written.
    /// </summary>
    public ConfigurationSnapshot Inspect()
    {
        var state = _states.Load();
        var settings = ReadClaudeSettingsConnection();
        var desktopLocal = ReadDesktopLocalConnection();
        var environmentBaseUrl = _environment.Get("ANTHROPIC_BASE_URL");
        // Environment values count only when ANTHROPIC_BASE_URL is a known gateway or the URL last
        // applied, so keys from an unrelated setup are never reported.
        var environmentMatches = IsKnownGatewayUrl(environmentBaseUrl, state.BaseUrl);
        // The x-api-key header is preferred over the bearer variables; both are null when the
        // environment URL does not match.
        var environmentApiKey = environmentMatches ? ReadCustomHeader(_environment.Get("ANTHROPIC_CUSTOM_HEADERS"), "x-api-key") : null;
        var environmentBearerKey = environmentMatches
            ? (_environment.Get("ANTHROPIC_AUTH_TOKEN") ?? _environment.Get("ANTHROPIC_API_KEY"))
            : null;
        var desktopConfig = ReadDesktopConfigConnection();
        var settingsConnectionMatches = IsKnownGatewayUrl(settings.BaseUrl, state.BaseUrl);
        var desktopLocalConnectionMatches = IsKnownGatewayUrl(desktopLocal.BaseUrl, state.BaseUrl);
        var desktopConfigConnectionMatches = IsKnownGatewayUrl(desktopConfig.BaseUrl, state.BaseUrl);
        // Base URL precedence: desktop local profile, then settings file, then environment, and
        // finally the URL stored in state when none of the live sources matches.
        var currentBaseUrl = desktopLocalConnectionMatches
            ? desktopLocal.BaseUrl
            : settingsConnectionMatches ? settings.BaseUrl : environmentMatches ? environmentBaseUrl : state.BaseUrl;
        // API key precedence follows the same order, with the desktop config file as last resort;
        // each source contributes only if its own base URL matched.
        var currentApiKey = (desktopLocalConnectionMatches ? desktopLocal.ApiKey : null) ??
                            (settingsConnectionMatches ? settings.ApiKey : null) ??
                            environmentApiKey ?? environmentBearerKey ?? (desktopConfigConnectionMatches ? desktopConfig.ApiKey : null);
        // The desktop counts as configured when either the policy store or the local profile holds
        // the full gateway setup for the state URL.
        var desktop = IsDesktopPolicyConfigured(state.BaseUrl) || IsDesktopLocalConfigured(state.BaseUrl);
        var settingsConfigured = IsClaudeSettingsConfigured(state.BaseUrl);
        // With no VS Code settings directory the VS Code flag reduces to settingsConfigured,
        // whereas Antigravity and Cursor below have no such shortcut and report false when their
        // directory is missing.
        var hasVsCode = Directory.Exists(Path.GetDirectoryName(_paths.VsCodeSettings));
        var vsCode = settingsConfigured && (!hasVsCode ||
            GetIdeSettingsPaths(_paths.VsCodeSettings).All(path =>
                IsIdeSettingsConfigured(path, state.BaseUrl, settings.ApiKey)));
        // Every path from GetIdeSettingsPaths, the primary file plus each profile's settings.json,
        // must check out, and the comparison key is the one read from the settings file.
        var antigravity = !_paths.Antigravity2AppOnly && settingsConfigured && GetIdeSettingsPaths(_paths.AntigravitySettingsPath).All(path =>
            IsIdeSettingsConfigured(path, state.BaseUrl, settings.ApiKey));
        var cursor = settingsConfigured && GetIdeSettingsPaths(_paths.CursorSettingsPath).All(path =>
            IsIdeSettingsConfigured(path, state.BaseUrl, settings.ApiKey));
        // && binds tighter than ||, so this is local profile developer mode OR both policy DWORDs
        // equal to 1.
        var developerMode = desktopLocal.DeveloperModeEnabled ||
                            ReadPolicyDword("isLocalDevMcpEnabled") == 1 &&
                            ReadPolicyDword("isClaudeCodeForDesktopEnabled") == 1;
        // Folder access counts when the local profile lists at least one folder or the policy
        // string is non-blank.
        var folderAccess = desktopLocal.FolderAccessEnabled || !string.IsNullOrWhiteSpace(ReadPolicyString("allowedWorkspaceFolders"));

        // Overall activation requires the state flag and, for each target enabled in state, that
        // target's live check; disabled targets do not affect the result.
        return new ConfigurationSnapshot(
            state.Activated && (!state.ClaudeDesktopEnabled || desktop) && (!state.ClaudeCodeEnabled || vsCode) && (!state.AntigravityEnabled || antigravity) && (!state.CursorEnabled || cursor),
            desktop,
            vsCode,
            antigravity,
            cursor,
            developerMode,
            folderAccess,
            state.WorkspaceFolders.Count,
            currentBaseUrl,
            currentApiKey);
    }

    /// <summary>
    /// Runs the synchronous import on the thread pool and stores the result so it is visible
    /// through LastHistoryImportResult afterwards.
    /// </summary>
    public async Task<HistoryImportResult> ImportHistoryAsync(string? sourceDirectory = null)
    {
        var result = await Task.Run(() => DesktopHistoryService.Import(_paths, sourceDirectory));
        LastHistoryImportResult = result;
        return result;
    }

    /// <summary>
    /// Runs synchronously and returns a completed Task, so validation and I/O exceptions surface
    /// directly from the call rather than through the returned Task.
    /// </summary>
    public Task ApplyAsync(GatewayConfiguration configuration, bool deferHistoryImport = false)
    {
        LastHistoryImportResult = null;
        var baseUrl = GatewayApiClient.NormalizeBaseUrl(configuration.BaseUrl);
        // Throws ArgumentException before any file, policy or state is touched.
        var apiKey = ValidateApiKey(configuration.ApiKey);
        // The Antigravity and Cursor checks run before the try block, so a missing IDE throws
        // without loading state or triggering rollback.
        if (configuration.AntigravityEnabled)
        {
            if (_paths.Antigravity2AppOnly)
            {
                throw new DirectoryNotFoundException(
                    "Apenas o Antigravity App (2.0) foi detectado. O Antigravity 2.0 não suporta " +
                    "provedores customizados nem extensões do VS Code; instale o Antigravity IDE " +
                    "para usar o Claude Code sem limite.");
            }

            var antigravityRoot = Path.GetDirectoryName(_paths.AntigravitySettingsPath)!;
            var antigravityInstallation = _paths.AntigravityInstallationPath;
            // Throws only when the settings directory is absent and the installation path is blank
            // or names neither an existing file nor an existing directory.
            if (!Directory.Exists(antigravityRoot) &&
                !(!string.IsNullOrWhiteSpace(antigravityInstallation) && (File.Exists(antigravityInstallation) || Directory.Exists(antigravityInstallation))))
            {
                throw new DirectoryNotFoundException("Antigravity IDE não encontrado. Instale ou abra o Antigravity IDE (editor baseado em VS Code) e tente novamente.");
            }

            // UpdateIdeSettings skips paths whose directory is missing, so the directory is
            // created here to make sure the primary settings file gets written.
            Directory.CreateDirectory(antigravityRoot);
        }

        if (configuration.CursorEnabled)
        {
            var cursorRoot = Path.GetDirectoryName(_paths.CursorSettingsPath)!;
            if (!Directory.Exists(cursorRoot))
            {
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                // Looks for Cursor.exe in the per-user Programs folder and in Program Files; the
                // settings directory is created only if one of them exists.
                var cursorInstalled = File.Exists(Path.Combine(localAppData, "Programs", "cursor", "Cursor.exe")) ||
                                      File.Exists(Path.Combine(programFiles, "cursor", "Cursor.exe"));
                if (!cursorInstalled)
                    throw new DirectoryNotFoundException("Cursor nao encontrado. Instale ou abra o Cursor e tente novamente.");

                Directory.CreateDirectory(cursorRoot);
            }
        }

        var state = _states.Load();
        var previousBaseUrl = state.BaseUrl;
        // Fallback key passed to CleanClaudeConfig, which removes primaryApiKey only when it
        // equals the recorded key or, when none is recorded, this one.
        var currentKey = _environment.Get("ANTHROPIC_AUTH_TOKEN") ??
                         _environment.Get("ANTHROPIC_API_KEY") ??
                         ReadClaudeSettingsConnection().ApiKey;
        try
        {
            // With the desktop off, the local profile is restored as well. With it on, only legacy
            // state is cleared, because ApplyDesktopLocalConfiguration rewrites the profile and
            // must keep the originally captured appliedId and deployment mode that
            // RestoreDesktopLocalConfiguration would reset.
            if (!configuration.ClaudeDesktopEnabled)
            {
                RestoreLegacyDesktopState(state, previousBaseUrl);
                RestoreDesktopLocalConfiguration(state);
            }
            else
            {
                RestoreLegacyDesktopState(state, previousBaseUrl);
            }

            // The settings file is shared by the CLI and all three IDE integrations, so it is kept
            // whenever any of them is selected.
            var needsClaudeCodeBaseline = configuration.ClaudeCodeEnabled ||
                                          configuration.AntigravityEnabled ||
                                          configuration.CursorEnabled;
            // With none selected, the full restore reverts the settings file, the config file,
            // credentials and every IDE family.
            if (!needsClaudeCodeBaseline)
                RestoreClaudeCodeConfiguration(state, currentKey);
            else
            {
                // Otherwise the settings file stays managed because UpdateClaudeSettings rewrites
                // it below; only the config key and credentials are reverted, plus each IDE family
                // not selected this time.
                RestoreLegacyClaudeCodeState(state, currentKey);
                if (!configuration.ClaudeCodeEnabled)
                    RestoreVsCodeConfiguration(state);
                if (!configuration.AntigravityEnabled)
                    RestoreAntigravityConfiguration(state);
                if (!configuration.CursorEnabled)
                    RestoreCursorConfiguration(state);
            }

            state.BaseUrl = baseUrl;
            // Blank becomes "auto", which UpdateClaudeSettings treats as "remove the model key"
            // rather than writing a value.
            state.DefaultModel = string.IsNullOrWhiteSpace(configuration.DefaultModel) ? "auto" : configuration.DefaultModel.Trim();
            state.ClaudeDesktopEnabled = configuration.ClaudeDesktopEnabled;
            state.DeveloperModeEnabled = configuration.DeveloperModeEnabled;
            state.ClaudeCodeEnabled = configuration.ClaudeCodeEnabled;
            state.AntigravityEnabled = configuration.AntigravityEnabled;
            state.CursorEnabled = configuration.CursorEnabled;
            state.FolderAccessEnabled = configuration.FolderAccessEnabled;
            state.ImportDesktopHistory = configuration.ImportDesktopHistory;
            // Keeps only folders that exist now and drops case-insensitive duplicates; for example
            // ["C:\A", "c:\a", "C:\Gone"] becomes ["C:\A"] when only C:\A exists.
            state.WorkspaceFolders = configuration.WorkspaceFolders.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            if (configuration.ClaudeDesktopEnabled)
            {
                // Registered here so its original is backed up before the history import runs;
                // ApplyDesktopLocalConfiguration registers it again, which then only takes a
                // rolling backup.
                if (_paths.UsesDesktopDeploymentModeFile)
                    RegisterManagedFile(state, _paths.DesktopDeploymentConfigPath);
                // The import runs inline inside the try block, so an import failure also triggers
                // the rollback.
                if (configuration.ImportDesktopHistory && !deferHistoryImport)
                    LastHistoryImportResult = DesktopHistoryService.Import(_paths, null);
                ApplyDesktopLocalConfiguration(state, baseUrl, apiKey);
            }

            if (needsClaudeCodeBaseline)
            {
                UpdateClaudeSettings(state, baseUrl, apiKey);
            }

            // Each family writes the primary settings file and every profile's settings.json under
            // its profiles folder.
            if (configuration.ClaudeCodeEnabled)
                foreach (var path in GetIdeSettingsPaths(_paths.VsCodeSettings))
                    UpdateIdeSettings(state, path, baseUrl, apiKey);

            if (configuration.AntigravityEnabled)
                foreach (var path in GetIdeSettingsPaths(_paths.AntigravitySettingsPath))
                    UpdateIdeSettings(state, path, baseUrl, apiKey);

            if (configuration.CursorEnabled)
                foreach (var path in GetIdeSettingsPaths(_paths.CursorSettingsPath))
                    UpdateIdeSettings(state, path, baseUrl, apiKey);

            // Called once after all writes, so one notification covers every change.
            _environment.BroadcastChange();

            // Activated and the timestamp are set and saved only after every write succeeded;
            // earlier saves from RegisterManagedFile and SaveManagedJson already hold the per-file
            // records.
            state.Activated = true;
            state.LastAppliedAt = DateTimeOffset.Now;
            _states.Save(state);
            return Task.CompletedTask;
        }
        catch
        {
            // The state passed in holds every file registered during this call, because
            // RegisterManagedFile saves immediately, so the rollback can restore those originals
            // before rethrowing.
            RollBackFailedApply(state, currentKey);
            throw;
        }
    }

    /// <summary>
    /// Reverts every target and the legacy records, then clears the enabled flags. BaseUrl,
    /// DefaultModel and WorkspaceFolders stay in state for the next apply.
    /// </summary>
    public Task DeactivateAsync()
    {
        var state = _states.Load();
        var currentKey = _environment.Get("ANTHROPIC_AUTH_TOKEN") ??
                         _environment.Get("ANTHROPIC_API_KEY") ??
                         ReadClaudeSettingsConnection().ApiKey;
        // Same guard as the rollback: environment variables are touched only when values were
        // recorded.
        if (state.PreviousEnvironmentValues.Count > 0 || state.ManagedEnvironmentValues.Count > 0)
            RestoreDesktopEnvironment(state, state.BaseUrl);
        RestoreDesktopConfiguration(state);
        RestoreDesktopLocalConfiguration(state);
        RestoreClaudeCodeConfiguration(state, currentKey);
        RestorePolicies(state);
        _environment.BroadcastChange();

        state.Activated = false;
        state.ClaudeDesktopEnabled = false;
        state.ClaudeCodeEnabled = false;
        state.AntigravityEnabled = false;
        state.CursorEnabled = false;
        state.LastAppliedAt = DateTimeOffset.Now;
        _states.Save(state);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Turns off one target and leaves the others in place. An unknown targetId changes nothing but
    /// still broadcasts and saves a new LastAppliedAt; Activated is never changed here.
    /// </summary>
    public Task DeactivateTargetAsync(string targetId)
    {
        var state = _states.Load();
        var currentKey = _environment.Get("ANTHROPIC_AUTH_TOKEN") ??
                         _environment.Get("ANTHROPIC_API_KEY") ??
                         ReadClaudeSettingsConnection().ApiKey;

        switch (targetId)
        {
            case "claudeDesktop":
                RestoreLegacyDesktopState(state, state.BaseUrl);
                RestoreDesktopLocalConfiguration(state);
                state.ClaudeDesktopEnabled = false;
                break;

            case "claudeCode":
                RestoreVsCodeConfiguration(state);
                state.ClaudeCodeEnabled = false;
                // The shared settings file and config key are reverted only when no other IDE
                // target still relies on them.
                if (!state.CursorEnabled && !state.AntigravityEnabled)
                    RestoreClaudeCodeRuntimeOnly(state, currentKey);
                break;

            case "cursor":
                RestoreCursorConfiguration(state);
                state.CursorEnabled = false;
                if (!state.ClaudeCodeEnabled && !state.AntigravityEnabled)
                    RestoreClaudeCodeRuntimeOnly(state, currentKey);
                break;

            case "antigravity":
                RestoreAntigravityConfiguration(state);
                state.AntigravityEnabled = false;
                if (!state.ClaudeCodeEnabled && !state.CursorEnabled)
                    RestoreClaudeCodeRuntimeOnly(state, currentKey);
                break;
        }

        _environment.BroadcastChange();
        state.LastAppliedAt = DateTimeOffset.Now;
        _states.Save(state);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Same steps as RestoreClaudeCodeConfiguration minus the IDE families and their per-path
    /// records, so other IDE integrations keep their settings.
    /// </summary>
    private void RestoreClaudeCodeRuntimeOnly(PersistedState state, string? currentKey)
    {
        // Read before RestoreOrCleanManagedFile removes the entry; an unmanaged file gets the
        // orphan cleanup instead.
        var settingsManaged = state.ManagedFiles.ContainsKey(_paths.ClaudeSettings);
        RestoreOrCleanManagedFile(state, _paths.ClaudeSettings, () => CleanClaudeSettings(state));
        if (!settingsManaged)
            CleanOrphanedClaudeSettings(state.BaseUrl);
        RestoreOrCleanManagedFile(state, _paths.ClaudeConfig, () => CleanClaudeConfig(state, currentKey));
        RestoreOAuthCredentials(state);
        state.ManagedClaudeSettingsEnvironmentValues.Clear();
        state.PreviousClaudeSettingsEnvironmentValues.Clear();
        state.ManagedClaudeConfigPrimaryApiKey = null;
        state.ManagedDefaultModel = null;
    }

    private void RollBackFailedApply(PersistedState state, string? currentKey)
    {
        // As in DeactivateAsync, the environment is restored only when values were recorded, so
        // the legacy path never clears the user's own variables.
        if (state.PreviousEnvironmentValues.Count > 0 || state.ManagedEnvironmentValues.Count > 0)
            TryRollback(() => RestoreDesktopEnvironment(state, state.BaseUrl));
        // Each step is wrapped separately, so one failing restore does not stop the later ones.
        TryRollback(() => RestoreDesktopConfiguration(state));
        TryRollback(() => RestoreDesktopLocalConfiguration(state));
        TryRollback(() => RestoreClaudeCodeConfiguration(state, currentKey));
        TryRollback(() => RestorePolicies(state));
        state.Activated = false;
        state.LastAppliedAt = DateTimeOffset.Now;
        // A failed save is swallowed too, so ApplyAsync's rethrow reports the original failure.
        TryRollback(() => _states.Save(state));
    }

    /// <summary>
    /// Swallows every exception type, not only access denial.
    /// </summary>
    private static void TryRollback(Action action)
    {
        try { action(); }
        catch { }
    }

    public string BackupRoot => _paths.BackupRoot;
    public ConfigurationPaths Paths => _paths;

    /// <summary>
    /// True only when the settings env holds the expected base URL (trailing slash and case
    /// ignored), a non-blank AUTH_TOKEN, no API_KEY and model discovery "1". A null expectedBaseUrl
    /// makes TrimEnd throw, which the catch turns into false, as with malformed JSON or non-string
    /// values.
    /// </summary>
    private bool IsClaudeSettingsConfigured(string? expectedBaseUrl)
    {
        try
        {
            var root = LoadObject(_paths.ClaudeSettings);
            var env = root["env"] as JsonObject;
            return string.Equals(env?["ANTHROPIC_BASE_URL"]?.GetValue<string>()?.TrimEnd('/'), expectedBaseUrl!.TrimEnd('/'), StringComparison.OrdinalIgnoreCase) &&
                   !string.IsNullOrWhiteSpace(env?["ANTHROPIC_AUTH_TOKEN"]?.GetValue<string>()) &&
                   string.IsNullOrWhiteSpace(env?["ANTHROPIC_API_KEY"]?.GetValue<string>()) &&
                   string.Equals(env?["CLAUDE_CODE_ENABLE_GATEWAY_MODEL_DISCOVERY"]?.GetValue<string>(), "1", StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Needs the settings directory to exist and the environmentVariables array to hold the
    /// expected URL, exactly the expected token, and no non-blank API_KEY. A blank expected key
    /// always fails.
    /// </summary>
    private static bool IsIdeSettingsConfigured(string path, string? expectedBaseUrl, string? expectedApiKey)
    {
        if (!Directory.Exists(Path.GetDirectoryName(path))) return false;

        try
        {
            var root = LoadObject(path);
            if (root["claudeCode.environmentVariables"] is not JsonArray variables)
                return false;

            return string.Equals(Value("ANTHROPIC_BASE_URL")?.TrimEnd('/'), expectedBaseUrl!.TrimEnd('/'), StringComparison.OrdinalIgnoreCase) &&
                   !string.IsNullOrWhiteSpace(expectedApiKey) &&
                   string.Equals(Value("ANTHROPIC_AUTH_TOKEN"), expectedApiKey, StringComparison.Ordinal) &&
                   string.IsNullOrWhiteSpace(Value("ANTHROPIC_API_KEY"));

            // Returns the value of the first object whose name matches case-insensitively; later
            // duplicates are ignored.
            string? Value(string name) => variables.OfType<JsonObject>()
                .FirstOrDefault(item => string.Equals(item["name"]?.GetValue<string>(), name, StringComparison.OrdinalIgnoreCase))?["value"]?.GetValue<string>();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// AUTH_TOKEN wins over API_KEY; any read or parse failure yields (null, null) rather than
    /// throwing.
    /// </summary>
    private (string? BaseUrl, string? ApiKey) ReadClaudeSettingsConnection()
    {
        try
        {
            var root = LoadObject(_paths.ClaudeSettings);
            var env = root["env"] as JsonObject;
            var baseUrl = env?["ANTHROPIC_BASE_URL"]?.GetValue<string>();
            var apiKey = env?["ANTHROPIC_AUTH_TOKEN"]?.GetValue<string>() ?? env?["ANTHROPIC_API_KEY"]?.GetValue<string>();
            return (baseUrl, apiKey);
        }
        catch
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Key precedence here is the x-api-key header, then AUTH_TOKEN, then API_KEY.
    /// </summary>
    private (string? BaseUrl, string? ApiKey) ReadDesktopConfigConnection()
    {
        try
        {
            var root = LoadObject(_paths.ClaudeDesktopConfig);
            var env = root["env"] as JsonObject;
            return (
                env?["ANTHROPIC_BASE_URL"]?.GetValue<string>(),
                ReadCustomHeader(env?["ANTHROPIC_CUSTOM_HEADERS"]?.GetValue<string>(), "x-api-key") ??
                env?["ANTHROPIC_AUTH_TOKEN"]?.GetValue<string>() ??
                env?["ANTHROPIC_API_KEY"]?.GetValue<string>());
        }
        catch
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Follows metadata appliedId to "&lt;appliedId&gt;.json" in the same folder. An appliedId that
    /// is missing or not a hyphenated "D"-format GUID returns an all-null, all-false result, as
    /// does any read failure.
    /// </summary>
    private DesktopLocalConnection ReadDesktopLocalConnection()
    {
        try
        {
            var metadata = LoadObject(_paths.DesktopLocalMetadataPath);
            var appliedId = metadata["appliedId"]?.GetValue<string>();
            if (!Guid.TryParseExact(appliedId, "D", out _))
                return new DesktopLocalConnection(null, null, null, null, null, false, false, false);

            var profile = LoadObject(Path.Combine(Path.GetDirectoryName(_paths.DesktopLocalMetadataPath)!, appliedId + ".json"));
            // Without a deployment-mode file, the profile counts as an external deployment by
            // default.
            var external3p = true;
            if (_paths.UsesDesktopDeploymentModeFile)
            {
                var deployment = LoadObject(_paths.DesktopDeploymentConfigPath);
                external3p = string.Equals(deployment["deploymentMode"]?.GetValue<string>(), "3p", StringComparison.OrdinalIgnoreCase);
            }
            // Both flags must be real JSON booleans set to true; TryGetJsonValue rejects strings
            // or numbers instead of throwing.
            var developerMode = TryGetJsonValue<bool>(profile["isLocalDevMcpEnabled"], out var localMcp) && localMcp &&
                TryGetJsonValue<bool>(profile["isClaudeCodeForDesktopEnabled"], out var claudeCodeDesktop) && claudeCodeDesktop;
            var folders = profile["allowedWorkspaceFolders"] as JsonArray;
            return new DesktopLocalConnection(
                profile["inferenceProvider"]?.GetValue<string>(),
                profile["inferenceGatewayBaseUrl"]?.GetValue<string>(),
                profile["inferenceGatewayApiKey"]?.GetValue<string>(),
                profile["inferenceCredentialKind"]?.GetValue<string>(),
                profile["inferenceGatewayAuthScheme"]?.GetValue<string>(),
                external3p,
                developerMode,
                folders is not null && folders.Count > 0);
        }
        catch
        {
            return new DesktopLocalConnection(null, null, null, null, null, false, false, false);
        }
    }

    /// <summary>
    /// All six conditions must hold: deployment mode "3p" (or no mode file), provider "gateway",
    /// credential kind "static", matching base URL, non-blank key and scheme "bearer".
    /// </summary>
    private bool IsDesktopLocalConfigured(string? expectedBaseUrl)
    {
        var local = ReadDesktopLocalConnection();
        return local.DeploymentModeEnabled &&
               string.Equals(local.Provider, "gateway", StringComparison.OrdinalIgnoreCase) &&
               string.Equals(local.CredentialKind, "static", StringComparison.OrdinalIgnoreCase) &&
               string.Equals(local.BaseUrl?.TrimEnd('/'), expectedBaseUrl?.TrimEnd('/'), StringComparison.OrdinalIgnoreCase) &&
               !string.IsNullOrWhiteSpace(local.ApiKey) &&
               string.Equals(local.AuthScheme, "bearer", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Policy-store counterpart of IsDesktopLocalConfigured; each ReadPolicyString turns access
    /// denial into null, which fails the comparison.
    /// </summary>
    private bool IsDesktopPolicyConfigured(string? expectedBaseUrl)
    {
        return string.Equals(ReadPolicyString("inferenceProvider"), "gateway", StringComparison.OrdinalIgnoreCase) &&
               string.Equals(ReadPolicyString("inferenceCredentialKind"), "static", StringComparison.OrdinalIgnoreCase) &&
               string.Equals(ReadPolicyString("inferenceGatewayAuthScheme"), "bearer", StringComparison.OrdinalIgnoreCase) &&
               string.Equals(ReadPolicyString("inferenceGatewayBaseUrl")?.TrimEnd('/'), expectedBaseUrl?.TrimEnd('/'), StringComparison.OrdinalIgnoreCase) &&
               !string.IsNullOrWhiteSpace(ReadPolicyString("inferenceGatewayApiKey"));
    }

    /// <summary>
    /// Only access-denied errors become null; any other exception from the store propagates to the
    /// caller.
    /// </summary>
    private int? ReadPolicyDword(string name)
    {
        try { return _policies.GetDword(name); }
        catch (Exception ex) when (IsPolicyAccessDenied(ex)) { return null; }
    }

    private string? ReadPolicyString(string name)
    {
        try { return _policies.GetString(name); }
        catch (Exception ex) when (IsPolicyAccessDenied(ex)) { return null; }
    }

    /// <summary>
    /// Covers the two exception types that mark the policy store as unreadable or unwritable for
    /// this user.
    /// </summary>
    private static bool IsPolicyAccessDenied(Exception ex) => ex is UnauthorizedAccessException or System.Security.SecurityException;

    /// <summary>
    /// Writes base URL, both key variables and the x-api-key header into the user environment,
    /// recording previous and managed values through SetManagedEnvironmentValue.
    /// </summary>
    private void ApplyDesktopEnvironment(PersistedState state, string baseUrl, string apiKey)
    {
        SetManagedEnvironmentValue(state, "ANTHROPIC_BASE_URL", baseUrl);
        SetManagedEnvironmentValue(state, "ANTHROPIC_AUTH_TOKEN", apiKey);
        SetManagedEnvironmentValue(state, "ANTHROPIC_API_KEY", apiKey);
        // The header is merged into any existing header lines instead of replacing them.
        SetManagedEnvironmentValue(state, "ANTHROPIC_CUSTOM_HEADERS", UpsertCustomHeader(_environment.Get("ANTHROPIC_CUSTOM_HEADERS"), "x-api-key", apiKey));
    }

    /// <summary>
    /// The previous value is captured only on the first write for a name, so repeated writes keep
    /// the user's original value for restore.
    /// </summary>
    private void SetManagedEnvironmentValue(PersistedState state, string name, string? value)
    {
        if (!state.PreviousEnvironmentValues.ContainsKey(name))
            state.PreviousEnvironmentValues[name] = _environment.Get(name);

        state.ManagedEnvironmentValues[name] = value;
        _environment.Set(name, value);
    }

    /// <summary>
    /// With nothing recorded, falls back to clearing variables only when ANTHROPIC_BASE_URL still
    /// equals managedBaseUrl; otherwise it restores from the records.
    /// </summary>
    private void RestoreDesktopEnvironment(PersistedState state, string managedBaseUrl)
    {
        if (state.PreviousEnvironmentValues.Count == 0 && state.ManagedEnvironmentValues.Count == 0)
        {
            RemoveLegacyDesktopEnvironment(managedBaseUrl);
            return;
        }

        foreach (var name in ManagedDesktopEnvironmentNames.Where(name => name != "ANTHROPIC_CUSTOM_HEADERS"))
        {
            state.ManagedEnvironmentValues.TryGetValue(name, out var managedValue);
            state.PreviousEnvironmentValues.TryGetValue(name, out var previousValue);

            // A variable is put back only if it still holds exactly what was written, so a value
            // the user changed since is left alone.
            if (managedValue is not null && string.Equals(_environment.Get(name), managedValue, StringComparison.Ordinal))
                _environment.Set(name, previousValue);
        }

        // Records are cleared after the header is handled, so a second call takes the legacy path.
        RestoreCustomHeadersEnvironment(state);
        state.PreviousEnvironmentValues.Clear();
        state.ManagedEnvironmentValues.Clear();
    }

    /// <summary>
    /// Three cases: the whole value is unchanged, so the previous value returns; the x-api-key line
    /// no longer matches, so nothing changes; or only that line is swapped. Example: managed
    /// "x-api-key: K1", current "x-foo: 1" plus "x-api-key: K1", previous "x-api-key: K0" gives
    /// "x-foo: 1" followed by "x-api-key: K0".
    /// </summary>
    private void RestoreCustomHeadersEnvironment(PersistedState state)
    {
        state.ManagedEnvironmentValues.TryGetValue("ANTHROPIC_CUSTOM_HEADERS", out var managedValue);
        state.PreviousEnvironmentValues.TryGetValue("ANTHROPIC_CUSTOM_HEADERS", out var previousValue);
        var currentValue = _environment.Get("ANTHROPIC_CUSTOM_HEADERS");

        if (managedValue is not null && string.Equals(currentValue, managedValue, StringComparison.Ordinal))
        {
            _environment.Set("ANTHROPIC_CUSTOM_HEADERS", previousValue);
            return;
        }

        var currentManagedKey = ReadCustomHeader(currentValue, "x-api-key");
        var expectedManagedKey = ReadCustomHeader(managedValue, "x-api-key");
        if (currentManagedKey is null || expectedManagedKey is null ||
            !string.Equals(currentManagedKey, expectedManagedKey, StringComparison.Ordinal))
        {
            // Leaves the header alone when either side has no key or the keys differ, because the
            // user has replaced or removed it.
            return;
        }

        var remaining = RemoveCustomHeader(currentValue, "x-api-key");
        var previousKey = ReadCustomHeader(previousValue, "x-api-key");
        if (!string.IsNullOrWhiteSpace(previousKey))
            remaining = UpsertCustomHeader(remaining, "x-api-key", previousKey);
        _environment.Set("ANTHROPIC_CUSTOM_HEADERS", remaining);
    }

    /// <summary>
    /// Clears the managed variables only when the current base URL equals managedBaseUrl after
    /// dropping trailing slashes; the header keeps its other lines.
    /// </summary>
    private void RemoveLegacyDesktopEnvironment(string managedBaseUrl)
    {
        var current = _environment.Get("ANTHROPIC_BASE_URL");
        if (!string.Equals(current?.TrimEnd('/'), managedBaseUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            return;

        foreach (var name in ManagedDesktopEnvironmentNames.Where(name => name != "ANTHROPIC_CUSTOM_HEADERS"))
            _environment.Set(name, null);
        _environment.Set("ANTHROPIC_CUSTOM_HEADERS", RemoveCustomHeader(_environment.Get("ANTHROPIC_CUSTOM_HEADERS"), "x-api-key"));
    }

    /// <summary>
    /// Drops every line with that header name, case-insensitively, and appends the new one at the
    /// end. Example: "Accept: x" and "X-Api-Key: old" with value "new" become "Accept: x" then
    /// "x-api-key: new", joined by Environment.NewLine.
    /// </summary>
    private static string UpsertCustomHeader(string? current, string name, string value)
    {
        var lines = ParseCustomHeaderLines(current).Where(line => !HeaderNameEquals(line, name)).ToList();
        lines.Add($"{name}: {value}");
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Returns null rather than an empty string when no line is left, so callers can unset the
    /// variable or remove the JSON key.
    /// </summary>
    private static string? RemoveCustomHeader(string? current, string name)
    {
        var lines = ParseCustomHeaderLines(current).Where(line => !HeaderNameEquals(line, name)).ToArray();
        return lines.Length == 0 ? null : string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Returns the first non-blank value for the name, so "x-api-key:" with nothing after it is
    /// skipped in favor of a later line.
    /// </summary>
    private static string? ReadCustomHeader(string? current, string name)
    {
        foreach (var line in ParseCustomHeaderLines(current))
        {
            var index = line.IndexOf(':');
            if (index <= 0 || !line[..index].Trim().Equals(name, StringComparison.OrdinalIgnoreCase)) continue;
            var value = line[(index + 1)..].Trim();
            if (!string.IsNullOrWhiteSpace(value)) return value;
        }

        return null;
    }

    /// <summary>
    /// Splits on CR or LF, so CRLF, LF and CR all work; trims, and drops empty lines and lines
    /// without a colon, which means a rewrite loses such lines.
    /// </summary>
    private static IEnumerable<string> ParseCustomHeaderLines(string? current) =>
        (current ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => line.Contains(':'));

    /// <summary>
    /// index &gt; 0 rejects lines that start with a colon, which have no name.
    /// </summary>
    private static bool HeaderNameEquals(string line, string name)
    {
        var index = line.IndexOf(':');
        return index > 0 && line[..index].Trim().Equals(name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Full CLI and IDE restore: settings file (managed or orphaned), config key, all three IDE
    /// families and credentials, then every related record is cleared.
    /// </summary>
    private void RestoreClaudeCodeConfiguration(PersistedState state, string? currentKey)
    {
        var settingsManaged = state.ManagedFiles.ContainsKey(_paths.ClaudeSettings);
        RestoreOrCleanManagedFile(state, _paths.ClaudeSettings, () => CleanClaudeSettings(state));
        if (!settingsManaged)
            CleanOrphanedClaudeSettings(state.BaseUrl);
        RestoreOrCleanManagedFile(state, _paths.ClaudeConfig, () => CleanClaudeConfig(state, currentKey));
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

    /// <summary>
    /// Per settings path: a managed file is restored or cleaned, an unmanaged one gets the orphan
    /// cleanup tied to the gateway URL, and that path's records are dropped.
    /// </summary>
    private void RestoreIdeConfiguration(PersistedState state, string path)
    {
        var managedFileExists = state.ManagedFiles.ContainsKey(path);
        RestoreOrCleanManagedFile(state, path, () => CleanIdeSettings(state, path));
        if (!managedFileExists)
            CleanOrphanedIdeSettings(path, state.BaseUrl);
        state.ManagedIdeEnvironmentValuesByPath.Remove(path);
        state.PreviousIdeEnvironmentValuesByPath.Remove(path);
    }

    private void RestoreAntigravityConfiguration(PersistedState state)
    {
        // Adds any managed path under the Antigravity root, so profile files written earlier are
        // restored even if their profile folder has since gone.
        var paths = GetIdeSettingsPaths(_paths.AntigravitySettingsPath)
            .Concat(state.ManagedFiles.Keys.Where(IsAntigravitySettingsPath))
            .ToList();

        // On Windows the sibling folder naming ("Antigravity IDE" versus "Antigravity") is also
        // covered when its settings file exists, whichever of the two is configured.
        if (OperatingSystem.IsWindows())
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var ideSettings = Path.Combine(appData, "Antigravity IDE", "User", "settings.json");
            var legacySettings = Path.Combine(appData, "Antigravity", "User", "settings.json");
            if (_paths.AntigravitySettingsPath.Equals(ideSettings, StringComparison.OrdinalIgnoreCase) && File.Exists(legacySettings))
                paths.AddRange(GetIdeSettingsPaths(legacySettings));
            else if (_paths.AntigravitySettingsPath.Equals(legacySettings, StringComparison.OrdinalIgnoreCase) && File.Exists(ideSettings))
                paths.AddRange(GetIdeSettingsPaths(ideSettings));
        }

        // Materialized before the loop because RestoreIdeConfiguration removes keys from
        // ManagedFiles, and duplicates from the overlapping sources would otherwise be restored
        // twice.
        foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase).ToArray())
            RestoreIdeConfiguration(state, path);
    }

    private void RestoreVsCodeConfiguration(PersistedState state)
    {
        // ToArray matters here: the Keys query would otherwise still be enumerating ManagedFiles
        // while RestoreIdeConfiguration removes from it.
        foreach (var path in GetIdeSettingsPaths(_paths.VsCodeSettings).Concat(state.ManagedFiles.Keys.Where(IsVsCodeSettingsPath)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray())
            RestoreIdeConfiguration(state, path);
    }

    /// <summary>
    /// Matches any settings.json at any depth below the VS Code settings folder; adding the
    /// separator stops a sibling folder that merely shares the prefix from matching.
    /// </summary>
    private bool IsVsCodeSettingsPath(string path)
    {
        var root = Path.GetDirectoryName(_paths.VsCodeSettings)!;
        return path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(Path.GetFileName(path), "settings.json", StringComparison.OrdinalIgnoreCase);
    }

    private void RestoreCursorConfiguration(PersistedState state)
    {
        foreach (var path in GetIdeSettingsPaths(_paths.CursorSettingsPath).Concat(state.ManagedFiles.Keys.Where(IsCursorSettingsPath)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray())
            RestoreIdeConfiguration(state, path);
    }

    private bool IsCursorSettingsPath(string path)
    {
        var root = Path.GetDirectoryName(_paths.CursorSettingsPath)!;
        return path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(Path.GetFileName(path), "settings.json", StringComparison.OrdinalIgnoreCase);
    }

    private bool IsAntigravitySettingsPath(string path)
    {
        var root = Path.GetDirectoryName(_paths.AntigravitySettingsPath)!;
        return path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(Path.GetFileName(path), "settings.json", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lists the primary path plus profiles/&lt;each folder&gt;/settings.json whether or not those
    /// files exist; callers skip or tolerate missing ones.
    /// </summary>
    private static IReadOnlyList<string> GetIdeSettingsPaths(string primaryPath)
    {
        var paths = new List<string> { primaryPath };
        var profilesDir = Path.Combine(Path.GetDirectoryName(primaryPath)!, "profiles");
        if (Directory.Exists(profilesDir))
            paths.AddRange(Directory.EnumerateDirectories(profilesDir).Select(directory => Path.Combine(directory, "settings.json")));
        return paths;
    }

    /// <summary>
    /// Reverts the desktop config file and always clears its recorded values, even when the file
    /// was not managed.
    /// </summary>
    private void RestoreDesktopConfiguration(PersistedState state)
    {
        RestoreOrCleanManagedFile(state, _paths.ClaudeDesktopConfig, () => CleanDesktopConfiguration(state));
        state.ManagedDesktopConfigEnvironmentValues.Clear();
    }

    /// <summary>
    /// Each legacy piece is reverted only when state records it, so a fresh install leaves the
    /// user's environment, config and policies untouched.
    /// </summary>
    private void RestoreLegacyDesktopState(PersistedState state, string managedBaseUrl)
    {
        if (state.PreviousEnvironmentValues.Count > 0 || state.ManagedEnvironmentValues.Count > 0)
            RestoreDesktopEnvironment(state, managedBaseUrl);
        if (state.ManagedFiles.ContainsKey(_paths.ClaudeDesktopConfig))
            RestoreDesktopConfiguration(state);
        if (state.PreviousPolicyValues.Count > 0 || state.ManagedPolicyValues.Count > 0 || state.PreviousPolicyStringValues.Count > 0 || state.ManagedPolicyStringValues.Count > 0 || state.CapturedAllowedWorkspaceFolders)
            RestorePolicies(state);
    }

    /// <summary>
    /// Reverts the config primaryApiKey only if that file is managed; credentials are always
    /// checked for restore.
    /// </summary>
    private void RestoreLegacyClaudeCodeState(PersistedState state, string? currentKey)
    {
        if (state.ManagedFiles.ContainsKey(_paths.ClaudeConfig))
            RestoreOrCleanManagedFile(state, _paths.ClaudeConfig, () => CleanClaudeConfig(state, currentKey));
        RestoreOAuthCredentials(state);
        state.ManagedClaudeConfigPrimaryApiKey = null;
    }

    /// <summary>
    /// Registers all files first so their originals are backed up before any edit, then edits the
    /// profile, the metadata and the optional deployment file, saving them in that order.
    /// </summary>
    private void ApplyDesktopLocalConfiguration(PersistedState state, string baseUrl, string apiKey)
    {
        RegisterManagedFile(state, _paths.DesktopLocalProfilePath);
        RegisterManagedFile(state, _paths.DesktopLocalMetadataPath);
        if (_paths.UsesDesktopDeploymentModeFile)
            RegisterManagedFile(state, _paths.DesktopDeploymentConfigPath);

        var metadata = LoadObject(_paths.DesktopLocalMetadataPath);
        // Captured once per activation and reset by RestoreDesktopLocalConfiguration, so
        // re-applying keeps the user's original selection rather than the gateway profile id.
        if (!state.CapturedDesktopLocalAppliedId)
        {
            state.PreviousDesktopLocalAppliedId = metadata["appliedId"]?.GetValue<string>();
            state.CapturedDesktopLocalAppliedId = true;
        }
        var profile = LoadObject(_paths.DesktopLocalProfilePath);
        profile["inferenceProvider"] = "gateway";
        profile["inferenceGatewayBaseUrl"] = baseUrl;
        profile["inferenceCredentialKind"] = "static";
        profile["inferenceGatewayApiKey"] = apiKey;
        profile["inferenceGatewayAuthScheme"] = "bearer";
        // ApplyAsync sets ClaudeDesktopEnabled before calling this, so on that path both flags are
        // written as true.
        profile["isLocalDevMcpEnabled"] = state.DeveloperModeEnabled || state.ClaudeDesktopEnabled;
        profile["isClaudeCodeForDesktopEnabled"] = state.DeveloperModeEnabled || state.ClaudeDesktopEnabled;
        profile["isDesktopExtensionEnabled"] = true;
        profile["isDesktopExtensionDirectoryEnabled"] = true;

        // Folders are written only when access is on and at least one folder survived filtering;
        // otherwise any existing list is removed.
        if (state.FolderAccessEnabled && state.WorkspaceFolders.Count > 0)
        {
            profile["allowedWorkspaceFolders"] = new JsonArray(state.WorkspaceFolders.Select(folder => JsonValue.Create(folder)).ToArray());
        }
        else
        {
            profile.Remove("allowedWorkspaceFolders");
        }

        // Records the exact JSON text written for each key; CleanDesktopLocalProfile reverts only
        // keys whose text still matches, leaving user edits alone.
        state.ManagedDesktopLocalProfileValues.Clear();
        foreach (var name in GatewayPolicyStringNames.Concat(DeveloperPolicyNames).Append("allowedWorkspaceFolders"))
        {
            if (profile[name] is { } node)
                state.ManagedDesktopLocalProfileValues[name] = node.ToJsonString();
        }

        // A missing or non-array entries value becomes an empty array.
        var entries = metadata["entries"] as JsonArray ?? new JsonArray();
        metadata["entries"] = entries;
        // Entries for the gateway profile are removed before it is appended, so repeated applies
        // leave exactly one; DeepClone is needed because a JsonNode cannot belong to two parents.
        var preservedEntries = entries
            .OfType<JsonObject>()
            .Where(item => !string.Equals(item["id"]?.GetValue<string>(), DesktopLocalProfileId, StringComparison.OrdinalIgnoreCase))
            .Select(item => item.DeepClone())
            .ToArray();
        entries = new JsonArray(preservedEntries
        .Concat(new[]
        {
            new JsonObject { ["id"] = DesktopLocalProfileId, ["name"] = DesktopLocalProfileName }
        })
        .ToArray());
        metadata["entries"] = entries;
        metadata["appliedId"] = DesktopLocalProfileId;
        JsonObject? deployment = null;
        if (_paths.UsesDesktopDeploymentModeFile)
        {
            deployment = LoadObject(_paths.DesktopDeploymentConfigPath);
            // The original deployment mode is captured only once, for the same reason as appliedId
            // above.
            if (!state.CapturedDesktopDeploymentMode)
            {
                state.PreviousDesktopDeploymentMode = deployment["deploymentMode"]?.GetValue<string>();
                state.CapturedDesktopDeploymentMode = true;
            }
            deployment["deploymentMode"] = "3p";
        }

        // Each save records the new hash and saves state, so a failure part-way leaves accurate
        // records for the files already written.
        SaveManagedJson(state, _paths.DesktopLocalProfilePath, profile);
        SaveManagedJson(state, _paths.DesktopLocalMetadataPath, metadata);
        if (deployment is not null)
            SaveManagedJson(state, _paths.DesktopDeploymentConfigPath, deployment);
    }

    /// <summary>
    /// Reads the managed flags before RestoreOrCleanManagedFile removes the entries; unmanaged
    /// files that still point at the gateway are cleaned as orphans.
    /// </summary>
    private void RestoreDesktopLocalConfiguration(PersistedState state)
    {
        var metadataManaged = state.ManagedFiles.ContainsKey(_paths.DesktopLocalMetadataPath);
        var profileManaged = state.ManagedFiles.ContainsKey(_paths.DesktopLocalProfilePath);
        var deploymentManaged = _paths.UsesDesktopDeploymentModeFile && state.ManagedFiles.ContainsKey(_paths.DesktopDeploymentConfigPath);
        RestoreOrCleanManagedFile(state, _paths.DesktopLocalMetadataPath, () => CleanDesktopLocalMetadata(state));
        RestoreOrCleanManagedFile(state, _paths.DesktopLocalProfilePath, () => CleanDesktopLocalProfile(state));
        if (_paths.UsesDesktopDeploymentModeFile)
            RestoreOrCleanManagedFile(state, _paths.DesktopDeploymentConfigPath, () => CleanDesktopDeploymentConfig(state));
        var cleanedOrphan = false;
        if (!metadataManaged && MetadataContainsGatewayProfile())
        {
            CleanDesktopLocalMetadata(state);
            cleanedOrphan = true;
        }
        if (!profileManaged && ProfilePointsToKnownGateway(state.BaseUrl))
        {
            CleanOrphanedDesktopLocalProfile();
            cleanedOrphan = true;
        }
        // An unmanaged deployment file is switched back from "3p" when an orphan was cleaned or
        // the desktop target is still enabled in state.
        if (_paths.UsesDesktopDeploymentModeFile && !deploymentManaged && (cleanedOrphan || state.ClaudeDesktopEnabled))
            CleanDesktopDeploymentConfig(state);
        // Clearing the captured originals lets the next apply capture fresh values.
        state.CapturedDesktopLocalAppliedId = false;
        state.PreviousDesktopLocalAppliedId = null;
        state.CapturedDesktopDeploymentMode = false;
        state.PreviousDesktopDeploymentMode = null;
        state.ManagedDesktopLocalProfileValues.Clear();
    }

    /// <summary>
    /// Checks both orphan signals used by RestoreDesktopLocalConfiguration without changing
    /// anything.
    /// </summary>
    public bool HasResidualDesktopConfiguration()
    {
        var state = _states.Load();
        return MetadataContainsGatewayProfile() || ProfilePointsToKnownGateway(state.BaseUrl);
    }

    /// <summary>
    /// True when appliedId or any entry id equals the gateway profile id, case-insensitively;
    /// missing or unreadable metadata yields false.
    /// </summary>
    private bool MetadataContainsGatewayProfile()
    {
        if (!File.Exists(_paths.DesktopLocalMetadataPath)) return false;
        try
        {
            var metadata = LoadObject(_paths.DesktopLocalMetadataPath);
            if (string.Equals(metadata["appliedId"]?.GetValue<string>(), DesktopLocalProfileId, StringComparison.OrdinalIgnoreCase))
                return true;
            return (metadata["entries"] as JsonArray)?.OfType<JsonObject>()
                .Any(item => string.Equals(item["id"]?.GetValue<string>(), DesktopLocalProfileId, StringComparison.OrdinalIgnoreCase)) == true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Uses the same URL test as IsKnownGatewayUrl, with stateBaseUrl as the extra accepted URL.
    /// </summary>
    private bool ProfilePointsToKnownGateway(string? stateBaseUrl)
    {
        if (!File.Exists(_paths.DesktopLocalProfilePath)) return false;
        try
        {
            var profile = LoadObject(_paths.DesktopLocalProfilePath);
            return IsKnownGatewayUrl(profile["inferenceGatewayBaseUrl"]?.GetValue<string>(), stateBaseUrl);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Removes the gateway, developer, folder and host keys whatever their values, and deletes the
    /// file if nothing else remains.
    /// </summary>
    private void CleanOrphanedDesktopLocalProfile()
    {
        if (!File.Exists(_paths.DesktopLocalProfilePath)) return;
        try
        {
            var profile = LoadObject(_paths.DesktopLocalProfilePath);
            foreach (var name in GatewayPolicyStringNames
                .Concat(DeveloperPolicyNames)
                .Append("allowedWorkspaceFolders")
                .Append("allowedOutboundHosts")
                .Append("allowedHosts"))
            {
                profile.Remove(name);
            }
            if (profile.Count == 0)
                File.Delete(_paths.DesktopLocalProfilePath);
            else
                SaveJson(_paths.DesktopLocalProfilePath, profile);
        }
        catch
        {
            // Best effort: explicit remediation must complete even if a sibling profile is corrupt or locked.
        }
    }

    /// <summary>
    /// Removes the gateway entry and re-points appliedId when it referenced that entry: first the
    /// captured previous id if it is non-blank and not the gateway's, else the first remaining
    /// entry with an id, else the key is dropped. Example: no previous id with entries [gateway,
    /// {id:"A"}] gives appliedId "A".
    /// </summary>
    private void CleanDesktopLocalMetadata(PersistedState state)
    {
        if (!File.Exists(_paths.DesktopLocalMetadataPath)) return;
        var metadata = LoadObject(_paths.DesktopLocalMetadataPath);
        string? firstRemainingId = null;
        if (metadata["entries"] is JsonArray entries)
        {
            var preserved = entries.OfType<JsonObject>()
                .Where(item => !string.Equals(item["id"]?.GetValue<string>(), DesktopLocalProfileId, StringComparison.OrdinalIgnoreCase))
                .Select(item => item.DeepClone())
                .ToArray();
            // Computed before the array is replaced, from the preserved clones.
            firstRemainingId = preserved.OfType<JsonObject>().FirstOrDefault(item => !string.IsNullOrWhiteSpace(item["id"]?.GetValue<string>()))?["id"]?.GetValue<string>();
            metadata["entries"] = new JsonArray(preserved);
        }
        if (string.Equals(metadata["appliedId"]?.GetValue<string>(), DesktopLocalProfileId, StringComparison.OrdinalIgnoreCase))
        {
            var restoredId = !string.IsNullOrWhiteSpace(state.PreviousDesktopLocalAppliedId) &&
                             !string.Equals(state.PreviousDesktopLocalAppliedId, DesktopLocalProfileId, StringComparison.OrdinalIgnoreCase)
                ? state.PreviousDesktopLocalAppliedId
                : firstRemainingId;
            if (string.IsNullOrWhiteSpace(restoredId)) metadata.Remove("appliedId");
            else metadata["appliedId"] = restoredId;
        }
        SaveJson(_paths.DesktopLocalMetadataPath, metadata);
    }

    /// <summary>
    /// For each recorded key still holding the exact written JSON, restores the value from the
    /// original backup or removes the key; edited keys stay. An emptied profile is deleted.
    /// </summary>
    private void CleanDesktopLocalProfile(PersistedState state)
    {
        if (!File.Exists(_paths.DesktopLocalProfilePath)) return;
        var profile = LoadObject(_paths.DesktopLocalProfilePath);
        // Works because the clean action runs before RestoreOrCleanManagedFile removes the
        // ManagedFiles entry.
        var originalProfile = LoadOriginalManagedObject(state, _paths.DesktopLocalProfilePath);
        foreach (var (name, managedValue) in state.ManagedDesktopLocalProfileValues)
        {
            if (!string.Equals(profile[name]?.ToJsonString(), managedValue, StringComparison.Ordinal))
                continue;

            var originalNode = originalProfile?[name];
            if (originalNode is null)
                profile.Remove(name);
            else
                profile[name] = originalNode.DeepClone();
        }
        if (profile.Count == 0)
            File.Delete(_paths.DesktopLocalProfilePath);
        else
            SaveJson(_paths.DesktopLocalProfilePath, profile);
    }

    /// <summary>
    /// Null when the path is unmanaged, had no original (the file did not exist), or the backup
    /// file is gone.
    /// </summary>
    private static JsonObject? LoadOriginalManagedObject(PersistedState state, string path)
    {
        if (!state.ManagedFiles.TryGetValue(path, out var entry) ||
            string.IsNullOrWhiteSpace(entry.OriginalBackupPath) ||
            !File.Exists(entry.OriginalBackupPath))
        {
            return null;
        }

        return LoadObject(entry.OriginalBackupPath);
    }

    /// <summary>
    /// Acts only while the mode is still "3p"; it restores the captured mode, or "1p" when none was
    /// captured or the captured one was itself "3p".
    /// </summary>
    private void CleanDesktopDeploymentConfig(PersistedState state)
    {
        if (!File.Exists(_paths.DesktopDeploymentConfigPath)) return;
        var root = LoadObject(_paths.DesktopDeploymentConfigPath);
        if (!string.Equals(root["deploymentMode"]?.GetValue<string>(), "3p", StringComparison.OrdinalIgnoreCase)) return;
        root["deploymentMode"] = string.IsNullOrWhiteSpace(state.PreviousDesktopDeploymentMode) ||
                                string.Equals(state.PreviousDesktopDeploymentMode, "3p", StringComparison.OrdinalIgnoreCase)
            ? "1p"
            : state.PreviousDesktopDeploymentMode;
        SaveJson(_paths.DesktopDeploymentConfigPath, root);
    }

    /// <summary>
    /// Writes the gateway variables into the desktop config env, keeping other env keys and making
    /// sure an mcpServers object exists; written values are recorded for CleanDesktopConfiguration.
    /// </summary>
    private void UpdateDesktopConfiguration(PersistedState state, string baseUrl, string apiKey)
    {
        RegisterManagedFile(state, _paths.ClaudeDesktopConfig);
        var root = LoadObject(_paths.ClaudeDesktopConfig);
        root["mcpServers"] ??= new JsonObject();
        var env = root["env"] as JsonObject ?? new JsonObject();
        root["env"] = env;

        SetManagedJsonEnvironmentValue(env, state.ManagedDesktopConfigEnvironmentValues, "ANTHROPIC_BASE_URL", baseUrl);
        SetManagedJsonEnvironmentValue(env, state.ManagedDesktopConfigEnvironmentValues, "ANTHROPIC_AUTH_TOKEN", apiKey);
        SetManagedJsonEnvironmentValue(env, state.ManagedDesktopConfigEnvironmentValues, "ANTHROPIC_API_KEY", apiKey);
        SetManagedJsonEnvironmentValue(env, state.ManagedDesktopConfigEnvironmentValues, "ANTHROPIC_CUSTOM_HEADERS", UpsertCustomHeader(env["ANTHROPIC_CUSTOM_HEADERS"]?.GetValue<string>(), "x-api-key", apiKey));
        SetManagedJsonEnvironmentValue(env, state.ManagedDesktopConfigEnvironmentValues, "CLAUDE_CODE_DISABLE_NONESSENTIAL_TRAFFIC", "1");
        SaveManagedJson(state, _paths.ClaudeDesktopConfig, root);
    }

    /// <summary>
    /// Writes the gateway variables into the settings env, after capturing the previous values for
    /// every name that CleanClaudeSettings may revert.
    /// </summary>
    private void UpdateClaudeSettings(PersistedState state, string baseUrl, string apiKey)
    {
        RegisterManagedFile(state, _paths.ClaudeSettings);
        var root = LoadObject(_paths.ClaudeSettings);
        root["$schema"] ??= "https://json.schemastore.org/claude-code-settings.json";
        var env = root["env"] as JsonObject ?? new JsonObject();
        root["env"] = env;

        // Captured before any write, and only for names not yet recorded, so repeated applies keep
        // the user's originals.
        CapturePreviousJsonEnvironmentValues(env, state.PreviousClaudeSettingsEnvironmentValues, ManagedClaudeSettingsEnvironmentNames);
        SetManagedJsonEnvironmentValue(env, state.ManagedClaudeSettingsEnvironmentValues, "ANTHROPIC_BASE_URL", baseUrl);
        SetManagedJsonEnvironmentValue(env, state.ManagedClaudeSettingsEnvironmentValues, "ANTHROPIC_AUTH_TOKEN", apiKey);
        // Recording an empty string while removing the key lets RestoreJsonValueIfManaged treat
        // "still absent" as unchanged and put back a previous API key on restore.
        state.ManagedClaudeSettingsEnvironmentValues["ANTHROPIC_API_KEY"] = string.Empty;
        env.Remove("ANTHROPIC_API_KEY");
        SetManagedJsonEnvironmentValue(env, state.ManagedClaudeSettingsEnvironmentValues, "CLAUDE_CODE_ENABLE_GATEWAY_MODEL_DISCOVERY", "1");
        SetManagedJsonEnvironmentValue(env, state.ManagedClaudeSettingsEnvironmentValues, "CLAUDE_CODE_DISABLE_EXPERIMENTAL_BETAS", "1");
        SetManagedJsonEnvironmentValue(env, state.ManagedClaudeSettingsEnvironmentValues, "ANTHROPIC_DEFAULT_OPUS_MODEL", "claude-opus-4-8");
        SetManagedJsonEnvironmentValue(env, state.ManagedClaudeSettingsEnvironmentValues, "ANTHROPIC_DEFAULT_SONNET_MODEL", "claude-sonnet-4-6");
        SetManagedJsonEnvironmentValue(env, state.ManagedClaudeSettingsEnvironmentValues, "ANTHROPIC_DEFAULT_HAIKU_MODEL", "claude-haiku-4-5");
        SetManagedJsonEnvironmentValue(env, state.ManagedClaudeSettingsEnvironmentValues, "ANTHROPIC_SMALL_FAST_MODEL", "claude-haiku-4-5");

        // "auto" removes the model key and clears ManagedDefaultModel, so a later clean leaves any
        // model the user sets afterwards.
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

        SaveManagedJson(state, _paths.ClaudeSettings, root);
    }

    /// <summary>
    /// Sets primaryApiKey in the config file and records the key, so CleanClaudeConfig can remove
    /// it only while it is unchanged.
    /// </summary>
    private void UpdateClaudeConfig(PersistedState state, string apiKey)
    {
        RegisterManagedFile(state, _paths.ClaudeConfig);
        var root = LoadObject(_paths.ClaudeConfig);
        state.ManagedClaudeConfigPrimaryApiKey = apiKey;
        root["primaryApiKey"] = apiKey;
        SaveManagedJson(state, _paths.ClaudeConfig, root);
    }

    /// <summary>
    /// Skips paths whose folder is missing, keeps every non-managed environment entry, then appends
    /// the managed base URL, token and discovery flag. Previous values are captured first.
    /// </summary>
    private void UpdateIdeSettings(PersistedState state, string path, string baseUrl, string apiKey)
    {
        var directory = Path.GetDirectoryName(path)!;
        if (!Directory.Exists(directory)) return;

        RegisterManagedFile(state, path);
        var root = LoadObject(path);
        root["claudeCode.disableLoginPrompt"] = true;
        root["claudeCode.preferredLocation"] = "panel";
        var newVariables = new JsonArray();
        var variables = root["claudeCode.environmentVariables"] as JsonArray ?? new JsonArray();
        var managedIdeValues = GetOrCreateManagedIdeValues(state, path);

        // Captured before the array is rebuilt, so the user's original values are taken from the
        // unfiltered list.
        CapturePreviousIdeEnvironmentValues(GetOrCreatePreviousIdeValues(state, path), variables);

        foreach (var node in variables)
        {
            if (node is JsonObject item)
            {
                var name = item["name"]?.GetValue<string>() ?? string.Empty;
                // Managed names are matched case-insensitively and dropped so each appears once
                // after the append; non-object entries are copied as they are.
                if (IdeEnvironmentNames.Contains(name))
                    continue;
            }
            newVariables.Add(node?.DeepClone());
        }
        AddManagedIdeEnvironmentValue(managedIdeValues, newVariables, "ANTHROPIC_BASE_URL", baseUrl);
        AddManagedIdeEnvironmentValue(managedIdeValues, newVariables, "ANTHROPIC_AUTH_TOKEN", apiKey);
        // API_KEY is recorded as empty but not written, mirroring the settings file handling.
        managedIdeValues["ANTHROPIC_API_KEY"] = string.Empty;
        AddManagedIdeEnvironmentValue(managedIdeValues, newVariables, "CLAUDE_CODE_ENABLE_GATEWAY_MODEL_DISCOVERY", "1");
        root["claudeCode.environmentVariables"] = newVariables;
        SaveManagedJson(state, path, root);
    }

    /// <summary>
    /// Records and writes the same value so a later clean can tell whether it was changed.
    /// </summary>
    private static void SetManagedJsonEnvironmentValue(JsonObject env, Dictionary<string, string> managedValues, string name, string value)
    {
        managedValues[name] = value;
        env[name] = value;
    }

    /// <summary>
    /// First capture wins; a null entry means the key was absent before.
    /// </summary>
    private static void CapturePreviousJsonEnvironmentValues(JsonObject env, Dictionary<string, string?> previousValues, IEnumerable<string> names)
    {
        foreach (var name in names)
        {
            if (!previousValues.ContainsKey(name))
                previousValues[name] = env[name]?.GetValue<string>();
        }
    }

    /// <summary>
    /// Per-path dictionaries use case-insensitive keys so variable names match however they are
    /// cased in the JSON.
    /// </summary>
    private static Dictionary<string, string> GetOrCreateManagedIdeValues(PersistedState state, string path)
    {
        if (!state.ManagedIdeEnvironmentValuesByPath.TryGetValue(path, out var values))
        {
            values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            state.ManagedIdeEnvironmentValuesByPath[path] = values;
        }
        return values;
    }

    private static Dictionary<string, string?> GetOrCreatePreviousIdeValues(PersistedState state, string path)
    {
        if (!state.PreviousIdeEnvironmentValuesByPath.TryGetValue(path, out var values))
        {
            values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            state.PreviousIdeEnvironmentValuesByPath[path] = values;
        }
        return values;
    }

    /// <summary>
    /// Records the first matching entry's value per managed name, or null when absent, only for
    /// names not captured before.
    /// </summary>
    private static void CapturePreviousIdeEnvironmentValues(Dictionary<string, string?> previousValues, JsonArray variables)
    {
        foreach (var name in IdeEnvironmentNames)
        {
            if (!previousValues.ContainsKey(name))
            {
                previousValues[name] = variables.OfType<JsonObject>()
                    .FirstOrDefault(item => string.Equals(item["name"]?.GetValue<string>(), name, StringComparison.OrdinalIgnoreCase))?["value"]?.GetValue<string>();
            }
        }
    }

    /// <summary>
    /// Appends a new entry object; the caller has already removed any entry with the same name.
    /// </summary>
    private static void AddManagedIdeEnvironmentValue(Dictionary<string, string> managedValues, JsonArray variables, string name, string value)
    {
        managedValues[name] = value;
        variables.Add(new JsonObject { ["name"] = name, ["value"] = value });
    }

    /// <summary>
    /// Copies the credentials file into a timestamped backup, deletes the original and records the
    /// backup path for RestoreOAuthCredentials.
    /// </summary>
    private void BackupAndDisableOAuthCredentials(PersistedState state)
    {
        if (!File.Exists(_paths.ClaudeCredentials)) return;
        Directory.CreateDirectory(_paths.BackupRoot);
        var backup = Path.Combine(_paths.BackupRoot, $"credentials-{DateTime.Now:yyyyMMdd-HHmmss}.json");
        File.Copy(_paths.ClaudeCredentials, backup, overwrite: true);
        File.Delete(_paths.ClaudeCredentials);
        state.CredentialsBackupPath = backup;
    }

    /// <summary>
    /// If credentials already exist they are kept and the backup reference is dropped; otherwise
    /// the backup is copied back without overwriting.
    /// </summary>
    private void RestoreOAuthCredentials(PersistedState state)
    {
        if (File.Exists(_paths.ClaudeCredentials))
        {
            state.CredentialsBackupPath = null;
            return;
        }

        if (string.IsNullOrWhiteSpace(state.CredentialsBackupPath) || !File.Exists(state.CredentialsBackupPath))
            return;

        Directory.CreateDirectory(Path.GetDirectoryName(_paths.ClaudeCredentials)!);
        File.Copy(state.CredentialsBackupPath, _paths.ClaudeCredentials, overwrite: false);
        state.CredentialsBackupPath = null;
    }

    /// <summary>
    /// Sets the developer DWORDs and gateway strings in the policy store, capturing each previous
    /// value once, then writes the folder list as a JSON array string or null.
    /// </summary>
    private void ApplyPolicies(PersistedState state, string baseUrl, string apiKey)
    {
        foreach (var name in DeveloperPolicyNames)
        {
            if (!state.PreviousPolicyValues.ContainsKey(name))
                state.PreviousPolicyValues[name] = _policies.GetDword(name);
            // Every developer policy gets the same value: 1 when developer mode or the desktop
            // target is on, else 0.
            var value = state.DeveloperModeEnabled || state.ClaudeDesktopEnabled ? 1 : 0;
            state.ManagedPolicyValues[name] = value;
            _policies.SetDword(name, value);
        }

        SetManagedPolicyString(state, "inferenceProvider", "gateway");
        SetManagedPolicyString(state, "inferenceGatewayBaseUrl", baseUrl);
        SetManagedPolicyString(state, "inferenceCredentialKind", "static");
        SetManagedPolicyString(state, "inferenceGatewayApiKey", apiKey);
        SetManagedPolicyString(state, "inferenceGatewayAuthScheme", "bearer");

        // The folder policy's original is captured separately because it is written directly, not
        // through SetManagedPolicyString.
        if (!state.CapturedAllowedWorkspaceFolders)
        {
            state.PreviousAllowedWorkspaceFolders = _policies.GetString("allowedWorkspaceFolders");
            state.CapturedAllowedWorkspaceFolders = true;
        }
        var folders = state.FolderAccessEnabled && state.WorkspaceFolders.Count > 0
            ? JsonSerializer.Serialize(state.WorkspaceFolders)
            : null;
        _policies.SetString("allowedWorkspaceFolders", folders);
    }

    /// <summary>
    /// Captures the previous string once per name, records the new value, then writes it.
    /// </summary>
    private void SetManagedPolicyString(PersistedState state, string name, string? value)
    {
        if (!state.PreviousPolicyStringValues.ContainsKey(name))
            state.PreviousPolicyStringValues[name] = _policies.GetString(name);
        state.ManagedPolicyStringValues[name] = value;
        _policies.SetString(name, value);
    }

    /// <summary>
    /// A name with a recorded previous value gets it back, which may be null. A name with only a
    /// managed record is cleared only if the store still holds that exact value. Both records are
    /// emptied afterwards.
    /// </summary>
    private void RestorePolicies(PersistedState state)
    {
        foreach (var name in DeveloperPolicyNames)
        {
            if (state.PreviousPolicyValues.TryGetValue(name, out var value))
            {
                TrySetPolicyDword(name, value);
            }
            else if (state.ManagedPolicyValues.TryGetValue(name, out var managedValue) &&
                     ReadPolicyDword(name) == managedValue)
            {
                TrySetPolicyDword(name, null);
            }
        }
        state.PreviousPolicyValues.Clear(); state.ManagedPolicyValues.Clear();

        foreach (var name in GatewayPolicyStringNames)
        {
            if (state.PreviousPolicyStringValues.TryGetValue(name, out var value))
            {
                TrySetPolicyString(name, value);
            }
            else if (state.ManagedPolicyStringValues.TryGetValue(name, out var managedValue) &&
                     string.Equals(ReadPolicyString(name), managedValue, StringComparison.Ordinal))
            {
                TrySetPolicyString(name, null);
            }
        }
        state.PreviousPolicyStringValues.Clear(); state.ManagedPolicyStringValues.Clear();
        // The folder policy returns to its captured original only when one was captured during
        // this activation.
        if (state.CapturedAllowedWorkspaceFolders)
            TrySetPolicyString("allowedWorkspaceFolders", state.PreviousAllowedWorkspaceFolders);
        state.CapturedAllowedWorkspaceFolders = false;
        state.PreviousAllowedWorkspaceFolders = null;
    }

    /// <summary>
    /// Swallows only access-denied errors, so a locked-down policy store does not stop the
    /// remaining names.
    /// </summary>
    private void TrySetPolicyDword(string name, int? value)
    {
        try { _policies.SetDword(name, value); }
        catch (Exception ex) when (IsPolicyAccessDenied(ex)) { }
    }

    private void TrySetPolicyString(string name, string? value)
    {
        try { _policies.SetString(name, value); }
        catch (Exception ex) when (IsPolicyAccessDenied(ex)) { }
    }

    /// <summary>
    /// Reverts each managed env name that is unchanged, drops an emptied env object, and removes
    /// the model only if it still equals the managed default model.
    /// </summary>
    private void CleanClaudeSettings(PersistedState state)
    {
        if (!File.Exists(_paths.ClaudeSettings)) return;
        var root = LoadObject(_paths.ClaudeSettings);
        if (root["env"] is JsonObject env)
        {
            foreach (var name in ManagedClaudeSettingsEnvironmentNames)
                RestoreJsonValueIfManaged(env, state.ManagedClaudeSettingsEnvironmentValues, state.PreviousClaudeSettingsEnvironmentValues, name);

            if (env.Count == 0)
                root.Remove("env");
        }

        if (!string.IsNullOrWhiteSpace(state.ManagedDefaultModel) &&
            string.Equals(root["model"]?.GetValue<string>(), state.ManagedDefaultModel, StringComparison.Ordinal))
        {
            root.Remove("model");
        }

        SaveJson(_paths.ClaudeSettings, root);
    }

    /// <summary>
    /// For an unmanaged settings file whose env URL is a known gateway: removes every managed name
    /// regardless of value. Read or write errors are ignored.
    /// </summary>
    private void CleanOrphanedClaudeSettings(string? stateBaseUrl)
    {
        if (!File.Exists(_paths.ClaudeSettings)) return;
        try
        {
            var root = LoadObject(_paths.ClaudeSettings);
            if (root["env"] is not JsonObject env) return;
            if (!IsKnownGatewayUrl(env["ANTHROPIC_BASE_URL"]?.GetValue<string>(), stateBaseUrl)) return;
            foreach (var name in ManagedClaudeSettingsEnvironmentNames)
                env.Remove(name);
            if (env.Count == 0)
                root.Remove("env");
            SaveJson(_paths.ClaudeSettings, root);
        }
        catch { }
    }

    /// <summary>
    /// For an unmanaged IDE file whose first ANTHROPIC_BASE_URL entry points at a known gateway:
    /// drops the managed variables and resets the two UI settings when they hold the values the
    /// apply writes. Only object entries are kept, and errors are ignored.
    /// </summary>
    private void CleanOrphanedIdeSettings(string path, string? stateBaseUrl)
    {
        if (!File.Exists(path)) return;
        try
        {
            var root = LoadObject(path);
            if (root["claudeCode.environmentVariables"] is not JsonArray variables) return;
            var baseUrl = variables.OfType<JsonObject>()
                .FirstOrDefault(item => string.Equals(item["name"]?.GetValue<string>(),
                                                      "ANTHROPIC_BASE_URL",
                                                      StringComparison.OrdinalIgnoreCase))?["value"]?.GetValue<string>();
            if (!IsKnownGatewayUrl(baseUrl, stateBaseUrl)) return;

            var cleaned = variables.OfType<JsonObject>()
                .Where(item => !IdeEnvironmentNames.Contains(item["name"]?.GetValue<string>() ?? string.Empty))
                .Select(item => item.DeepClone())
                .ToList();
            if (cleaned.Count == 0)
                root.Remove("claudeCode.environmentVariables");
            else
                root["claudeCode.environmentVariables"] = new JsonArray(cleaned.ToArray());

            if (TryGetJsonValue<bool>(root["claudeCode.disableLoginPrompt"], out var loginPrompt) && loginPrompt)
                root.Remove("claudeCode.disableLoginPrompt");
            if (TryGetJsonValue<string>(root["claudeCode.preferredLocation"], out var preferredLocation) &&
                preferredLocation == "panel")
                root.Remove("claudeCode.preferredLocation");
            SaveJson(path, root);
        }
        catch { }
    }

    /// <summary>
    /// Removes primaryApiKey only when it equals the recorded key, or managedKey when none is
    /// recorded; a blank key removes nothing. The file is rewritten either way.
    /// </summary>
    private void CleanClaudeConfig(PersistedState state, string? managedKey)
    {
        if (!File.Exists(_paths.ClaudeConfig)) return;
        var root = LoadObject(_paths.ClaudeConfig);
        var apiKey = state.ManagedClaudeConfigPrimaryApiKey ?? managedKey;
        if (!string.IsNullOrWhiteSpace(apiKey) && string.Equals(root["primaryApiKey"]?.GetValue<string>(), apiKey, StringComparison.Ordinal))
            root.Remove("primaryApiKey");
        SaveJson(_paths.ClaudeConfig, root);
    }

    /// <summary>
    /// Resets the two UI settings to their backed-up originals, drops entries still holding managed
    /// values, and re-adds previous values whose names are now missing. Per-path records are
    /// preferred, falling back to the older global ones.
    /// </summary>
    private void CleanIdeSettings(PersistedState state, string path)
    {
        if (!File.Exists(path)) return;
        var root = LoadObject(path);
        var original = LoadOriginalManagedObject(state, path);
        if (TryGetJsonValue<bool>(root["claudeCode.disableLoginPrompt"], out var loginPrompt) && loginPrompt)
            RestoreOriginalIdeValue(root, original, "claudeCode.disableLoginPrompt");
        if (TryGetJsonValue<string>(root["claudeCode.preferredLocation"], out var preferredLocation) && preferredLocation == "panel")
            RestoreOriginalIdeValue(root, original, "claudeCode.preferredLocation");

        var managedValues = state.ManagedIdeEnvironmentValuesByPath.GetValueOrDefault(path) ?? state.ManagedIdeEnvironmentValues;
        var previousValues = state.PreviousIdeEnvironmentValuesByPath.GetValueOrDefault(path) ?? state.PreviousIdeEnvironmentValues;
        if (root["claudeCode.environmentVariables"] is JsonArray variables)
        {
            var cleaned = variables.OfType<JsonObject>()
                .Where(item => !IsManagedIdeEnvironmentValue(managedValues, item))
                .Select(item => item.DeepClone())
                .ToList();
            foreach (var (name, value) in previousValues)
            {
                if (!string.IsNullOrWhiteSpace(value) &&
                    !cleaned.OfType<JsonObject>().Any(item => string.Equals(item["name"]?.GetValue<string>(), name, StringComparison.OrdinalIgnoreCase)))
                {
                    cleaned.Add(new JsonObject { ["name"] = name, ["value"] = value });
                }
            }
            if (cleaned.Count == 0)
                root.Remove("claudeCode.environmentVariables");
            else
                root["claudeCode.environmentVariables"] = new JsonArray(cleaned.ToArray());
        }

        SaveJson(path, root);
    }

    /// <summary>
    /// Copies the original node when the backup had one, otherwise removes the setting.
    /// </summary>
    private static void RestoreOriginalIdeValue(JsonObject root, JsonObject? original, string name)
    {
        var originalNode = original?[name];
        if (originalNode is null)
            root.Remove(name);
        else
            root[name] = originalNode.DeepClone();
    }

    /// <summary>
    /// An entry counts as managed only when its name was recorded and its value is exactly equal
    /// (ordinal).
    /// </summary>
    private static bool IsManagedIdeEnvironmentValue(Dictionary<string, string> managedValues, JsonObject item)
    {
        var name = item["name"]?.GetValue<string>() ?? string.Empty;
        if (!managedValues.TryGetValue(name, out var expected)) return false;
        return string.Equals(item["value"]?.GetValue<string>(), expected, StringComparison.Ordinal);
    }

    /// <summary>
    /// Puts back the previous value, or removes the key, only if the current value equals what was
    /// written. An empty expected value also matches an absent key: for API_KEY, recorded "" with
    /// the key still absent and previous "sk-old" restores "sk-old".
    /// </summary>
    private static void RestoreJsonValueIfManaged(JsonObject env, Dictionary<string, string> managedValues, Dictionary<string, string?> previousValues, string name)
    {
        if (!managedValues.TryGetValue(name, out var expected))
            return;

        var current = env[name]?.GetValue<string>();
        if ((expected.Length > 0 || current is not null) && !string.Equals(current, expected, StringComparison.Ordinal))
            return;

        if (previousValues.TryGetValue(name, out var previous) && previous is not null)
            env[name] = previous;
        else
            env.Remove(name);
    }

    /// <summary>
    /// Removes the key only when it is unchanged; no previous value is restored.
    /// </summary>
    private static void RemoveJsonValueIfManaged(JsonObject env, Dictionary<string, string> managedValues, string name)
    {
        if (!managedValues.TryGetValue(name, out var expected))
            return;

        if (string.Equals(env[name]?.GetValue<string>(), expected, StringComparison.Ordinal))
            env.Remove(name);
    }

    /// <summary>
    /// Null nodes and values of the wrong JSON type or format return false instead of throwing.
    /// </summary>
    private static bool TryGetJsonValue<T>(JsonNode? node, out T value)
    {
        try
        {
            value = node is null ? default! : node.GetValue<T>();
            return node is not null;
        }
        catch (InvalidOperationException)
        {
            value = default!;
            return false;
        }
        catch (FormatException)
        {
            value = default!;
            return false;
        }
    }

    /// <summary>
    /// Removes unchanged managed env values and strips the x-api-key header line only while its key
    /// equals the recorded one; an emptied env object is removed.
    /// </summary>
    private void CleanDesktopConfiguration(PersistedState state)
    {
        if (!File.Exists(_paths.ClaudeDesktopConfig)) return;
        var root = LoadObject(_paths.ClaudeDesktopConfig);
        if (root["env"] is JsonObject env)
        {
            foreach (var name in ManagedDesktopConfigEnvironmentNames.Where(name => name != "ANTHROPIC_CUSTOM_HEADERS"))
                RemoveJsonValueIfManaged(env, state.ManagedDesktopConfigEnvironmentValues, name);

            var currentHeaders = env["ANTHROPIC_CUSTOM_HEADERS"]?.GetValue<string>();
            if (currentHeaders is not null)
            {
                state.ManagedDesktopConfigEnvironmentValues.TryGetValue("ANTHROPIC_CUSTOM_HEADERS", out var managedHeaders);
                var currentKey = ReadCustomHeader(currentHeaders, "x-api-key");
                var expectedKey = ReadCustomHeader(managedHeaders, "x-api-key");
                if (!string.IsNullOrWhiteSpace(currentKey) && string.Equals(currentKey, expectedKey, StringComparison.Ordinal))
                {
                    var cleaned = RemoveCustomHeader(currentHeaders, "x-api-key");
                    if (cleaned is null) env.Remove("ANTHROPIC_CUSTOM_HEADERS");
                    else env["ANTHROPIC_CUSTOM_HEADERS"] = cleaned;
                }
            }

            if (env.Count == 0)
                root.Remove("env");
        }
        SaveJson(_paths.ClaudeDesktopConfig, root);
    }

    /// <summary>
    /// On first registration, copies the existing file to a millisecond-timestamped "original-"
    /// backup and saves state at once, so the backup path survives a crash before the edit. Later
    /// registrations only add a rolling backup.
    /// </summary>
    private void RegisterManagedFile(PersistedState state, string path)
    {
        if (state.ManagedFiles.ContainsKey(path))
        {
            BackupRolling(path);
            return;
        }

        var existed = File.Exists(path);
        string? backup = null;
        if (existed)
        {
            Directory.CreateDirectory(_paths.BackupRoot);
            backup = Path.Combine(_paths.BackupRoot, $"original-{SanitizeFileName(path)}-{DateTime.Now:yyyyMMdd-HHmmssfff}.bak");
            File.Copy(path, backup, overwrite: true);
        }

        state.ManagedFiles[path] = new ManagedFileState { ExistedBefore = existed, OriginalBackupPath = backup };
        _states.Save(state);
    }

    /// <summary>
    /// Must follow RegisterManagedFile: the indexer throws KeyNotFoundException for an unregistered
    /// path. The stored hash is what RestoreOrCleanManagedFile compares against.
    /// </summary>
    private void SaveManagedJson(PersistedState state, string path, JsonObject root)
    {
        SaveJson(path, root);
        state.ManagedFiles[path].ManagedSha256 = ComputeHash(path);
        _states.Save(state);
    }

    /// <summary>
    /// Equal hashes mean the file is unchanged since the last managed write, so the original is
    /// copied back, or the file is deleted when it did not exist before. Otherwise the surgical
    /// clean runs. Example: registered but never saved, ManagedSha256 is null while the file's hash
    /// is not, so clean runs.
    /// </summary>
    private void RestoreOrCleanManagedFile(PersistedState state, string path, Action clean)
    {
        if (!state.ManagedFiles.TryGetValue(path, out var entry)) return;
        var currentHash = File.Exists(path) ? ComputeHash(path) : null;
        if (string.Equals(currentHash, entry.ManagedSha256, StringComparison.OrdinalIgnoreCase))
        {
            // ExistedBefore with a missing backup falls through to deleting the file.
            if (entry.ExistedBefore && entry.OriginalBackupPath is not null && File.Exists(entry.OriginalBackupPath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.Copy(entry.OriginalBackupPath, path, overwrite: true);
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
        // Reached only if the restore or clean did not throw; on failure the entry stays for a
        // later attempt.
        state.ManagedFiles.Remove(path);
    }

    /// <summary>
    /// Keeps a copy of each version before it is rewritten; these backups are never read back here.
    /// </summary>
    private void BackupRolling(string path)
    {
        if (!File.Exists(path)) return;
        Directory.CreateDirectory(_paths.BackupRoot);
        var rolling = Path.Combine(_paths.BackupRoot, $"update-{SanitizeFileName(path)}-{DateTime.Now:yyyyMMdd-HHmmssfff}.bak");
        File.Copy(path, rolling, overwrite: true);
    }

    /// <summary>
    /// A missing or zero-length file is an empty object. Comments and trailing commas are accepted,
    /// while invalid JSON or a non-object root becomes InvalidDataException, so callers never edit
    /// a file they could not parse.
    /// </summary>
    private static JsonObject LoadObject(string path)
    {
        if (!File.Exists(path) || new FileInfo(path).Length == 0)
            return new JsonObject();

        try
        {
            var options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
            return JsonNode.Parse(File.ReadAllText(path), documentOptions: options) as JsonObject ?? throw new InvalidDataException("A raiz do arquivo não é um objeto JSON.");
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException)
        {
            throw new InvalidDataException($"Não foi possível editar o JSON com segurança: {path}", ex);
        }
    }

    /// <summary>
    /// Writes to a sibling temp file and moves it over the target, so the target holds either the
    /// old or the new full content. On non-Windows the temp file is limited to owner read and write
    /// before the move.
    /// </summary>
    private static void SaveJson(string path, JsonObject root)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".gateway.tmp";
        // Reserialization drops any comments the input had.
        File.WriteAllText(temp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// After trimming, the key must be at least 20 characters with no whitespace inside; " abc "
    /// fails on length.
    /// </summary>
    private static string ValidateApiKey(string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (normalized.Length < 20 || normalized.Any(char.IsWhiteSpace))
            throw new ArgumentException("Informe uma chave de API válida.");
        return normalized;
    }

    /// <summary>
    /// Uppercase hex from Convert.ToHexString; comparisons elsewhere ignore case.
    /// </summary>
    private static string ComputeHash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    /// <summary>
    /// Only the file name is kept, so backups of different settings.json paths share the same name
    /// part and differ only by timestamp.
    /// </summary>
    private static string SanitizeFileName(string path) =>
        string.Concat(Path.GetFileName(path).Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));

    private const string DesktopLocalProfileId = ConfigurationPaths.GatewayProfileId;
    private const string DesktopLocalProfileName = "Claude Gateway";

    /// <summary>
    /// Matched exactly against URI hosts by IsKnownGatewayUrl and as substrings by
    /// ContainsKnownGatewayHost.
    /// </summary>
    private static readonly string[] KnownGatewayHosts = { "gateway-primary.example", "gateway-secondary.example" };
    private static readonly string[] ManagedClaudeSettingEnvironmentNames = { "ANTHROPIC_BASE_URL", "ANTHROPIC_AUTH_TOKEN", "ANTHROPIC_API_KEY" };
    /// <summary>
    /// Four names: the three connection variables plus the custom header.
    /// </summary>
    private static readonly string[] ManagedDesktopEnvironmentNames = [.. ManagedClaudeSettingEnvironmentNames, "ANTHROPIC_CUSTOM_HEADERS"];
    /// <summary>
    /// Five names: the four above plus the nonessential-traffic flag.
    /// </summary>
    private static readonly string[] ManagedDesktopConfigEnvironmentNames = [.. ManagedDesktopEnvironmentNames, "CLAUDE_CODE_DISABLE_NONESSENTIAL_TRAFFIC"];
    /// <summary>
    /// Ten names, the set CleanClaudeSettings reverts and CleanOrphanedClaudeSettings removes; the
    /// nonessential-traffic flag is included though UpdateClaudeSettings does not write it.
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
    /// Four DWORD policy names; ApplyDesktopLocalConfiguration also uses them as profile keys it
    /// records.
    /// </summary>
    private static readonly string[] DeveloperPolicyNames =
    {
        "isLocalDevMcpEnabled", "isClaudeCodeForDesktopEnabled", "isDesktopExtensionEnabled",
        "isDesktopExtensionDirectoryEnabled"
    };
    /// <summary>
    /// Five gateway string names shared by the policy store and the desktop local profile.
    /// </summary>
    private static readonly string[] GatewayPolicyStringNames =
    {
        "inferenceProvider", "inferenceGatewayBaseUrl", "inferenceCredentialKind", "inferenceGatewayApiKey",
        "inferenceGatewayAuthScheme"
    };
    /// <summary>
    /// Four names, compared case-insensitively, that UpdateIdeSettings replaces and the IDE
    /// cleanups remove.
    /// </summary>
    private static readonly HashSet<string> IdeEnvironmentNames = new(ManagedClaudeSettingEnvironmentNames.Append("CLAUDE_CODE_ENABLE_GATEWAY_MODEL_DISCOVERY"), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Flat view of the active desktop local profile; DeploymentModeEnabled is true when no mode
    /// file is used or the mode is "3p".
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
}
