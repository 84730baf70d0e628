/*
 * Builds the whole main window in code: a header with a language button and connection badge, a
 * four-button navigation row, four page panels stacked in one scroll viewer, and a status bar.
 * Local helper functions set a control's name, grid column, event handlers and check-state
 * visibility, and return the control, so each control is built as a single nested expression.
 * Every named control is registered in one NameScope, which is attached to the window only after
 * Content is assigned. The private properties at the end look controls up by name, so they work
 * only after BuildLayout has run. The connect page is the only page not created hidden.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;

namespace ClaudeGatewayConfigurator;

public sealed partial class MainWindow : Window {
  /// <summary>
  /// Creates every control, assigns the root grid to Content, and only then attaches and completes
  /// the name scope. Anything that reads the named-control properties below must run after this
  /// method returns, because those properties search the scope it attaches.
  /// </summary>
  private void BuildLayout() {
    // Holds every name passed to Named. It is a local variable, so Named captures it and cannot be
    // static like most of the other helpers.
    var nameScope = new NameScope();

    // Sets Name and registers the element under the same string. That string must match the nameof
    // used by the lookup property at the bottom of the class, or the lookup fails at runtime.
    T Named<T>(T element, string name) where T : StyledElement {
      element.Name = name;
      nameScope.Register(name, element);
      return element;
    }

    // Sets the Grid.Column attached property, which only matters when the parent is a Grid. A
    // control that never goes through this helper stays in column 0.
    static T InColumn<T>(T control, int column) where T : Control {
      Grid.SetColumn(control, column);
      return control;
    }

    // Takes a packed ARGB value with alpha in the top byte, so every 0xFF-prefixed value used here
    // is fully opaque. Each call creates a new immutable brush.
    static IBrush Solid(uint argb) => new ImmutableSolidColorBrush(argb);

    // Used for page titles (size 22 to 26), card titles (14.5 to 15) and row or tile titles (13).
    // Every heading shares one light foreground, so only size and weight vary between them.
    static TextBlock Heading(string text, double size, FontWeight weight) =>
      new TextBlock { Text = text, FontSize = size, FontWeight = weight, Foreground = Solid(0xFFF6F3EE) };

    // Small muted label. When no margin is given, the Thickness default is zero on all four sides.
    static TextBlock Caption(string text, Thickness margin = default) =>
      new TextBlock { Text = text, FontSize = 11.5, Foreground = Solid(0xFF9E968D), Margin = margin };

    // Puts the children, in the given order, into a vertical StackPanel with the given spacing,
    // inside a Border tagged with the "card" style class. Nothing here sets the card's background
    // or padding, so those come only from styles that select that class.
    static Border Card(double spacing, params Control[] children) {
      var panel = new StackPanel { Spacing = spacing };
      // AddRange keeps argument order, so the order of the params list is the order on screen, top
      // to bottom.
      panel.Children.AddRange(children);
      return new Border { Classes = { "card" }, Child = panel };
    }

    // Returns the same button so the subscription can sit inside an object or collection
    // initializer.
    static Button WithClick(Button button, EventHandler<RoutedEventArgs> handler) {
      button.Click += handler;
      return button;
    }

    // Hooks one handler to both Checked and Unchecked, so it runs on every change of state and
    // must read IsChecked itself to tell which way it went. Indeterminate is not hooked; none of
    // these toggles is made three-state here.
    static T WithToggle<T>(T toggle, EventHandler<RoutedEventArgs> handler) where T : ToggleButton {
      toggle.Checked += handler;
      toggle.Unchecked += handler;
      return toggle;
    }

    // TextChanged fires on each edit, so the handler runs per keystroke. Callers wrap a box whose
    // initializer already set its starting Text, so that starting value is assigned before the
    // handler is attached.
    static TextBox WithTextChanged(TextBox box, EventHandler<TextChangedEventArgs> handler) {
      box.TextChanged += handler;
      return box;
    }

    // Binds IsVisible to IsChecked of the nearest ToggleButton ancestor, searching upward from the
    // control. For example, with whenChecked true a badge shows only while its tile is checked;
    // with false the path becomes "!IsChecked", so it shows only while unchecked. The binding
    // resolves only once the control sits inside a ToggleButton.
    static T VisibleWhenChecked<T>(T control, bool whenChecked) where T : Control {
      // The ancestor is matched by type only. If these controls were ever nested inside another
      // ToggleButton, such as a ToggleSwitch, the binding would follow the innermost one.
      control.Bind(Visual.IsVisibleProperty, new Binding(whenChecked ? "IsChecked" : "!IsChecked") {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ToggleButton) },
      });
      return control;
    }

    // Wrapping box that the user cannot edit but code can still fill by setting Text. It is used
    // for the history source, the target path and the result output.
    TextBox ReadOnlyBox(string name) =>
      Named(new TextBox { Text = "", MinHeight = 38, IsReadOnly = true, TextWrapping = TextWrapping.Wrap }, name);

    // All four navigation buttons share Navigate_Click, so the Tag string ("Connect", "History",
    // "Options", "Help") is the only thing that tells them apart to the handler. The helpers are
    // applied inside-out: the click handler first, then the column, then the name.
    Button NavButton(string tag, int column, string content, Thickness margin, string name) =>
      Named(InColumn(WithClick(new Button {
        Tag = tag,
        Content = content,
        Classes = { "nav" },
        Margin = margin,
        HorizontalAlignment = HorizontalAlignment.Stretch,
      }, Navigate_Click), column), name);

    // Large selectable tile for the two main targets. Three parts bind to the tile's own check
    // state: the pill badge, the filled strip inside the track, and one of two captions. Because
    // the two captions use opposite bindings, exactly one of them is visible at a time.
    // Target_Changed runs on both check and uncheck.
    ToggleButton HeroTarget(string name, int column, Thickness margin, string title, string description) =>
      Named(InColumn(WithToggle(new ToggleButton {
        Classes = { "hero" },
        Margin = margin,
        Content = new StackPanel {
          Spacing = 6,
          Children = {
            new Grid {
              // The "*,Auto" columns let the title take the remaining width while the badge in
              // column 1 sizes to its content at the right edge.
              ColumnDefinitions = new ColumnDefinitions("*,Auto"),
              Children = {
                Heading(title, 17, FontWeight.Bold),
                InColumn(VisibleWhenChecked(new Border {
                  Background = Solid(0xFF2A1C15),
                  CornerRadius = new CornerRadius(99),
                  Padding = new Thickness(8, 2),
                  Child = new TextBlock { Text = "SEM LIMITE ∞", FontSize = 10, FontWeight = FontWeight.Bold, Foreground = Solid(0xFFF59B6B) },
                }, true), 1),
              },
            },
            new TextBlock { Text = description, FontSize = 12, Foreground = Solid(0xFF9E968D) },
            new Border {
              Height = 5,
              CornerRadius = new CornerRadius(3),
              Background = Solid(0xFF2B2724),
              Margin = new Thickness(0, 6, 0, 2),
              Child = VisibleWhenChecked(new Border {
                Background = Solid(0xFFE8662C),
                CornerRadius = new CornerRadius(3),
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 260,
              }, true),
            },
            VisibleWhenChecked(new TextBlock { Text = "Sem limite · VelvoRo", FontSize = 11.5, Foreground = Solid(0xFFF59B6B), FontWeight = FontWeight.SemiBold }, true),
            VisibleWhenChecked(new TextBlock { Text = "Com limite de uso · clique para selecionar", FontSize = 11.5, Foreground = Solid(0xFF8C847B) }, false),
          },
        },
      }, Target_Changed), column), name);

    // Compact target tile used in the 3-by-2 grid of tools. activeText shows while checked and
    // idleText while unchecked, using the same opposite-binding pair as the hero tiles. It shares
    // Target_Changed with them.
    ToggleButton SmallTarget(string name, int column, Thickness margin, string title, string activeText, string idleText) =>
      Named(InColumn(WithToggle(new ToggleButton {
        Classes = { "target" },
        Margin = margin,
        Content = new StackPanel {
          Spacing = 2,
          Children = {
            Heading(title, 13, FontWeight.SemiBold),
            VisibleWhenChecked(new TextBlock { Text = activeText, FontSize = 11, Foreground = Solid(0xFFF59B6B) }, true),
            VisibleWhenChecked(new TextBlock { Text = idleText, FontSize = 11, Foreground = Solid(0xFF8C847B) }, false),
          },
        },
      }, Target_Changed), column), name);

    // One row of the preferences card: title and subtitle on the left, a switch in the Auto column
    // on the right. The subtitle is passed in as a ready TextBlock so the caller can name it, as
    // done for FolderSubtitle. Every switch reports through Option_Changed on both states.
    Grid OptionRow(string title, TextBlock subtitle, string toggleName) =>
      new Grid {
        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        Children = {
          new StackPanel { Children = { Heading(title, 13, FontWeight.SemiBold), subtitle } },
          Named(InColumn(WithToggle(new ToggleSwitch {
            OnContent = "Sim",
            OffContent = "Não",
            VerticalAlignment = VerticalAlignment.Center,
          }, Option_Changed), 1), toggleName),
        },
      };

    // Opening size is 780 by 760, never smaller than 680 by 620, centered on screen at startup.
    Title = "Claude Gateway · VelvoRo";
    Width = 780;
    Height = 760;
    MinWidth = 680;
    MinHeight = 620;
    WindowStartupLocation = WindowStartupLocation.CenterScreen;

    // Three columns "Auto,*,Auto": the logo and title block sit in column 0, nothing is placed in
    // the star column, and its stretch pushes the language button and connection badge into column
    // 2 at the right edge. The badge pairs ConnectionDot and ConnectionBadge, both named so their
    // look and text can be changed after layout.
    var header = new Grid {
      Margin = new Thickness(0, 0, 0, 14),
      ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
      Children = {
        new StackPanel {
          // Horizontal row with the icon on the left and the stacked title on the right.
          Orientation = Orientation.Horizontal,
          Spacing = 10,
          VerticalAlignment = VerticalAlignment.Center,
          Children = {
            new Image {
              // Loads the icon from an embedded Avalonia resource when the layout is built. If the
              // asset cannot be opened, AssetLoader.Open throws and BuildLayout stops with the
              // window only partly built.
              Source = new Bitmap(AssetLoader.Open(new Uri("avares://ClaudeGateway.Mac/Assets/velvoro-icon.png"))),
              Width = 28,
              Height = 28,
              VerticalAlignment = VerticalAlignment.Center,
            },
            new StackPanel {
              VerticalAlignment = VerticalAlignment.Center,
              Children = {
                new StackPanel {
                  Orientation = Orientation.Horizontal,
                  Spacing = 8,
                  Children = {
                    new TextBlock {
                      Text = "Claude Gateway",
                      FontSize = 15,
                      FontWeight = FontWeight.Bold,
                      Foreground = Solid(0xFFF6F3EE),
                      VerticalAlignment = VerticalAlignment.Center,
                    },
                    new Border {
                      Background = Solid(0xFF2B1A12),
                      BorderBrush = Solid(0xFF6B341C),
                      BorderThickness = new Thickness(1),
                      CornerRadius = new CornerRadius(99),
                      Padding = new Thickness(7, 2),
                      VerticalAlignment = VerticalAlignment.Center,
                      Child = new TextBlock { Text = "VELVORO · v2.0.0", FontSize = 10, FontWeight = FontWeight.Bold, Foreground = Solid(0xFFF59B6B) },
                    },
                  },
                },
              },
            },
          },
        },
        InColumn(new StackPanel {
          Orientation = Orientation.Horizontal,
          Spacing = 8,
          VerticalAlignment = VerticalAlignment.Center,
          Children = {
            Named(WithClick(new Button {
              Content = "EN",
              Classes = { "secondary" },
              Height = 30,
              Padding = new Thickness(10, 0),
              FontSize = 11,
              FontWeight = FontWeight.Bold,
              VerticalAlignment = VerticalAlignment.Center,
            }, LangToggle_Click), "LangToggleButton"),
            new Border {
              Background = Solid(0xFF161413),
              BorderBrush = Solid(0xFF2E2A27),
              BorderThickness = new Thickness(1),
              CornerRadius = new CornerRadius(6),
              Padding = new Thickness(12, 6),
              VerticalAlignment = VerticalAlignment.Center,
              Child = new StackPanel {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
                Children = {
                  Named(new Ellipse { Width = 8, Height = 8, Fill = Solid(0xFF8B8178), VerticalAlignment = VerticalAlignment.Center }, "ConnectionDot"),
                  Named(new TextBlock {
                    Text = "Colocar API Key",
                    FontSize = 12,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Solid(0xFFD6CFC7),
                    VerticalAlignment = VerticalAlignment.Center,
                  }, "ConnectionBadge"),
                },
              },
            },
          },
        }, 2),
      },
    };

    // Four equal star columns. The outer buttons have zero margin on their outer side, so the row
    // lines up with the content edges above and below it.
    var navigation = new Grid {
      ColumnDefinitions = new ColumnDefinitions("*,*,*,*"),
      Margin = new Thickness(0, 0, 0, 14),
      Children = {
        NavButton("Connect", 0, "Início", new Thickness(0, 0, 6, 0), "NavConnect"),
        NavButton("History", 1, "Importar conversas", new Thickness(3, 0, 3, 0), "NavHistory"),
        NavButton("Options", 2, "Ajustar & Opções", new Thickness(3, 0, 3, 0), "NavOptions"),
        NavButton("Help", 3, "Ajuda", new Thickness(6, 0, 0, 0), "NavHelp"),
      },
    };

    // The only page without IsVisible = false, so it is what the window shows first.
    // ConnectionTitle is registered but starts hidden and empty; it exists so it can be found by
    // name.
    var connectPage = Named(new StackPanel {
      Spacing = 14,
      Children = {
        new StackPanel {
          // Page heading block: title, the named ConnectionSubtitle, and the hidden
          // ConnectionTitle.
          Spacing = 4,
          Children = {
            Heading("Ligue e use sem limite.", 26, FontWeight.Bold),
            Named(new TextBlock {
              Text = "Selecione o App Claude, Codex ou seus editores e ative com sua chave VelvoRo.",
              FontSize = 12.5,
              Foreground = Solid(0xFFA59D94),
            }, "ConnectionSubtitle"),
            Named(new TextBlock { IsVisible = false }, "ConnectionTitle"),
          },
        },
        new Grid {
          ColumnDefinitions = new ColumnDefinitions("*,*"),
          Children = {
            HeroTarget("DesktopTargetToggle", 0, new Thickness(0, 0, 7, 0), "App Claude", "O aplicativo do Claude para computador"),
            HeroTarget("CodexTargetToggle", 1, new Thickness(7, 0, 0, 0), "Codex", "O app e o terminal do Codex (Responses API + tools)"),
          },
        },
        new StackPanel {
          Spacing = 8,
          Children = {
            new TextBlock {
              // Section label over two grids of three SmallTarget tiles each. The bottom margin on
              // the first row's tiles spaces the two rows apart.
              Text = "OUTRAS FERRAMENTAS E EDITORES",
              FontSize = 10.5,
              FontWeight = FontWeight.Bold,
              Foreground = Solid(0xFF8C847B),
              LetterSpacing = 1,
            },
            new Grid {
              ColumnDefinitions = new ColumnDefinitions("*,*,*"),
              Children = {
                SmallTarget("CliTargetToggle", 0, new Thickness(0, 0, 5, 6), "VS Code + CLI", "Sem limite ✓", "Claude Code"),
                SmallTarget("CursorTargetToggle", 1, new Thickness(3, 0, 3, 6), "Cursor", "Sem limite ✓", "Extensão Claude"),
                SmallTarget("AntigravityTargetToggle", 2, new Thickness(5, 0, 0, 6), "Antigravity", "Gateway ∞ ✓", "App, CLI e IDE"),
              },
            },
            new Grid {
              ColumnDefinitions = new ColumnDefinitions("*,*,*"),
              Children = {
                SmallTarget("OpenCodeTargetToggle", 0, new Thickness(0, 0, 5, 0), "OpenCode", "Sem limite ✓", "Provedor global"),
                SmallTarget("HermesTargetToggle", 1, new Thickness(3, 0, 3, 0), "Hermes Agent", "Sem limite ✓", "Agente local"),
                SmallTarget("McpTargetToggle", 2, new Thickness(5, 0, 0, 0), "Servidor MCP", "Ativo ✓", "HTTP no Codex"),
              },
            },
          },
        },
        Card(8,
          new Grid {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children = {
              new TextBlock {
                // Key card: a header row with the dashboard button, the masked key box, then three
                // equal buttons for paste, reveal and test. The key box reports edits through
                // OptionText_Changed, the same handler as the gateway and MCP boxes on the options
                // page, and PasswordChar hides the typed characters.
                Text = "CHAVE DE API VELVORO",
                FontSize = 10.5,
                FontWeight = FontWeight.Bold,
                Foreground = Solid(0xFFF59B6B),
                LetterSpacing = 1,
                VerticalAlignment = VerticalAlignment.Center,
              },
              InColumn(WithClick(new Button {
                Content = "Abrir painel ↗",
                Classes = { "secondary" },
                Height = 30,
                Padding = new Thickness(10, 0),
                FontSize = 11.5,
              }, Dashboard_Click), 1),
            },
          },
          WithTextChanged(Named(new TextBox {
            Text = "",
            Watermark = "Cole sua chave kp_user_... aqui",
            PasswordChar = '●',
            MinHeight = 40,
          }, "ApiKeyText"), OptionText_Changed),
          new Grid {
            ColumnDefinitions = new ColumnDefinitions("*,*,*"),
            Children = {
              InColumn(WithClick(new Button {
                Content = "Colar chave",
                Classes = { "secondary" },
                Margin = new Thickness(0, 0, 5, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
              }, PasteButton_Click), 0),
              Named(InColumn(WithClick(new Button {
                Content = "Mostrar chave",
                Classes = { "secondary" },
                Margin = new Thickness(3, 0, 3, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
              }, RevealButton_Click), 1), "RevealButton"),
              Named(InColumn(WithClick(new Button {
                Content = "Testar chave",
                Classes = { "secondary" },
                Margin = new Thickness(5, 0, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
              }, TestButton_Click), 2), "TestButton"),
            },
          }),
        Card(10,
          Named(new TextBlock {
            Text = "Selecione os aplicativos acima e clique em Ativar sem limite.",
            FontSize = 12,
            Foreground = Solid(0xFFC4BDB5),
          }, "ReviewText"),
          new Grid {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children = {
              Named(InColumn(WithClick(new Button {
                Content = "Ativar sem limite",
                Classes = { "primary" },
                HorizontalAlignment = HorizontalAlignment.Stretch,
              }, ApplyButton_Click), 0), "ApplyButton"),
              Named(InColumn(WithClick(new Button {
                Content = "Desconectar tudo",
                Classes = { "danger" },
                Margin = new Thickness(10, 0, 0, 0),
                Padding = new Thickness(16, 0),
              }, DisconnectAll_Click), 1), "DisconnectAllButton"),
            },
          }),
      },
    }, "ConnectPage");

    // Starts hidden. The first card shows the source and target folders, both read-only, with
    // buttons to choose or detect the source. The second card holds the analyze and import
    // buttons, a named caption and the result box.
    var historyPage = Named(new StackPanel {
      IsVisible = false,
      Spacing = 14,
      Children = {
        new StackPanel {
          // Page heading and one-line description.
          Spacing = 4,
          Children = {
            Heading("Importar conversas antigas", 22, FontWeight.Bold),
            new TextBlock {
              Text = "Traga suas sessões locais do Claude Desktop para o perfil do gateway. A pasta original nunca é alterada.",
              FontSize = 12.5,
              Foreground = Solid(0xFFA59D94),
            },
          },
        },
        Card(8,
          Heading("1. Pasta de origem", 15, FontWeight.SemiBold),
          ReadOnlyBox("HistorySourceText"),
          new Grid {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            Children = {
              Named(InColumn(WithClick(new Button {
                Content = "Escolher pasta…",
                Classes = { "secondary" },
                Margin = new Thickness(0, 0, 5, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
              }, ChooseHistorySource_Click), 0), "ChooseHistorySourceButton"),
              Named(InColumn(WithClick(new Button {
                Content = "Detectar automaticamente",
                Classes = { "secondary" },
                Margin = new Thickness(5, 0, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
              }, DetectHistory_Click), 1), "DetectHistoryButton"),
            },
          },
          Caption("Destino (perfil local Claude-3p)", new Thickness(0, 4, 0, 0)),
          ReadOnlyBox("HistoryTargetText")),
        Card(8,
          Heading("2. Analisar e copiar", 15, FontWeight.SemiBold),
          Named(new TextBlock {
            Text = "Clique em Analisar para contar sessões e arquivos sem alterar nada.",
            FontSize = 12.5,
            Foreground = Solid(0xFFC4BDB5),
          }, "HistoryPreviewText"),
          new Grid {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            Children = {
              Named(InColumn(WithClick(new Button {
                Content = "Analisar histórico",
                Classes = { "secondary" },
                Margin = new Thickness(0, 0, 5, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
              }, AnalyzeHistory_Click), 0), "AnalyzeHistoryButton"),
              Named(InColumn(WithClick(new Button {
                Content = "Importar conversas",
                Classes = { "primary" },
                Margin = new Thickness(5, 0, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
              }, ImportHistoryNow_Click), 1), "ImportHistoryNowButton"),
            },
          },
          Named(Caption("O resultado aparecerá abaixo."), "ImportHistorySubtitle"),
          ReadOnlyBox("HistoryResultText")),
      },
    }, "HistoryPage");

    // Built before optionsPage because its items are added in a loop. The loop cannot run inside
    // the page's object initializer, so the finished combo is passed in as a variable.
    var defaultModelCombo = Named(new ComboBox {
      HorizontalAlignment = HorizontalAlignment.Stretch,
      MinHeight = 38,
    }, "DefaultModelCombo");
    // Subscribed before any items exist. Adding items does not select one here, so SelectedIndex
    // stays -1 until the user or other code picks an entry.
    defaultModelCombo.SelectionChanged += Option_Changed;
    // Each pair is a display label and a tag string; array order is list order, with "auto" first
    // at index 0.
    foreach (var (label, tag) in new[] {
      ("Automático (Claude Sonnet 5)", "auto"),
      ("Claude Sonnet 5", "claude-sonnet-5"),
      ("Claude Opus 5", "claude-opus-5"),
      ("GPT-6.1 Sol", "gpt-6.1-sol"),
      ("GPT-6 Luna", "gpt-6-luna"),
      ("Claude Opus 4.8", "claude-opus-4.8"),
      ("Claude Opus 4.7", "claude-opus-4.7"),
      ("Claude Opus 4.6", "claude-opus-4.6"),
      ("Claude Sonnet 4.6", "claude-sonnet-4.6"),
      ("Claude Haiku 4.5", "claude-haiku-4.5"),
      ("Claude Fable 5", "claude-fable-5"),
    }) {
      // Only Content is shown. Code that reads the choice has to read the selected ComboBoxItem's
      // Tag to get the identifier string rather than the label.
      defaultModelCombo.Items.Add(new ComboBoxItem { Content = label, Tag = tag });
    }

    // Starts hidden. It holds three cards: gateway URL, default model and MCP name/URL; three
    // preference switches plus a folder button; and maintenance actions. The text boxes share
    // OptionText_Changed, and the switches and combo share Option_Changed.
    var optionsPage = Named(new StackPanel {
      IsVisible = false,
      Spacing = 14,
      Children = {
        new StackPanel {
          // Page heading and one-line description.
          Spacing = 4,
          Children = {
            Heading("Ajustar & Opções", 22, FontWeight.Bold),
            new TextBlock {
              Text = "Personalize gateway, modelo padrão, MCP e preferências do App Claude.",
              FontSize = 12.5,
              Foreground = Solid(0xFFA59D94),
            },
          },
        },
        Card(8,
          Heading("Gateway e modelo padrão", 15, FontWeight.SemiBold),
          Caption("URL do gateway"),
          WithTextChanged(Named(new TextBox {
            Text = "https://gateway.example",
            MinHeight = 38,
          }, "BaseUrlText"), OptionText_Changed),
          Caption("Modelo padrão", new Thickness(0, 4, 0, 0)),
          defaultModelCombo,
          Caption("Servidor MCP (opcional · nome e URL HTTPS)", new Thickness(0, 4, 0, 0)),
          new Grid {
            ColumnDefinitions = new ColumnDefinitions("*,2*"),
            Children = {
              WithTextChanged(Named(InColumn(new TextBox {
                Text = "gateway-tools",
                Watermark = "Nome",
                MinHeight = 38,
                Margin = new Thickness(0, 0, 6, 0),
              }, 0), "McpNameText"), OptionText_Changed),
              WithTextChanged(Named(InColumn(new TextBox {
                Text = "",
                Watermark = "https://gateway.example/mcp",
                MinHeight = 38,
              }, 1), "McpUrlText"), OptionText_Changed),
            },
          }),
        Card(10,
          Heading("Preferências do App Claude", 15, FontWeight.SemiBold),
          OptionRow("Modo desenvolvedor",
            Caption("Habilita recursos de agente local e servidores MCP no Desktop."),
            "DeveloperToggle"),
          OptionRow("Importar conversas antigas ao ligar",
            Caption("Copia sessões locais automaticamente sem mexer na pasta original."),
            "ImportHistoryToggle"),
          OptionRow("Permitir pastas de trabalho",
            Named(Caption("Nenhuma pasta selecionada"), "FolderSubtitle"),
            "FolderToggle"),
          WithClick(new Button {
            Content = "Selecionar pastas…",
            Classes = { "secondary" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
          }, ChooseFolders_Click)),
        Card(8,
          Heading("Manutenção e restauração", 15, FontWeight.SemiBold),
          new Grid {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            Children = {
              InColumn(WithClick(new Button {
                Content = "Abrir pasta de backups",
                Classes = { "secondary" },
                Margin = new Thickness(0, 0, 5, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
              }, OpenBackups_Click), 0),
              Named(InColumn(WithClick(new Button {
                Content = "Reiniciar App Claude",
                Classes = { "secondary" },
                Margin = new Thickness(5, 0, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
              }, RestartButton_Click), 1), "RestartButton"),
            },
          },
          WithClick(new Button {
            Content = "Desconectar tudo e restaurar backups",
            Classes = { "danger" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
          }, DisconnectAll_Click)),
      },
    }, "OptionsPage");

    // Starts hidden and holds static text only: three cards with no named controls and no
    // handlers.
    var helpPage = Named(new StackPanel {
      IsVisible = false,
      Spacing = 12,
      Children = {
        Heading("Ajuda rápida · VelvoRo", 22, FontWeight.Bold),
        Card(4,
          Heading("Como ligar", 14.5, FontWeight.SemiBold),
          new TextBlock {
            Text = "1. Cole sua chave VelvoRo (kp_user_...). 2. Selecione App Claude, Codex ou seus editores. 3. Clique em Ativar sem limite.",
            FontSize = 12.5,
            Foreground = Solid(0xFFB5AEA6),
          }),
        Card(4,
          Heading("Como desconectar e voltar ao padrão", 14.5, FontWeight.SemiBold),
          new TextBlock {
            Text = "Clique em Desconectar tudo (ou desmarque todos os aplicativos). O configurador fecha os apps em execução, restaura os backups originais e preserva suas conversas importadas.",
            FontSize = 12.5,
            Foreground = Solid(0xFFB5AEA6),
          }),
        Card(4,
          Heading("Codex com ferramentas completas", 14.5, FontWeight.SemiBold),
          new TextBlock {
            Text = "O Codex usa a Responses API com autenticação Bearer direta e catálogo VelvoRo (~/.codex/velvoro-models.json) configurado com unified_exec para garantir execução de comandos, edição de arquivos e MCP.",
            FontSize = 12.5,
            Foreground = Solid(0xFFB5AEA6),
          }),
      },
    }, "HelpPage");

    // All four pages are children of one StackPanel, and a StackPanel gives no space to a child
    // whose IsVisible is false, so only the visible pages take up height. Horizontal scrolling is
    // disabled, so content is measured to the viewport width and long text blocks with wrapping
    // wrap instead of scrolling sideways.
    var pageScroll = Named(new ScrollViewer {
      VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
      HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
      Content = Named(new StackPanel {
        Margin = new Thickness(26, 0, 26, 20),
        Children = { connectPage, historyPage, optionsPage, helpPage },
      }, "EditorPanel"),
    }, "PageScroll");
    // Row 1 is the root grid's star row, so the scroll area gets whatever height the header and
    // status bar leave.
    Grid.SetRow(pageScroll, 1);

    // Bottom bar with StatusText in the star column and BusyProgress in the Auto column. The
    // progress bar is indeterminate but created hidden, so it animates only once something sets
    // IsVisible to true.
    var statusPanel = Named(new Border {
      Background = Solid(0xFF141210),
      BorderBrush = Solid(0xFF26221F),
      BorderThickness = new Thickness(0, 1, 0, 0),
      Padding = new Thickness(24, 11),
      Child = new Grid {
        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        Children = {
          Named(new TextBlock {
            Text = "Pronto. Cole sua chave VelvoRo e escolha os aplicativos.",
            FontSize = 12,
            Foreground = Solid(0xFFA59D94),
            VerticalAlignment = VerticalAlignment.Center,
          }, "StatusText"),
          Named(InColumn(new ProgressBar {
            Width = 70,
            Height = 4,
            IsIndeterminate = true,
            IsVisible = false,
            Foreground = Solid(0xFFE8662C),
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
          }, 1), "BusyProgress"),
        },
      },
    }, "StatusPanel");
    // Row 2 is an Auto row, so the status bar keeps its own height at the bottom while the window
    // resizes.
    Grid.SetRow(statusPanel, 2);

    // Rows "Auto,*,Auto": header and navigation on top, the scrolling pages in the middle, the
    // status bar at the bottom. The top StackPanel has no Grid.Row set, so it takes row 0 by
    // default.
    Content = new Grid {
      Background = Solid(0xFF0B0A09),
      RowDefinitions = new RowDefinitions("Auto,*,Auto"),
      Children = {
        new StackPanel {
          Margin = new Thickness(26, 18, 26, 0),
          Children = { header, navigation },
        },
        pageScroll,
        statusPanel,
      },
    };

    // Name lookup from the window walks to the nearest scope, so attaching the scope here lets
    // this.Get find controls registered anywhere in the tree. Complete marks registration as
    // finished once every Named call has run.
    NameScope.SetNameScope(this, nameScope);
    nameScope.Complete();
  }

  /// <summary>
  /// Stands where the XAML loader would: BuildLayout creates and names every control.
  /// </summary>
  private void InitializeComponent() => BuildLayout();

  // The named controls, each found in the name scope that BuildLayout attaches to the window.
  private TextBox ApiKeyText => this.Get<TextBox>(nameof(ApiKeyText));
  /// <summary>
  /// Each of these properties repeats the lookup on every read instead of caching the control. Get
  /// throws if the name is missing or the control has a different type, so a property renamed
  /// without renaming its Named string fails on first use.
  /// </summary>
  private TextBox BaseUrlText => this.Get<TextBox>(nameof(BaseUrlText));
  private TextBox McpNameText => this.Get<TextBox>(nameof(McpNameText));
  private TextBox McpUrlText => this.Get<TextBox>(nameof(McpUrlText));
  private TextBox HistorySourceText => this.Get<TextBox>(nameof(HistorySourceText));
  private TextBox HistoryTargetText => this.Get<TextBox>(nameof(HistoryTargetText));
  private TextBox HistoryResultText => this.Get<TextBox>(nameof(HistoryResultText));
  private TextBlock StatusText => this.Get<TextBlock>(nameof(StatusText));
  private TextBlock ConnectionTitle => this.Get<TextBlock>(nameof(ConnectionTitle));
  private TextBlock ConnectionSubtitle => this.Get<TextBlock>(nameof(ConnectionSubtitle));
  private TextBlock ConnectionBadge => this.Get<TextBlock>(nameof(ConnectionBadge));
  private TextBlock ReviewText => this.Get<TextBlock>(nameof(ReviewText));
  private TextBlock FolderSubtitle => this.Get<TextBlock>(nameof(FolderSubtitle));
  private TextBlock HistoryPreviewText => this.Get<TextBlock>(nameof(HistoryPreviewText));
  private TextBlock ImportHistorySubtitle => this.Get<TextBlock>(nameof(ImportHistorySubtitle));
  private Ellipse ConnectionDot => this.Get<Ellipse>(nameof(ConnectionDot));
  private Button ApplyButton => this.Get<Button>(nameof(ApplyButton));
  private Button DisconnectAllButton => this.Get<Button>(nameof(DisconnectAllButton));
  private Button TestButton => this.Get<Button>(nameof(TestButton));
  private Button RestartButton => this.Get<Button>(nameof(RestartButton));
  private Button RevealButton => this.Get<Button>(nameof(RevealButton));
  private Button LangToggleButton => this.Get<Button>(nameof(LangToggleButton));
  private Button ImportHistoryNowButton => this.Get<Button>(nameof(ImportHistoryNowButton));
  private Button NavConnect => this.Get<Button>(nameof(NavConnect));
  private Button NavHistory => this.Get<Button>(nameof(NavHistory));
  private Button NavOptions => this.Get<Button>(nameof(NavOptions));
  private Button NavHelp => this.Get<Button>(nameof(NavHelp));
  /// <summary>
  /// The eight target tiles. Each is a ToggleButton whose IsChecked is driven by clicks and
  /// reported through Target_Changed.
  /// </summary>
  private ToggleButton DesktopTargetToggle => this.Get<ToggleButton>(nameof(DesktopTargetToggle));
  private ToggleButton CodexTargetToggle => this.Get<ToggleButton>(nameof(CodexTargetToggle));
  private ToggleButton CliTargetToggle => this.Get<ToggleButton>(nameof(CliTargetToggle));
  private ToggleButton CursorTargetToggle => this.Get<ToggleButton>(nameof(CursorTargetToggle));
  private ToggleButton AntigravityTargetToggle => this.Get<ToggleButton>(nameof(AntigravityTargetToggle));
  private ToggleButton OpenCodeTargetToggle => this.Get<ToggleButton>(nameof(OpenCodeTargetToggle));
  private ToggleButton HermesTargetToggle => this.Get<ToggleButton>(nameof(HermesTargetToggle));
  private ToggleButton McpTargetToggle => this.Get<ToggleButton>(nameof(McpTargetToggle));
  /// <summary>
  /// ToggleSwitch derives from ToggleButton, so these switches also have IsChecked and raise
  /// Checked and Unchecked, which is how WithToggle can subscribe to them.
  /// </summary>
  private ToggleSwitch DeveloperToggle => this.Get<ToggleSwitch>(nameof(DeveloperToggle));
  private ToggleSwitch FolderToggle => this.Get<ToggleSwitch>(nameof(FolderToggle));
  private ToggleSwitch ImportHistoryToggle => this.Get<ToggleSwitch>(nameof(ImportHistoryToggle));
  /// <summary>
  /// Returns the same instance built into the local defaultModelCombo, since that instance was
  /// registered under this name.
  /// </summary>
  private ComboBox DefaultModelCombo => this.Get<ComboBox>(nameof(DefaultModelCombo));
  /// <summary>
  /// The four page panels share one parent, EditorPanel, and only their IsVisible values differ.
  /// </summary>
  private StackPanel ConnectPage => this.Get<StackPanel>(nameof(ConnectPage));
  private StackPanel HistoryPage => this.Get<StackPanel>(nameof(HistoryPage));
  private StackPanel OptionsPage => this.Get<StackPanel>(nameof(OptionsPage));
  private StackPanel HelpPage => this.Get<StackPanel>(nameof(HelpPage));
  private StackPanel EditorPanel => this.Get<StackPanel>(nameof(EditorPanel));
  /// <summary>
  /// The scroll viewer wraps EditorPanel, so its scroll position is shared by whichever pages are
  /// visible.
  /// </summary>
  private ScrollViewer PageScroll => this.Get<ScrollViewer>(nameof(PageScroll));
  private Border StatusPanel => this.Get<Border>(nameof(StatusPanel));
  /// <summary>
  /// Created hidden and indeterminate in the status bar; becomes visible only when something sets
  /// IsVisible.
  /// </summary>
  private ProgressBar BusyProgress => this.Get<ProgressBar>(nameof(BusyProgress));
}
