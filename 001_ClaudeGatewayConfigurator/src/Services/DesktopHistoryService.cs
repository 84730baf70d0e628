using ClaudeGatewayConfigurator.Models;

namespace ClaudeGatewayConfigurator.Services;

public static class DesktopHistoryService
{
    public static string? ResolveSourceClaudeDirectory(ConfigurationPaths paths) => null;
    public static string ResolveTargetClaude3pDirectory(ConfigurationPaths paths) => "";
    public static HistoryImportPreview Preview(ConfigurationPaths paths, string? source) => throw new NotImplementedException();
    public static HistoryImportResult Import(ConfigurationPaths paths, string? source) => throw new NotImplementedException();
}
