/*
 * Tests for DesktopHistoryService, which copies session folders from a source desktop folder into
 * a target folder. PathsFor places the desktop config under root/Claude and the deployment config
 * under root/Claude-3p, so by default those two folders are the source and the target. Preview
 * reports counts and whether an import can run. Import copies only missing files and never writes
 * to the source. Snapshot strings compare whole trees before and after.
 */
using ClaudeGatewayConfigurator.Services;
using Xunit;

namespace ClaudeGatewayConfigurator.Tests;

public class DesktopHistoryServiceTests
{
    /// <summary>
    /// Only ClaudeDesktopDeploymentConfig is given by name, and it picks the Claude-3p folder as
    /// the target.
    /// </summary>
    private static ConfigurationPaths PathsFor(string root) => new(
        Path.Combine(root, "Claude", "claude_desktop_config.json"),
        Path.Combine(root, ".claude", "settings.json"),
        Path.Combine(root, ".claude.json"),
        Path.Combine(root, "Gateway", "credentials"),
        Path.Combine(root, "Code", "User", "settings.json"),
        Path.Combine(root, "Gateway", "state.json"),
        Path.Combine(root, "Gateway", "Backups"),
        ClaudeDesktopDeploymentConfig: Path.Combine(root, "Claude-3p", "claude_desktop_config.json"));

    private static void Write(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    /// <summary>
    /// Sorting the file list makes two snapshots of an unchanged tree equal regardless of the order
    /// the file system lists them in.
    /// </summary>
    private static string Snapshot(string directory) =>
        string.Join("\n", Directory.GetFiles(directory, "*", SearchOption.AllDirectories).Order()
            .Select(file => file + "=" + File.ReadAllText(file)));

    [Fact]
    public void Import_CopiesMissingSessionFilesAndKeepsExistingOnes()
    {
        var root = Scratch.Reset();
        var paths = PathsFor(root);
        var source = Path.Combine(root, "Claude");
        var target = Path.Combine(root, "Claude-3p");
        // The config file sits outside the session folders, so it is neither counted nor copied.
        Write(Path.Combine(source, "claude_desktop_config.json"), "{}");
        Write(Path.Combine(source, "claude-code-sessions", "s1", "a.json"), "a");
        Write(Path.Combine(source, "claude-code-sessions", "s1", "sub", "b.json"), "b");
        Write(Path.Combine(source, "local-agent-mode-sessions", "s2", "c.json"), "c");
        Write(Path.Combine(target, "local-agent-mode-sessions", "s2", "c.json"), "target");
        var sourceBefore = Snapshot(source);

        var preview = DesktopHistoryService.Preview(paths, null);
        // Two sessions (s1 and s2) and three files (a, b, c) are found, because the config at the
        // top is outside the session folders. One file already exists, c in the target, and
        // importing is possible because two files are missing.
        Assert.Equal((source, 2, 3, 1, true), (preview.SourceDirectory, preview.SessionsFound, preview.FilesFound, preview.ExistingFiles, preview.CanImport));

        var result = DesktopHistoryService.Import(paths, null);
        Assert.True(result.Success);
        Assert.Empty(result.Errors);
        // s2's only file was already there, so only s1 counts as imported.
        Assert.Equal(1, result.SessionsImported);
        Assert.Equal(["s1"], result.ImportedSessionTitles);
        Assert.Equal("a", File.ReadAllText(Path.Combine(target, "claude-code-sessions", "s1", "a.json")));
        Assert.Equal("b", File.ReadAllText(Path.Combine(target, "claude-code-sessions", "s1", "sub", "b.json")));
        Assert.Equal("target", File.ReadAllText(Path.Combine(target, "local-agent-mode-sessions", "s2", "c.json")));
        Assert.False(File.Exists(Path.Combine(target, "claude_desktop_config.json")));
        // The source must be exactly as it was, so import copies and never moves.
        Assert.Equal(sourceBefore, Snapshot(source));

        var after = DesktopHistoryService.Preview(paths, null);
        // After the import all three files exist in the target, so there is nothing left to copy
        // and CanImport turns false.
        Assert.Equal((3, 3, false), (after.FilesFound, after.ExistingFiles, after.CanImport));
    }

    [Fact]
    public void SourceEqualToTarget_IsAnErrorAndCopiesNothing()
    {
        var root = Scratch.Reset();
        var paths = PathsFor(root);
        var target = Path.Combine(root, "Claude-3p");
        Write(Path.Combine(target, "claude-code-sessions", "s1", "a.json"), "a");
        // A detected Claude folder with a session shows that the given source is not replaced by it.
        Write(Path.Combine(root, "Claude", "claude-code-sessions", "s2", "b.json"), "b");
        var before = Snapshot(root);

        // Passing the target folder as the source gives exactly one error and blocks the import.
        var preview = DesktopHistoryService.Preview(paths, target);
        var error = Assert.Single(preview.Errors);
        Assert.False(preview.CanImport);

        var result = DesktopHistoryService.Import(paths, target);
        Assert.False(result.Success);
        Assert.Equal(0, result.SessionsImported);
        // Import reports the same single error that Preview gave.
        Assert.Equal([error], result.Errors);
        // The whole root is compared, so neither folder changes.
        Assert.Equal(before, Snapshot(root));
    }
}
