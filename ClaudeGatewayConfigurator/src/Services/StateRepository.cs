using System.Text.Json;
using ClaudeGatewayConfigurator.Models;

namespace ClaudeGatewayConfigurator.Services;

/// <summary>
/// Keeps PersistedState as JSON in one file (state.json). A missing file loads as a new state.
/// </summary>
public sealed class StateRepository
{
    private readonly string _path;

    public StateRepository(string path)
    {
        _path = path;
    }

    public PersistedState Load() =>
        File.Exists(_path)
            ? JsonSerializer.Deserialize<PersistedState>(File.ReadAllText(_path)) ?? new PersistedState()
            : new PersistedState();

    public void Save(PersistedState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        // The state can hold the API key, so it is narrowed to the owner before it replaces the
        // old file, as ClaudeConfigurationService.SaveJson does.
        var temp = _path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(temp, _path, overwrite: true);
    }
}
