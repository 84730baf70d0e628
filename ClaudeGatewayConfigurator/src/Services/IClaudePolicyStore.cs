namespace ClaudeGatewayConfigurator.Services;

/// <summary>
/// Claude Desktop policy values, kept as dwords and strings. Writing null clears the value.
/// </summary>
public interface IClaudePolicyStore
{
    int? GetDword(string name);
    void SetDword(string name, int? value);
    string? GetString(string name);
    void SetString(string name, string? value);
}
