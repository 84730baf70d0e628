/*
 * Holds the locations of the configuration files that the configurator reads and writes for Claude
 * Desktop, Claude Code, VS Code, Antigravity, Cursor, Codex, OpenCode and Hermes, plus its own
 * state file and backup folder. CreateDefault fills every slot with a macOS path built from the
 * user's home and Library/Application Support, honouring CLAUDE_CONFIG_DIR and XDG_CONFIG_HOME and
 * probing /Applications and ~/Applications for Antigravity bundles. The *Path properties return
 * the stored value when one was given, and otherwise fall back to a location built from the
 * directory of StateFile or from the user profile.
 */
namespace ClaudeGatewayConfigurator.Services;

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
    string? HermesConfig = null)
{
    /// <summary>
    /// Used as the file name of the gateway's Claude Desktop profile inside the configLibrary
    /// folder.
    /// </summary>
    public const string GatewayProfileId = "3d675f4e-750f-4d17-b54d-5c7a5e7a1007";

    /// <summary>
    /// The fallback sits under the directory of StateFile, not under Application Support: a
    /// StateFile of ".../ClaudeGateway/state.json" yields
    /// ".../ClaudeGateway/Claude-3p/configLibrary/&lt;id&gt;.json". StateFile must have a parent
    /// directory, because otherwise GetDirectoryName returns null and Path.Combine throws.
    /// </summary>
    public string DesktopLocalProfilePath =>
        ClaudeDesktopLocalProfile ?? Path.Combine(Path.GetDirectoryName(StateFile)!, "Claude-3p", "configLibrary", $"{GatewayProfileId}.json");

    public string DesktopLocalMetadataPath =>
        ClaudeDesktopLocalMetadata ?? Path.Combine(Path.GetDirectoryName(StateFile)!, "Claude-3p", "configLibrary", "_meta.json");

    public string DesktopDeploymentConfigPath =>
        ClaudeDesktopDeploymentConfig ?? Path.Combine(Path.GetDirectoryName(StateFile)!, "Claude-3p", "claude_desktop_config.json");

    public string AntigravitySettingsPath =>
        AntigravitySettings ?? Path.Combine(Path.GetDirectoryName(StateFile)!, "Antigravity", "User", "settings.json");

    /// <summary>
    /// Has no fallback, so null means no Antigravity application bundle was found or supplied.
    /// </summary>
    public string? AntigravityInstallationPath => AntigravityInstallation;

    public string CursorSettingsPath =>
        CursorSettings ?? Path.Combine(Path.GetDirectoryName(StateFile)!, "Cursor", "User", "settings.json");

    /// <summary>
    /// Unlike the StateFile-based fallbacks above, these three are built from the user profile.
    /// </summary>
    public string CodexConfigPath =>
        CodexConfig ?? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".codex", "config.toml");

    /// <summary>
    /// This fallback always uses ~/.config, whereas CreateDefault first checks XDG_CONFIG_HOME.
    /// </summary>
    public string OpenCodeConfigPath =>
        OpenCodeConfig ?? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".config", "opencode", "opencode.json");

    public string HermesConfigPath =>
        HermesConfig ?? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".hermes", "config.yaml");

    public static ConfigurationPaths CreateDefault()
    {
        var home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        var applicationSupport = Path.Combine(home, "Library", "Application Support");
        var gatewaySupport = Path.Combine(applicationSupport, "ClaudeGateway");
        var desktopDataRoot = Path.Combine(applicationSupport, "Claude-3p");
        // An unset, empty or whitespace-only value falls back to ~/.claude; any other value has
        // %NAME% references expanded.
        var configuredConfigDir = System.Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR");
        var claudeConfigDir = string.IsNullOrWhiteSpace(configuredConfigDir)
            ? Path.Combine(home, ".claude")
            : System.Environment.ExpandEnvironmentVariables(configuredConfigDir);
        var antigravityIdeApplication = ResolveMacApplication(home, "Antigravity IDE.app");
        var antigravityApplication = ResolveMacApplication(home, "Antigravity.app");
        // The "Antigravity IDE" bundle takes precedence over the plain "Antigravity" bundle when
        // both exist.
        var antigravityInstallation = antigravityIdeApplication ?? antigravityApplication;
        return new ConfigurationPaths(
            Path.Combine(applicationSupport, "Claude", "claude_desktop_config.json"),
            Path.Combine(claudeConfigDir, "settings.json"),
            Path.Combine(home, ".claude.json"),
            Path.Combine(gatewaySupport, ".unused-macos-keychain-credentials"),
            Path.Combine(applicationSupport, "Code", "User", "settings.json"),
            Path.Combine(gatewaySupport, "state.json"),
            Path.Combine(gatewaySupport, "Backups"),
            Path.Combine(desktopDataRoot, "configLibrary", $"{GatewayProfileId}.json"),
            Path.Combine(desktopDataRoot, "configLibrary", "_meta.json"),
            Path.Combine(desktopDataRoot, "claude_desktop_config.json"),
            UsesDesktopDeploymentModeFile: false,
            ResolveAntigravitySettingsPath(applicationSupport, antigravityIdeApplication is not null),
            antigravityInstallation,
            Path.Combine(applicationSupport, "Cursor", "User", "settings.json"),
            Path.Combine(home, ".codex", "config.toml"),
            Path.Combine(System.Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") ?? Path.Combine(home, ".config"), "opencode", "opencode.json"),
            Path.Combine(home, ".hermes", "config.yaml"));
    }

    /// <summary>
    /// Returns the legacy "Antigravity/User/settings.json" path only when no "Antigravity IDE.app"
    /// was found and no "Antigravity IDE/User" folder exists. For example, a machine with only
    /// Antigravity.app and no IDE folder gets the legacy path. If either the IDE bundle or its
    /// folder is present, the result is the IDE path.
    /// </summary>
    private static string ResolveAntigravitySettingsPath(string applicationSupport, bool currentIdeInstalled)
    {
        var guiPath = Path.Combine(applicationSupport, "Antigravity IDE", "User", "settings.json");
        var legacyIdePath = Path.Combine(applicationSupport, "Antigravity", "User", "settings.json");
        return !currentIdeInstalled && !Directory.Exists(Path.GetDirectoryName(guiPath)) ? legacyIdePath : guiPath;
    }

    /// <summary>
    /// Application bundles are directories, so the check uses Directory.Exists. The system-wide
    /// /Applications copy wins over ~/Applications, and the method returns null when neither
    /// exists.
    /// </summary>
    private static string? ResolveMacApplication(string home, string name)
    {
        var systemApplication = Path.Combine(Path.DirectorySeparatorChar.ToString(), "Applications", name);
        if (Directory.Exists(systemApplication)) return systemApplication;
        var userApplication = Path.Combine(home, "Applications", name);
        return Directory.Exists(userApplication) ? userApplication : null;
    }
}
