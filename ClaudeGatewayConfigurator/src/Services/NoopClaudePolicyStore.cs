/*
 * Implements a policy store that keeps nothing: every read returns null and every write is
 * discarded.
 */
namespace ClaudeGatewayConfigurator.Services;

public sealed class NoopClaudePolicyStore : IClaudePolicyStore
{
    public int? GetDword(string name) => null;
    public void SetDword(string name, int? value) { }
    public void SetString(string name, string value) { }
    public string? GetString(string name) => null;
}
