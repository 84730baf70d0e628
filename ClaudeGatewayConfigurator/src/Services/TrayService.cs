using ClaudeGatewayConfigurator.Models;

namespace ClaudeGatewayConfigurator.Services;

/// <summary>
/// Parsed result of a Windows feature query plus the optional
/// dependency-probe booleans.
/// </summary>
/// <param name="State">The parsed feature state.</param>
/// <param name="ExitCode">The query process exit code.</param>
/// <param name="StandardOutput">Captured stdout.</param>
/// <param name="StandardError">Captured stderr.</param>
/// <param name="ServiceStackReady">
/// <c>true</c> when all required features are enabled, <c>false</c> when any
/// is missing, <c>null</c> when the check could not run.
/// </param>
/// <param name="HypervisorPresent">
/// <c>true</c> when the hypervisor platform feature is enabled, <c>false</c>
/// when disabled, <c>null</c> when the check could not run.
/// </param>
/// <param name="RestartPending">
/// <c>true</c> when a pending system restart is needed, <c>null</c> when unknown.
/// </param>
public sealed record WindowsFeatureQueryResult(
    WindowsFeatureState State,
    int ExitCode,
    string StandardOutput,
    string StandardError,
    bool? ServiceStackReady = null,
    bool? HypervisorPresent = null,
    bool? RestartPending = null);

/// <summary>
/// Result of enabling a Windows feature.
/// </summary>
/// <param name="Success">The enable step reported success.</param>
/// <param name="RestartRequired">A restart is required to finish enabling the feature.</param>
/// <param name="UacCancelled">The UAC elevation prompt was declined or otherwise refused.</param>
/// <param name="ExitCode">The process exit code; null when it is not available.</param>
public sealed record WindowsFeatureEnableResult(
    bool Success,
    bool RestartRequired,
    bool UacCancelled,
    int? ExitCode);
