/*
 * Event handlers and helpers for the main window. They read the form into a GatewayConfiguration,
 * track unsaved edits through `_dirty`, and refresh the connection card, the apply-button label
 * and the review line. They also drive the history flow: analyse, which stores `_historyPreview`,
 * then import. Shared fields tie these together: `_loading` suppresses dirty marking, `_busy`
 * locks buttons, and `_configurationHealthy` is set by UpdateConnectionVisual and later gates both
 * the apply label and history import.
 */
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ClaudeGatewayConfigurator.Models;
using ClaudeGatewayConfigurator.Services;

namespace ClaudeGatewayConfigurator;

public sealed partial class MainWindow
{
    /// <summary>
    /// A cancelled picker returns an empty list, so the early return keeps the previous folder
    /// selection unchanged.
    /// </summary>
    private async void ChooseFolders_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Tr("Pastas permitidas para o App Claude"),
            AllowMultiple = true
        });
        if (folders.Count == 0) return;
        // Entries without a local path are dropped and duplicates are removed by ordinal
        // comparison, so picking /a, /a and /b stores two paths while /A and /a both survive; if
        // no entry has a local path the list ends up empty.
        _state.WorkspaceFolders = folders.Select(folder => folder.TryGetLocalPath()).Where(path => !string.IsNullOrWhiteSpace(path)).Cast<string>().Distinct(StringComparer.Ordinal).ToList();
        // The toggle follows whether any usable path survived, so an all-remote selection unchecks
        // folder access.
        FolderToggle.IsChecked = _state.WorkspaceFolders.Count > 0;
        UpdateFolderSubtitle();
        MarkDirty();
    }

    private void RevealButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _revealed = !_revealed;
        // A PasswordChar of '\0' shows the key as plain text; '●' masks it again.
        ApiKeyText.PasswordChar = _revealed ? '\0' : '●';
        RevealButton.Content = Tr(_revealed ? "Ocultar chave" : "Mostrar chave");
    }

    /// <summary>
    /// Availability is not recomputed while the form is being loaded, and MarkDirty also returns
    /// early then, so loading leaves no pending-change state.
    /// </summary>
    private void Target_Changed(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { if (!_loading) UpdateTargetAvailability(); MarkDirty(); }

    private void Option_Changed(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => MarkDirty();

    private void OptionText_Changed(object? sender, Avalonia.Controls.TextChangedEventArgs e) => MarkDirty();

    private void OpenBackups_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Any failure opening the folder is shown as an error status instead of escaping the event
        // handler.
        try { _mac.OpenFolder(_configuration.BackupRoot); }
        catch (Exception ex) { ShowStatus(ex.Message, false); }
    }

    private void Dashboard_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try { _mac.OpenDashboard(); }
        catch (Exception ex) { ShowStatus(ex.Message, false); }
    }

    /// <summary>
    /// Builds the configuration purely from the current controls; an unselected or untagged model
    /// becomes "auto", and Antigravity is enabled only when the IDE is present, whatever the toggle
    /// says.
    /// </summary>
    private GatewayConfiguration ReadConfiguration()
    {
        return new GatewayConfiguration
        {
            BaseUrl = BaseUrlText.Text ?? string.Empty,
            ApiKey = ApiKeyText.Text ?? string.Empty,
            DefaultModel = (DefaultModelCombo.SelectedItem as Avalonia.Controls.ComboBoxItem)?.Tag?.ToString() ?? "auto",
            ClaudeDesktopEnabled = DesktopTargetToggle.IsChecked == true,
            DeveloperModeEnabled = DeveloperToggle.IsChecked == true,
            ClaudeCodeEnabled = CliTargetToggle.IsChecked == true,
            AntigravityEnabled = AntigravityTargetToggle.IsChecked == true && _paths.HasAntigravityIde,
            CursorEnabled = CursorTargetToggle.IsChecked == true,
            FolderAccessEnabled = FolderToggle.IsChecked == true,
            ImportDesktopHistory = ImportHistoryToggle.IsChecked == true,
            WorkspaceFolders = _state.WorkspaceFolders
        };
    }

    /// <summary>
    /// Matches the item Tag case-insensitively, so "Auto" selects the "auto" item; an unknown model
    /// falls back to the first item.
    /// </summary>
    private void SetSelectedModel(string model)
    {
        DefaultModelCombo.SelectedItem = DefaultModelCombo.Items.OfType<Avalonia.Controls.ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Tag?.ToString(), model, StringComparison.OrdinalIgnoreCase))
            ?? DefaultModelCombo.Items[0];
    }

    private void UpdateFolderSubtitle()
    {
        // For example, three folders show the translated "3 pastas selecionadas", while a single
        // folder shows its raw path untranslated.
        FolderSubtitle.Text = _state.WorkspaceFolders.Count switch
        {
            0 => Tr("Nenhuma pasta selecionada"),
            1 => _state.WorkspaceFolders[0],
            _ => Tr($"{_state.WorkspaceFolders.Count} pastas selecionadas")
        };
    }

    private ConfigurationSnapshot InspectConfiguration()
    {
        var snapshot = _configuration.Inspect();
        // The saved base URL is the reference unless it is blank, in which case the URL read from
        // the current configuration is used.
        var expected = string.IsNullOrWhiteSpace(_state.BaseUrl) ? snapshot.BaseUrl : _state.BaseUrl;
        var expectedMcp = _codex.GetMcpConfiguration();
        // Each external client counts as healthy when it was never enabled or is configured for
        // the expected URL (Codex also needs its gateway flag and MCP settings to match), so one
        // misconfigured client marks the whole setup as not activated.
        var externalHealthy = (!_antigravity.WasEnabled() || _antigravity.IsConfigured(expected))
            && (!_codex.WasEnabled() || _codex.IsConfigured(expected, _codex.WasGatewayEnabled(), expectedMcp))
            && (!_openCode.WasEnabled() || _openCode.IsConfigured(expected))
            && (!_hermes.WasEnabled() || _hermes.IsConfigured(expected));
        // Returns a copy of the snapshot with Activated narrowed; other fields are unchanged.
        return snapshot with { Activated = snapshot.Activated && externalHealthy };
    }

    private async Task DeactivateExternalClientsAsync()
    {
        // Clients are deactivated when enabled or when leftover configuration remains; the awaits
        // run in sequence, so an exception from one skips the rest.
        if (_antigravity.WasEnabled() || _antigravity.HasResidualConfiguration()) await _antigravity.DeactivateAsync();
        if (_codex.WasEnabled() || _codex.HasResidualConfiguration()) await _codex.DeactivateAsync();
        if (_openCode.WasEnabled() || _openCode.HasResidualConfiguration()) await _openCode.DeactivateAsync();
        if (_hermes.WasEnabled() || _hermes.HasResidualConfiguration()) await _hermes.DeactivateAsync();
    }

    private void UpdateConnectionVisual(ConfigurationSnapshot snapshot, bool? gatewayVerified = null)
    {
        var connected = snapshot.Activated;
        // This flag is read later by UpdateApplyButton and UpdateHistoryAvailability, so this
        // method must run after each inspection for those to reflect it.
        _configurationHealthy = connected;
        var hasKey = !string.IsNullOrWhiteSpace(ApiKeyText.Text);
        // Green when connected, orange when a key is typed but not active, grey when there is no
        // key.
        ConnectionDot.Fill = new SolidColorBrush(Color.Parse(connected ? "#52BB84" : hasKey ? "#E8662C" : "#8B8178"));
        // Targets stored in _state appear only while _state.Activated is true; the external
        // clients appear from their own flags even when the gateway is not activated.
        var activeTargets = new[]
        {
            _state.Activated && _state.ClaudeDesktopEnabled ? "App Claude" : null,
            _codex.WasGatewayEnabled() ? "Codex" : null,
            _state.Activated && _state.ClaudeCodeEnabled ? "VS Code + CLI" : null,
            _state.Activated && _state.CursorEnabled ? "Cursor" : null,
            _antigravity.WasEnabled() || (_state.Activated && _state.AntigravityEnabled) ? "Antigravity" : null,
            _openCode.WasEnabled() ? "OpenCode" : null,
            _hermes.WasEnabled() ? "Hermes" : null,
            _codex.WasMcpEnabled() ? "MCP" : null
        }.Where(value => value is not null).ToArray();
        var activeList = string.Join(" · ", activeTargets);
        ConnectionTitle.Text = Tr(connected ? $"Ativado · {activeList}" : "Não configurado");
        ConnectionSubtitle.Text = Tr(connected ? $"Cloud Brasil Unlimited ativo em: {activeList}" : "Selecione o App Claude, Codex ou seus editores e ative com sua chave Cloud Brasil.");
        ConnectionBadge.Text = Tr(connected ? "Ativo neste computador" : hasKey ? "Chave pronta" : "Colocar API Key");
        ConnectionBadge.Foreground = new SolidColorBrush(Color.Parse(connected ? "#F6F3EE" : "#D6CFC7"));
    }

    private void UpdateTargetAvailability()
    {
        // Developer mode, folder access and history import only apply to the desktop app, so they
        // are disabled when it is not selected.
        var desktopSelected = DesktopTargetToggle.IsChecked == true;
        DeveloperToggle.IsEnabled = desktopSelected;
        FolderToggle.IsEnabled = desktopSelected;
        ImportHistoryToggle.IsEnabled = desktopSelected;
        UpdateHistoryAvailability();
    }

    private async void ImportHistoryNow_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Import requires a finished analysis whose preview allows importing, and is ignored while
        // another operation runs.
        if (_busy || _historyPreview?.CanImport != true) return;
        // Inspects the configuration again at click time instead of relying on the cached health
        // flag.
        if (!_configuration.Inspect().DesktopConfigured)
        {
            ShowStatus("Ative o App Claude na aba Início antes de importar.", false);
            return;
        }
        var source = _historyPreview.SourceDirectory;
        try
        {
            SetBusy(true, "Copiando sessões locais sem alterar a pasta original...");
            var result = await Task.Run(() => DesktopHistoryService.Import(_paths, source));
            DisplayHistoryResult(result);
            // The preview is recomputed after copying so the summary shows counts from after the
            // import.
            _historyPreview = await Task.Run(() => DesktopHistoryService.Preview(_paths, source));
            HistoryPreviewText.Text = _historyPreview.Summary;
            ShowStatus(result.Message, result.Success);
        }
        catch (Exception ex) { ShowStatus("Falha ao importar: " + ex.Message, false); }
        finally { SetBusy(false); }
    }

    private void MarkDirty()
    {
        // Programmatic updates during loading must not count as user edits.
        if (_loading) return;
        _dirty = true;
        UpdateApplyButton();
        UpdateReview();
    }

    private void UpdateApplyButton()
    {
        // With nothing selected, an activated setup can only be disconnected; otherwise the user
        // is asked to pick an app.
        if (!AnyTargetSelected())
        {
            ApplyButton.Content = Tr(_state.Activated ? "Desconectar tudo" : "Selecione um aplicativo");
            return;
        }
        // Activated and dirty gives "Salvar alterações" when healthy or "Corrigir conexão" when
        // not; activated and unchanged gives "Desconectar tudo"; not activated gives "Ativar sem
        // limite".
        ApplyButton.Content = Tr(_state.Activated
            ? _dirty ? (_configurationHealthy ? "Salvar alterações" : "Corrigir conexão") : "Desconectar tudo"
            : "Ativar sem limite");
    }

    private void SetBusy(bool busy, string? message = null)
    {
        _busy = busy;
        // The review line is refreshed only when busy ends, since it reads the latest _dirty
        // state.
        if (!busy) UpdateReview();
        ApplyButton.IsEnabled = !busy;
        DisconnectAllButton.IsEnabled = !busy;
        TestButton.IsEnabled = !busy;
        RestartButton.IsEnabled = !busy;
        EditorPanel.IsEnabled = !busy;
        UpdateHistoryAvailability();
        BusyProgress.IsVisible = busy;
        // Without a message the current status text stays as it is.
        if (!string.IsNullOrWhiteSpace(message)) ShowStatus(message, null);
    }

    private void ShowStatus(string message, bool? success)
    {
        StatusText.Text = Tr(message);
        // A null success gives the neutral colours used for progress messages.
        StatusPanel.Background = new SolidColorBrush(Color.Parse(success switch { true => "#182920", false => "#341B19", null => "#141210" }));
        StatusText.Foreground = new SolidColorBrush(Color.Parse(success switch { true => "#8FE3B6", false => "#FFB2AC", null => "#A59D94" }));
    }

    private void UpdateReview()
    {
        // Reads the live toggles rather than the saved state, so unsaved selections are listed
        // too.
        var selected = new List<string>();
        if (DesktopTargetToggle.IsChecked == true) selected.Add("App Claude");
        if (CodexTargetToggle.IsChecked == true) selected.Add("Codex");
        if (CliTargetToggle.IsChecked == true) selected.Add("VS Code + CLI");
        if (CursorTargetToggle.IsChecked == true) selected.Add("Cursor");
        if (AntigravityTargetToggle.IsChecked == true) selected.Add("Antigravity");
        if (OpenCodeTargetToggle.IsChecked == true) selected.Add("OpenCode");
        if (HermesTargetToggle.IsChecked == true) selected.Add("Hermes Agent");
        if (McpTargetToggle.IsChecked == true) selected.Add("Servidor MCP");
        ReviewText.Text = Tr(selected.Count == 0
            ? "Nenhum aplicativo selecionado — clique em Desconectar tudo para restaurar backups."
            : "Selecionados: " + string.Join(" · ", selected) + (_dirty ? " (alterações pendentes)" : ""));
    }

    private void HighlightNav(string page)
    {
        // The matching page gets the dark orange fill and orange border; an unrecognised page name
        // leaves every button unhighlighted.
        NavConnect.Background = new SolidColorBrush(Color.Parse(page == "Connect" ? "#2A1B14" : "#161413"));
        NavConnect.BorderBrush = new SolidColorBrush(Color.Parse(page == "Connect" ? "#E8662C" : "#2A2623"));
        NavHistory.Background = new SolidColorBrush(Color.Parse(page == "History" ? "#2A1B14" : "#161413"));
        NavHistory.BorderBrush = new SolidColorBrush(Color.Parse(page == "History" ? "#E8662C" : "#2A2623"));
        NavOptions.Background = new SolidColorBrush(Color.Parse(page == "Options" ? "#2A1B14" : "#161413"));
        NavOptions.BorderBrush = new SolidColorBrush(Color.Parse(page == "Options" ? "#E8662C" : "#2A2623"));
        NavHelp.Background = new SolidColorBrush(Color.Parse(page == "Help" ? "#2A1B14" : "#161413"));
        NavHelp.BorderBrush = new SolidColorBrush(Color.Parse(page == "Help" ? "#E8662C" : "#2A2623"));
    }

    private void Navigate_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The button Tag names the page; a missing Tag falls back to Connect, while an unknown Tag
        // hides every page.
        var page = (sender as Avalonia.Controls.Button)?.Tag?.ToString() ?? "Connect";
        ConnectPage.IsVisible = page == "Connect";
        HistoryPage.IsVisible = page == "History";
        OptionsPage.IsVisible = page == "Options";
        HelpPage.IsVisible = page == "Help";
        HighlightNav(page);
        // Scrolls back to the top so the new page does not open at the previous offset.
        PageScroll.Offset = new Avalonia.Vector(0, 0);
    }

    private void ResetHistoryAnalysis()
    {
        // Clearing the preview disables import until the new source is analysed again.
        _historyPreview = null;
        // A manually chosen source takes priority, then the auto-detected one, then a prompt to
        // choose.
        HistorySourceText.Text = _historySource ?? DesktopHistoryService.ResolveSourceClaudeDirectory(_paths) ?? Tr("Nenhuma origem detectada. Escolha uma pasta.");
        HistoryTargetText.Text = DesktopHistoryService.ResolveTargetClaude3pDirectory(_paths);
        HistoryPreviewText.Text = Tr("Clique em Analisar para contar sessões e arquivos sem alterar o histórico.");
        UpdateHistoryAvailability();
    }

    private void UpdateHistoryAvailability()
        => ImportHistoryNowButton.IsEnabled = !_busy && _historyPreview?.CanImport == true && _state.Activated && _state.ClaudeDesktopEnabled && _configurationHealthy;

    private void DetectHistory_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // A null source means the next analysis resolves the origin automatically.
        _historySource = null;
        ResetHistoryAnalysis();
        HistoryResultText.Text = string.Empty;
        ShowStatus("Origem automática selecionada. Analise o histórico antes de copiar.", null);
    }

    private async void AnalyzeHistory_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_busy) return;
        try
        {
            SetBusy(true, "Analisando sessões locais sem alterar arquivos...");
            // The source is copied to a local before Task.Run so the background work does not read
            // the field while it can change.
            var source = _historySource;
            _historyPreview = await Task.Run(() => DesktopHistoryService.Preview(_paths, source));
            HistorySourceText.Text = _historyPreview.SourceDirectory ?? "Nenhuma origem encontrada";
            HistoryTargetText.Text = _historyPreview.TargetDirectory;
            HistoryPreviewText.Text = _historyPreview.Summary;
            HistoryResultText.Text = string.Empty;
            // The status turns red when the analysis reported errors; otherwise it stays neutral.
            ShowStatus(_historyPreview.Summary, _historyPreview.Errors.Count == 0 ? null : false);
        }
        catch (Exception ex)
        {
            // A failed analysis clears the preview so import cannot run on stale data.
            _historyPreview = null;
            ShowStatus(ex.Message, false);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void DisplayHistoryResult(HistoryImportResult result)
    {
        ImportHistorySubtitle.Text = Tr(result.Success ? "Análise e cópia concluídas." : "Confira as falhas abaixo antes de tentar novamente.");
        // Each error is appended on its own line; a null or empty error list adds nothing.
        HistoryResultText.Text = Tr(result.Message) + (result.Errors?.Count > 0 ? Environment.NewLine + string.Join(Environment.NewLine, result.Errors) : "");
    }

    private async void ChooseHistorySource_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var folder = (await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = Tr("Pasta Claude que contém o histórico anterior"), AllowMultiple = false })).FirstOrDefault()?.TryGetLocalPath();
        // A cancelled picker or a folder without a local path keeps the previous source.
        if (string.IsNullOrWhiteSpace(folder)) return;
        _historySource = folder;
        // Resetting the analysis discards the preview of the old source so it cannot be imported
        // under the new one.
        ResetHistoryAnalysis();
        HistoryResultText.Text = string.Empty;
    }

    private async void PasteButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            // A missing clipboard is treated like an empty one and reported as having no text.
            var text = Clipboard is null ? null : await Clipboard.TryGetTextAsync();
            if (string.IsNullOrWhiteSpace(text))
            {
                ShowStatus("A área de transferência não contém texto.", false);
                return;
            }
            // Surrounding whitespace and line breaks copied with the key are trimmed before it is
            // stored.
            ApiKeyText.Text = text.Trim();
            ShowStatus("Chave colada. Teste a conexão ou clique em Ativar sem limite.", null);
        }
        catch (Exception ex) { ShowStatus("Não foi possível colar: " + ex.Message, false); }
    }

}
