namespace ClaudeGatewayConfigurator.Models;

/// <summary>
/// What was applied, and every value captured before it was changed, so that deactivation can put
/// it back. Previous* maps hold the values found before the first apply (null when absent), and
/// Managed* maps the values written here.
/// </summary>
public sealed class PersistedState
{
    public bool Activated { get; set; }
    public string BaseUrl { get; set; } = string.Empty;
    public string DefaultModel { get; set; } = "auto";
    public bool ClaudeDesktopEnabled { get; set; }
    public bool ClaudeCodeEnabled { get; set; }
    public bool AntigravityEnabled { get; set; }
    public bool CursorEnabled { get; set; }
    public bool DeveloperModeEnabled { get; set; }
    public bool FolderAccessEnabled { get; set; }
    public bool ImportDesktopHistory { get; set; }
    public List<string> WorkspaceFolders { get; set; } = new();
    public DateTimeOffset? LastAppliedAt { get; set; }

    /// <summary>
    /// Keyed by the full path of each file written here.
    /// </summary>
    public Dictionary<string, ManagedFileState> ManagedFiles { get; set; } = new();
    public string? CredentialsBackupPath { get; set; }
    public string? ManagedClaudeConfigPrimaryApiKey { get; set; }
    public string? ManagedDefaultModel { get; set; }

    public Dictionary<string, string?> PreviousEnvironmentValues { get; set; } = new();
    public Dictionary<string, string?> ManagedEnvironmentValues { get; set; } = new();
    public Dictionary<string, string?> PreviousClaudeSettingsEnvironmentValues { get; set; } = new();
    public Dictionary<string, string> ManagedClaudeSettingsEnvironmentValues { get; set; } = new();
    public Dictionary<string, string> ManagedDesktopConfigEnvironmentValues { get; set; } = new();
    public Dictionary<string, string?> PreviousIdeEnvironmentValues { get; set; } = new();
    public Dictionary<string, string> ManagedIdeEnvironmentValues { get; set; } = new();
    public Dictionary<string, Dictionary<string, string?>> PreviousIdeEnvironmentValuesByPath { get; set; } = new();
    public Dictionary<string, Dictionary<string, string>> ManagedIdeEnvironmentValuesByPath { get; set; } = new();
    public Dictionary<string, string> ManagedDesktopLocalProfileValues { get; set; } = new();

    public Dictionary<string, int?> PreviousPolicyValues { get; set; } = new();
    public Dictionary<string, int> ManagedPolicyValues { get; set; } = new();
    public Dictionary<string, string?> PreviousPolicyStringValues { get; set; } = new();
    public Dictionary<string, string?> ManagedPolicyStringValues { get; set; } = new();

    public bool CapturedAllowedWorkspaceFolders { get; set; }
    public string? PreviousAllowedWorkspaceFolders { get; set; }
    public bool CapturedDesktopLocalAppliedId { get; set; }
    public string? PreviousDesktopLocalAppliedId { get; set; }
    public bool CapturedDesktopDeploymentMode { get; set; }
    public string? PreviousDesktopDeploymentMode { get; set; }
}

/// <summary>
/// OriginalBackupPath is null when the file did not exist before; ManagedSha256 is the hash of
/// the last write, which tells later outside edits apart.
/// </summary>
public sealed class ManagedFileState
{
    public bool ExistedBefore { get; set; }
    public string? OriginalBackupPath { get; set; }
    public string? ManagedSha256 { get; set; }
}
