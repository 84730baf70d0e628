using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using ClaudeGatewayConfigurator;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(ClaudeGatewayConfigurator.Tests.Scratch))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClaudeGatewayConfigurator.Tests;

/// <summary>
/// Every test runs with HOME and XDG_* in a scratch folder, so no test reaches the real home.
/// Reset() gives a test an empty one; tests run one at a time because they share it.
/// </summary>
public static class Scratch
{
    public static string Root { get; private set; } = "";

    [ModuleInitializer]
    internal static void Init() => Reset();

    public static string Reset()
    {
        Root = Directory.CreateTempSubdirectory("cgc-test-").FullName;
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, ".local", "share"));
        Environment.SetEnvironmentVariable("CLAUDE_CONFIG_DIR", null);
        return Root;
    }

    /// <summary>
    /// The real App on Avalonia's headless platform, drawn with Skia so a window can be rendered.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
