/*
 * Detects whether a macOS managed-preferences profile already configures Claude Desktop.
 * FindClaudeDesktopPolicy checks the per-user plist before the machine-wide one. It returns the
 * first path judged to contain managed Claude settings, or null on other operating systems or when
 * neither plist qualifies. Each candidate is dumped with `plutil -p` and scanned for known keys.
 */
using System.Diagnostics;

namespace ClaudeGatewayConfigurator.Services;

public static class MacManagedConfiguration
{
    public static string? FindClaudeDesktopPolicy()
    {
        if (!OperatingSystem.IsMacOS()) return null;
        var preferences = Path.Combine(Path.DirectorySeparatorChar.ToString(), "Library", "Managed Preferences");
        return new[]
        {
            Path.Combine(preferences, Environment.UserName, "com.anthropic.claudefordesktop.plist"),
            Path.Combine(preferences, "com.anthropic.claudefordesktop.plist")
        }.FirstOrDefault(ContainsManagedClaudeConfiguration);
    }

    private static bool ContainsManagedClaudeConfiguration(string path)
    {
        if (!File.Exists(path)) return false;
        try
        {
            var info = new ProcessStartInfo("plutil") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add("-p");
            info.ArgumentList.Add(path);
            using var process = Process.Start(info);
            // If plutil cannot start, runs past 2 seconds or fails, the file is treated as
            // containing policy, so an existing but unreadable plist is reported rather than
            // ignored.
            if (process is null || !process.WaitForExit(2000) || process.ExitCode != 0) return true;
            var contents = process.StandardOutput.ReadToEnd();
            return new[]
            {
                "inferenceProvider",
                "inferenceGateway",
                "inferenceCredentialKind",
                "allowedWorkspaceFolders",
                "isLocalDevMcpEnabled",
                "isClaudeCodeForDesktopEnabled",
                // `plutil -p` renders a dictionary assignment as `"inference" => ...`.
                "\"inference\" =>"
            }.Any(key => contents.Contains(key, StringComparison.Ordinal));
        }
        catch
        {
            // Any exception also counts as policy present, for the same reason.
            return true;
        }
    }
}
