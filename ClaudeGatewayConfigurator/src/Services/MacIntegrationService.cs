/*
 * Drives the desktop tools on macOS and Linux by running their command-line programs and managing
 * their processes. Extension installs run the first existing CLI among candidate paths and turn a
 * missing CLI or a non-zero exit into an exception. Each Close method finds processes by name and
 * keeps only those whose executable path matches the product. It sends them SIGTERM, waits up to
 * four seconds and returns how many were signalled. Launch methods start the product through open,
 * xdg-open or its CLI. RestartClaudeDesktopAsync chains a close and a launch.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ClaudeGatewayConfigurator.Services;

public sealed class MacIntegrationService
{
    /// <summary>
    /// Calling libc kill lets the Close methods send POSIX signals by process id: 15 (SIGTERM) asks
    /// the process to quit and 9 (SIGKILL) ends it. Each call ignores the return value.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);

    public Task EnsureVsCodeClaudeCodeExtensionAsync()
    {
        if (!OperatingSystem.IsMacOS() && !OperatingSystem.IsLinux())
        {
            return Task.CompletedTask;
        }

        // On macOS the system-wide and per-user Applications bundles are tried before any code
        // found on PATH; on Linux only PATH is used.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var candidates = new List<string>();
        if (OperatingSystem.IsMacOS())
        {
            candidates.Add("/Applications/Visual Studio Code.app/Contents/Resources/app/bin/code");
            candidates.Add(Path.Combine(home, "Applications", "Visual Studio Code.app", "Contents", "Resources", "app", "bin", "code"));
        }

        var pathCode = ConfigurationPaths.FindExecutableInPath("code");
        if (pathCode is not null)
        {
            candidates.Add(pathCode);
        }

        return EnsureExtensionAsync(candidates, "VS Code");
    }

    public async Task EnsureAntigravityClaudeCodeExtensionAsync()
    {
        if (!OperatingSystem.IsMacOS() && !OperatingSystem.IsLinux())
        {
            return;
        }

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var candidates = new List<string>();

        // An IDE bundle adds its antigravity-ide and antigravity binaries as candidates. When
        // there is no IDE bundle but the Antigravity 2 app is installed, it throws instead of
        // trying PATH. Because the method is async, that exception surfaces through the returned
        // task rather than at the call.
        if (OperatingSystem.IsMacOS())
        {
            var ideApp = ConfigurationPaths.ResolveMacAntigravityIdeApplication(home);
            if (!string.IsNullOrWhiteSpace(ideApp))
            {
                candidates.Add(Path.Combine(ideApp, "Contents", "Resources", "app", "bin", "antigravity-ide"));
                candidates.Add(Path.Combine(ideApp, "Contents", "Resources", "app", "bin", "antigravity"));
            }
            else if (ConfigurationPaths.IsMacAntigravity2AppInstalled(home))
                throw new FileNotFoundException(
                    "Antigravity IDE (extensão Claude Code) não encontrado; o Antigravity App usa o gateway nativo.");
        }

        // Only antigravity-ide is looked up on PATH, not antigravity.
        var pathCli = ConfigurationPaths.FindExecutableInPath("antigravity-ide");
        if (pathCli is not null)
        {
            candidates.Add(pathCli);
        }

        await EnsureExtensionAsync(candidates, "Antigravity IDE").ConfigureAwait(false);
    }

    public Task EnsureCursorClaudeCodeExtensionAsync()
    {
        if (!OperatingSystem.IsMacOS() && !OperatingSystem.IsLinux())
        {
            return Task.CompletedTask;
        }

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var candidates = new List<string>();
        if (OperatingSystem.IsMacOS())
        {
            candidates.Add("/Applications/Cursor.app/Contents/Resources/app/bin/cursor");
            candidates.Add(Path.Combine(home, "Applications", "Cursor.app", "Contents", "Resources", "app", "bin", "cursor"));
        }

        var pathCli = ConfigurationPaths.FindExecutableInPath("cursor");
        if (pathCli is not null)
        {
            candidates.Add(pathCli);
        }

        return EnsureExtensionAsync(candidates, "Cursor");
    }

    /// <summary>
    /// Candidates are checked in order and the first existing file wins, so bundle paths take
    /// precedence over a PATH match. It runs the CLI with --install-extension and --force and waits
    /// for it to exit. It throws with the exit code when that is not 0, and also throws when the
    /// CLI cannot be started.
    /// </summary>
    private static async Task EnsureExtensionAsync(IEnumerable<string> candidates, string productName)
    {
        var executable = candidates.FirstOrDefault(File.Exists)
            ?? throw new FileNotFoundException($"CLI do {productName} nao encontrado.");
        using var process = Start(executable, "--install-extension", "anthropic.claude-code", "--force")
            ?? throw new InvalidOperationException($"Nao foi possivel iniciar o CLI do {productName}.");
        // App waits on this synchronously on the UI thread, so it must not resume there.
        await process.WaitForExitAsync().ConfigureAwait(false);
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"A instalacao da extensao Claude Code no {productName} falhou (codigo {process.ExitCode}).");
        }
    }

    /// <summary>
    /// Creates the folder first so the opener receives a path that exists; CreateDirectory leaves
    /// an existing folder as it is. Linux uses xdg-open and every other system uses open.
    /// </summary>
    public void OpenFolder(string path)
    {
        Directory.CreateDirectory(path);
        Start(OperatingSystem.IsLinux() ? "xdg-open" : "open", path)?.Dispose();
    }

    /// <summary>
    /// Hands the dashboard address to the same opener as OpenFolder, so the system's default
    /// handler opens it.
    /// </summary>
    public void OpenDashboard()
    {
        Start(OperatingSystem.IsLinux() ? "xdg-open" : "open", "https://gateway.example/painel")?.Dispose();
    }

    /// <summary>
    /// Returns the count of processes that were sent SIGTERM, not how many have exited. A result of
    /// 0 means no process matched or the OS is unsupported.
    /// </summary>
    public async Task<int> CloseClaudeDesktopAsync()
    {
        if (!OperatingSystem.IsMacOS() && !OperatingSystem.IsLinux())
        {
            return 0;
        }

        var processes = new List<Process>();
        // On Linux the claude-desktop process name is also searched; macOS lists only Claude.
        foreach (var processName in OperatingSystem.IsMacOS()
            ? new[] { "Claude" }
            : new[] { "claude-desktop", "Claude" })
        {
            foreach (var process in Process.GetProcessesByName(processName))
            {
                try
                {
                    // Reading MainModule can throw, and the empty catch skips such processes. A
                    // null module gives an empty path, which passes neither test below.
                    var path = process.MainModule?.FileName ?? string.Empty;
                    // macOS requires the exact bundle executable suffix, matched case-sensitively.
                    // Linux accepts any path that contains claude-desktop, regardless of case.
                    var isClaude = OperatingSystem.IsMacOS()
                        ? path.EndsWith("/Claude.app/Contents/MacOS/Claude", StringComparison.Ordinal)
                        : path.Contains("claude-desktop", StringComparison.OrdinalIgnoreCase);
                    if (!isClaude)
                    {
                        continue;
                    }

                    _ = kill(process.Id, 15);
                    processes.Add(process);
                }
                catch
                {
                }
                finally
                {
                    // finally also runs on continue, so every process not kept here is disposed,
                    // whether it was unmatched or threw. Kept processes are disposed after the
                    // wait.
                    if (!processes.Contains(process))
                    {
                        process.Dispose();
                    }
                }
            }
        }
        if (processes.Count == 0)
        {
            return 0;
        }

        // The count is captured before waiting, so it includes processes that later need SIGKILL.
        var closed = processes.Count;
        var deadline = DateTime.UtcNow.AddSeconds(4);
        // Polls every 100 ms until every kept process is gone or 4 seconds pass. For example, if
        // one process ignores SIGTERM, about 40 polls run before the kill pass.
        while (processes.Any(IsStillRunning) && DateTime.UtcNow < deadline)
        {
            await Task.Delay(100);
        }
        // Processes still alive after the deadline get SIGKILL, and any failure is ignored.
        foreach (var process in processes.Where(IsStillRunning))
        {
            try { _ = kill(process.Id, 9); } catch { }
        }
        foreach (var process in processes)
        {
            process.Dispose();
        }
        // The 350 ms pause comes after disposal, so RestartClaudeDesktopAsync launches only once
        // it has passed.
        await Task.Delay(350);
        return closed;
    }

    public void LaunchClaudeDesktop()
    {
        if (OperatingSystem.IsMacOS())
        {
            Start("open", "claude://claude.ai/new")?.Dispose();
        }
        else if (OperatingSystem.IsLinux())
        {
            var commandPath = ConfigurationPaths.FindExecutableInPath("claude-desktop");
            if (commandPath is not null)
            {
                Start(commandPath)?.Dispose();
            }
            else
            {
                Start("xdg-open", "claude://claude.ai/new")?.Dispose();
            }
        }
    }

    /// <summary>
    /// Example: with no Claude process running, closed is 0, so the default true still launches the
    /// app while false returns without launching. When at least one process was closed, the app is
    /// always relaunched.
    /// </summary>
    public async Task RestartClaudeDesktopAsync(bool relaunchIfNotRunning = true)
    {
        var closed = await CloseClaudeDesktopAsync();
        if (closed == 0 && !relaunchIfNotRunning)
        {
            return;
        }
        LaunchClaudeDesktop();
    }

    public async Task<int> CloseCodexDesktopAsync()
    {
        // This method only acts on macOS and returns 0 on Linux.
        if (!OperatingSystem.IsMacOS())
        {
            return 0;
        }

        var processes = new List<Process>();
        // Both the Codex and ChatGPT names are searched, but only executables inside a Codex.app
        // bundle count, matched case-insensitively.
        foreach (var name in new[] { "Codex", "ChatGPT" })
        {
            foreach (var process in Process.GetProcessesByName(name))
            {
                try
                {
                    var path = process.MainModule?.FileName ?? string.Empty;
                    if (!path.Contains("/Codex.app/", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    _ = kill(process.Id, 15);
                    processes.Add(process);
                }
                catch
                {
                }
                finally
                {
                    if (!processes.Contains(process))
                    {
                        process.Dispose();
                    }
                }
            }
        }
        if (processes.Count == 0)
        {
            return 0;
        }

        var closed = processes.Count;
        var deadline = DateTime.UtcNow.AddSeconds(4);
        // This method sends only SIGTERM. After the 4-second wait, the processes are disposed
        // whether or not they have exited, and then a 300 ms pause follows.
        while (processes.Any(IsStillRunning) && DateTime.UtcNow < deadline)
        {
            await Task.Delay(100);
        }
        foreach (var process in processes)
        {
            process.Dispose();
        }
        await Task.Delay(300);
        return closed;
    }

    /// <summary>
    /// Starts Codex by app name with open -a, and only when the bundle exists in /Applications.
    /// </summary>
    public void LaunchCodexDesktop()
    {
        if (OperatingSystem.IsMacOS() && Directory.Exists("/Applications/Codex.app"))
        {
            Start("open", "-a", "Codex")?.Dispose();
        }
    }

    public async Task<int> CloseAntigravityIdeAsync()
    {
        if (!OperatingSystem.IsMacOS() && !OperatingSystem.IsLinux())
        {
            return 0;
        }

        var processes = new List<Process>();
        // A process named Antigravity IDE, Electron or Antigravity counts only if its path lies in
        // an Antigravity IDE.app bundle, or in an Antigravity.app bundle that
        // IsMacAntigravityIdeBundle accepts. On Linux the path must contain antigravity-ide.
        foreach (var processName in OperatingSystem.IsMacOS()
            ? new[] { "Antigravity IDE", "Electron", "Antigravity" }
            : new[] { "antigravity-ide" })
        {
            foreach (var process in Process.GetProcessesByName(processName))
            {
                try
                {
                    var path = process.MainModule?.FileName ?? string.Empty;
                    var isIde = false;
                    if (OperatingSystem.IsMacOS())
                    {
                        if (path.Contains("/Antigravity IDE.app/", StringComparison.OrdinalIgnoreCase))
                        {
                            isIde = true;
                        }
                        else if (path.Contains("/Antigravity.app/", StringComparison.OrdinalIgnoreCase))
                        {
                            // Cuts the path just after the bundle name. For
                            // /Applications/Antigravity.app/Contents/MacOS/Electron, marker is 13
                            // and 13 + 16 gives /Applications/Antigravity.app, which is then
                            // passed to IsMacAntigravityIdeBundle.
                            var marker = path.IndexOf("/Antigravity.app/", StringComparison.OrdinalIgnoreCase);
                            isIde = ConfigurationPaths.IsMacAntigravityIdeBundle(path[..(marker + "/Antigravity.app".Length)]);
                        }
                    }
                    else
                    {
                        isIde = path.Contains("antigravity-ide", StringComparison.OrdinalIgnoreCase);
                    }
                    if (!isIde)
                    {
                        continue;
                    }

                    _ = kill(process.Id, 15);
                    processes.Add(process);
                }
                catch
                {
                }
                finally
                {
                    if (!processes.Contains(process))
                    {
                        process.Dispose();
                    }
                }
            }
        }

        if (processes.Count == 0)
        {
            return 0;
        }

        var closed = processes.Count;
        var deadline = DateTime.UtcNow.AddSeconds(4);
        while (processes.Any(IsStillRunning) && DateTime.UtcNow < deadline)
        {
            await Task.Delay(100);
        }
        foreach (var process in processes)
        {
            process.Dispose();
        }
        await Task.Delay(300);
        return closed;
    }

    /// <summary>
    /// On macOS an Antigravity.app bundle counts here only when IsMacAntigravityIdeBundle rejects
    /// it, which is the reverse of CloseAntigravityIdeAsync. As a result, a given bundle is handled
    /// by only one of the two Close methods.
    /// </summary>
    public async Task<int> CloseAntigravityAppAsync()
    {
        if (!OperatingSystem.IsMacOS() && !OperatingSystem.IsLinux())
        {
            return 0;
        }

        var processes = new List<Process>();
        foreach (var processName in OperatingSystem.IsMacOS()
            ? new[] { "Antigravity" }
            : new[] { "antigravity" })
        {
            foreach (var process in Process.GetProcessesByName(processName))
            {
                try
                {
                    var path = process.MainModule?.FileName ?? string.Empty;
                    var isApp = false;
                    if (OperatingSystem.IsMacOS())
                    {
                        if (path.Contains("/Antigravity.app/", StringComparison.OrdinalIgnoreCase))
                        {
                            var marker = path.IndexOf("/Antigravity.app/", StringComparison.OrdinalIgnoreCase);
                            var bundle = path[..(marker + "/Antigravity.app".Length)];
                            isApp = !ConfigurationPaths.IsMacAntigravityIdeBundle(bundle);
                        }
                    }
                    else
                    {
                        // On Linux any path that contains antigravity but not antigravity-ide
                        // counts, so the IDE binary is left out.
                        isApp = path.Contains("antigravity", StringComparison.OrdinalIgnoreCase)
                            && !path.Contains("antigravity-ide", StringComparison.OrdinalIgnoreCase);
                    }
                    if (!isApp)
                    {
                        continue;
                    }

                    _ = kill(process.Id, 15);
                    processes.Add(process);
                }
                catch
                {
                }
                finally
                {
                    if (!processes.Contains(process))
                    {
                        process.Dispose();
                    }
                }
            }
        }

        if (processes.Count == 0)
        {
            return 0;
        }

        var closed = processes.Count;
        var deadline = DateTime.UtcNow.AddSeconds(4);
        while (processes.Any(IsStillRunning) && DateTime.UtcNow < deadline)
        {
            await Task.Delay(100);
        }
        foreach (var process in processes)
        {
            process.Dispose();
        }
        await Task.Delay(300);
        return closed;
    }

    /// <summary>
    /// Does nothing when no app bundle resolves on macOS, when no antigravity CLI is on PATH on
    /// Linux, or on any other system.
    /// </summary>
    public void LaunchAntigravityApp()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsMacOS())
        {
            var app = ConfigurationPaths.ResolveMacAntigravityAppApplication(home);
            if (!string.IsNullOrWhiteSpace(app))
            {
                Start("open", "-a", app)?.Dispose();
            }
        }
        else if (OperatingSystem.IsLinux())
        {
            var cli = ConfigurationPaths.FindExecutableInPath("antigravity");
            if (cli is not null)
            {
                Start(cli)?.Dispose();
            }
        }
    }

    public void LaunchAntigravityIde()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsMacOS())
        {
            var ide = ConfigurationPaths.ResolveMacAntigravityIdeApplication(home);
            if (!string.IsNullOrWhiteSpace(ide))
            {
                Start("open", "-a", ide)?.Dispose();
            }
        }
        else if (OperatingSystem.IsLinux())
        {
            var cli = ConfigurationPaths.FindExecutableInPath("antigravity-ide");
            if (cli is not null)
            {
                Start(cli)?.Dispose();
            }
        }
    }

    /// <summary>
    /// A process whose state cannot be read counts as exited, so it neither holds up the wait loop
    /// nor receives SIGKILL.
    /// </summary>
    private static bool IsStillRunning(Process process)
    {
        try
        {
            return !process.HasExited;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Arguments go through ArgumentList without a shell, so paths with spaces need no quoting.
    /// Returns null if nothing started; most callers dispose the result at once.
    /// </summary>
    private static Process? Start(string fileName, params string[] arguments)
    {
        // With UseShellExecute false, fileName is run directly, and a bare name such as open or
        // xdg-open is resolved through PATH. A missing program throws rather than returning null.
        var startInfo = new ProcessStartInfo(fileName)
        {
            UseShellExecute = false
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        return Process.Start(startInfo);
    }
}
