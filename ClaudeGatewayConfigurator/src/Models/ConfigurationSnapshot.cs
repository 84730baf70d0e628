/*
 * Immutable record holding configuration state as flags, a folder count, and two strings.
 */
namespace ClaudeGatewayConfigurator.Models;

/// <summary>
/// Positional record: two snapshots are equal when every field matches.
/// </summary>
public sealed record ConfigurationSnapshot(
    bool Activated,
    bool DesktopConfigured,
    bool ClaudeCodeConfigured,
    bool AntigravityConfigured,
    bool CursorConfigured,
    bool DeveloperModeEnabled,
    bool FolderAccessEnabled,
    int WorkspaceFolderCount,
    string BaseUrl,
    string ApiKey);
