/*
 * Entry point that picks one of three modes from the command line: a self-test that writes its log
 * to a file, a headless deactivation of the Claude, Codex, OpenCode and Hermes configurations, or
 * the Avalonia desktop app. Both headless modes return 0 on success and 1 on failure, writing
 * FAILED plus the exception to the output file when one is set. Flags match case-insensitively,
 * and --self-test wins when both are given.
 */
using Avalonia;
using ClaudeGatewayConfigurator.Services;

namespace ClaudeGatewayConfigurator;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Contains("--self-test", StringComparer.OrdinalIgnoreCase))
        {
            // The --output= value loses surrounding quotes, so --output="a.log" becomes a.log;
            // without the flag the log goes to self-test-mac.log in the current directory.
            var outputArg = args.FirstOrDefault(arg => arg.StartsWith("--output=", StringComparison.OrdinalIgnoreCase));
            var output = outputArg is null
                ? Path.Combine(Environment.CurrentDirectory, "self-test-mac.log")
                : outputArg["--output=".Length..].Trim('"');
            try { MacSelfTestRunner.RunAsync(output).GetAwaiter().GetResult(); return 0; }
            catch (Exception exception) { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!); File.WriteAllText(output, "FAILED" + Environment.NewLine + exception); return 1; }
        }
        if (args.Contains("--deactivate", StringComparer.OrdinalIgnoreCase))
        {
            var outputArg = args.FirstOrDefault(arg => arg.StartsWith("--output=", StringComparison.OrdinalIgnoreCase));
            // Without the flag output stays null here, and then no result file is written at all.
            var output = outputArg?["--output=".Length..].Trim('"');
            try
            {
                var paths = ConfigurationPaths.CreateDefault();
                var userEnvironment = new MacUserEnvironment();
                var claude = new ClaudeConfigurationService(paths, userEnvironment, new NoopClaudePolicyStore());
                var codex = new CodexConfigurationService(paths, userEnvironment);
                var openCode = new OpenCodeConfigurationService(paths);
                var hermes = new HermesConfigurationService(paths);
                // Claude is always deactivated; the other clients only when they were enabled or
                // left residual configuration.
                claude.DeactivateAsync().GetAwaiter().GetResult();
                if (codex.WasEnabled() || codex.HasResidualConfiguration()) codex.DeactivateAsync().GetAwaiter().GetResult();
                if (openCode.WasEnabled() || openCode.HasResidualConfiguration()) openCode.DeactivateAsync().GetAwaiter().GetResult();
                if (hermes.WasEnabled() || hermes.HasResidualConfiguration()) hermes.DeactivateAsync().GetAwaiter().GetResult();
                if (!string.IsNullOrWhiteSpace(output)) { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!); File.WriteAllText(output, "DEACTIVATED"); }
                return 0;
            }
            catch (Exception exception)
            {
                if (!string.IsNullOrWhiteSpace(output)) { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!); File.WriteAllText(output, "FAILED" + Environment.NewLine + exception); }
                return 1;
            }
        }
        // With neither flag, App starts. Its exit code is the result: 0 once the window closes, 1
        // from App's Shutdown(1) for a failed --apply or --render.
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
}
