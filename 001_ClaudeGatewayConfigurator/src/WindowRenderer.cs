using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;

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
            var size = new Size(window.Width, window.Height);
            window.Measure(size);
            window.Arrange(new Rect(size));
            using var bitmap = new RenderTargetBitmap(new PixelSize((int)size.Width, (int)size.Height));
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
