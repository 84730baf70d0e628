namespace ClaudeGatewayConfigurator.Models;

/// <summary>
/// What one apply asks for: the gateway, the key and the targets to point at it.
/// </summary>
public sealed class GatewayConfiguration
{
    public string BaseUrl { get; init; } = string.Empty;
    public string ApiKey { get; init; } = string.Empty;
    public string DefaultModel { get; init; } = "auto";
    public bool ClaudeDesktopEnabled { get; init; }
    public bool ClaudeCodeEnabled { get; init; }
    public bool AntigravityEnabled { get; init; }
    public bool CursorEnabled { get; init; }
    public bool DeveloperModeEnabled { get; init; }
    public bool FolderAccessEnabled { get; init; }
    public bool ImportDesktopHistory { get; init; }
    public IReadOnlyList<string> WorkspaceFolders { get; init; } = Array.Empty<string>();
}

public sealed class McpServerConfiguration
{
    public string Name { get; init; } = string.Empty;
    public string Url { get; init; } = string.Empty;
}

/// <summary>
/// A Claude Desktop policy that points at a gateway other than this one.
/// </summary>
public sealed record ExternalDesktopPolicyConflict(string BaseUrl, string? DisplayName);
