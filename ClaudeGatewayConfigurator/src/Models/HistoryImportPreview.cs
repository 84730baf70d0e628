/*
 * Holds the counts and errors gathered before a history import and turns them into an import
 * decision and a display summary.
 */
namespace ClaudeGatewayConfigurator.Models;

public sealed record HistoryImportPreview(
    string SourceDirectory,
    string TargetDirectory,
    int SessionsFound,
    int FilesFound,
    int ExistingFiles,
    IReadOnlyList<string> Errors)
{
    /// <summary>
    /// Any error blocks import, and so does finding no files beyond those already present: 5 found
    /// with 5 existing gives false.
    /// </summary>
    public bool CanImport => FilesFound > ExistingFiles && Errors.Count == 0;

    /// <summary>
    /// Errors take precedence over the counts and are shown one per line.
    /// </summary>
    public string Summary =>
        Errors.Count > 0
            ? string.Join(Environment.NewLine, Errors)
            : FilesFound == 0
                ? "Nenhuma sessão local compatível encontrada. Escolha a pasta Claude ou uma cópia dela."
                : $"{SessionsFound} sessões locais · {FilesFound} arquivos · {ExistingFiles} já existentes (serão preservados).";
}
