/*
 * Picks one startup mode from the command-line arguments: self-test, a headless deactivate/apply
 * command, rendering the main window to a file, or the normal interactive window. Each
 * non-interactive mode switches to explicit shutdown, runs its work synchronously on the UI
 * thread, writes a status to an output file and exits with code 0 on success or 1 on failure.
 * Apply reads the gateway configuration from the arguments, tests the connection, optionally
 * installs editor extensions, applies the configuration, then checks it with Inspect and rolls
 * back if the check fails.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using ClaudeGatewayConfigurator.Services;

namespace ClaudeGatewayConfigurator;

public partial class App : Application
{
    /// <summary>
    /// Set only when the desktop lifetime exists, so the ShutdownMode setter and Shutdown helper
    /// below assume it is non-null.
    /// </summary>
    private IClassicDesktopStyleApplicationLifetime? _desktop;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// The arguments, ShutdownMode and Shutdown(code) come from the classic desktop lifetime.
    /// OnStartup runs once its main loop has started, so Shutdown ends the loop and its code is
    /// the process exit code. Without that lifetime (the headless tests) nothing is started.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            _desktop = desktop;
            Dispatcher.UIThread.Post(() => OnStartup(desktop));
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Write-only and forwards to the lifetime; assignments below resolve the right-hand side to
    /// the ShutdownMode enum.
    /// </summary>
    private ShutdownMode ShutdownMode { set => _desktop!.ShutdownMode = value; }

    private void Shutdown(int exitCode = 0) => _desktop!.Shutdown(exitCode);

    private void OnStartup(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Modes are checked in this order and the first match returns, so for example --self-test
        // overrides --apply; flags must match a whole argument, ignoring case.
        if (desktop.Args.Contains("--self-test", StringComparer.OrdinalIgnoreCase))
        {
            // With explicit shutdown, only the Shutdown calls below end the process.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // For example --output="/tmp/r.log" yields /tmp/r.log after the quotes are trimmed;
            // without the argument the log goes to self-test.log in the current directory.
            var output = desktop.Args.FirstOrDefault(arg => arg.StartsWith("--output=", StringComparison.OrdinalIgnoreCase))?["--output=".Length..].Trim('"')
                ?? Path.Combine(Environment.CurrentDirectory, "self-test.log");
            try
            {
                MacSelfTestRunner.RunAsync(output).GetAwaiter().GetResult();
                Shutdown();
            }
            catch (Exception error)
            {
                // The output's folder may not exist yet, so it is created before the failure text
                // is written.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
                File.WriteAllText(output, "FAILED" + Environment.NewLine + error);
                Shutdown(1);
            }
            return;
        }

        if (desktop.Args.Contains("--deactivate", StringComparer.OrdinalIgnoreCase) ||
            desktop.Args.Contains("--apply", StringComparer.OrdinalIgnoreCase))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // No default path here: when output is null, WriteCommandOutput writes nothing and
            // only the exit code reports the result.
            var output = desktop.Args.FirstOrDefault(arg => arg.StartsWith("--output=", StringComparison.OrdinalIgnoreCase))?["--output=".Length..].Trim('"');
            try
            {
                var service = new ClaudeConfigurationService(
                    ConfigurationPaths.CreateDefault(),
                    new MacUserEnvironment(),
                    new NoopClaudePolicyStore());
                // If both flags are given, deactivation runs and apply is skipped.
                if (desktop.Args.Contains("--deactivate", StringComparer.OrdinalIgnoreCase))
                {
                    service.DeactivateAsync().GetAwaiter().GetResult();
                    WriteCommandOutput(output, "DEACTIVATED");
                    Shutdown();
                    return;
                }

                var configuration = ReadCommandLineConfiguration(desktop.Args);
                // The gateway is tested before anything is changed, so a failed test throws into
                // the catch, writes FAILED and exits with 1 without applying.
                var result = new GatewayApiClient(null).TestAsync(configuration.BaseUrl, configuration.ApiKey).GetAwaiter().GetResult();
                if (!result.Success)
                {
                    throw new InvalidOperationException("A configuracao nao foi aplicada: " + result.Message);
                }
                if (configuration.ClaudeCodeEnabled)
                {
                    new MacIntegrationService().EnsureVsCodeClaudeCodeExtensionAsync().GetAwaiter().GetResult();
                }
                if (configuration.AntigravityEnabled)
                {
                    new MacIntegrationService().EnsureAntigravityClaudeCodeExtensionAsync().GetAwaiter().GetResult();
                }
                service.ApplyAsync(configuration).GetAwaiter().GetResult();
                // Inspect reads the written targets back; if they are not confirmed, the
                // configuration is deactivated before the error is reported.
                if (!service.Inspect().Activated)
                {
                    service.DeactivateAsync().GetAwaiter().GetResult();
                    throw new InvalidOperationException("Os destinos nao confirmaram os valores gravados.");
                }

                WriteCommandOutput(output, "APPLIED");
                Shutdown();
            }
            catch (Exception error)
            {
                WriteCommandOutput(output, "FAILED" + Environment.NewLine + error);
                Shutdown(1);
            }
            return;
        }

        var renderOutput = desktop.Args.FirstOrDefault(arg => arg.StartsWith("--render=", StringComparison.OrdinalIgnoreCase));
        if (renderOutput is not null)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // For example --render=shot.png renders to shot.png, and on failure the error goes to
            // shot.png.error.txt.
            var output = renderOutput["--render=".Length..].Trim('"');
            try
            {
                WindowRenderer.Render(new MainWindow(), output);
                Shutdown();
            }
            catch (Exception error)
            {
                File.WriteAllText(output + ".error.txt", error.ToString());
                Shutdown(1);
            }
            return;
        }
        // In interactive mode the default shutdown mode is left unchanged.
        var window = new MainWindow();
        window.Show();
    }

    private static Models.GatewayConfiguration ReadCommandLineConfiguration(string[] args)
    {
        // A missing, empty or whitespace-only key throws, and the apply branch reports it as
        // FAILED.
        var apiKey = ReadArg(args, "--api-key=");
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new ArgumentException("--api-key= e obrigatorio para --apply.");
        }
        // Base URL and model fall back to defaults when absent; folder access is always off and no
        // workspace folders come from the command line.
        return new()
        {
            BaseUrl = ReadArg(args, "--base-url=") ?? "https://gateway.example",
            ApiKey = apiKey,
            DefaultModel = ReadArg(args, "--model=") ?? "auto",
            ClaudeDesktopEnabled = ReadBoolArg(args, "--desktop=", true),
            ClaudeCodeEnabled = ReadBoolArg(args, "--cli=", true),
            AntigravityEnabled = ReadBoolArg(args, "--antigravity=", false),
            DeveloperModeEnabled = ReadBoolArg(args, "--developer=", true),
            FolderAccessEnabled = false,
            WorkspaceFolders = Array.Empty<string>()
        };
    }

    private static string? ReadArg(string[] args, string prefix)
    {
        // The first argument with the prefix wins, ignoring case; "--model=" with nothing after it
        // yields an empty string, not null, so the caller's default is not used.
        var value = args.FirstOrDefault(arg => arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        return value is null ? null : value[prefix.Length..].Trim('"');
    }

    private static bool ReadBoolArg(string[] args, string prefix, bool defaultValue)
    {
        var value = ReadArg(args, prefix);
        // Only "true" in any case or "1" counts as true, so --cli=yes or --cli=0 gives false; an
        // absent argument gives the default.
        return value is null ? defaultValue : value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1";
    }

    private static void WriteCommandOutput(string? output, string text)
    {
        // A null or blank path means the result is reported only through the exit code.
        if (string.IsNullOrWhiteSpace(output)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        File.WriteAllText(output, text);
    }

}
