/*
 * Provides dictionary-backed implementations of IUserEnvironment and IClaudePolicyStore. Their
 * keys compare case-insensitively, so a value set under "Foo" is read back under "FOO". Reading an
 * unknown name returns null, and setting null stores a null entry instead of removing the key.
 */
namespace ClaudeGatewayConfigurator.Services;

internal sealed class MemoryUserEnvironment : IUserEnvironment
{
    private readonly Dictionary<string, string?> _values = new(StringComparer.OrdinalIgnoreCase);

    public string? Get(string name) => _values.GetValueOrDefault(name);
    public void Set(string name, string? value) => _values[name] = value;
    public void BroadcastChange() { }
}

internal sealed class MemoryClaudePolicyStore : IClaudePolicyStore
{
    /// <summary>
    /// Integer and string values live in separate dictionaries, so one name can hold both kinds
    /// independently.
    /// </summary>
    private readonly Dictionary<string, int?> _dwords = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string?> _strings = new(StringComparer.OrdinalIgnoreCase);

    public int? GetDword(string name) => _dwords.GetValueOrDefault(name);
    public void SetDword(string name, int? value) => _dwords[name] = value;
    public void SetString(string name, string value) => _strings[name] = value;
    public string? GetString(string name) => _strings.GetValueOrDefault(name);
}
