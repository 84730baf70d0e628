using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;

namespace ClaudeGatewayConfigurator.Tests;

public class WindowTests
{
    [AvaloniaFact]
    public void NavButtonsSwitchPages()
    {
        Scratch.Reset();
        var window = new MainWindow();
        window.Show();
        var history = window.FindControl<Button>("NavHistory")!;
        history.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.True(window.FindControl<StackPanel>("HistoryPage")!.IsVisible);
        Assert.False(window.FindControl<StackPanel>("ConnectPage")!.IsVisible);
    }
}
