namespace ClaudeGatewayConfigurator.Services;

/// <summary>
/// User-level environment variables. Set with null clears the variable; BroadcastChange tells
/// running programs that the values changed.
/// </summary>
public interface IUserEnvironment
{
    string? Get(string name);
    void Set(string name, string? value);
    void BroadcastChange();
}
