/*
 * Drives the real App and MainWindow on the headless Avalonia platform. The tests find controls by
 * name, raise click events, and run dispatcher jobs so that the async work and text updates land.
 * They then read shown texts, the status line and files in the scratch home. Open writes the UI
 * locale file before the window is built, so each test picks its language. The gateway tests point
 * the window at a LoopbackGateway.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ClaudeGatewayConfigurator.Services;
using Xunit;

namespace ClaudeGatewayConfigurator.Tests;

/// <summary>
/// The real App and MainWindow on the headless platform, driven through their controls.
/// </summary>
public class WindowTests
{
    /// <summary>
    /// The locale file sits under XDG_CONFIG_HOME, which Scratch sets to .config inside the scratch
    /// root.
    /// </summary>
    private static string LocaleFile => Path.Combine(Scratch.Root, ".config", "ClaudeGatewayConfigurator", "ui-locale.txt");

    private static MainWindow Open(string locale = "pt")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LocaleFile)!);
        // Written before the window is constructed, so the window starts in this language.
        File.WriteAllText(LocaleFile, locale);
        var window = new MainWindow();
        window.Show();
        return window;
    }

    private static T Get<T>(Window window, string name) where T : Control => window.FindControl<T>(name)!;

    private static void Click(Window window, string name) =>
        Get<Button>(window, name).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Clicks and runs the UI jobs until the window is no longer busy.
    /// </summary>
    private static void ClickAndWait(Window window, string name)
    {
        Click(window, name);
        var clock = Stopwatch.StartNew();
        // The loop body runs before the first check, so jobs queued by the click run before the
        // busy bar is read. After 30 seconds of the bar staying visible the test fails instead of
        // spinning.
        do
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "the window stayed busy");
        } while (Get<ProgressBar>(window, "BusyProgress").IsVisible);
        // One more pass runs any jobs queued as the bar was hidden.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// The text a button shows on screen: the TextBlock its presenter made, once the UI jobs have run.
    /// </summary>
    private static string? Shown(Window window, string name)
    {
        Dispatcher.UIThread.RunJobs();
        // Single throws unless the button's template made exactly one TextBlock, so a change to
        // the button's content shape fails here.
        return Get<Button>(window, name).GetVisualDescendants().OfType<TextBlock>().Single().Text;
    }

    /// <summary>
    /// The off label a toggle switch shows on screen, once the UI jobs have run.
    /// </summary>
    private static string? ShownOff(Window window, string name)
    {
        Dispatcher.UIThread.RunJobs();
        // The off label is read from the presenter named PART_OffContentPresenter, not from the
        // OffContent property, so this is the text the user sees.
        return Get<ToggleSwitch>(window, name).GetVisualDescendants().OfType<ContentPresenter>()
            .Single(presenter => presenter.Name == "PART_OffContentPresenter").GetVisualDescendants().OfType<TextBlock>().Single().Text;
    }

    private static string Status(Window window) => Get<TextBlock>(window, "StatusText").Text ?? "";

    /// <summary>
    /// Maps each file path to its text, so two maps compare equal only if no file was added,
    /// removed or changed.
    /// </summary>
    private static Dictionary<string, string> FilesUnder(string root) =>
        Directory.GetFiles(root, "*", SearchOption.AllDirectories).ToDictionary(path => path, File.ReadAllText);

    [AvaloniaFact]
    public void NavButtonsSwitchPages()
    {
        Scratch.Reset();
        var window = Open();
        Assert.True(Get<StackPanel>(window, "ConnectPage").IsVisible);
        // After each nav click, only the matching page is visible; the final pair comes back to
        // the start page.
        foreach (var (nav, page) in new[] { ("NavHistory", "HistoryPage"), ("NavOptions", "OptionsPage"), ("NavHelp", "HelpPage"), ("NavConnect", "ConnectPage") })
        {
            Click(window, nav);
            foreach (var other in new[] { "ConnectPage", "HistoryPage", "OptionsPage", "HelpPage" })
                Assert.Equal(other == page, Get<StackPanel>(window, other).IsVisible);
        }
    }

    [AvaloniaFact]
    public void LanguageToggleSwitchesTextsAndIsKeptForTheNextStart()
    {
        Scratch.Reset();
        var window = Open("en");
        // In English the toggle shows "PT", the language it switches to.
        Assert.Equal(("Home", "PT"), (Shown(window, "NavConnect"), Shown(window, "LangToggleButton")));

        Click(window, "LangToggleButton");
        Assert.Equal(("Início", "EN"), (Shown(window, "NavConnect"), Shown(window, "LangToggleButton")));
        // The toggle writes the new locale to the file right away.
        Assert.Equal("pt", File.ReadAllText(LocaleFile));
        window.Close();

        // A new window with no Open call reads the locale that the toggle saved.
        var reopened = new MainWindow();
        reopened.Show();
        Assert.Equal("Início", Shown(reopened, "NavConnect"));
        Click(reopened, "NavOptions");
        Assert.Equal("Não", ShownOff(reopened, "DeveloperToggle"));
        Click(reopened, "LangToggleButton");
        Assert.Equal(("Home", "PT"), (Shown(reopened, "NavConnect"), Shown(reopened, "LangToggleButton")));
        // The toggle's off label also changes language, once the options page has built it.
        Assert.Equal("No", ShownOff(reopened, "DeveloperToggle"));
        Assert.Equal("en", File.ReadAllText(LocaleFile));

        // The switch's shown label is not cached as a Portuguese original while it reads English.
        Click(reopened, "LangToggleButton");
        Assert.Equal("Não", ShownOff(reopened, "DeveloperToggle"));
    }

    [AvaloniaFact]
    public void TestKeyShowsTheGatewayAnswer()
    {
        Scratch.Reset();
        using var gateway = new LoopbackGateway();
        var window = Open();
        Get<TextBox>(window, "BaseUrlText").Text = gateway.Url;
        // The key matches LoopbackGateway.Key, so the gateway answers 200 with two models.
        Get<TextBox>(window, "ApiKeyText").Text = LoopbackGateway.Key;

        ClickAndWait(window, "TestButton");
        // The status shows the two models that the loopback gateway returns.
        Assert.Contains("2 modelos", Status(window));
    }

    [AvaloniaFact]
    public void ActivateThenDisconnectTwoTargets()
    {
        Scratch.Reset();
        var paths = ConfigurationPaths.CreateDefault();
        Directory.CreateDirectory(Path.GetDirectoryName(paths.ClaudeSettings)!);
        File.WriteAllText(paths.ClaudeSettings, "{ \"theme\": \"dark\" }");
        Directory.CreateDirectory(Path.GetDirectoryName(paths.OpenCodeConfigPath)!);
        File.WriteAllText(paths.OpenCodeConfigPath, "{ \"theme\": \"opencode\" }");
        using var gateway = new LoopbackGateway();
        var window = Open();
        Get<TextBox>(window, "BaseUrlText").Text = gateway.Url;
        Get<TextBox>(window, "ApiKeyText").Text = LoopbackGateway.Key;
        Get<ToggleButton>(window, "CliTargetToggle").IsChecked = true;
        // Two targets are checked, so the title lists both after the apply.
        Get<ToggleButton>(window, "OpenCodeTargetToggle").IsChecked = true;

        ClickAndWait(window, "ApplyButton");
        Assert.Contains("Tudo pronto sem limite.", Status(window));
        // The title names each active target, joined with " · ".
        Assert.Equal("Ativado · VS Code + CLI · OpenCode", Get<TextBlock>(window, "ConnectionTitle").Text);
        Assert.Equal("Desconectar tudo", Get<Button>(window, "ApplyButton").Content);
        Assert.Contains(gateway.Url, File.ReadAllText(paths.ClaudeSettings));
        Assert.Contains(gateway.Url + "/v1", File.ReadAllText(paths.OpenCodeConfigPath));

        // A second start over the applied files shows nothing pending.
        var reopened = new MainWindow();
        reopened.Show();
        // The dispatcher jobs are run so the reopened window finishes loading its state before it
        // is read.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Desconectar tudo", Get<Button>(reopened, "ApplyButton").Content);
        // The second window reads the applied files as matching its state, so no changes are shown
        // as pending.
        Assert.DoesNotContain("alterações pendentes", Get<TextBlock>(reopened, "ReviewText").Text);
        reopened.Close();

        ClickAndWait(window, "DisconnectAllButton");
        // Disconnecting restores both files to their pre-apply text, and the title goes back to
        // not configured.
        Assert.Equal("Conexão desativada. Backups restaurados e conversas preservadas.", Status(window));
        Assert.Equal("{ \"theme\": \"dark\" }", File.ReadAllText(paths.ClaudeSettings));
        Assert.Equal("{ \"theme\": \"opencode\" }", File.ReadAllText(paths.OpenCodeConfigPath));
        Assert.Equal("Não configurado", Get<TextBlock>(window, "ConnectionTitle").Text);
    }

    [AvaloniaFact]
    public void RefusedKeyLeavesEveryFileUntouched()
    {
        var root = Scratch.Reset();
        var paths = ConfigurationPaths.CreateDefault();
        Directory.CreateDirectory(Path.GetDirectoryName(paths.ClaudeSettings)!);
        File.WriteAllText(paths.ClaudeSettings, "{ \"theme\": \"dark\" }");
        using var gateway = new LoopbackGateway();
        var window = Open();
        // The snapshot is taken after Open, so files written while the window opens are part of
        // the baseline, and only the apply attempt is checked.
        var before = FilesUnder(root);
        Get<TextBox>(window, "BaseUrlText").Text = gateway.Url;
        Get<TextBox>(window, "ApiKeyText").Text = "refused-key-0123456789abcdef";
        Get<ToggleButton>(window, "DesktopTargetToggle").IsChecked = true;
        Get<ToggleButton>(window, "CliTargetToggle").IsChecked = true;

        ClickAndWait(window, "ApplyButton");
        Assert.StartsWith("A configuração não foi aplicada: ", Status(window));
        // The key is tested before any write, so the refusal changes no file under the scratch
        // root.
        Assert.Equal(before, FilesUnder(root));
    }

    [AvaloniaFact]
    public void AnalyzeThenImportConversations()
    {
        Scratch.Reset();
        var paths = ConfigurationPaths.CreateDefault();
        // The session goes in the session folder beside the desktop config, which is the import
        // source.
        var session = Path.Combine(Path.GetDirectoryName(paths.ClaudeDesktopConfig)!, "claude-code-sessions", "sessao-1");
        Directory.CreateDirectory(session);
        File.WriteAllText(Path.Combine(session, "conversa.json"), "{}");
        // The App Claude target is active, as import needs.
        new ClaudeConfigurationService(paths, new MacUserEnvironment(), new NoopClaudePolicyStore()).ApplyAsync(new Models.GatewayConfiguration
        {
            BaseUrl = "https://gateway-primary.example",
            ApiKey = LoopbackGateway.Key,
            ClaudeDesktopEnabled = true,
        }).Wait();
        var window = Open();
        Click(window, "NavHistory");

        ClickAndWait(window, "AnalyzeHistoryButton");
        // One session with one file is found, and none of it exists in the target yet, so the
        // import button is enabled.
        Assert.Equal("1 sessões locais · 1 arquivos · 0 já existentes (serão preservados).", Get<TextBlock>(window, "HistoryPreviewText").Text);
        Assert.True(Get<Button>(window, "ImportHistoryNowButton").IsEnabled);

        ClickAndWait(window, "ImportHistoryNowButton");
        Assert.Equal("{}", File.ReadAllText(Path.Combine(DesktopHistoryService.ResolveTargetClaude3pDirectory(paths), "claude-code-sessions", "sessao-1", "conversa.json")));
        // After the import, the preview counts the copied file as already present.
        Assert.Equal("1 sessões locais · 1 arquivos · 1 já existentes (serão preservados).", Get<TextBlock>(window, "HistoryPreviewText").Text);
        // With nothing left to copy, the import button is disabled.
        Assert.False(Get<Button>(window, "ImportHistoryNowButton").IsEnabled);
    }

    [AvaloniaFact]
    public void HelpersOpenBackupsAndPanelAndRevealTheKey()
    {
        var root = Scratch.Reset();
        var path = Environment.GetEnvironmentVariable("PATH");
        // The stub xdg-open goes first on PATH so that the open calls are logged instead of
        // launching anything.
        Environment.SetEnvironmentVariable("PATH", ProgramTests.StubsBin() + Path.PathSeparator + path);
        try
        {
            var window = Open();
            Click(window, "NavOptions");
            var buttons = window.GetVisualDescendants().OfType<Button>().ToList();
            // These buttons are found by their Portuguese captions, since they are matched on
            // content, not by name.
            buttons.First(b => Equals(b.Content, "Abrir pasta de backups")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            buttons.First(b => Equals(b.Content, "Abrir painel ↗")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var log = Path.Combine(root, ".local", "share", "stubs", "xdg-open.log");
            var clock = Stopwatch.StartNew();
            while ((!File.Exists(log) || File.ReadAllLines(log).Length < 2) && clock.Elapsed < TimeSpan.FromSeconds(10)) Thread.Sleep(50);
            // Both sides are sorted, because the two opens can finish in either order.
            Assert.Equal(
                new[] { ConfigurationPaths.CreateDefault().BackupRoot, "https://gateway.example/painel" }.Order(),
                File.ReadAllLines(log).Order());

            Get<TextBox>(window, "ApiKeyText").Text = LoopbackGateway.Key;
            Click(window, "RevealButton");
            // A PasswordChar of '\0' shows the text as typed, and the button caption switches to
            // the hide label.
            Assert.Equal('\0', Get<TextBox>(window, "ApiKeyText").PasswordChar);
            Assert.Equal("Ocultar chave", Get<Button>(window, "RevealButton").Content);
        }
        finally
        {
            // PATH is process-wide and shared by tests that run one at a time, so it is put back
            // even if an assert fails.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
