using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ClaudeGatewayConfigurator.Services;

public sealed class MacIntegrationService
{
    /// <summary>
    /// P/Invoke to the C library's kill(2), used only to send signal 15 (SIGTERM) in
    /// RestartClaudeDesktopAsync.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);

    public Task EnsureVsCodeClaudeCodeExtensionAsync()
    {
        if (!OperatingSystem.IsMacOS()) return Task.CompletedTask;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return EnsureExtensionAsync(new[]
        {
            "/Applications/Visual Studio Code.app/Contents/Resources/app/bin/code",
            Path.Combine(home, "Applications", "Visual Studio Code.app", "Contents", "Resources", "app", "bin", "code")
        }, "VS Code");
    }

    /// <summary>
    /// Candidates are tried in order: the IDE bundle before the older Antigravity bundle, and
    /// /Applications before ~/Applications within each bundle.
    /// </summary>
    public async Task EnsureAntigravityClaudeCodeExtensionAsync()
    {
        if (!OperatingSystem.IsMacOS()) return;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        await EnsureExtensionAsync(new[]
        {
            "/Applications/Antigravity IDE.app/Contents/Resources/app/bin/antigravity-ide",
            Path.Combine(home, "Applications", "Antigravity IDE.app", "Contents", "Resources", "app", "bin", "antigravity-ide"),
            "/Applications/Antigravity.app/Contents/Resources/app/bin/antigravity",
            Path.Combine(home, "Applications", "Antigravity.app", "Contents", "Resources", "app", "bin", "antigravity")
        }, "Antigravity IDE");
    }

    public Task EnsureCursorClaudeCodeExtensionAsync()
    {
        if (!OperatingSystem.IsMacOS()) return Task.CompletedTask;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return EnsureExtensionAsync(new[]
        {
            "/Applications/Cursor.app/Contents/Resources/app/bin/cursor",
            Path.Combine(home, "Applications", "Cursor.app", "Contents", "Resources", "app", "bin", "cursor")
        }, "Cursor");
    }

    /// <summary>
    /// Candidate order sets precedence, because FirstOrDefault stops at the first existing file.
    /// --force makes the tool reinstall the extension even if it is already installed.
    /// </summary>
    private static async Task EnsureExtensionAsync(IEnumerable<string> candidates, string productName)
    {
        var executable = candidates.FirstOrDefault(File.Exists) ??
            throw new FileNotFoundException($"CLI do {productName} nao encontrado.");
        using var process = Start(executable, "--install-extension", "anthropic.claude-code", "--force") ??
            throw new InvalidOperationException($"Nao foi possivel iniciar o CLI do {productName}.");
        // The wait has no timeout, so a hung command-line tool keeps the returned task pending.
        await process.WaitForExitAsync();
        if (process.ExitCode != 0) throw new InvalidOperationException($"A instalacao da extensao Claude Code no {productName} falhou (codigo {process.ExitCode}).");
    }

    public void OpenFolder(string path)
    {
        // Creates the folder first so that `open` always has a target; this does nothing if the
        // folder already exists.
        Directory.CreateDirectory(path);
        Start("open", path);
    }

    /// <summary>
    /// `open` hands the URL to the system's default handler, normally the browser.
    /// </summary>
    public void OpenDashboard() => Start("open", "https://gateway.example/painel");

    public async Task RestartClaudeDesktopAsync()
    {
        if (!OperatingSystem.IsMacOS()) return;

        var processes = new List<Process>();
        // A process name match alone could include unrelated processes called Claude, so the check
        // below also requires the executable path to end inside Claude.app.
        foreach (var process in Process.GetProcessesByName("Claude"))
        {
            try
            {
                // Reading MainModule can throw for processes the user cannot inspect or that have
                // just exited; the catch skips those processes.
                if ((process.MainModule?.FileName ?? string.Empty).EndsWith("/Claude.app/Contents/MacOS/Claude", StringComparison.Ordinal))
                {
                    kill(process.Id, 15); // SIGTERM; no forced termination.
                    processes.Add(process);
                }
            }
            catch { /* the process may already have exited */ }
            finally
            {
                // Processes that were not signalled are disposed here; signalled ones are kept for
                // the wait below and disposed afterwards.
                if (!processes.Contains(process)) process.Dispose();
            }
        }

        // Polls every 100 ms for at most 5 seconds, which is roughly 50 checks.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (processes.Any(IsStillRunning) && DateTime.UtcNow < deadline) await Task.Delay(100);

        // The remaining PIDs are collected before disposal, because IsStillRunning on a disposed
        // Process hits its catch and reports false.
        var remaining = processes.Where(IsStillRunning).Select(process => process.Id).ToArray();
        foreach (var process in processes) process.Dispose();
        if (remaining.Length > 0) throw new InvalidOperationException($"O Claude Desktop nao encerrou em 5 segundos (PID {string.Join(", ", remaining)}). Feche-o manualmente e tente novamente.");
        // Reached only when every signalled process has exited. This also runs when no Claude
        // process was running, so the app is launched anyway.
        Start("open", "claude://claude.ai/new");
    }

    /// <summary>
    /// Any exception, such as an inaccessible or disposed process, counts as exited.
    /// </summary>
    private static bool IsStillRunning(Process process)
    {
        try { return !process.HasExited; } catch { return false; }
    }

    /// <summary>
    /// With UseShellExecute off and ArgumentList in use, each argument reaches the program intact
    /// even when it contains spaces. The result may be null when no process was started.
    /// </summary>
    private static Process? Start(string fileName, params string[] arguments)
    {
        var info = new ProcessStartInfo(fileName) { UseShellExecute = false };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        return Process.Start(info);
    }
}
