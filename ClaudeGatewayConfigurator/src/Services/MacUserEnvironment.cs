/*
 * Reads variables from the current process environment, while Set and BroadcastChange discard
 * everything passed to them.
 */
namespace ClaudeGatewayConfigurator.Services;

public sealed class MacUserEnvironment : IUserEnvironment
{
    public string? Get(string name) => System.Environment.GetEnvironmentVariable(name);

    public void Set(string name, string? value)
    {
    }

    public void BroadcastChange()
    {
    }
}
