using ClaudeGatewayConfigurator.Models;

namespace ClaudeGatewayConfigurator.Services;

/// <summary>
/// Copies the Claude app's local sessions from its Claude folder into the Claude-3p folder it uses
/// with the gateway. The source is only read and files already in the target are never replaced.
/// </summary>
public static class DesktopHistoryService
{
    // Each subfolder of these is one session.
    private static readonly string[] SessionFolders = ["claude-code-sessions", "local-agent-mode-sessions"];

    /// <summary>
    /// The folder of ClaudeDesktopConfig, or null when it does not exist.
    /// </summary>
    public static string? ResolveSourceClaudeDirectory(ConfigurationPaths paths)
    {
        var directory = Path.GetDirectoryName(paths.ClaudeDesktopConfig);
        return Directory.Exists(directory) ? directory : null;
    }

    /// <summary>
    /// The folder of DesktopDeploymentConfigPath, whether or not it exists yet.
    /// </summary>
    public static string ResolveTargetClaude3pDirectory(ConfigurationPaths paths) =>
        Path.GetDirectoryName(paths.DesktopDeploymentConfigPath)!;

    /// <summary>
    /// Counts sessions, their files and the files already at the same relative path in the target,
    /// without changing anything. A null source means the detected Claude folder. With errors the
    /// counts are zero.
    /// </summary>
    public static HistoryImportPreview Preview(ConfigurationPaths paths, string? source)
    {
        var target = ResolveTargetClaude3pDirectory(paths);
        source ??= ResolveSourceClaudeDirectory(paths);
        var errors = new List<string>();
        if (source is null) errors.Add("Nenhuma origem detectada. Escolha uma pasta.");
        else if (!Directory.Exists(source)) errors.Add($"A pasta de origem não existe: {source}");
        // Case is ignored because the macOS file system ignores it too.
        else if (string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(source)),
                     Path.TrimEndingDirectorySeparator(Path.GetFullPath(target)), StringComparison.OrdinalIgnoreCase))
            errors.Add("A origem é a própria pasta de destino (Claude-3p).");
        // SourceDirectory stays null when nothing was found; the window shows its own text then.
        if (errors.Count > 0) return new HistoryImportPreview(source!, target, 0, 0, 0, errors);

        var sessions = FindSessions(source!);
        var files = sessions.SelectMany(AllFiles).ToList();
        var existing = files.Count(file => File.Exists(TargetPath(source!, target, file)));
        return new HistoryImportPreview(source!, target, sessions.Count, files.Count, existing, errors);
    }

    /// <summary>
    /// Copies the session files missing from the target. A session counts as imported when at least
    /// one of its files was copied. When the preview has errors nothing is copied and they are
    /// returned with Success false.
    /// </summary>
    public static HistoryImportResult Import(ConfigurationPaths paths, string? source)
    {
        var preview = Preview(paths, source);
        if (preview.Errors.Count > 0)
            return new HistoryImportResult(false, 0, "Importação não executada.", [], preview.Errors);

        var imported = new List<string>();
        var copied = 0;
        foreach (var session in FindSessions(preview.SourceDirectory))
        {
            var copiedBefore = copied;
            foreach (var file in AllFiles(session))
            {
                var destination = TargetPath(preview.SourceDirectory, preview.TargetDirectory, file);
                if (File.Exists(destination)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(file, destination, overwrite: false);
                copied++;
            }
            if (copied > copiedBefore) imported.Add(Path.GetFileName(session));
        }

        var message = copied > 0
            ? $"{imported.Count} sessões importadas · {copied} arquivos novos · {preview.ExistingFiles} já existentes preservados."
            : preview.FilesFound == 0 ? preview.Summary : "Todas as sessões já estão importadas.";
        return new HistoryImportResult(true, imported.Count, message, imported, []);
    }

    private static List<string> FindSessions(string source) =>
        SessionFolders.Select(folder => Path.Combine(source, folder))
            .Where(Directory.Exists)
            .SelectMany(Directory.EnumerateDirectories)
            .ToList();

    private static IEnumerable<string> AllFiles(string session) =>
        Directory.EnumerateFiles(session, "*", SearchOption.AllDirectories);

    private static string TargetPath(string source, string target, string file) =>
        Path.Combine(target, Path.GetRelativePath(source, file));
}
