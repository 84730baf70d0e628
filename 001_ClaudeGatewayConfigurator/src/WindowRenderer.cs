using Avalonia.Controls;

namespace ClaudeGatewayConfigurator;

public static class WindowRenderer
{
    public static void Render(Window window, string path) => throw new NotImplementedException();
}
