/*
 * Implements the policy-store and user-environment interfaces without persisting anything: policy
 * reads return null and writes are dropped, environment reads come from the process, and Set and
 * BroadcastChange do nothing.
 */
using System.Security.Cryptography;
using ClaudeGatewayConfigurator.Services;
 
namespace ClaudeGatewayConfigurator.Services;
 
public sealed class NoopClaudePolicyStore : IClaudePolicyStore
{
    public int? GetDword(string name) => null;
    public void SetDword(string name, int? value) { }
    public void SetString(string name, string value) { }
    public string? GetString(string name) => null;
}
 
public sealed class MacUserEnvironment : IUserEnvironment
{
    public string? Get(string name) => Environment.GetEnvironmentVariable(name);
    public void Set(string name, string value) { }
    public void BroadcastChange() { }
}
