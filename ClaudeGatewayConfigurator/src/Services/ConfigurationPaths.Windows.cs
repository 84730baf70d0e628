/*
 * Works out, on Windows, where the gateway configurator reads and writes each supported client's
 * settings, state and backups. CreateDefault checks the file system once and fills a
 * ConfigurationPaths record with explicit paths. The computed properties fall back to paths under
 * the StateFile's directory or the user profile when an optional path was left null. The Claude
 * Desktop config and Antigravity paths depend on which files and folders exist when CreateDefault
 * runs.
 */
using System;
using System.IO;
using System.Linq;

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
    bool UsesDesktopDeploymentModeFile = true,
    string? AntigravitySettings = null,
    string? AntigravityInstallation = null,
    string? CursorSettings = null,
    string? CodexConfig = null,
    string? OpenCodeConfig = null,
    string? HermesConfig = null)
{
    /// <summary>
    /// Used as the file name of the Desktop local profile inside configLibrary.
    /// </summary>
    public const string GatewayProfileId = "3d675f4e-750f-4d17-b54d-5c7a5e7a1007";

    public string DesktopLocalProfilePath =>
        ClaudeDesktopLocalProfile ??
        Path.Combine(Path.GetDirectoryName(StateFile)!, "Claude-3p", "configLibrary", GatewayProfileId + ".json");

    public string DesktopLocalMetadataPath =>
        ClaudeDesktopLocalMetadata ??
        Path.Combine(Path.GetDirectoryName(StateFile)!, "Claude-3p", "configLibrary", "_meta.json");

    public string DesktopDeploymentConfigPath =>
        ClaudeDesktopDeploymentConfig ??
        Path.Combine(Path.GetDirectoryName(StateFile)!, "Claude-3p", "claude_desktop_config.json");

    public string AntigravitySettingsPath =>
        AntigravitySettings ??
        Path.Combine(Path.GetDirectoryName(StateFile)!, "Antigravity", "User", "settings.json");

    /// <summary>
    /// Has no fallback, so null means no Antigravity executable was found or none was supplied.
    /// </summary>
    public string? AntigravityInstallationPath => AntigravityInstallation;
    public string CursorSettingsPath => CursorSettings ?? Path.Combine(Path.GetDirectoryName(StateFile)!, "Cursor", "User", "settings.json");
    /// <summary>
    /// Unlike the properties above, these three fall back to folders under the user profile, not
    /// the StateFile folder.
    /// </summary>
    public string CodexConfigPath => CodexConfig ?? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".codex", "config.toml");
    public string OpenCodeConfigPath => OpenCodeConfig ?? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".config", "opencode", "opencode.json");
    public string HermesConfigPath => HermesConfig ?? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".hermes", "config.yaml");

    public static ConfigurationPaths CreateDefault()
    {
        var userProfile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        var appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
        var local = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        var directory = Path.Combine(local, "ClaudeGateway");

        var claudeRoot = Path.Combine(local, "Claude-3p");
        var configLibrary = Path.Combine(claudeRoot, "configLibrary");

        // The current IDE executable is checked before the legacy one, and the result is null when
        // neither exists.
        var antigravityPath = Path.Combine(local, "Programs", "Antigravity IDE", "Antigravity IDE.exe");
        var antigravityLegacyPath = Path.Combine(local, "Programs", "Antigravity", "Antigravity.exe");
        var antigravityInstallation = File.Exists(antigravityPath) ? antigravityPath
            : File.Exists(antigravityLegacyPath) ? antigravityLegacyPath
            : null;

        return new ConfigurationPaths(
            ResolveClaudeDesktopConfigPath(appData, local),
            Path.Combine(userProfile, ".claude", "settings.json"),
            Path.Combine(userProfile, ".claude", "config.json"),
            Path.Combine(userProfile, ".claude", ".credentials.json"),
            Path.Combine(appData, "Code", "User", "settings.json"),
            Path.Combine(directory, "state.json"),
            Path.Combine(directory, "Backups"),
            Path.Combine(configLibrary, GatewayProfileId + ".json"),
            Path.Combine(configLibrary, "_meta.json"),
            Path.Combine(claudeRoot, "claude_desktop_config.json"),
            true,
            ResolveAntigravitySettingsPath(appData, antigravityInstallation == antigravityPath),
            antigravityInstallation,
            Path.Combine(appData, "Cursor", "User", "settings.json"),
            Path.Combine(userProfile, ".codex", "config.toml"),
            Path.Combine(System.Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") ?? Path.Combine(userProfile, ".config"), "opencode", "opencode.json"),
            null);
    }

    // Newer Windows MSIX builds store Claude's Roaming profile below
    // LocalApplicationData, not %APPDATA%. Prefer the current known inner file
    // directly to avoid scanning every package in the common case.
    private static string ResolveClaudeDesktopConfigPath(string roaming, string local)
    {
        var knownPath = Path.Combine(roaming, "Claude", "claude_desktop_config.json");
        if (File.Exists(knownPath))
            return knownPath;

        // With no Packages folder, the Roaming path is returned even though the file there is
        // missing.
        var packagesRoot = Path.Combine(local, "Packages");
        if (!Directory.Exists(packagesRoot))
            return knownPath;

        // The package list comes in file-system order, so with several matching packages the
        // "first" one is not sorted.
        var candidates = Directory.EnumerateDirectories(packagesRoot)
            .Where(IsClaudeDesktopPackage)
            .Select(package => Path.Combine(package, "LocalCache", "Roaming", "Claude", "claude_desktop_config.json"))
            .ToArray();

        // A candidate whose file exists wins. Otherwise the first matching package's path is used
        // even without a file, and knownPath is used only when no package matched.
        return candidates.FirstOrDefault(File.Exists) ??
            candidates.FirstOrDefault() ??
            knownPath;
    }

    private static bool IsClaudeDesktopPackage(string path)
    {
        var name = Path.GetFileName(path);
        // A folder matches if its name contains Anthropic anywhere or starts with Claude_,
        // ignoring case.
        return name.Contains("Anthropic", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("Claude_", StringComparison.OrdinalIgnoreCase);
    }

    private static string ResolveAntigravitySettingsPath(string roaming, bool currentIdeInstalled)
    {
        var currentPath = Path.Combine(roaming, "Antigravity IDE", "User", "settings.json");
        var legacyPath = Path.Combine(roaming, "Antigravity", "User", "settings.json");

        // The legacy path is chosen only when the current IDE was not found and its User folder is
        // also absent. A machine with neither install therefore gets the current path.
        return !currentIdeInstalled && !Directory.Exists(Path.GetDirectoryName(currentPath)!)
            ? legacyPath
            : currentPath;
    }
}
