/*
 * Applies the window's configuration in one guarded pass. It validates the choices and the key
 * against the gateway, closes the desktop apps whose files it will rewrite, and writes the main
 * configuration. It then applies or deactivates each external client, checks the result and
 * relaunches apps. A flag set right after the main write tells the catch whether to roll
 * everything back; before that point a failure only relaunches apps this run closed. The
 * closed-process counters, read by both the success and failure paths, decide which apps get
 * started again, and the busy state is cleared in finally whatever happens.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ClaudeGatewayConfigurator.Models;
using ClaudeGatewayConfigurator.Services;

namespace ClaudeGatewayConfigurator;

public partial class MainWindow
{
    /// <summary>
    /// Every validation step throws before any app is closed or any file is written, so a failure
    /// there leaves the catch with nothing to revert and nothing to relaunch.
    /// </summary>
    private async Task ApplyConfigurationAsync()
    {
        // Set only once _configuration.ApplyAsync has returned; until then the catch skips the
        // rollback.
        var configurationWritten = false;
        // Counted outside the try, so the catch can start again the apps this run closed.
        int desktopClosedProcesses = 0, codexClosedProcesses = 0, antigravityClosedProcesses = 0, antigravityIdeClosedProcesses = 0;
        try
        {
            SetBusy(true, "Validando configurações...");
            // Folder access with an empty folder list is rejected, but only while the desktop
            // target is on.
            if (DesktopTargetToggle.IsChecked == true && FolderToggle.IsChecked == true && _state.WorkspaceFolders.Count == 0) throw new InvalidOperationException("Selecione pelo menos uma pasta ou desative o acesso a pastas.");
            // With no target selected, applying means turning everything off through
            // DeactivateAsync; the return still passes through finally, which clears the busy
            // state.
            if (!AnyTargetSelected()) { await DeactivateAsync(); return; }
            if (DesktopTargetToggle.IsChecked == true)
            {
                // Whatever FindClaudeDesktopPolicy returns, if not null, blocks the apply and is
                // shown inside the error message.
                var managedPolicy = MacManagedConfiguration.FindClaudeDesktopPolicy();
                if (managedPolicy is not null)
                    throw new InvalidOperationException($"O Claude Desktop está controlado por uma política MDM ({managedPolicy}). Remova ou atualize essa política corporativa antes de aplicar uma configuração local.");
            }
            var configuration = ReadConfiguration();
            var configureAntigravity = AntigravityTargetToggle.IsChecked == true;
            var configureCodex = CodexTargetToggle.IsChecked == true;
            var configureMcp = McpTargetToggle.IsChecked == true;
            // An empty MCP URL field falls back to the normalized gateway base URL with "/mcp"
            // appended; this value is computed even when MCP is off.
            var mcpUrl = string.IsNullOrWhiteSpace(McpUrlText.Text) ? GatewayApiClient.NormalizeBaseUrl(configuration.BaseUrl) + "/mcp" : McpUrlText.Text.Trim();
            // Stays null when the MCP toggle is off; an empty name field defaults to
            // gateway-tools.
            var mcpConfiguration = configureMcp ? new McpServerConfiguration { Name = string.IsNullOrWhiteSpace(McpNameText.Text) ? "gateway-tools" : McpNameText.Text.Trim(), Url = mcpUrl } : null;
            SetBusy(true, "Validando a chave no gateway Nuvora...");
            // The key is tested before anything on disk changes, and a failed test throws with the
            // gateway's own message.
            var test = await _gateway.TestAsync(configuration.BaseUrl, configuration.ApiKey);
            if (!test.Success) throw new InvalidOperationException("A configuração não foi aplicada: " + test.Message);

            var postSaveWarnings = new List<string>();
            // A missing editor does not fail the apply: a FileNotFoundException becomes a warning
            // added to the final status, while any other exception still aborts.
            if (configuration.ClaudeCodeEnabled)
            {
                SetBusy(true, "Verificando extensão Claude Code no VS Code...");
                try { await _mac.EnsureVsCodeClaudeCodeExtensionAsync(); }
                catch (FileNotFoundException) { postSaveWarnings.Add("Claude CLI configurado (VS Code não encontrado)."); }
            }
            if (configuration.AntigravityEnabled)
            {
                SetBusy(true, "Verificando extensão Claude Code no Antigravity IDE...");
                try { await _mac.EnsureAntigravityClaudeCodeExtensionAsync(); }
                catch (FileNotFoundException) { postSaveWarnings.Add("Gateway nativo do Antigravity configurado."); }
            }
            if (configuration.CursorEnabled)
            {
                SetBusy(true, "Verificando extensão Claude Code no Cursor...");
                // For Cursor the warning is only taken when the settings folder exists; otherwise
                // the exception propagates and aborts the apply.
                try { await _mac.EnsureCursorClaudeCodeExtensionAsync(); }
                catch (FileNotFoundException) when (Directory.Exists(Path.GetDirectoryName(_paths.CursorSettingsPath)!)) { postSaveWarnings.Add("Settings do Cursor configurado."); }
            }
            // Apps are closed when either the new configuration or the saved state has them
            // enabled, so a target being turned off is also closed before its files change; each
            // counter keeps how many processes were closed.
            if (configuration.ClaudeDesktopEnabled || _state.ClaudeDesktopEnabled)
            {
                SetBusy(true, "Fechando o App Claude para gravar o perfil...");
                desktopClosedProcesses = await _mac.CloseClaudeDesktopAsync();
            }
            if (configureCodex || configureMcp || _codex.WasEnabled())
            {
                SetBusy(true, "Fechando o Codex para atualizar o config.toml...");
                codexClosedProcesses = await _mac.CloseCodexDesktopAsync();
            }
            if (configureAntigravity || _antigravity.WasEnabled() || _state.AntigravityEnabled)
            {
                SetBusy(true, "Fechando o Antigravity para aplicar o gateway...");
                antigravityClosedProcesses = await _mac.CloseAntigravityAppAsync();
                // The IDE is only closed when the paths report it installed.
                if (_paths.HasAntigravityIde) antigravityIdeClosedProcesses = await _mac.CloseAntigravityIdeAsync();
            }
            SetBusy(true, "Gravando configurações locais com backup automático...");
            // From here on a failure triggers the rollback, because configurationWritten flips
            // right after this call.
            await _configuration.ApplyAsync(configuration, true);
            configurationWritten = true;
            // Permissions are applied after the main write and again once every client has been
            // written.
            MacFilePermissionService.Protect(_paths);
            // Each client follows the same pattern: apply when selected, otherwise deactivate only
            // if it was enabled or left residual configuration, so clients never set up are left
            // alone.
            if (configureAntigravity)
            {
                SetBusy(true, "Configurando o Antigravity Enterprise Gateway...");
                await _antigravity.ApplyAsync(configuration.BaseUrl, configuration.ApiKey, configuration.DefaultModel);
            }
            else if (_antigravity.WasEnabled() || _antigravity.HasResidualConfiguration())
                await _antigravity.DeactivateAsync();

            // The MCP server goes through the Codex service too, so it runs when either toggle is
            // on; configureCodex tells it whether to set up Codex itself.
            if (configureCodex || configureMcp)
            {
                SetBusy(true, configureCodex ? "Configurando o Codex..." : "Configurando o servidor MCP...");
                await _codex.ApplyAsync(configuration.BaseUrl, configuration.ApiKey, configuration.DefaultModel, configureCodex, mcpConfiguration);
            }
            else if (_codex.WasEnabled() || _codex.HasResidualConfiguration())
                await _codex.DeactivateAsync();

            if (OpenCodeTargetToggle.IsChecked == true)
            {
                SetBusy(true, "Configurando o OpenCode...");
                await _openCode.ApplyAsync(configuration.BaseUrl, configuration.ApiKey, configuration.DefaultModel);
            }
            else if (_openCode.WasEnabled() || _openCode.HasResidualConfiguration())
                await _openCode.DeactivateAsync();

            if (HermesTargetToggle.IsChecked == true)
            {
                SetBusy(true, "Configurando o Hermes Agent...");
                await _hermes.ApplyAsync(configuration.BaseUrl, configuration.ApiKey, configuration.DefaultModel);
            }
            else if (_hermes.WasEnabled() || _hermes.HasResidualConfiguration())
                await _hermes.DeactivateAsync();

            MacFilePermissionService.Protect(_paths);
            // State is reloaded and _dirty cleared before the inspection, so the checks and the UI
            // reflect what was saved.
            _state = _configuration.LoadState();
            _dirty = false;
            var inspection = InspectConfiguration();
            // Throwing here reaches the catch after the configuration was written, which reverts
            // all targets.
            if (!inspection.Activated) throw new InvalidOperationException("A configuração foi revertida porque um dos destinos não confirmou os valores gravados.");
            // History import runs only after the inspection passed, so a reverted configuration
            // never imports.
            if (configuration.ClaudeDesktopEnabled && configuration.ImportDesktopHistory)
            {
                SetBusy(true, "Importando conversas antigas do Claude Desktop...");
                await _configuration.ImportHistoryAsync();
            }
            // An app is relaunched when it is now configured or this run closed it.
            if (configuration.ClaudeDesktopEnabled) _mac.LaunchClaudeDesktop();
            else if (desktopClosedProcesses > 0) _mac.LaunchClaudeDesktop();
            if (configureCodex || codexClosedProcesses > 0) _mac.LaunchCodexDesktop();
            if (configureAntigravity || antigravityClosedProcesses > 0) _mac.LaunchAntigravityApp();
            // The IDE is also started when Antigravity is enabled but no standalone app
            // installation path is known.
            if ((configuration.AntigravityEnabled && string.IsNullOrWhiteSpace(_paths.AntigravityAppInstallationPath)) || antigravityIdeClosedProcesses > 0) _mac.LaunchAntigravityIde();
            // Warnings are joined with spaces after the test message; with warnings A and B the
            // status ends in "Tudo pronto sem limite. A B".
            var warningSuffix = postSaveWarnings.Count == 0 ? string.Empty : " " + string.Join(" ", postSaveWarnings);
            var message = test.Message + " Tudo pronto sem limite." + warningSuffix;
            ShowStatus(message, true); UpdateConnectionVisual(inspection, true); UpdateApplyButton();
            var historyResult = _configuration.LastHistoryImportResult;
            // The history message is appended to the status just shown, and its Success flag
            // replaces the success flag of that status.
            if (historyResult is not null) { DisplayHistoryResult(historyResult); ShowStatus(StatusText.Text + " Histórico: " + historyResult.Message, historyResult.Success); }
        }
        catch (Exception exception)
        {
            // Rollback deactivates the main configuration and every external client, then
            // refreshes state; errors inside it are swallowed so the original exception stays the
            // one reported.
            if (configurationWritten)
            {
                try
                {
                    await _configuration.DeactivateAsync();
                    await DeactivateExternalClientsAsync();
                    _state = _configuration.LoadState();
                    _dirty = false;
                    UpdateConnectionVisual(InspectConfiguration());
                    UpdateApplyButton();
                }
                catch { }
            }

            // A failure never leaves closed the apps that this run closed.
            if (desktopClosedProcesses > 0) _mac.LaunchClaudeDesktop();
            if (codexClosedProcesses > 0) _mac.LaunchCodexDesktop();
            if (antigravityClosedProcesses > 0) _mac.LaunchAntigravityApp();
            if (antigravityIdeClosedProcesses > 0) _mac.LaunchAntigravityIde();
            // The message shown is that of the first failure, even when a rollback ran.
            ShowStatus(exception.Message, false);
        }
        finally { SetBusy(false); }
    }

}
