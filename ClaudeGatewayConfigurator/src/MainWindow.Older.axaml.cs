/*
 * Main window of a gateway configurator that points several local AI clients at one gateway URL
 * and API key. On open it loads persisted state and inspects what is actually written on disk,
 * then shows both in toggles, text fields and a connection badge. The apply button either
 * activates or saves (validating input, testing the key, installing editor extensions, writing
 * Claude settings, then the Codex, OpenCode and Hermes settings) or deactivates and restores
 * earlier settings. The flags `_loading`, `_dirty`, `_busy` and `_configurationHealthy` are shared
 * by the handlers and decide which action the button runs and what label it shows.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ClaudeGatewayConfigurator.Models;
using ClaudeGatewayConfigurator.Services;

namespace ClaudeGatewayConfigurator;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Writes and inspects the Claude-related targets and owns the persisted state that `LoadState`
    /// returns.
    /// </summary>
    private readonly ClaudeConfigurationService _configuration;
    private readonly CodexConfigurationService _codex;
    private readonly OpenCodeConfigurationService _openCode;
    private readonly HermesConfigurationService _hermes;
    private readonly ConfigurationPaths _paths;
    private readonly GatewayApiClient _gateway = new();
    private readonly MacIntegrationService _mac = new();
    /// <summary>
    /// Last loaded persisted state; it is reloaded after every apply or deactivate, so it reflects
    /// what was saved rather than the current toggles.
    /// </summary>
    private PersistedState _state = new();
    /// <summary>
    /// Starts true so that change events raised while the window is filled in do not mark the form
    /// dirty.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// True once the user has edited anything since the last load, apply or deactivate; it switches
    /// the apply button from deactivate to save.
    /// </summary>
    private bool _dirty;
    private bool _busy;
    private bool _revealed;
    /// <summary>
    /// Cached from the last `UpdateConnectionVisual` call and read by `UpdateApplyButton` to choose
    /// between saving and repairing.
    /// </summary>
    private bool _configurationHealthy;

    public MainWindow()
    {
        InitializeComponent();
        _paths = ConfigurationPaths.CreateDefault();
        _configuration = new ClaudeConfigurationService(_paths, new MacUserEnvironment(), new NoopClaudePolicyStore());
        _codex = new CodexConfigurationService(_paths, new MacUserEnvironment());
        _openCode = new OpenCodeConfigurationService(_paths);
        _hermes = new HermesConfigurationService(_paths);
        // Loading waits for `Opened`, so the controls created by `InitializeComponent` exist
        // before they are filled in.
        Opened += (_, _) => LoadCurrentState();
    }

    private void LoadCurrentState()
    {
        _loading = true;
        // State must be loaded before `InspectConfiguration`, which prefers the saved base URL
        // over the inspected one.
        _state = _configuration.LoadState();
        var snapshot = InspectConfiguration();

        BaseUrlText.Text = string.IsNullOrWhiteSpace(_state.BaseUrl) ? "https://gateway.example" : _state.BaseUrl;
        SetSelectedModel(_state.DefaultModel);
        DesktopTargetToggle.IsChecked = _state.ClaudeDesktopEnabled;
        CliTargetToggle.IsChecked = _state.ClaudeCodeEnabled;
        AntigravityTargetToggle.IsChecked = _state.AntigravityEnabled;
        CursorTargetToggle.IsChecked = _state.CursorEnabled;
        CodexTargetToggle.IsChecked = _codex.WasEnabled();
        OpenCodeTargetToggle.IsChecked = _openCode.WasEnabled();
        HermesTargetToggle.IsChecked = _hermes.WasEnabled();
        // Developer mode shows as on if either the saved state or the inspected configuration has
        // it enabled.
        DeveloperToggle.IsChecked = _state.DeveloperModeEnabled || snapshot.DeveloperModeEnabled;
        FolderToggle.IsChecked = _state.FolderAccessEnabled;
        ApiKeyText.Text = snapshot.ApiKey ?? string.Empty;
        UpdateFolderSubtitle();
        // This sets `_configurationHealthy`, which the `UpdateApplyButton` call below depends on.
        UpdateConnectionVisual(snapshot);
        UpdateTargetAvailability();

        // Marks the form dirty when the saved state says activated but the inspection does not
        // confirm it. Example: the state is activated but Codex is no longer configured, so
        // `_dirty` is true, `_configurationHealthy` is false, and the button reads "Corrigir
        // conexão".
        _dirty = _state.Activated && !snapshot.Activated;
        UpdateApplyButton();
        _loading = false;
    }

    /// <summary>
    /// When the saved state is activated and nothing has been edited, a click deactivates. In every
    /// other case it applies. A click while busy is ignored.
    /// </summary>
    private async void ApplyButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_busy)
            return;

        if (_state.Activated && !_dirty)
        {
            await DeactivateAsync();
            return;
        }

        await ApplyAsync();
    }

    /// <summary>
    /// The order matters: local checks, then a gateway key test, then extension installs, all
    /// before anything is written. `configurationWritten` marks the point after which a failure
    /// must roll everything back.
    /// </summary>
    private async Task ApplyAsync()
    {
        var configurationWritten = false;
        try
        {
            SetBusy(true, "Aplicando configuração com backup...");
            // Turning folder access on without having chosen any folder is rejected before any
            // work is done.
            if (FolderToggle.IsChecked == true && _state.WorkspaceFolders.Count == 0)
                throw new InvalidOperationException("Selecione pelo menos uma pasta ou desative o acesso a pastas.");
            // At least one of the seven target toggles must be on.
            if (DesktopTargetToggle.IsChecked != true &&
                CliTargetToggle.IsChecked != true &&
                AntigravityTargetToggle.IsChecked != true &&
                CursorTargetToggle.IsChecked != true &&
                CodexTargetToggle.IsChecked != true &&
                OpenCodeTargetToggle.IsChecked != true &&
                HermesTargetToggle.IsChecked != true)
            {
                throw new InvalidOperationException("Escolha pelo menos um destino.");
            }
            if (DesktopTargetToggle.IsChecked == true)
            {
                // Applying to Claude Desktop is refused when a managed policy is found; the policy
                // value is put into the message.
                var managedPolicy = MacManagedConfiguration.FindClaudeDesktopPolicy();
                if (managedPolicy is not null)
                    throw new InvalidOperationException(
                        $"O Claude Desktop esta controlado por uma politica MDM ({managedPolicy}). Remova ou atualize essa politica corporativa antes de aplicar uma configuracao local.");
            }
            var configuration = ReadConfiguration();

            SetBusy(true, "Validando a chave no gateway...");
            var test = await _gateway.TestAsync(configuration.BaseUrl, configuration.ApiKey);
            // A failed key test stops the apply before any configuration or extension is touched.
            if (!test.Success) throw new InvalidOperationException("A configuracao nao foi aplicada: " + test.Message);

            if (configuration.ClaudeCodeEnabled)
            {
                SetBusy(true, "Instalando ou verificando Claude Code no VS Code...");
                await _mac.EnsureVsCodeClaudeCodeExtensionAsync();
            }
            if (configuration.AntigravityEnabled)
            {
                SetBusy(true, "Instalando ou verificando Claude Code no Antigravity...");
                await _mac.EnsureAntigravityClaudeCodeExtensionAsync();
            }
            if (configuration.CursorEnabled)
            {
                SetBusy(true, "Instalando ou verificando Claude Code no Cursor...");
                await _mac.EnsureCursorClaudeCodeExtensionAsync();
            }

            // From here on, a later failure triggers the rollback in the catch block.
            await _configuration.ApplyAsync(configuration);
            configurationWritten = true;
            MacFilePermissionService.Protect(_paths);

            // A client that was enabled before but is now unchecked is deactivated, so unchecking
            // a target removes it on save.
            if (CodexTargetToggle.IsChecked == true)
            {
                SetBusy(true, "Configurando o Codex CLI...");
                await _codex.ApplyAsync(configuration.BaseUrl, configuration.ApiKey, configuration.DefaultModel);
            }
            else if (_codex.WasEnabled())
            {
                await _codex.DeactivateAsync();
            }

            if (OpenCodeTargetToggle.IsChecked == true)
            {
                SetBusy(true, "Configurando o OpenCode...");
                await _openCode.ApplyAsync(configuration.BaseUrl, configuration.ApiKey, configuration.DefaultModel);
            }
            else if (_openCode.WasEnabled())
            {
                await _openCode.DeactivateAsync();
            }

            if (HermesTargetToggle.IsChecked == true)
            {
                SetBusy(true, "Configurando o Hermes Agent...");
                await _hermes.ApplyAsync(configuration.BaseUrl, configuration.ApiKey, configuration.DefaultModel);
            }
            else if (_hermes.WasEnabled())
            {
                await _hermes.DeactivateAsync();
            }

            // The state and snapshot are re-read from disk, so the confirmation below checks what
            // was written, not the values in memory.
            _state = _configuration.LoadState();
            _dirty = false;
            var snapshot = InspectConfiguration();
            // Throwing here reaches the catch block with `configurationWritten` true, which
            // reverts all targets.
            if (!snapshot.Activated)
                throw new InvalidOperationException("A configuração foi revertida porque um dos destinos não confirmou os valores gravados.");
            if (configuration.ClaudeDesktopEnabled)
                await _mac.RestartClaudeDesktopAsync();
            var message = test.Success ? test.Message : $"Configuração salva, mas o teste falhou: {test.Message}";
            if (test.Success && configuration.AntigravityEnabled)
                message += " Reabra o painel Claude Code no Antigravity.";
            if (test.Success && configuration.CursorEnabled)
                message += " Reabra o painel Claude Code no Cursor.";
            ShowStatus(message, test.Success);
            UpdateConnectionVisual(snapshot, test.Success);
            UpdateApplyButton();
        }
        catch (Exception ex)
        {
            // Rollback runs only when Claude settings were written. Any failure inside it is
            // caught here, and the status still shows the original exception's message.
            if (configurationWritten)
                try
                {
                    await _configuration.DeactivateAsync();
                    await DeactivateExternalClientsAsync();
                    _state = _configuration.LoadState();
                    _dirty = false;
                    UpdateConnectionVisual(InspectConfiguration());
                    UpdateApplyButton();
                }
                catch
                {
                }
            ShowStatus(ex.Message, false);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Restores previous settings for the Claude targets and for each external client that reports
    /// being enabled.
    /// </summary>
    private async Task DeactivateAsync()
    {
        try
        {
            SetBusy(true, "Restaurando configurações anteriores...");
            // Captured before the state is reloaded, because the reloaded state would no longer
            // say Desktop was enabled.
            var restartDesktop = _state.ClaudeDesktopEnabled;
            await _configuration.DeactivateAsync();
            await DeactivateExternalClientsAsync();
            // The external toggles are cleared by hand, since their values come from `WasEnabled`
            // and are not re-read here.
            CodexTargetToggle.IsChecked = false;
            OpenCodeTargetToggle.IsChecked = false;
            HermesTargetToggle.IsChecked = false;
            if (restartDesktop)
                await _mac.RestartClaudeDesktopAsync();
            _state = _configuration.LoadState();
            _dirty = false;
            ShowStatus("Conexão desativada. Configurações originais restauradas.", true);
            UpdateConnectionVisual(InspectConfiguration());
            UpdateApplyButton();
        }
        catch (Exception ex)
        {
            ShowStatus(ex.Message, false);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Tests the typed URL and key without writing anything. The badge reflects the result, but the
    /// saved state is left unchanged.
    /// </summary>
    private async void TestButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_busy)
            return;

        try
        {
            var configuration = ReadConfiguration();
            SetBusy(true, "Consultando modelos do gateway...");
            var result = await _gateway.TestAsync(configuration.BaseUrl, configuration.ApiKey);
            ShowStatus(result.Message, result.Success);
            UpdateConnectionVisual(InspectConfiguration(), result.Success);
        }
        catch (Exception ex)
        {
            ShowStatus(ex.Message, false);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void RestartButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            SetBusy(true, "Reiniciando o Claude Desktop...");
            await _mac.RestartClaudeDesktopAsync();
            ShowStatus("Claude Desktop reiniciado.", true);
        }
        catch (Exception ex)
        {
            ShowStatus("Não foi possível reiniciar o Claude Desktop: " + ex.Message, false);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Cancelling the picker returns early and keeps the current folder list.
    /// </summary>
    private async void ChooseFolders_Click(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions
        {
            Title = "Pastas permitidas para o Claude",
            AllowMultiple = true
        });
        if (folders.Count == 0) return;

        // Folders without a local path are dropped and duplicates are removed with a
        // case-sensitive comparison. Example: picking /a, /a and a non-local entry leaves one
        // folder.
        _state.WorkspaceFolders = folders
            .Select(folder => folder.TryGetLocalPath())
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.Ordinal)
            .Cast<string>()
            .ToList();
        // The folder toggle follows whether any usable folder remained.
        FolderToggle.IsChecked = _state.WorkspaceFolders.Count > 0;
        UpdateFolderSubtitle();
        MarkDirty();
    }

    private void RevealButton_Click(object? sender, RoutedEventArgs e)
    {
        _revealed = !_revealed;
        // The null character turns masking off and shows the key in plain text.
        ApiKeyText.PasswordChar = _revealed ? '\0' : '●';
        RevealButton.Content = _revealed ? "Ocultar" : "Mostrar";
    }

    private void Target_Changed(object? sender, RoutedEventArgs e)
    {
        // While loading, availability is updated once at the end of `LoadCurrentState`, and
        // `MarkDirty` does nothing then.
        if (!_loading)
            UpdateTargetAvailability();
        MarkDirty();
    }

    private void Option_Changed(object? sender, RoutedEventArgs e) => MarkDirty();

    private void OptionText_Changed(object? sender, Avalonia.Controls.TextChangedEventArgs e) => MarkDirty();

    private void OpenBackups_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            _mac.OpenFolder(_configuration.BackupRoot);
        }
        catch (Exception ex)
        {
            ShowStatus(ex.Message, false);
        }
    }

    private void Dashboard_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            _mac.OpenDashboard();
        }
        catch (Exception ex)
        {
            ShowStatus(ex.Message, false);
        }
    }

    /// <summary>
    /// Builds the configuration from the current controls. The folder list is taken from state
    /// because the picker stores folders there, not in a control.
    /// </summary>
    private GatewayConfiguration ReadConfiguration()
    {
        return new GatewayConfiguration
        {
            BaseUrl = BaseUrlText.Text ?? string.Empty,
            ApiKey = ApiKeyText.Text ?? string.Empty,
            DefaultModel = (DefaultModelCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "auto",
            ClaudeDesktopEnabled = DesktopTargetToggle.IsChecked == true,
            DeveloperModeEnabled = DeveloperToggle.IsChecked == true,
            ClaudeCodeEnabled = CliTargetToggle.IsChecked == true,
            AntigravityEnabled = AntigravityTargetToggle.IsChecked == true,
            CursorEnabled = CursorTargetToggle.IsChecked == true,
            FolderAccessEnabled = FolderToggle.IsChecked == true,
            WorkspaceFolders = _state.WorkspaceFolders
        };
    }

    private void SetSelectedModel(string model)
    {
        // Matches the model id against item Tags, ignoring case, and falls back to the first item
        // when none matches.
        DefaultModelCombo.SelectedItem = DefaultModelCombo.Items
            .OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Tag?.ToString(), model, StringComparison.OrdinalIgnoreCase)) ??
            DefaultModelCombo.Items[0];
    }

    private void UpdateFolderSubtitle()
    {
        // Example: with three folders the subtitle reads "3 pastas selecionadas", and with one
        // folder it shows that folder's path.
        FolderSubtitle.Text = _state.WorkspaceFolders.Count switch
        {
            0 => "Nenhuma pasta selecionada",
            1 => _state.WorkspaceFolders[0],
            _ => $"{_state.WorkspaceFolders.Count} pastas selecionadas"
        };
    }

    /// <summary>
    /// The Claude inspection counts as activated only if every external client that reports being
    /// enabled is also configured for the base URL. A disabled client does not block activation.
    /// </summary>
    private ConfigurationSnapshot InspectConfiguration()
    {
        var snapshot = _configuration.Inspect();
        // The saved base URL wins, and the inspected one is used only when none is saved.
        var baseUrl = string.IsNullOrWhiteSpace(_state.BaseUrl) ? snapshot.BaseUrl : _state.BaseUrl;
        var externalHealthy = (!_codex.WasEnabled() || _codex.IsConfigured(baseUrl)) &&
                              (!_openCode.WasEnabled() || _openCode.IsConfigured(baseUrl)) &&
                              (!_hermes.WasEnabled() || _hermes.IsConfigured(baseUrl));
        return snapshot with { Activated = snapshot.Activated && externalHealthy };
    }

    private async Task DeactivateExternalClientsAsync()
    {
        if (_codex.WasEnabled())
            await _codex.DeactivateAsync();
        if (_openCode.WasEnabled())
            await _openCode.DeactivateAsync();
        if (_hermes.WasEnabled())
            await _hermes.DeactivateAsync();
    }

    /// <summary>
    /// `gatewayVerified` is null when no test was run, which gives the badge a third, neutral
    /// state. Not activated always wins over a test result.
    /// </summary>
    private void UpdateConnectionVisual(ConfigurationSnapshot snapshot, bool? gatewayVerified = null)
    {
        var activated = snapshot.Activated;
        _configurationHealthy = activated;
        ConnectionDot.Fill = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(
            !activated ? "#6E6E6E" : gatewayVerified == true ? "#3FB68C" :
            gatewayVerified == false ? "#C77A32" : "#D9A047"));
        // The target list comes from saved state plus the external clients' own flags, not from
        // the toggles. Example: Desktop and Codex enabled gives "Ativado · Desktop + Codex".
        var targets = string.Join(" + ", new[]
        {
            _state.ClaudeDesktopEnabled ? "Desktop" : null,
            _state.ClaudeCodeEnabled ? "CLI/VS Code" : null,
            _state.AntigravityEnabled ? "Antigravity" : null,
            _state.CursorEnabled ? "Cursor" : null,
            _codex.WasEnabled() ? "Codex" : null,
            _openCode.WasEnabled() ? "OpenCode" : null,
            _hermes.WasEnabled() ? "Hermes" : null
        }.Where(value => value is not null));
        if (string.IsNullOrWhiteSpace(targets)) targets = "Nenhum destino";
        ConnectionTitle.Text = activated
            ? $"Ativado · {targets}"
            : "Não configurado";
        ConnectionSubtitle.Text = activated
            ? $"Gateway: {snapshot.BaseUrl}"
            : "Aguardando ativação";
        ConnectionBadge.Text = !activated
            ? "Inativo"
            : gatewayVerified == true
                ? "Conectado"
                : gatewayVerified == false
                    ? "Não validado"
                    : "Configurado";
        ConnectionBadge.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(
            gatewayVerified == true ? "#3FB68C" : "#9A9A9A"));
    }

    /// <summary>
    /// Developer mode and folder access only apply to Claude Desktop, so they are disabled while
    /// its toggle is off.
    /// </summary>
    private void UpdateTargetAvailability()
    {
        var desktopEnabled = DesktopTargetToggle.IsChecked == true;
        DeveloperToggle.IsEnabled = desktopEnabled;
        FolderToggle.IsEnabled = desktopEnabled;
    }

    private void MarkDirty()
    {
        if (_loading) return;
        _dirty = true;
        UpdateApplyButton();
    }

    private void UpdateApplyButton()
    {
        // Not activated gives "Ativar conexão". Activated and clean gives "Desativar conexão".
        // Activated and dirty gives "Salvar alterações" when healthy or "Corrigir conexão" when
        // not.
        ApplyButton.Content = _state.Activated
            ? _dirty ? _configurationHealthy ? "Salvar alterações" : "Corrigir conexão" : "Desativar conexão"
            : "Ativar conexão";
    }

    /// <summary>
    /// Disables the action buttons while work runs. A blank message leaves the current status text
    /// untouched, so `SetBusy(false)` keeps the final result visible.
    /// </summary>
    private void SetBusy(bool busy, string? message = null)
    {
        _busy = busy;
        ApplyButton.IsEnabled = !busy;
        TestButton.IsEnabled = !busy;
        RestartButton.IsEnabled = !busy;
        BusyProgress.IsVisible = busy;
        if (!string.IsNullOrWhiteSpace(message))
            ShowStatus(message, null);
    }

    /// <summary>
    /// `success` null means in progress, which gets neutral colors. True and false each get their
    /// own background and text colors.
    /// </summary>
    private void ShowStatus(string message, bool? success)
    {
        StatusText.Text = message;
        StatusPanel.Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(
            success == true ? "#1F3129" : success == false ? "#3A2A22" : "#252526"));
        StatusText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(
            success == true ? "#3FB68C" : success == false ? "#D97757" : "#9A9A9A"));
    }
}
