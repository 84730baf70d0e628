/*
 * In-memory implementations of IUserEnvironment and IClaudePolicyStore that keep their values in
 * dictionaries keyed by case-insensitive names.
 */
namespace ClaudeGatewayConfigurator.Services;

internal sealed class MemoryUserEnvironment : IUserEnvironment
{
    private readonly Dictionary<string, string?> _values = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// An unknown name returns null, the same as a name set to null, because Set stores null rather
    /// than removing the entry.
    /// </summary>
    public string? Get(string name)
    {
        return _values.GetValueOrDefault(name);
    }

    public void Set(string name, string? value)
    {
        _values[name] = value;
    }

    /// <summary>
    /// This is a no-op because the values exist only inside this object.
    /// </summary>
    public void BroadcastChange()
    {
    }
}

internal sealed class MemoryClaudePolicyStore : IClaudePolicyStore
{
    /// <summary>
    /// Integer and string values live in separate maps, so the same name can hold one value of each
    /// kind.
    /// </summary>
    private readonly Dictionary<string, int?> _dwords = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string?> _strings = new(StringComparer.OrdinalIgnoreCase);
    public int? GetDword(string name)
    {
        return _dwords.GetValueOrDefault(name);
    }
    public void SetDword(string name, int? value)
    {
        _dwords[name] = value;
    }
    public void SetString(string name, string? value)
    {
        _strings[name] = value;
    }
    public string? GetString(string name)
    {
        return _strings.GetValueOrDefault(name);
    }
}
