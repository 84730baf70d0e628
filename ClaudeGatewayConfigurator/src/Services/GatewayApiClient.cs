using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using ClaudeGatewayConfigurator.Models;

namespace ClaudeGatewayConfigurator.Services;

/// <summary>
/// Valida a URL do gateway e testa uma chave pedindo a lista de modelos em
/// GET {base}/v1/models.
/// </summary>
public sealed class GatewayApiClient
{
    // The fragments below are EnMap keys in MainWindow.axaml.cs. They are joined around the
    // latency exactly as they appear there, so any edit here must be made there too.
    private const string RepliedInPrefix = "O gateway respondeu em ";
    private const string KeyNotRecognisedSuffix =
        "ms, mas o token informado não foi reconhecido.\n\nVerifique se copiou a chave inteira e se ela pertence ao Cloud Brasil.";
    private const string UnexpectedAnswerSuffix =
        "ms, mas a validação do token retornou uma resposta inesperada.\n\nEste diagnóstico não apagou ou alterou as suas configurações.";

    private readonly HttpClient _httpClient;

    /// <summary>
    /// Null means a client of its own with a 15-second timeout. A given client is used as it is,
    /// its timeout included, and is never disposed here.
    /// </summary>
    public GatewayApiClient(HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>
    /// Returns the trimmed URL without trailing slashes and without a trailing /v1, in the case
    /// the user typed it; callers append /v1 or /mcp themselves. Anything that is not an absolute
    /// http or https URL, null and blank included, throws ArgumentException.
    /// </summary>
    public static string NormalizeBaseUrl(string? baseUrl)
    {
        var trimmed = (baseUrl ?? string.Empty).Trim();
        // On macOS and Linux "/v1" parses as an absolute file URI, so the scheme check is what
        // rejects relative paths.
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new ArgumentException("Informe uma URL do gateway válida, começando com http:// ou https://.");
        }

        var normalized = trimmed.TrimEnd('/');
        // Only a /v1 path segment is dropped: a host named "v1" (http://v1) also ends in "/v1" as
        // text.
        if (uri.AbsolutePath.TrimEnd('/').EndsWith("/v1", StringComparison.OrdinalIgnoreCase)
            && normalized.EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[..^3].TrimEnd('/');
        }
        return normalized;
    }

    /// <summary>
    /// Sends GET {base}/v1/models with the key as Bearer and as x-api-key. Success is a 200 whose
    /// JSON has a "data" array, and ModelCount is its length. 401 and 403 mean the key was not
    /// recognised; any other answer is unexpected. Network failures and timeouts return a failed
    /// result with StatusCode 0 instead of throwing. An invalid URL or a blank key fails without
    /// a request.
    /// </summary>
    public async Task<GatewayTestResult> TestAsync(string baseUrl, string apiKey)
    {
        string endpoint;
        try
        {
            endpoint = NormalizeBaseUrl(baseUrl) + "/v1/models";
        }
        catch (ArgumentException exception)
        {
            return new GatewayTestResult(false, 0, 0, 0, exception.Message);
        }

        var key = (apiKey ?? string.Empty).Trim();
        if (key.Length == 0)
        {
            return new GatewayTestResult(false, 0, 0, 0, "Informe uma chave de API válida.");
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
        // Gateways differ in which header they read, so the key goes in both.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        request.Headers.Add("x-api-key", key);

        var stopwatch = Stopwatch.StartNew();
        try
        {
            // App.xaml.cs blocks on this task on the UI thread, so no continuation may return to
            // that thread: every await uses ConfigureAwait(false).
            using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            stopwatch.Stop();
            var latency = stopwatch.ElapsedMilliseconds;
            var status = (int)response.StatusCode;

            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                return new GatewayTestResult(false, status, 0, latency, RepliedInPrefix + latency + KeyNotRecognisedSuffix);
            }

            var modelCount = response.StatusCode == HttpStatusCode.OK ? CountModels(body) : null;
            if (modelCount is null)
            {
                return new GatewayTestResult(false, status, 0, latency, RepliedInPrefix + latency + UnexpectedAnswerSuffix);
            }

            return new GatewayTestResult(true, status, modelCount.Value, latency,
                RepliedInPrefix + latency + "ms e aceitou a chave: " + modelCount.Value + " modelos disponíveis.");
        }
        catch (HttpRequestException exception)
        {
            return new GatewayTestResult(false, 0, 0, stopwatch.ElapsedMilliseconds,
                "Não foi possível conectar ao gateway: " + exception.Message);
        }
        catch (TaskCanceledException)
        {
            // No token is passed to SendAsync, so a cancellation can only be the client timeout.
            return new GatewayTestResult(false, 0, 0, stopwatch.ElapsedMilliseconds,
                "Não foi possível conectar ao gateway: o tempo limite de " + (int)_httpClient.Timeout.TotalSeconds + " segundos esgotou.");
        }
    }

    /// <summary>
    /// Counts the entries of the top-level "data" array. A body that is not JSON, or has no such
    /// array, gives null.
    /// </summary>
    private static int? CountModels(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty("data", out var data)
                   && data.ValueKind == JsonValueKind.Array
                ? data.GetArrayLength()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
