/*
 * Reports whether the macOS managed preferences hold a Claude Desktop policy.
 * FindClaudeDesktopPolicy checks the per-user plist before the machine-wide one. It returns the
 * first path that ContainsManagedClaudeConfiguration accepts, or null on other systems or when
 * neither qualifies.
 */
using System.Diagnostics;

namespace ClaudeGatewayConfigurator.Services;

public static class MacManagedConfiguration
{
    public static string? FindClaudeDesktopPolicy()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return null;
        }

        const string folder = "/Library/Managed Preferences";
        string[] paths =
        {
            Path.Combine(folder, Environment.UserName, "com.anthropic.claudefordesktop.plist"),
            Path.Combine(folder, "com.anthropic.claudefordesktop.plist")
        };
        return paths.FirstOrDefault(ContainsManagedClaudeConfiguration);
    }

    private static bool ContainsManagedClaudeConfiguration(string path)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            var startInfo = new ProcessStartInfo("plutil")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            startInfo.ArgumentList.Add("-p");
            startInfo.ArgumentList.Add(path);
            using var process = Process.Start(startInfo);
            // An existing plist counts as managed when plutil cannot read it within 2 seconds,
            // fails on it, or throws.
            if (process is null || !process.WaitForExit(2000) || process.ExitCode != 0)
            {
                return true;
            }
            var contents = process.StandardOutput.ReadToEnd();
            // Any one of these keys appearing in the plutil -p output, matched case-sensitively,
            // marks the file as managed.
            string[] keys = { "inferenceProvider", "inferenceGateway", "inferenceCredentialKind", "allowedWorkspaceFolders", "isLocalDevMcpEnabled", "isClaudeCodeForDesktopEnabled", "\"inference\" =>" };
            return keys.Any(key => contents.Contains(key, StringComparison.Ordinal));
        }
        catch
        {
            return true;
        }
    }
}
