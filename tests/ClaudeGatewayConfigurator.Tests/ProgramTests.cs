/*
 * Runs the command-line modes end to end. Self-test and deactivate call Program.Main in-process.
 * Apply and render start the built ClaudeGateway.Mac under xvfb-run, with the stub tools from
 * stubs/bin first on PATH. Results are read from the --output file, the exit code and the files in
 * the scratch home.
 */
using System.Diagnostics;
using ClaudeGatewayConfigurator.Models;
using ClaudeGatewayConfigurator.Services;
using Xunit;

namespace ClaudeGatewayConfigurator.Tests;

/// <summary>
/// The command-line modes as a user runs them: Program.Main for the modes it handles itself, and
/// the built program under Xvfb for those App handles.
/// </summary>
public class ProgramTests
{
    internal static string StubsBin()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs", "bin"))) directory = directory.Parent!;
        return Path.Combine(directory.FullName, "stubs", "bin");
    }

    /// <summary>
    /// Runs the built program under xvfb-run with stubs/bin first on PATH and the scratch HOME.
    /// </summary>
    private static int RunProgram(params string[] args)
    {
        var start = new ProcessStartInfo("xvfb-run") { UseShellExecute = false };
        // The -a flag lets xvfb-run pick a free display number, and ArgumentList passes each
        // argument without shell quoting.
        foreach (var arg in new[] { "-a", Path.Combine(AppContext.BaseDirectory, "ClaudeGateway.Mac") }.Concat(args))
            start.ArgumentList.Add(arg);
        // Stubs on PATH take the place of tools such as the editor's command and xdg-open, and
        // they write their calls to logs under the scratch home.
        start.Environment["PATH"] = StubsBin() + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        using var process = Process.Start(start)!;
        // A run that hangs fails the test after 90 seconds instead of blocking the suite.
        Assert.True(process.WaitForExit(TimeSpan.FromSeconds(90)), "the program did not exit");
        return process.ExitCode;
    }

    [Fact]
    public void SelfTestWritesPassed()
    {
        var root = Scratch.Reset();
        var output = Path.Combine(root, "logs", "self-test.log");
        Assert.Equal(0, Program.Main(["--self-test", $"--output={output}"]));
        // Only the last line of the log is checked; any earlier lines are ignored.
        Assert.Equal("PASSED", File.ReadAllLines(output).Last());
    }

    [Fact]
    public async Task DeactivateAfterApplyPutsTheFilesBack()
    {
        var root = Scratch.Reset();
        var paths = ConfigurationPaths.CreateDefault();
        Directory.CreateDirectory(Path.GetDirectoryName(paths.ClaudeSettings)!);
        File.WriteAllText(paths.ClaudeSettings, "{ \"theme\": \"dark\" }");
        Directory.CreateDirectory(Path.GetDirectoryName(paths.HermesConfigPath)!);
        File.WriteAllText(paths.HermesConfigPath, "model:\n  default: local\n");
        // Applied as the window does it.
        var environment = new MacUserEnvironment();
        await new ClaudeConfigurationService(paths, environment, new NoopClaudePolicyStore()).ApplyAsync(new GatewayConfiguration
        {
            BaseUrl = "https://gateway-primary.example",
            ApiKey = LoopbackGateway.Key,
            ClaudeDesktopEnabled = true,
            ClaudeCodeEnabled = true,
        });
        // Neither OpenCode nor Hermes had files written before the Claude apply here, except the
        // Hermes config seeded above, so the two end up in different states.
        await new OpenCodeConfigurationService(paths).ApplyAsync("https://gateway-primary.example", LoopbackGateway.Key, "auto");
        await new HermesConfigurationService(paths).ApplyAsync("https://gateway-primary.example", LoopbackGateway.Key, "auto");

        var output = Path.Combine(root, "out", "deactivate.txt");
        Assert.Equal(0, Program.Main(["--deactivate", $"--output={output}"]));
        Assert.Equal("DEACTIVATED", File.ReadAllText(output));
        Assert.Equal("{ \"theme\": \"dark\" }", File.ReadAllText(paths.ClaudeSettings));
        Assert.Equal("model:\n  default: local\n", File.ReadAllText(paths.HermesConfigPath));
        // The OpenCode config did not exist before the apply, so deactivation deletes it rather
        // than restoring it.
        Assert.False(File.Exists(paths.OpenCodeConfigPath));
        Assert.False(File.Exists(paths.DesktopLocalProfilePath));
    }

    [Fact]
    public void ApplyThroughTheProgram()
    {
        var root = Scratch.Reset();
        using var gateway = new LoopbackGateway();
        var output = Path.Combine(root, "out.txt");

        // The loopback gateway accepts this key, so the run exits 0 and writes APPLIED.
        Assert.Equal(0, RunProgram("--apply", $"--api-key={LoopbackGateway.Key}", $"--base-url={gateway.Url}", $"--output={output}"));
        Assert.Equal("APPLIED", File.ReadAllText(output));
        Assert.Contains(gateway.Url, File.ReadAllText(ConfigurationPaths.CreateDefault().ClaudeSettings));
        // The code stub logs its arguments, which shows that apply installs the extension.
        Assert.Contains("--install-extension anthropic.claude-code --force", File.ReadAllText(Path.Combine(root, ".local", "share", "stubs", "code.log")));

        // A key the gateway refuses makes the same command exit 1 and write an output that starts
        // with FAILED.
        Assert.Equal(1, RunProgram("--apply", "--api-key=refused-key-0123456789abcdef", $"--base-url={gateway.Url}", $"--output={output}"));
        Assert.StartsWith("FAILED", File.ReadAllText(output));
    }

    [Fact]
    public void RenderWritesAPng()
    {
        var root = Scratch.Reset();
        var shot = Path.Combine(root, "shot.png");
        Assert.Equal(0, RunProgram($"--render={shot}"));
        // The first four bytes of the PNG file signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(shot)[..4]);
    }
}
