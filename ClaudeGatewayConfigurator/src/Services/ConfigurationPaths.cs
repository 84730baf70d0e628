/*
 * Works out where each client tool's settings, state and backup files live for the current user.
 * CreateDefault reads CLAUDE_CONFIG_DIR and XDG_CONFIG_HOME, then either hands off to
 * CreateLinuxDefault or builds a layout under Library/Application Support. Both factories look for
 * installed Antigravity bundles or executables to decide between an IDE install and an app-only
 * install, and to pick the matching settings folder. When a caller leaves an optional path null,
 * the computed *Path properties fall back to a location beside StateFile or under the user
 * profile.
 */
namespace ClaudeGatewayConfigurator.Services;

/// <summary>
/// The positional record keeps what callers passed in. A null optional path means the matching
/// computed property derives a default instead.
/// </summary>
public sealed record ConfigurationPaths(
    string ClaudeDesktopConfig,
    string ClaudeSettings,
    string ClaudeConfig,
    string ClaudeCredentials,
    string VsCodeSettings,
    string StateFile,
    string BackupRoot,
    string? ClaudeDesktopLocalProfile = null,
    string? ClaudeDesktopLocalMetadata = null,
    string? ClaudeDesktopDeploymentConfig = null,
    bool UsesDesktopDeploymentModeFile = false,
    string? AntigravitySettings = null,
    string? AntigravityInstallation = null,
    string? CursorSettings = null,
    string? CodexConfig = null,
    string? OpenCodeConfig = null,
    string? HermesConfig = null,
    bool Antigravity2AppOnly = false,
    string? AntigravityGatewaySettings = null,
    string? AntigravityAppInstallation = null)
{
    /// <summary>
    /// This fixed id names the gateway's profile JSON in configLibrary, both in the fallback below
    /// and in the two factories.
    /// </summary>
    public const string GatewayProfileId = "3d675f4e-750f-4d17-b54d-5c7a5e7a1007";

    /// <summary>
    /// This requires StateFile to have a directory part. The null-forgiving operator only hides the
    /// warning, and Path.Combine rejects a null segment. Example: StateFile
    /// /u/ClaudeGateway/state.json gives
    /// /u/ClaudeGateway/Claude-3p/configLibrary/&lt;GatewayProfileId&gt;.json.
    /// </summary>
    public string DesktopLocalProfilePath =>
        ClaudeDesktopLocalProfile
        ?? Path.Combine(Path.GetDirectoryName(StateFile)!, "Claude-3p", "configLibrary", $"{GatewayProfileId}.json");

    public string DesktopLocalMetadataPath =>
        ClaudeDesktopLocalMetadata
        ?? Path.Combine(Path.GetDirectoryName(StateFile)!, "Claude-3p", "configLibrary", "_meta.json");

    public string DesktopDeploymentConfigPath =>
        ClaudeDesktopDeploymentConfig
        ?? Path.Combine(Path.GetDirectoryName(StateFile)!, "Claude-3p", "claude_desktop_config.json");

    public string AntigravitySettingsPath =>
        AntigravitySettings
        ?? Path.Combine(Path.GetDirectoryName(StateFile)!, "Antigravity", "User", "settings.json");

    public string? AntigravityInstallationPath =>
        AntigravityInstallation;

    public string? AntigravityAppInstallationPath =>
        AntigravityAppInstallation;

    public string AntigravityGatewaySettingsPath =>
        AntigravityGatewaySettings
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".antigravity", "settings.json");

    /// <summary>
    /// Unlike the fallbacks above, this falls back to the temp folder when GetDirectoryName returns
    /// null, so a rooted StateFile still yields a path.
    /// </summary>
    public string AntigravityStateFile =>
        Path.Combine(Path.GetDirectoryName(StateFile) ?? Path.GetTempPath(), "antigravity-state.json");

    /// <summary>
    /// This is re-evaluated on every read and touches the file system. It is true when the recorded
    /// IDE installation exists as a file (a Linux executable) or a directory (a macOS bundle).
    /// Otherwise, unless the install is app-only, it is true when the folder holding the settings
    /// file already exists.
    /// </summary>
    public bool HasAntigravityIde =>
        (!string.IsNullOrWhiteSpace(AntigravityInstallationPath)
         && (File.Exists(AntigravityInstallationPath) || Directory.Exists(AntigravityInstallationPath)))
        || (!Antigravity2AppOnly
            && !string.IsNullOrWhiteSpace(Path.GetDirectoryName(AntigravitySettingsPath))
            && Directory.Exists(Path.GetDirectoryName(AntigravitySettingsPath)!));

    public string CursorSettingsPath =>
        CursorSettings
        ?? Path.Combine(Path.GetDirectoryName(StateFile)!, "Cursor", "User", "settings.json");

    public string CodexConfigPath =>
        CodexConfig
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex", "config.toml");

    public string OpenCodeConfigPath =>
        OpenCodeConfig
        ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".config",
            "opencode",
            "opencode.json");

    public string HermesConfigPath =>
        HermesConfig
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".hermes", "config.yaml");

    public string HermesStateFile =>
        Path.Combine(Path.GetDirectoryName(StateFile) ?? Path.GetTempPath(), "hermes-state.json");

    public string OpenCodeStateFile =>
        Path.Combine(Path.GetDirectoryName(StateFile) ?? Path.GetTempPath(), "opencode-state.json");

    /// <summary>
    /// Linux gets its own layout. Every other OS gets the Library/Application Support layout built
    /// below.
    /// </summary>
    public static ConfigurationPaths CreateDefault()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var claudeConfigDirectory = Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR");
        // A non-blank CLAUDE_CONFIG_DIR replaces ~/.claude, with any %NAME% references in it
        // expanded.
        var claudeDirectory = string.IsNullOrWhiteSpace(claudeConfigDirectory)
            ? Path.Combine(home, ".claude")
            : Environment.ExpandEnvironmentVariables(claudeConfigDirectory);

        // A blank XDG_CONFIG_HOME falls back to ~/.config. The OpenCode path uses it on every OS,
        // not only on Linux.
        var xdgConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        if (string.IsNullOrWhiteSpace(xdgConfig))
        {
            xdgConfig = Path.Combine(home, ".config");
        }

        if (OperatingSystem.IsLinux())
        {
            return CreateLinuxDefault(home, claudeDirectory, xdgConfig);
        }

        var applicationSupport = Path.Combine(home, "Library", "Application Support");
        var gatewaySupport = Path.Combine(applicationSupport, "ClaudeGateway");
        var claudeDesktopSupport = Path.Combine(applicationSupport, "Claude-3p");
        var macAntigravityIde = ResolveMacAntigravityIdeApplication(home);
        var macAntigravityApp = ResolveMacAntigravityAppApplication(home);
        // The install is app-only when no IDE bundle was found but a non-IDE Antigravity.app
        // exists.
        var antigravity2AppOnly = macAntigravityIde is null && macAntigravityApp is not null;
        var antigravitySettings = ResolveAntigravitySettingsPath(applicationSupport, macAntigravityIde, antigravity2AppOnly);
        return new ConfigurationPaths(
            Path.Combine(applicationSupport, "Claude", "claude_desktop_config.json"),
            Path.Combine(claudeDirectory, "settings.json"),
            Path.Combine(home, ".claude.json"),
            Path.Combine(gatewaySupport, ".unused-macos-keychain-credentials"),
            Path.Combine(applicationSupport, "Code", "User", "settings.json"),
            Path.Combine(gatewaySupport, "state.json"),
            Path.Combine(gatewaySupport, "Backups"),
            Path.Combine(
                claudeDesktopSupport,
                "configLibrary",
                $"{GatewayProfileId}.json"),
            Path.Combine(claudeDesktopSupport, "configLibrary", "_meta.json"),
            Path.Combine(claudeDesktopSupport, "claude_desktop_config.json"),
            AntigravitySettings: antigravitySettings,
            AntigravityInstallation: macAntigravityIde,
            CursorSettings: Path.Combine(applicationSupport, "Cursor", "User", "settings.json"),
            CodexConfig: Path.Combine(home, ".codex", "config.toml"),
            OpenCodeConfig: Path.Combine(xdgConfig, "opencode", "opencode.json"),
            HermesConfig: Path.Combine(home, ".hermes", "config.yaml"),
            Antigravity2AppOnly: antigravity2AppOnly,
            AntigravityGatewaySettings: Path.Combine(home, ".antigravity", "settings.json"),
            AntigravityAppInstallation: macAntigravityApp);
    }

    /// <summary>
    /// Gateway-owned state and backups go under XDG_DATA_HOME (default ~/.local/share), while
    /// client configs go under xdgConfig. Only this factory sets UsesDesktopDeploymentModeFile.
    /// </summary>
    internal static ConfigurationPaths CreateLinuxDefault(
        string home,
        string claudeDirectory,
        string xdgConfig)
    {
        var xdgData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        if (string.IsNullOrWhiteSpace(xdgData))
            xdgData = Path.Combine(home, ".local", "share");

        var gatewaySupport = Path.Combine(xdgData, "ClaudeGateway");
        var claudeSupport = Path.Combine(xdgConfig, "Claude-3p");
        // PATH is searched for both command names. A plain "antigravity" executable counts as the
        // IDE only when its resolved install holds resources/app/out/cli.js; otherwise it is taken
        // as the app.
        var antigravityIdePath = FindExecutableInPath("antigravity-ide");
        var antigravityLegacyExecutable = FindExecutableInPath("antigravity");
        antigravityIdePath ??= IsLinuxAntigravityIdeExecutable(antigravityLegacyExecutable) ? antigravityLegacyExecutable : null;
        // Example: only "antigravity" is on PATH and it has no cli.js. Then the IDE path is null,
        // the app path is set, and antigravity2AppOnly is true.
        var antigravityAppPath = IsLinuxAntigravityIdeExecutable(antigravityLegacyExecutable) ? null : antigravityLegacyExecutable;
        var antigravity2AppOnly = antigravityIdePath is null && antigravityAppPath is not null;
        var antigravitySettings = ResolveAntigravitySettingsPath(xdgConfig, antigravityIdePath, antigravity2AppOnly);
        return new ConfigurationPaths(
            Path.Combine(xdgConfig, "Claude", "claude_desktop_config.json"),
            Path.Combine(claudeDirectory, "settings.json"),
            Path.Combine(home, ".claude.json"),
            Path.Combine(gatewaySupport, ".unused-linux-credentials"),
            Path.Combine(xdgConfig, "Code", "User", "settings.json"),
            Path.Combine(gatewaySupport, "state.json"),
            Path.Combine(gatewaySupport, "Backups"),
            Path.Combine(claudeSupport, "configLibrary", $"{GatewayProfileId}.json"),
            Path.Combine(claudeSupport, "configLibrary", "_meta.json"),
            Path.Combine(claudeSupport, "claude_desktop_config.json"),
            UsesDesktopDeploymentModeFile: true,
            AntigravitySettings: antigravitySettings,
            AntigravityInstallation: antigravityIdePath,
            CursorSettings: Path.Combine(xdgConfig, "Cursor", "User", "settings.json"),
            CodexConfig: Path.Combine(home, ".codex", "config.toml"),
            OpenCodeConfig: Path.Combine(xdgConfig, "opencode", "opencode.json"),
            HermesConfig: Path.Combine(home, ".hermes", "config.yaml"),
            Antigravity2AppOnly: antigravity2AppOnly,
            AntigravityGatewaySettings: Path.Combine(home, ".antigravity", "settings.json"),
            AntigravityAppInstallation: antigravityAppPath);
    }

    /// <summary>
    /// This returns the first PATH entry, in order, where a file with this name exists. It checks
    /// only that the file exists, not that it is executable. It returns null when PATH is unset or
    /// nothing matches.
    /// </summary>
    internal static string? FindExecutableInPath(string name)
    {
        foreach (var directory in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var candidate = Path.Combine(directory.Trim(), name);
                if (File.Exists(candidate))
                    return candidate;
            }
            catch
            {
                // Ignore malformed PATH entries.
            }
        }

        return null;
    }

    /// <summary>
    /// A bundle counts as the IDE when any of three files exists under Contents/Resources/app. A
    /// missing or blank path counts as not the IDE.
    /// </summary>
    internal static bool IsMacAntigravityIdeBundle(string? bundlePath)
    {
        if (string.IsNullOrWhiteSpace(bundlePath) || !Directory.Exists(bundlePath))
            return false;

        return File.Exists(Path.Combine(bundlePath, "Contents", "Resources", "app", "out", "cli.js"))
            || File.Exists(Path.Combine(bundlePath, "Contents", "Resources", "app", "bin", "antigravity-ide"))
            || File.Exists(Path.Combine(bundlePath, "Contents", "Resources", "app", "bin", "antigravity"));
    }

    /// <summary>
    /// "Antigravity IDE.app" is tried first. "Antigravity.app" is accepted only if it has the IDE
    /// layout.
    /// </summary>
    internal static string? ResolveMacAntigravityIdeApplication(string home)
    {
        var ide = ResolveMacApplication(home, "Antigravity IDE.app");
        if (IsMacAntigravityIdeBundle(ide))
            return ide;

        var ideByLegacyName = ResolveMacApplication(home, "Antigravity.app");
        return IsMacAntigravityIdeBundle(ideByLegacyName) ? ideByLegacyName : null;
    }

    /// <summary>
    /// This is the complement of the check above: an Antigravity.app without IDE markers. So one
    /// bundle is never reported as both IDE and app.
    /// </summary>
    internal static string? ResolveMacAntigravityAppApplication(string home)
    {
        var app = ResolveMacApplication(home, "Antigravity.app");
        return app is null || IsMacAntigravityIdeBundle(app) ? null : app;
    }

    internal static bool IsMacAntigravity2AppInstalled(string home) =>
        ResolveMacAntigravityAppApplication(home) is not null;

    private static bool IsLinuxAntigravityIdeExecutable(string? executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
            return false;

        try
        {
            // Symlinks are followed to the final target, so a launcher such as
            // /usr/bin/antigravity is judged by the install it points to.
            var resolved = new FileInfo(executablePath).ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? executablePath;
            var binDirectory = Path.GetDirectoryName(resolved);
            if (string.IsNullOrWhiteSpace(binDirectory))
                return false;

            var appDirectory = Path.GetDirectoryName(binDirectory);
            // cli.js is looked for beside the bin folder and one level up. Example:
            // /opt/ag/bin/antigravity checks /opt/ag/bin/resources/app/out/cli.js, then
            // /opt/ag/resources/app/out/cli.js.
            return File.Exists(Path.Combine(binDirectory, "resources", "app", "out", "cli.js"))
                || appDirectory is not null && File.Exists(Path.Combine(appDirectory, "resources", "app", "out", "cli.js"));
        }
        catch
        {
            // Any failure while resolving the link or probing files makes the executable count as
            // not the IDE.
            return false;
        }
    }

    /// <summary>
    /// On Linux the applicationSupport parameter receives xdgConfig. The result is the "Antigravity
    /// IDE" settings folder unless the legacy "Antigravity" folder is chosen below.
    /// </summary>
    private static string ResolveAntigravitySettingsPath(
        string applicationSupport,
        string? ideInstallation,
        bool antigravity2AppOnly = false)
    {
        var ideSettings = Path.Combine(applicationSupport, "Antigravity IDE", "User", "settings.json");
        var legacyIdeSettings = Path.Combine(applicationSupport, "Antigravity", "User", "settings.json");

        if (!string.IsNullOrWhiteSpace(ideInstallation))
        {
            // A known installation decides by its name alone. For example,
            // /Applications/Antigravity.app maps to Antigravity/User/settings.json, and
            // .../antigravity-ide maps to the IDE folder.
            return ideInstallation.Contains("Antigravity IDE", StringComparison.OrdinalIgnoreCase)
                   || ideInstallation.EndsWith("antigravity-ide", StringComparison.OrdinalIgnoreCase)
                ? ideSettings
                : legacyIdeSettings;
        }

        if (antigravity2AppOnly)
            return ideSettings;

        // With no installation found, the legacy folder is used only when it exists and the IDE
        // folder does not.
        if (!Directory.Exists(Path.GetDirectoryName(ideSettings))
            && Directory.Exists(Path.GetDirectoryName(legacyIdeSettings)))
        {
            return legacyIdeSettings;
        }

        return ideSettings;
    }

    /// <summary>
    /// /Applications is checked before ~/Applications. Null means neither directory exists.
    /// </summary>
    private static string? ResolveMacApplication(string home, string name)
    {
        var systemPath = Path.Combine(Path.DirectorySeparatorChar.ToString(), "Applications", name);
        if (Directory.Exists(systemPath))
            return systemPath;

        var userPath = Path.Combine(home, "Applications", name);
        return Directory.Exists(userPath) ? userPath : null;
    }
}
