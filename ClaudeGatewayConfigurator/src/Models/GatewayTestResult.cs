/*
 * Immutable result records for a gateway test and a history import, compared by value.
 */
using System.Collections.Generic;

namespace ClaudeGatewayConfigurator.Models;

public sealed record GatewayTestResult(bool Success, int StatusCode, int ModelCount, long LatencyMs, string Message);

/// <summary>
/// Holds both imported session titles and errors as read-only lists.
/// </summary>
public sealed record HistoryImportResult(
    bool Success,
    int SessionsImported,
    string Message,
    IReadOnlyList<string> ImportedSessionTitles,
    IReadOnlyList<string> Errors);
