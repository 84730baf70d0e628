using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace ClaudeGatewayConfigurator;

/// <summary>
/// The --render run: shows the window, so it loads its state as it does when opened, and saves a
/// PNG of it at its opening size.
/// </summary>
public static class WindowRenderer
{
    public static void Render(Window window, string path)
    {
        window.Show();
        try
        {
            // The texts set while the window opens are laid out before the picture is taken.
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
            using var bitmap = new RenderTargetBitmap(new PixelSize((int)window.Bounds.Width, (int)window.Bounds.Height));
            bitmap.Render(window);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            bitmap.Save(path);
        }
        finally
        {
            window.Close();
        }
    }
}
