namespace ClaudeGatewayConfigurator.Services;

public static class MacSelfTestRunner
{
    public static Task RunAsync(string output) => throw new NotImplementedException();
}
