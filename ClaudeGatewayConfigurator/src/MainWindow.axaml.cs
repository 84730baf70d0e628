/*
 * Main window code-behind for a gateway configurator. On open it loads persisted state and what
 * each per-app configuration service reports, fills the target toggles and text fields, and routes
 * Apply, Disconnect, Test and Restart clicks to those services, the gateway client and the macOS
 * integration service. Visible text is translated from Portuguese to English on demand, and the
 * original Portuguese of each control is cached so the language can be switched back and forth.
 * The flags _loading, _dirty and _busy coordinate events: programmatic updates don't mark the form
 * dirty, Apply decides between saving and disconnecting, and async actions can't overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using ClaudeGatewayConfigurator.Models;
using ClaudeGatewayConfigurator.Services;

namespace ClaudeGatewayConfigurator;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The per-app configuration services are built in the constructor. The desktop, Antigravity
    /// and Codex services share one MacUserEnvironment, and all of them share the same
    /// ConfigurationPaths.
    /// </summary>
    private readonly ClaudeConfigurationService _configuration;
    private readonly AntigravityConfigurationService _antigravity;
    private readonly CodexConfigurationService _codex;
    private readonly OpenCodeConfigurationService _openCode;
    private readonly HermesConfigurationService _hermes;
    /// <summary>
    /// The gateway client and the macOS integration service need no constructor arguments, so they
    /// are created inline.
    /// </summary>
    private readonly GatewayApiClient _gateway = new();
    private readonly MacIntegrationService _mac = new();
    private readonly ConfigurationPaths _paths;
    /// <summary>
    /// Replaced by LoadState when the window opens and again after a deactivation, so it mirrors
    /// what was last read from disk rather than what the form shows.
    /// </summary>
    private PersistedState _state = new();
    /// <summary>
    /// Starts true so that change events raised before LoadCurrentState finishes count as
    /// programmatic. It is cleared only after the initial fill has been dispatched.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Unsaved-change marker. ApplyButton_Click uses it to tell "save the new selection" apart from
    /// "already applied, so turn it off".
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Checked at the top of the click handlers so that a second click during an await cannot start
    /// an overlapping apply, deactivate or test.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Chooses between the show and hide labels of RevealButton when the UI is relocalized.
    /// </summary>
    private bool _revealed;
    private bool _configurationHealthy;
    private string? _historySource;
    /// <summary>
    /// While this is null, relocalizing resets the history analysis text. Once a preview exists it
    /// is left intact.
    /// </summary>
    private HistoryImportPreview? _historyPreview;

    // ---- Localization ------------------------------------------------------
    // Portuguese<->English, localized client-side: visible UI text and
    // status messages.
    private static string LocalePreferencePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ClaudeGatewayConfigurator",
        "ui-locale.txt");

    /// <summary>
    /// Decides the starting language. A stored preference wins, and only the exact values "en" or
    /// "pt" count after trimming and lowercasing, so " EN\n" becomes "en". A file holding anything
    /// else, or any I/O error, falls through to the system UI culture.
    /// </summary>
    private static string DetectInitialLocale()
    {
        // Explicit preference first (same file the user toggles), then the
        // system-Portuguese heuristic as fallback.
        try
        {
            // A missing file is not an error. It simply means the user has never toggled the
            // language.
            if (File.Exists(LocalePreferencePath))
            {
                var stored = File.ReadAllText(LocalePreferencePath).Trim().ToLowerInvariant();
                if (stored == "en" || stored == "pt") return stored;
            }
        }
        catch { }

        // Any two-letter culture other than Portuguese maps to English. "pt" gives "pt", while
        // "de" or "es" give "en".
        return !string.Equals(
            System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName,
            "pt",
            StringComparison.OrdinalIgnoreCase) ? "en" : "pt";
    }

    /// <summary>
    /// A field initializer, so it runs before the constructor body and InitializeComponent, and the
    /// locale is known before any text is captured.
    /// </summary>
    private string _locale = DetectInitialLocale();

    /// <summary>
    /// The comparison ignores case, although _locale is only ever set to lowercase "en" or "pt".
    /// </summary>
    private bool IsEnglish => string.Equals(_locale, "en", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Exact-match table from Portuguese to English with ordinal comparison, so a key must match
    /// the control's text exactly, including punctuation, spacing and curly quotes. Help paragraphs
    /// split across several TextBlocks get one entry per line. Because the initializer uses the
    /// indexer, a repeated key such as "Ajuda" or "Modo desenvolvedor" overwrites the earlier value
    /// instead of throwing.
    /// </summary>
    private static readonly Dictionary<string, string> EnMap = new(StringComparer.Ordinal)
    {
        ["Sem limite de uso"] = "Unlimited usage",
        ["NAVEGAÇÃO"] = "NAVIGATION",
        ["Conectar"] = "Connect",
        ["Importar histórico"] = "Import history",
        ["Opções"] = "Options",
        ["Ajuda"] = "Help",
        ["Verificando conexão"] = "Checking connection",
        ["Pronto sem limite"] = "Ready without limits",
        ["Precisa conectar"] = "Connection needed",
        ["Pronto. Cole sua chave Cloud Brasil e escolha os aplicativos."] = "Ready. Paste your Cloud SS key and choose the apps.",
        ["Todos permanecem desligados. Selecione os aplicativos e conecte ao Cloud Brasil."] = "Everything is off. Select the apps and connect to Cloud SS.",
        ["Todos os aplicativos selecionados usam o Cloud Brasil com liberação appuser."] = "All selected apps use Cloud SS with unlimited access.",
        ["Aplicativo para integrar"] = "App to connect",
        ["Suba para selecionar ou alterar."] = "Scroll down to select or change.",
        ["URL base"] = "Base URL",
        ["Chave do gateway"] = "Gateway key",
        ["Mostrar chave"] = "Show key",
        ["Ocultar chave"] = "Hide key",
        ["Testar conexão"] = "Test connection",
        ["Revisar"] = "Review",
        ["Aplicar"] = "Apply",
        ["Desconectar tudo"] = "Disconnect all",
        ["Analisar"] = "Analyze",
        ["Importar agora"] = "Import now",
        ["Opções avançadas"] = "Advanced options",
        ["Modo desenvolvedor"] = "Developer mode",
        ["Acesso a pastas"] = "Folder access",
        ["Conceder acesso a pastas locais"] = "Grant access to local folders",
        ["Amplia o acesso do App Claude a pastas locais."] = "Expands Claude App access to local folders.",
        ["Amplia o acesso do App Claude a pastas locais; padrão desativado."] = "Expands Claude App access to local folders; default off.",
        ["Restaurar"] = "Restore",
        ["Ocultar opções"] = "Hide options",
        ["Mostrar opções"] = "Show options",
        ["Guia rápido"] = "Quick guide",
        ["Importar histórico aí"] = "Import history here",
        ["Preferências"] = "Preferences",
        ["Como usar"] = "How to use",
        ["1"] = "1",
        ["Cole sua chave do Cloud Brasil."] = "Paste your Cloud SS key.",
        ["2"] = "2",
        ["Escolha todos os aplicativos que usarão o Cloud Brasil."] = "Choose every app that will use Cloud SS.",
        ["3"] = "3",
        ["Clique em Aplicar uma única vez." ] = "Click Apply once.",
        ["4"] = "4",
        ["Para parar, selecione tudo em “Aplicativo para integrar” e clique em Aplicar."] = 
            "To stop, select all in “App to connect” and click Apply.",
        ["5"] = "5",
        ["Se quiser também recuperar suas conversas do app Claude, pode usar “Importar"] = 
            "If you also want to recover your Claude App conversations, you can use “Import",
        ["histórico aí”. Isso consolida seu histórico no Cloud Brasil sem sair do app."] =
            "history here”. This consolidates your history into Cloud SS without leaving the app.",
        ["Observação: a biblioteca nativa de plugins de documentos do app Claude permanece"] =
            "Note: the native library of document plugins in the Claude App remains",
        ["gerenciada pela Anthropic, que pode controlar determinadas funções da versão atual."] =
            "managed by Anthropic, which may control certain functions of the current version.",
        ["Desenvolvedor"] = "Developer",
        ["Desativado"] = "Disabled",
        ["Permitido"] = "Allowed",
        ["Liberado"] = "Allowed",
        ["Ativado em todos os aplicativos selecionados."] = "Enabled in every selected app.",
        ["Configuração atualizada em todos os aplicativos selecionados."] = "Configuration updated in every selected app.",
        ["Conexão desativada em todos os aplicativos."] = "Connection disabled in every app.",
        ["A chave parece inválida, expirada ou sem acesso ao gateway Cloud Brasil."] = 
            "The key appears invalid, expired, or without access to the Cloud SS gateway.",
        ["O gateway respondeu em "] = "The gateway replied in ",
        ["ms, mas o token informado não foi reconhecido.\n\nVerifique se copiou a chave inteira e se ela pertence ao Cloud Brasil."] =
            "ms, but the informed token was not recognized.\n\nCheck if you copied the whole key and whether it belongs to Cloud SS.",
        ["ms, mas a validação do token retornou uma resposta inesperada.\n\nEste diagnóstico não apagou ou alterou as suas configurações."] =
            "ms, but the token validation returned an unexpected response.\n\nThis diagnostic did not delete or change your configuration.",
        ["Idiomas e modelos"] = "Languages and models",
        ["Idioma dos aplicativos"] = "App language",
        ["pt-BR"] = "pt-BR",
        ["Modelo padrão"] = "Default model",
        ["Configuração do aplicativo"] = "App configuration",
        ["Modo em linha"] = "Inline mode",
        ["Modo arquivo"] = "File mode",
        ["Rede: em linha"] = "Network: inline",
        ["Rede: implantação local"] = "Network: local deployment",
        ["Segurança do histórico"] = "History safety",
        ["Conector oficial Slack"] = "Official Slack connector",
        ["Servidor agregador MCP"] = "MCP aggregator server",
        ["Modo desenvolvedor"] = "Developer mode",
        ["fechado"] = "closed",
        ["Reiniciar app · se necessário"] = "Restart app · if needed",
        ["DESBLOQUEIO"] = "UNLOCK",
        ["Cloud Brasil Unlimited liberado · ("] = "Cloud SS Unlimited allowed · (",
        ["Cloud Brasil Unlimited bloqueado · ("] = "Cloud SS Unlimited blocked · (",
        [")"] = ")",
        ["DESENVOLVEDOR"] = "DEVELOPER",
        ["Modo desenvolvedor: "] = "Developer mode: ",
        ["CAMINHO"] = "PATH",
        ["Mostra no menu Desenvolver a pasta ~/.claude."] = "Shows the ~/.claude folder in the Developer menu.",
        ["· Ativado"] = "· Enabled",
        ["· Desativado"] = "· Disabled",
        ["MODELO"] = "MODEL",
        ["HISTÓRICO"] = "HISTORY",
        ["MCP"] = "MCP",
        ["Servidor agregador"] = "Aggregator server",
        ["SEGURANÇA"] = "SECURITY",
        ["Conectores oficiais"] = "Official connectors",
        ["STATUS"] = "STATUS",
        ["Conexões"] = "Connections",
        ["Escolha uma caixinha por aplicativo. Nada liga sozinho."] =
            "Choose one checkbox per app. Nothing turns on by itself.",
        ["App Claude"] = "Claude App",
        ["conversas locais preservadas"] = "local conversations preserved",
        ["Claude Code (CLI)"] = "Claude Code (CLI)",
        ["Cursor"] = "Cursor",
        ["Antigravity"] = "Antigravity",
        ["Codex"] = "Codex",
        ["OpenCode"] = "OpenCode",
        ["Hermes"] = "Hermes",
        ["Cloud Brasil MCP"] = "Cloud SS MCP",
        ["Conecte novos aplicativos depois de exportar o app Codex"] =
            "Connect new apps after exporting the Codex App",
        ["Essas conexões podem ser ativadas sem afetar as demais."] =
            "These connections can be enabled without affecting the others.",
        ["Desconectado"] = "Disconnected",
        ["Cloud Brasil Unlimited desativado"] = "Cloud SS Unlimited disabled",
        ["Cloud Brasil Unlimited liberado"] = "Cloud SS Unlimited allowed",
        ["chave do Claude App será recuperada automaticamente"] =
            "Claude App key will be recovered automatically",
        ["selecionado"] = "selected",
        ["Ativado"] = "Enabled",
        ["previsto"] = "scheduled",
        ["em desenvolvimento"] = "in development",
        ["Chave do Cloud Brasil"] = "Cloud SS key",
        ["Cole sua chave recebida ao assinar o Cloud Brasil."] =
            "Paste your key received when subscribing to Cloud SS.",
        ["Limpar"] = "Clear",
        ["Desconecta TODOS os aplicativos (Desktop, Codex, CLI, Cursor, etc.) e restaura os backups deles."] =
            "Disconnects ALL apps (Desktop, Codex, CLI, Cursor, etc.) and restores their backups.",
        ["Desconectar"] = "Disconnect",
        ["Conectar selecionados"] = "Connect selected",
        ["Instalar agregador"] = "Install aggregator",
        ["Conectar via MCP"] = "Connect via MCP",
        ["Aplica os apps selecionados com a chave do Cloud Brasil."] =
            "Applies selected apps with the Cloud SS key.",
        ["Desativar todos os apps e restaurar backups"] = "Disable all apps and restore backups",
        ["Dados visíveis antes de aplicar"] = "Data visible before applying",
        ["importados"] = "imported",
        ["pendentes"] = "pending",
        ["ignorados"] = "ignored",
        ["últimos"] = "last",
        ["novos"] = "new",
        ["anteriores"] = "previous",
        ["viram novos"] = "become new",
        ["já estão importados"] = "already imported",
        ["Importação não executada. Ative o modo desenvolvedor para importar o histórico do app Claude."] =
            "Import not executed. Enable developer mode to import Claude App history.",
        ["Claude Gateway · VelvoRo"] = "Orbit Relay · Configurator",
        ["Claude Gateway"] = "Orbit Relay",
        ["VELVORO · v2.0.0"] = "ORBIT RELAY · v2.0.0",
        ["Colocar API Key"] = "Add API Key",
        ["Chave pronta"] = "Key ready",
        ["Ativo neste computador"] = "Active on this computer",
        ["Início"] = "Home",
        ["Importar conversas"] = "Import chats",
        ["Ajustar & Opções"] = "Settings & Options",
        ["Ajuda"] = "Help",
        ["Ligue e use sem limite."] = "Toggle on and code with no limits.",
        ["Selecione o App Claude, Codex ou seus editores e ative com sua chave VelvoRo."] = "Select Claude App, Codex, or your editors and activate with your Orbit Relay key.",
        ["App Claude"] = "Claude App",
        ["SEM LIMITE ∞"] = "UNLIMITED ∞",
        ["O aplicativo do Claude para computador"] = "The official Claude desktop app",
        ["Sem limite · VelvoRo"] = "Unlimited · Orbit Relay",
        ["Com limite de uso · clique para selecionar"] = "Usage-capped · click to select",
        ["O app e o terminal do Codex (Responses API + tools)"] = "Codex desktop app & CLI (Responses API + tools)",
        ["OUTRAS FERRAMENTAS E EDITORES"] = "OTHER TOOLS & EDITORS",
        ["Sem limite ✓"] = "Unlimited ✓",
        ["Gateway ∞ ✓"] = "Gateway ∞ ✓",
        ["App, CLI e IDE"] = "App, CLI & IDE",
        ["Extensão Claude"] = "Claude extension",
        ["Provedor global"] = "Global provider",
        ["Agente local"] = "Local agent",
        ["Servidor MCP"] = "MCP Server",
        ["Ativo ✓"] = "Active ✓",
        ["HTTP no Codex"] = "HTTP in Codex",
        ["CHAVE DE API VELVORO"] = "ORBIT RELAY API KEY",
        ["Abrir painel ↗"] = "Open dashboard ↗",
        ["Cole sua chave kp_user_... aqui"] = "Paste your kp_user_... key here",
        ["Colar chave"] = "Paste key",
        ["Mostrar chave"] = "Show key",
        ["Ocultar chave"] = "Hide key",
        ["Testar chave"] = "Test key",
        ["Selecione os aplicativos acima e clique em Ativar sem limite."] = "Select the apps above and click Enable unlimited.",
        ["Ativar sem limite"] = "Enable unlimited",
        ["Desconectar tudo"] = "Disconnect all",
        ["Selecione um aplicativo"] = "Select an app",
        ["Salvar alterações"] = "Save changes",
        ["Corrigir conexão"] = "Fix connection",
        ["Importar conversas antigas"] = "Import previous conversations",
        ["Traga suas sessões locais do Claude Desktop para o perfil do gateway. A pasta original nunca é alterada."] = "Copy your local Claude Desktop sessions to the gateway profile. Your original folder is never modified.",
        ["1. Pasta de origem"] = "1. Source folder",
        ["Escolher pasta…"] = "Choose folder…",
        ["Detectar automaticamente"] = "Auto-detect",
        ["Destino (perfil local Claude-3p)"] = "Destination (local Claude-3p profile)",
        ["2. Analisar e copiar"] = "2. Analyze & copy",
        ["Clique em Analisar para contar sessões e arquivos sem alterar nada."] = "Click Analyze to count sessions and files without changing anything.",
        ["Clique em Analisar para contar sessões e arquivos sem alterar o histórico."] = "Click Analyze to count sessions and files without modifying history.",
        ["Analisar histórico"] = "Analyze history",
        ["O resultado aparecerá abaixo."] = "The result will appear below.",
        ["Personalize gateway, modelo padrão, MCP e preferências do App Claude."] = "Customize gateway, default model, MCP, and Claude App preferences.",
        ["Gateway e modelo padrão"] = "Gateway & default model",
        ["URL do gateway"] = "Gateway URL",
        ["Modelo padrão"] = "Default model",
        ["Automático (Claude Sonnet 5)"] = "Automatic (Claude Sonnet 5)",
        ["Servidor MCP (opcional · nome e URL HTTPS)"] = "MCP Server (optional · name and HTTPS URL)",
        ["Nome"] = "Name",
        ["Preferências do App Claude"] = "Claude App preferences",
        ["Modo desenvolvedor"] = "Developer mode",
        ["Habilita recursos de agente local e servidores MCP no Desktop."] = "Enables local agent features and MCP servers in Desktop.",
        ["Importar conversas antigas ao ligar"] = "Import previous chats on connect",
        ["Copia sessões locais automaticamente sem mexer na pasta original."] = "Automatically copies local sessions without touching the original folder.",
        ["Permitir pastas de trabalho"] = "Allow workspace folders",
        ["Nenhuma pasta selecionada"] = "No folder selected",
        ["Selecionar pastas…"] = "Select folders…",
        ["Manutenção e restauração"] = "Maintenance & restore",
        ["Abrir pasta de backups"] = "Open backups folder",
        ["Reiniciar App Claude"] = "Restart Claude App",
        ["Desconectar tudo e restaurar backups"] = "Disconnect all & restore backups",
        ["Ajuda rápida · VelvoRo"] = "Quick help · Orbit Relay",
        ["Como ligar"] = "How to connect",
        ["1. Cole sua chave VelvoRo (kp_user_...). 2. Selecione App Claude, Codex ou seus editores. 3. Clique em Ativar sem limite."] = "1. Paste your Orbit Relay key (kp_user_...). 2. Select Claude App, Codex, or your editors. 3. Click Enable unlimited.",
        ["Como desconectar e voltar ao padrão"] = "How to disconnect & restore defaults",
        ["Clique em Desconectar tudo (ou desmarque todos os aplicativos). O configurador fecha os apps em execução, restaura os backups originais e preserva suas conversas importadas."] = "Click Disconnect all (or uncheck all apps). The configurator closes running apps, restores original backups, and keeps your imported chats.",
        ["Codex com ferramentas completas"] = "Codex with full tools",
        ["O Codex usa a Responses API com autenticação Bearer direta e catálogo VelvoRo (~/.codex/velvoro-models.json) configurado com unified_exec para garantir execução de comandos, edição de arquivos e MCP."] = "Codex uses the Responses API with direct Bearer auth and the Orbit Relay model catalog (~/.codex/velvoro-models.json) configured with unified_exec for command execution, file editing, and MCP.",
        ["Pronto. Cole sua chave VelvoRo e escolha os aplicativos."] = "Ready. Paste your Orbit Relay key and choose your apps.",
        ["Sim"] = "Yes",
        ["Não"] = "No",
        ["Não configurado"] = "Not configured",
        ["Nenhum aplicativo selecionado — clique em Desconectar tudo para restaurar backups."] = "No app selected — click Disconnect all to restore backups.",
        ["Nenhuma origem detectada. Escolha uma pasta."] = "No source detected. Choose a folder.",
        ["Nenhuma origem encontrada"] = "No source found",
        ["Validando configurações..."] = "Validating settings...",
        ["Selecione pelo menos uma pasta ou desative o acesso a pastas."] = "Select at least one folder or turn off folder access.",
        ["Validando a chave no gateway VelvoRo..."] = "Validating key with Orbit Relay...",
        ["Validando chave no gateway VelvoRo..."] = "Validating key with Orbit Relay...",
        ["Verificando extensão Claude Code no VS Code..."] = "Checking Claude Code extension in VS Code...",
        ["Verificando extensão Claude Code no Antigravity IDE..."] = "Checking Claude Code extension in Antigravity IDE...",
        ["Verificando extensão Claude Code no Cursor..."] = "Checking Claude Code extension in Cursor...",
        ["Fechando o App Claude para gravar o perfil..."] = "Closing Claude App to save profile...",
        ["Fechando o Codex para atualizar o config.toml..."] = "Closing Codex to update config.toml...",
        ["Fechando o Antigravity para aplicar o gateway..."] = "Closing Antigravity to apply gateway...",
        ["Configurando o Antigravity Enterprise Gateway..."] = "Configuring Antigravity Enterprise Gateway...",
        ["Gravando configurações locais com backup automático..."] = "Saving local settings with automatic backup...",
        ["Configurando o Codex..."] = "Configuring Codex...",
        ["Configurando o servidor MCP..."] = "Configuring MCP server...",
        ["Configurando o OpenCode..."] = "Configuring OpenCode...",
        ["Configurando o Hermes Agent..."] = "Configuring Hermes Agent...",
        ["Importando conversas antigas do Claude Desktop..."] = "Importing previous Claude Desktop chats...",
        ["Fechando apps conectados e restaurando backups..."] = "Closing connected apps and restoring backups...",
        ["Conexão desativada. Backups restaurados e conversas preservadas."] = "Disconnected. Backups restored and chats preserved.",
        ["Reiniciando o App Claude..."] = "Restarting Claude App...",
        ["App Claude reiniciado com sucesso."] = "Claude App restarted successfully.",
        ["Pastas permitidas para o App Claude"] = "Allowed folders for Claude App",
        ["Pasta Claude que contém o histórico anterior"] = "Claude folder containing previous history",
        ["Ative o App Claude na aba Início antes de importar."] = "Enable Claude App on the Home tab before importing.",
        ["Copiando sessões locais sem alterar a pasta original..."] = "Copying local sessions without modifying the original folder...",
        ["Origem automática selecionada. Analise o histórico antes de copiar."] = "Automatic source selected. Analyze history before copying.",
        ["Analisando sessões locais sem alterar arquivos..."] = "Analyzing local sessions without changing files...",
        ["Análise e cópia concluídas."] = "Analysis and copy completed.",
        ["Confira as falhas abaixo antes de tentar novamente."] = "Check the errors below before trying again.",
        ["A área de transferência não contém texto."] = "Clipboard does not contain text.",
        ["Chave colada. Teste a conexão ou clique em Ativar sem limite."] = "Key pasted. Test the connection or click Enable unlimited.",
        ["A configuração foi revertida porque um dos destinos não confirmou os valores gravados."] = "Configuration was rolled back because one of the targets did not confirm the saved values.",
    };

    /// <summary>
    /// Holds the original Portuguese text or content of each TextBlock, Button or ComboBoxItem,
    /// keyed by the control instance. It is captured the first time the control is visited and
    /// reused on every later switch.
    /// </summary>
    private readonly Dictionary<object, string> _ptTextMap = new();
    /// <summary>
    /// Kept separately because only the watermark of a TextBox is translated. User-entered text is
    /// never touched.
    /// </summary>
    private readonly Dictionary<TextBox, string> _ptWatermarkMap = new();

    /// <summary>
    /// Translates one string for the current locale. In Portuguese mode it returns the input
    /// unchanged, and null becomes an empty string. In English it tries an exact EnMap hit first,
    /// then a chain of anchored regex rewrites for messages with a dynamic tail, and finally fixed
    /// substring swaps. For example, "3 pastas selecionadas" has no map entry, matches "^(\d+)
    /// pastas selecionadas$" and becomes "3 folders selected".
    /// </summary>
    private string Tr(string text)
    {
        // An empty string returns at once in both languages, so no regex work runs on it.
        if (string.IsNullOrEmpty(text) || !IsEnglish) return text ?? string.Empty;
        // The dictionary hit returns directly and skips the substring swaps, so a mapped value is
        // never rewritten again.
        if (EnMap.TryGetValue(text, out var translated)) return translated;

        // Composite status messages keep a Portuguese marker and receive the
        // dynamic suffix afterwards.
        return Regex.Replace(
            Regex.Replace(
                Regex.Replace(
                    Regex.Replace(
                        Regex.Replace(
                            Regex.Replace(
                                Regex.Replace(
                                    Regex.Replace(
                                        Regex.Replace(text,
                                            "^Cloud Brasil Unlimited ativo em: (.+)$", "Cloud SS Unlimited active on: $1"),
                                        "^Ativado · (.+)$", "Enabled · $1"),
                                    "^Selecionados: (.+?) \\(alterações pendentes\\)$", "Selected: $1 (unsaved changes)"),
                                "^Selecionados: (.+)$", "Selected: $1"),
                            "^(\\d+) pastas selecionadas$", "$1 folders selected"),
                        "^A configuração não foi aplicada: (.+)$", "Settings were not applied: $1"),
                    "^Não foi possível reiniciar o App Claude: (.+)$", "Could not restart Claude App: $1"),
                "^Falha ao importar: (.+)$", "Import failed: $1"),
            "^Não foi possível colar: (.+)$", "Could not paste: $1")
            .Replace("App Claude", "Claude App")
            .Replace("Servidor MCP", "MCP Server")
            .Replace("Cloud Brasil", "Cloud SS")
            .Replace("CLOUD BRASIL", "CLOUD SS")
            .Replace("Tudo pronto sem limite.", "All set with unlimited usage.")
            .Replace("Histórico: ", "History: ");
    }

    // Walks the logical tree and swaps visible text. Re-callable: the
    // original Portuguese is cached so toggling back restores it.
    private void CaptureAndApplyLocalization()
    {
        // The title has no exact map entry, so in English it reaches the substring swaps and only
        // the brand part changes, while the rest of the title stays as written.
        Title = Tr("Claude Gateway · Cloud Brasil");
        // The button shows the language it will switch to, not the current one.
        LangToggleButton.Content = IsEnglish ? "PT" : "EN";

        // Visits every logical descendant on each call. Controls created after the first call are
        // captured the first time they are seen.
        foreach (var logical in this.GetLogicalDescendants())
        {
            // Skip the dynamic status/review text widgets: their messages
            // are produced by the runtime code.
            if (logical == LangToggleButton ||
                logical == ConnectionBadge ||
                logical == ConnectionSubtitle ||
                logical == ConnectionTitle ||
                logical == ReviewText ||
                logical == ApplyButton ||
                logical == StatusText ||
                logical == FolderSubtitle ||
                logical == HistoryPreviewText ||
                logical == HistorySourceText ||
                logical == HistoryTargetText ||
                logical == HistoryResultText ||
                logical == ImportHistorySubtitle ||
                logical == RevealButton)
            {
                // These widgets carry messages written at runtime. Caching one of them would
                // freeze a stale message as its original, which would overwrite newer text on the
                // next switch, so they are refreshed separately below.
                continue;
            }

            switch (logical)
            {
                case TextBlock tb:
                    // TextBlocks whose parent shows a plain string Content are skipped because the
                    // Button and ComboBoxItem branches translate that string themselves.
                    // TextBlocks inside a ToggleSwitch are skipped because the ToggleSwitch branch
                    // rebuilds those labels.
                    if (string.IsNullOrEmpty(tb.Text) || tb.Parent is ContentControl { Content: string } or ToggleSwitch) break;
                    // Caches the text only on the first visit. Later calls translate from the
                    // cached Portuguese, so switching back to "pt" restores the original because
                    // Tr returns it unchanged.
                    if (!_ptTextMap.ContainsKey(tb)) _ptTextMap[tb] = tb.Text!;
                    tb.Text = Tr(_ptTextMap[tb]);
                    break;

                // Only string content is handled here. Buttons with composed content are reached
                // through their own TextBlock descendants.
                case Button b when b.Content is string s && !string.IsNullOrEmpty(s):
                    if (!_ptTextMap.ContainsKey(b)) _ptTextMap[b] = s;
                    b.Content = Tr(_ptTextMap[b]);
                    break;

                // Works like the Button branch, so combo box items show translated labels while
                // keeping their original Portuguese cached.
                case ComboBoxItem ci when ci.Content is string cs && !string.IsNullOrEmpty(cs):
                    if (!_ptTextMap.ContainsKey(ci)) _ptTextMap[ci] = cs;
                    ci.Content = Tr(_ptTextMap[ci]);
                    break;

                // On/off labels are not cached. They are always rebuilt from the fixed words "Sim"
                // and "Não", and the TextBlocks that show them are skipped in the TextBlock branch.
                case ToggleSwitch ts:
                    ts.OnContent = Tr("Sim");
                    ts.OffContent = Tr("Não");
                    break;

                // A TextBox whose watermark is empty is left alone and never enters the cache.
                case TextBox tbx:
                    if (!string.IsNullOrEmpty(tbx.Watermark))
                    {
                        if (!_ptWatermarkMap.ContainsKey(tbx)) _ptWatermarkMap[tbx] = tbx.Watermark!;
                        tbx.Watermark = Tr(_ptWatermarkMap[tbx]);
                    }
                    break;
            }
        }

        // RevealButton is excluded from the walk, so its label is rebuilt here from _revealed
        // instead of from a cached original.
        RevealButton.Content = Tr(_revealed ? "Ocultar chave" : "Mostrar chave");
        // The runtime-generated text below is regenerated after the switch, since the walk above
        // deliberately skipped those widgets.
        UpdateFolderSubtitle();
        // Live-translated status/diagnostic surfaces: refresh content that
        // is generated at runtime as well.
        UpdateConnectionVisual(InspectConfiguration());
        UpdateApplyButton();
        UpdateReview();
        // An existing analysis preview is kept, so switching language does not discard a result
        // the user has already produced.
        if (_historyPreview is null) ResetHistoryAnalysis();
        // The status line is replaced only when it is empty or still shows a message naming the
        // service in either language, such as the initial ready message. Any other status, such as
        // an error, stays as it is.
        if (string.IsNullOrWhiteSpace(StatusText.Text) ||
            StatusText.Text.Contains("Cloud Brasil") ||
            StatusText.Text.Contains("Cloud SS"))
        {
            StatusText.Text = Tr("Pronto. Cole sua chave Cloud Brasil e escolha os aplicativos.");
        }
    }

    /// <summary>
    /// Flips the locale first, so the UI switches even if the preference cannot be written.
    /// </summary>
    private void LangToggle_Click(object? sender, RoutedEventArgs e)
    {
        _locale = IsEnglish ? "pt" : "en";
        try
        {
            var dir = Path.GetDirectoryName(LocalePreferencePath);
            // CreateDirectory does nothing when the folder already exists, so the first save and
            // later saves take the same path.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Writes the bare code "en" or "pt", which is the only form DetectInitialLocale
            // accepts on the next start.
            File.WriteAllText(LocalePreferencePath, _locale);
        }
        catch { /* preference is cosmetic only */ }

        // Reuses the same routine as startup. The cached originals make repeated toggling
        // reversible.
        CaptureAndApplyLocalization();
    }

    /// <summary>
    /// InitializeComponent must run first so the named controls exist before anything touches them.
    /// Reading state is deferred to the Opened event, after the window is shown.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        _paths = ConfigurationPaths.CreateDefault();
        var environment = new MacUserEnvironment();
        // The desktop service gets a policy store that does nothing, unlike the other services,
        // which take only paths or paths plus the environment.
        _configuration = new ClaudeConfigurationService(_paths, environment, new NoopClaudePolicyStore());
        _antigravity = new AntigravityConfigurationService(_paths, environment);
        _codex = new CodexConfigurationService(_paths, environment);
        _openCode = new OpenCodeConfigurationService(_paths);
        _hermes = new HermesConfigurationService(_paths);
        Opened += (_, _) => LoadCurrentState();
    }

    /// <summary>
    /// Fills the form from disk. Each toggle has its own source of truth. The desktop, CLI and
    /// Cursor toggles are on only when the saved state is Activated and that app's flag is set.
    /// Antigravity also turns on when its service reports it enabled. The Codex, OpenCode and
    /// Hermes toggles come only from their services. The MCP toggle follows whether Codex has an
    /// MCP entry.
    /// </summary>
    private void LoadCurrentState()
    {
        _loading = true;
        _state = _configuration.LoadState();
        var snapshot = InspectConfiguration();
        // A null result means no MCP server is configured, so the MCP toggle is off, the name
        // defaults to "gateway-tools" and the URL is empty.
        var codexMcp = _codex.GetMcpConfiguration();

        // A blank saved base URL falls back to the built-in default address.
        BaseUrlText.Text = string.IsNullOrWhiteSpace(_state.BaseUrl) ? "https://gateway.example" : _state.BaseUrl;
        SetSelectedModel(_state.DefaultModel);
        DesktopTargetToggle.IsChecked = _state.Activated && _state.ClaudeDesktopEnabled;
        CliTargetToggle.IsChecked = _state.Activated && _state.ClaudeCodeEnabled;
        AntigravityTargetToggle.IsChecked = _antigravity.WasEnabled() || (_state.Activated && _state.AntigravityEnabled);
        CursorTargetToggle.IsChecked = _state.Activated && _state.CursorEnabled;
        CodexTargetToggle.IsChecked = _codex.WasGatewayEnabled();
        OpenCodeTargetToggle.IsChecked = _openCode.WasEnabled();
        HermesTargetToggle.IsChecked = _hermes.WasEnabled();
        McpTargetToggle.IsChecked = codexMcp is not null;
        McpNameText.Text = codexMcp?.Name ?? "gateway-tools";
        McpUrlText.Text = codexMcp?.Url ?? string.Empty;
        // Either source is enough to show developer mode as on, so a setting found in the app's
        // files is shown even if the saved state lacks it.
        DeveloperToggle.IsChecked = _state.DeveloperModeEnabled || snapshot.DeveloperModeEnabled;
        FolderToggle.IsChecked = _state.FolderAccessEnabled;
        ImportHistoryToggle.IsChecked = _state.ImportDesktopHistory;
        // The API key comes from the inspected configuration, not from the saved state.
        ApiKeyText.Text = snapshot.ApiKey ?? string.Empty;
        UpdateFolderSubtitle();

        // Inspected again after the fields are filled. This second snapshot drives the connection
        // visual and the dirty calculation.
        snapshot = InspectConfiguration();
        UpdateConnectionVisual(snapshot);
        UpdateTargetAvailability();
        // Dirty when the saved state claims activation but inspection finds the configuration
        // inactive. For example, Activated=true on disk while the files are no longer configured
        // gives _dirty=true, so Apply reapplies instead of disconnecting.
        _dirty = _state.Activated && !snapshot.Activated;
        UpdateApplyButton();
        // _loading is cleared through the dispatcher, after the TextChanged events that filling the
        // text boxes queued, so those programmatic changes do not mark the form dirty.
        Dispatcher.UIThread.Post(() => _loading = false);
        ResetHistoryAnalysis();
        UpdateReview();
        // The window always opens on the Connect section.
        HighlightNav("Connect");
        // Runs last so the cached originals and the regenerated status reflect the loaded values.
        CaptureAndApplyLocalization();
    }

    /// <summary>
    /// Apply acts as a toggle. A busy window ignores the click. With nothing selected, or with an
    /// active configuration and no unsaved change, it disconnects. Otherwise it applies. For
    /// example, clicking again right after a successful apply, with no edits, turns everything off.
    /// </summary>
    private async void ApplyButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // With no target checked, the only action that makes sense is restoring everything, so
        // there is no separate "nothing selected" error.
        if (!AnyTargetSelected()) { await DeactivateAsync(); return; }
        if (_state.Activated && !_dirty) { await DeactivateAsync(); return; }
        await ApplyConfigurationAsync();
    }

    /// <summary>
    /// Always disconnects, whatever the selection or dirty state.
    /// </summary>
    private async void DisconnectAll_Click(object? sender, RoutedEventArgs e)
    {
        if (_busy) return;
        await DeactivateAsync();
    }

    /// <summary>
    /// A null IsChecked, the indeterminate state, counts as unchecked.
    /// </summary>
    private bool AnyTargetSelected()
    {
        return (DesktopTargetToggle.IsChecked ?? false)
            || (CliTargetToggle.IsChecked ?? false)
            || (AntigravityTargetToggle.IsChecked ?? false)
            || (CursorTargetToggle.IsChecked ?? false)
            || (CodexTargetToggle.IsChecked ?? false)
            || (OpenCodeTargetToggle.IsChecked ?? false)
            || (HermesTargetToggle.IsChecked ?? false)
            || (McpTargetToggle.IsChecked ?? false);
    }

    /// <summary>
    /// Restores every app. Apps that had the gateway configured are closed first, the configuration
    /// service and the external clients are deactivated, all toggles are cleared, and only the apps
    /// actually closed are relaunched before state is reloaded from disk.
    /// </summary>
    private async Task DeactivateAsync()
    {
        // Counted outside the try, so the catch can start again the apps closed here.
        int closedDesktop = 0, closedCodex = 0, closedAntigravityApp = 0, closedAntigravityIde = 0;
        // SetBusy is inside the try, so the finally always releases the busy state, even if the
        // first status update or any later step throws.
        try
        {
            SetBusy(true, "Fechando apps conectados e restaurando backups...");
            var snapshot = InspectConfiguration();
            // The desktop app is closed if the saved state, the inspected files or leftover
            // configuration show any trace of the gateway.
            var closeDesktop = _state.ClaudeDesktopEnabled || snapshot.DesktopConfigured || _configuration.HasResidualDesktopConfiguration();
            var hadCodex = _codex.WasEnabled() || _codex.HasResidualConfiguration();
            // One decision covers both Antigravity entry points. The app and the IDE are closed
            // together whenever any of the four signals is true.
            var hadAntigravity = _antigravity.WasEnabled()
                || _antigravity.HasResidualConfiguration()
                || _state.AntigravityEnabled
                || snapshot.AntigravityConfigured;

            // Each close call returns a count. A count above zero is what later decides whether
            // that app is relaunched, so apps that weren't running stay closed.
            closedDesktop = closeDesktop ? await _mac.CloseClaudeDesktopAsync() : 0;
            closedCodex = hadCodex ? await _mac.CloseCodexDesktopAsync() : 0;
            closedAntigravityApp = hadAntigravity ? await _mac.CloseAntigravityAppAsync() : 0;
            closedAntigravityIde = hadAntigravity ? await _mac.CloseAntigravityIdeAsync() : 0;

            // Runs after the apps are closed, so their files are restored while those apps are not
            // running.
            await _configuration.DeactivateAsync();
            await DeactivateExternalClientsAsync();

            // Raised while the toggles are cleared, so these programmatic changes don't count as
            // user edits.
            _loading = true;
            DesktopTargetToggle.IsChecked = false;
            CliTargetToggle.IsChecked = false;
            CursorTargetToggle.IsChecked = false;
            AntigravityTargetToggle.IsChecked = false;
            CodexTargetToggle.IsChecked = false;
            OpenCodeTargetToggle.IsChecked = false;
            HermesTargetToggle.IsChecked = false;
            McpTargetToggle.IsChecked = false;
            _loading = false;

            // Apps are relaunched only after the restore has finished, so they start on the
            // restored configuration.
            if (closedDesktop > 0) _mac.LaunchClaudeDesktop();
            if (closedCodex > 0) _mac.LaunchCodexDesktop();
            if (closedAntigravityApp > 0) _mac.LaunchAntigravityApp();
            if (closedAntigravityIde > 0) _mac.LaunchAntigravityIde();

            // Re-reads the saved state and clears the dirty flag, so the next Apply starts from
            // what is now on disk.
            _state = _configuration.LoadState();
            _dirty = false;
            ShowStatus("Conexão desativada. Backups restaurados e conversas preservadas.", true);
            UpdateConnectionVisual(InspectConfiguration());
            UpdateTargetAvailability();
            UpdateApplyButton();
            UpdateReview();
        }
        catch (Exception exception)
        {
            // A failed restore never leaves closed the apps that were closed for it.
            if (closedDesktop > 0) _mac.LaunchClaudeDesktop();
            // Only apps whose close call already returned a count above zero are relaunched. Any
            // close call not reached before the exception left its count at zero.
            if (closedCodex > 0) _mac.LaunchCodexDesktop();
            if (closedAntigravityApp > 0) _mac.LaunchAntigravityApp();
            if (closedAntigravityIde > 0) _mac.LaunchAntigravityIde();
            // The exception text is shown as is, without the restore success message.
            ShowStatus(exception.Message, false);
        }
        finally
        {
            // Runs whether the deactivation succeeded or not, so the window never stays locked in
            // busy mode.
            SetBusy(false);
        }
    }

    /// <summary>
    /// Checks the key and base URL against the gateway without writing any configuration.
    /// </summary>
    private async void TestButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_busy) return;
        try
        {
            // The form is read before entering busy mode, so a form that fails to read reports its
            // error through the catch without a network call.
            var configuration = ReadConfiguration();
            SetBusy(true, "Validando chave no gateway Cloud Brasil...");
            var result = await _gateway.TestAsync(configuration.BaseUrl, configuration.ApiKey);
            ShowStatus(result.Message, result.Success);
            // The test result is passed alongside a fresh inspection, so the connection visual can
            // reflect a live check and not only the files.
            UpdateConnectionVisual(InspectConfiguration(), result.Success);
        }
        catch (Exception exception)
        {
            ShowStatus(exception.Message, false);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Restarts the desktop app through the macOS integration service, independent of the gateway
    /// configuration.
    /// </summary>
    private async void RestartButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            SetBusy(true, "Reiniciando o App Claude...");
            await _mac.RestartClaudeDesktopAsync();
            ShowStatus("App Claude reiniciado com sucesso.", true);
        }
        catch (Exception exception)
        {
            // The failure message starts with a fixed Portuguese prefix that matches one of Tr's
            // anchored patterns, so in English only the prefix changes and the exception text is
            // kept as is.
            ShowStatus("Não foi possível reiniciar o App Claude: " + exception.Message, false);
        }
        finally
        {
            // Clears the busy state on both success and failure.
            SetBusy(false);
        }
    }
}
