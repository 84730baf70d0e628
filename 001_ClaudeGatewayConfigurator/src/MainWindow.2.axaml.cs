using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Animation;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform;
using Avalonia.Input.Platform;
using Avalonia.Styling;

namespace ClaudeGatewayConfigurator;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Entries use indexer assignment, so a repeated key does not throw when the type initializes.
    /// The later value silently replaces the earlier one, and no error shows that a duplicate was
    /// added.
    /// </summary>
    private static readonly Dictionary<string, string> EnMap = new(StringComparer.Ordinal)
    {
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
}
