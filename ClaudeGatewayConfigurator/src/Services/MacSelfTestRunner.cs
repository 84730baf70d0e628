/*
 * Builds a ConfigurationPaths whose files all sit inside one temporary folder and seeds those
 * files with known text. It then drives the Claude, OpenCode, Hermes and Antigravity services,
 * applying all four before deactivating any, and compares each file with its seed. The log file is
 * written only once every check has passed and the temporary folder is gone.
 */
using ClaudeGatewayConfigurator.Models;

namespace ClaudeGatewayConfigurator.Services;

/// <summary>
/// The --self-test run. In a scratch folder of its own it applies every target whose files all
/// come from ConfigurationPaths, checks that each was written, deactivates, and checks that every
/// original file is back byte for byte. Codex writes the real ~/.zshrc, so it stays out. Each step
/// and PASSED go to the log; the first failed check throws, and Program then writes FAILED.
/// </summary>
public static class MacSelfTestRunner
{
    private const string BaseUrl = "https://gateway-primary.example";
    private const string ApiKey = "self-test-0123456789abcdefghij";

    public static async Task RunAsync(string output)
    {
        var log = new List<string> { $"Self-test {DateTime.Now:yyyy-MM-dd HH:mm:ss}" };
        // The folder is created with a unique name under the system temp folder, so parallel or
        // leftover runs never share files.
        var root = Directory.CreateTempSubdirectory("claude-gateway-self-test-").FullName;
        try
        {
            var paths = new ConfigurationPaths(
                Path.Combine(root, "Claude", "claude_desktop_config.json"),
                Path.Combine(root, ".claude", "settings.json"),
                Path.Combine(root, ".claude.json"),
                Path.Combine(root, "ClaudeGateway", ".credentials"),
                Path.Combine(root, "Code", "User", "settings.json"),
                Path.Combine(root, "ClaudeGateway", "state.json"),
                Path.Combine(root, "ClaudeGateway", "Backups"),
                UsesDesktopDeploymentModeFile: true,
                AntigravitySettings: Path.Combine(root, "Antigravity IDE", "User", "settings.json"),
                CursorSettings: Path.Combine(root, "Cursor", "User", "settings.json"),
                OpenCodeConfig: Path.Combine(root, "opencode", "opencode.json"),
                HermesConfig: Path.Combine(root, ".hermes", "config.yaml"),
                AntigravityGatewaySettings: Path.Combine(root, ".antigravity", "settings.json"));
            // Each target starts from a file of the user's own, which deactivation must put back.
            var originals = new Dictionary<string, string>
            {
                [paths.ClaudeSettings] = "{ \"theme\": \"dark\" }\n",
                [paths.ClaudeConfig] = "{ \"numStartups\": 3 }\n",
                [paths.VsCodeSettings] = "{ \"editor.fontSize\": 14 }\n",
                [paths.CursorSettingsPath] = "{ \"editor.tabSize\": 2 }\n",
                [paths.AntigravitySettingsPath] = "{ \"workbench.colorTheme\": \"Default Dark\" }\n",
                [paths.OpenCodeConfigPath] = "{ \"theme\": \"opencode\" }\n",
                [paths.HermesConfigPath] = "model:\n  default: local-model\ndisplay:\n  skin: default\n",
                [paths.AntigravityGatewaySettingsPath] = "{ \"telemetry\": false }\n",
            };
            // The seeds are written before any service is created or applied, so each apply finds
            // a file that already exists and backs it up.
            foreach (var (path, content) in originals)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                await File.WriteAllTextAsync(path, content);
            }

            var claude = new ClaudeConfigurationService(paths, new MemoryUserEnvironment(), new MemoryClaudePolicyStore());
            var openCode = new OpenCodeConfigurationService(paths);
            var hermes = new HermesConfigurationService(paths);
            var antigravity = new AntigravityConfigurationService(paths, new MemoryUserEnvironment(), root);

            // DefaultModel is not set, so it keeps its "auto" default.
            await claude.ApplyAsync(new GatewayConfiguration
            {
                BaseUrl = BaseUrl,
                ApiKey = ApiKey,
                ClaudeDesktopEnabled = true,
                ClaudeCodeEnabled = true,
                CursorEnabled = true,
                AntigravityEnabled = true,
                DeveloperModeEnabled = true,
            });
            Check(log, claude.Inspect().Activated, "Claude (App, VS Code, Cursor, Antigravity) aplicado");
            await openCode.ApplyAsync(BaseUrl, ApiKey, "auto");
            Check(log, openCode.IsConfigured(BaseUrl), "OpenCode aplicado");
            // The seed already has a model section, so this apply replaces it with the gateway's
            // section and keeps the display key.
            await hermes.ApplyAsync(BaseUrl, ApiKey, "auto");
            Check(log, hermes.IsConfigured(BaseUrl), "Hermes Agent aplicado");
            await antigravity.ApplyAsync(BaseUrl, ApiKey, "auto");
            Check(log, antigravity.IsConfigured(BaseUrl), "Antigravity Gateway aplicado");

            // Every apply has finished before any deactivation runs, so each deactivation reads
            // files exactly as the applies left them. For Hermes the file hash still matches the
            // one stored at apply, so the whole-file backup is copied back rather than only the
            // model section.
            await claude.DeactivateAsync();
            await openCode.DeactivateAsync();
            await hermes.DeactivateAsync();
            await antigravity.DeactivateAsync();
            // Both Inspect and the persisted state must report inactive.
            Check(log, !claude.Inspect().Activated && !claude.LoadState().Activated, "Claude desativado");
            // The comparison is on exact text, so a change in formatting, key order or the final
            // newline fails the run.
            foreach (var (path, content) in originals)
                Check(log, File.Exists(path) && await File.ReadAllTextAsync(path) == content, "Original restaurado: " + Path.GetRelativePath(root, path));
            log.Add("PASSED");
        }
        finally
        {
            // Runs on failure too, so no scratch files are left behind. A failed check therefore
            // leaves no log file, only the thrown exception.
            Directory.Delete(root, recursive: true);
        }

        // GetFullPath gives a bare file name such as "log.txt" a directory part; without it
        // GetDirectoryName returns an empty string and CreateDirectory throws.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        await File.WriteAllLinesAsync(output, log);
    }

    private static void Check(List<string> log, bool passed, string step)
    {
        // The message carries every step logged so far, because the log file is not written once a
        // check fails.
        if (!passed) throw new InvalidOperationException("Falhou: " + step + Environment.NewLine + string.Join(Environment.NewLine, log));
        log.Add("OK " + step);
    }
}
