/*
 * Declares immutable value records holding launch settings and the outcome of a restart.
 */
namespace ClaudeGatewayConfigurator.Services;

public sealed record ClaudeDesktopLaunchOptions(
    string BaseUrl,
    string ApiKey);

public sealed record ClaudeDesktopRestartResult(
    int ClosedProcesses,
    bool LaunchedDirectly,
    string ExecutablePath);
