/*
 * Restricts the app's state, backup and tool configuration paths to owner-only access on macOS and
 * Linux, and does nothing on other systems. Protect first sets each existing directory to owner
 * read/write/execute. It then sets each existing file, plus every settings.json found under the
 * Antigravity profiles folder, to owner read/write. Null, blank or absent paths are skipped, so it
 * can run before every file has been written.
 */
using System.IO;

namespace ClaudeGatewayConfigurator.Services;

public static class MacFilePermissionService
{
    /// <summary>
    /// SetUnixFileMode replaces the whole mode, so group and others lose all access: 0700 for
    /// folders and 0600 for files.
    /// </summary>
    private const UnixFileMode PrivateDirectory =
        UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
    private const UnixFileMode PrivateFile = UnixFileMode.UserRead | UnixFileMode.UserWrite;

    public static void Protect(ConfigurationPaths paths)
    {
        if (!OperatingSystem.IsMacOS() && !OperatingSystem.IsLinux())
        {
            return;
        }

        var directories = new[]
        {
            Path.GetDirectoryName(paths.StateFile),
            paths.BackupRoot,
            Path.GetDirectoryName(paths.DesktopLocalProfilePath)
        }.Where(path => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path));
        foreach (var directory in directories)
        {
            File.SetUnixFileMode(directory!, PrivateDirectory);
        }

        var files = new List<string?>
        {
            paths.StateFile,
            paths.AntigravityStateFile,
            paths.AntigravityGatewaySettingsPath,
            paths.HermesStateFile,
            paths.OpenCodeStateFile,
            paths.ClaudeSettings,
            paths.ClaudeConfig,
            paths.VsCodeSettings,
            paths.AntigravitySettingsPath,
            paths.CursorSettingsPath,
            paths.CodexConfigPath,
            paths.HermesConfigPath,
            paths.OpenCodeConfigPath,
            paths.DesktopLocalProfilePath
        };
        // The profiles folder sits next to the Antigravity settings file and is searched
        // recursively, so every per-profile settings.json gets the same mode.
        var antigravityProfiles = Path.Combine(Path.GetDirectoryName(paths.AntigravitySettingsPath)!, "profiles");
        if (Directory.Exists(antigravityProfiles))
        {
            files.AddRange(Directory.EnumerateFiles(antigravityProfiles, "settings.json", SearchOption.AllDirectories));
        }

        // File.Exists returns false for null, which drops the unset entries in the list.
        foreach (var file in files.Where(File.Exists))
        {
            File.SetUnixFileMode(file!, PrivateFile);
        }
    }
}
