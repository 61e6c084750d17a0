/*
 * Provides the shared base for front-end menu screens. It builds a root canvas with the subclass
 * content and, when HasChrome is true, a header with tab buttons and a footer with key hints.
 * Input is handled in a fixed order: Back closes an open title switcher, then Back returns to
 * Home, then Q/E step through the tabs. Every tab change goes through Leave, which replaces the
 * whole screen stack with a new screen from CreateScreen. A subclass can delay or take over that
 * replacement through HoldDeparture.
 */
using System;
using System.Collections.Generic;
using GarnoVik.Input;
using GarnoVik.UI;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Focus;
using GarnoVik.UI.Kit;
using GarnoVik.UI.Kit.Hud;
using GarnoVik.UI.Kit.Widgets;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Screens;
using GarnoVik.UI.Widgets;

namespace GarnoVik.Frontend.Screens;

public abstract class ShellScreen : Screen
{
    protected const float HeaderHeight = 96f;
    protected const float FooterHeight = 72f;
    protected const float SideMargin = 64f;
    /// <summary>
    /// Sets the order used by the header buttons and by Q/E cycling. Home is not in this list.
    /// </summary>
    private static readonly ShellTab[] Order =
    [
        ShellTab.Campaign, ShellTab.Settings, ShellTab.Profile, ShellTab.Extras,
    ];
    /// <summary>
    /// Set by BuildRoot and exposed through Chrome. It is null when the screen has no chrome.
    /// </summary>
    private Canvas? _chrome;
    private GameSwitcher? _title;
    /// <summary>
    /// Assigned only in BuildFooter, so RefreshHints does nothing until chrome has been built.
    /// </summary>
    private KeyHintBar? _hints;

    protected ShellScreen(ShellContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        Context = context;
        Name = GetType().Name;
    }

    public virtual float BackdropBlur => 4f;
    public virtual float BackdropScale => 1.0f;
    protected ShellContext Context { get; }
    protected abstract ShellTab Tab { get; }
    protected virtual IReadOnlyList<KeyHint> Hints =>
    [
        new KeyHint("ESC", "Back"),
    ];

    protected override UiElement? Chrome => _chrome;

    /// <summary>
    /// Re-reads Hints into the footer. Call it after anything that changes what Hints returns.
    /// </summary>
    protected void RefreshHints() => _hints?.SetHints(Hints);

    protected virtual bool HasChrome => false;

    protected override UiElement BuildRoot(LayoutContext context)
    {
        var root = new Canvas();

        UiElement? content = BuildContent(context);
        if (content is not null)
        {
            // The content fills the canvas. With chrome, it is inset 96 from the top and 72 from
            // the bottom so it sits between the header and the footer.
            root.Add(content, new Anchor(
                UiVec2.Zero, UiVec2.One,
                HasChrome ? new Thickness(0, HeaderHeight, 0, FooterHeight) : Thickness.Zero));
        }

        if (HasChrome)
        {
            _chrome = new Canvas { IsHitTestTransparent = true };
            // Both anchor corners lie on the bottom edge, so the negative top offset stretches a
            // zero-height strip into one 72 high. The header below works the same way upward,
            // giving a strip 96 high.
            _chrome.Add(BuildFooter(), new Anchor(
                new UiVec2(0, 1), UiVec2.One, new Thickness(0, -FooterHeight, 0, 0)));
            _chrome.Add(BuildHeader(), new Anchor(
                UiVec2.Zero, new UiVec2(1, 0), new Thickness(0, 0, 0, -HeaderHeight)));
            root.Add(_chrome);
        }
        else
        {
            // Cleared so that Chrome stops returning a canvas from an earlier build once a rebuild
            // has no chrome.
            _chrome = null;
        }
        return root;
    }

    protected abstract UiElement? BuildContent(LayoutContext context);
    protected override bool HandleInput(UiNavigation nav, InputState input)
    {
        ArgumentNullException.ThrowIfNull(nav);
        ArgumentNullException.ThrowIfNull(input);
        // An open title switcher takes Back first, so Back closes it rather than leaving the
        // screen.
        if (nav.Back && _title is { IsOpen: true })
        {
            _title.Close();
            return false;
        }
        // On any tab except Home, Back leads to Home, but only on screens with chrome.
        if (nav.Back && Tab != ShellTab.Home && HasChrome)
        {
            Leave(ShellTab.Home);
            return false;
        }
        // Q and E are ignored while a TextBox has focus, so typing those letters does not switch
        // tabs.
        if (HasChrome && Focus?.Focused is not TextBox)
        {
            if (input.Keyboard.WasPressed(KeyCode.Q)) { StepTab(-1); return false; }
            if (input.Keyboard.WasPressed(KeyCode.E)) { StepTab(1); return false; }
        }

        return base.HandleInput(nav, input);
    }

    /// <summary>
    /// Selecting the current tab does nothing, so its screen is not rebuilt.
    /// </summary>
    protected void GoTo(ShellTab tab)
    {
        if (tab == Tab)
        {
            return;
        }

        Leave(tab);
    }

    /// <summary>
    /// Return true to take over the departure. The action passed in performs the stack reset and
    /// may be called later or not at all.
    /// </summary>
    protected virtual bool HoldDeparture(Action leave) => false;

    private void Leave(ShellTab tab)
    {
        // The closure creates the target screen only when invoked, so a held departure builds
        // nothing yet.
        if (HoldDeparture(() => Context.Stack.Reset(CreateScreen(tab, Context), true)))
        {
            return;
        }

        Context.Stack.Reset(CreateScreen(tab, Context), true);
    }

    private void StepTab(int direction)
    {
        // Adding Length keeps the sum non-negative before the modulo. From Settings (1) with -1:
        // (1-1+4)%4=0, Campaign. From Extras (3) with +1: (3+1+4)%4=0, which wraps. A tab not in
        // Order gives -1, so E goes to Campaign and Q to Extras.
        int index = System.Array.IndexOf(Order, Tab);
        int next = index < 0
            ? (direction > 0 ? 0 : Order.Length - 1)
            : (index + direction + Order.Length) % Order.Length;
        GoTo(Order[next]);
    }

    private EdgePanel BuildHeader()
    {
        UiTheme theme = Context.Theme;
        var header = new EdgePanel(lineAtBottom: true);
        var bar = new FlexPanel
        {
            Orientation = Orientation.Horizontal,
            Gap = SideMargin,
            Padding = new Thickness(SideMargin, 0),
        };

        // The row holds the title, then the tabs between the Q and E key caps, then an empty panel
        // (the only child added with 1), then the profile and quit group.
        bar.Add(BuildTitle(theme), 0);
        var tabs = new FlexPanel { Orientation = Orientation.Horizontal, Gap = 8 };
        tabs.Add(new KeyCapLabel(theme, "Q") { Margin = new Thickness(0, 0, 12, 0) }, 0);
        foreach (ShellTab tab in Order)
        {
            var button = new HeaderTab(theme, TabLabel(tab)) { Selected = tab == Tab };
            ShellTab target = tab;
            button.Activated += _ => GoTo(target);
            tabs.Add(button, 0);
        }
        tabs.Add(new KeyCapLabel(theme, "E") { Margin = new Thickness(12, 0, 0, 0) }, 0);
        bar.Add(tabs, 0);
        bar.Add(new Panel(), 1);

        var right = new FlexPanel { Orientation = Orientation.Horizontal, Gap = 36 };

        // Shows the active profile's name, or "No profile". Activating it opens the Profile tab.
        var operative = new OperativeBadge(
            theme, Context.Config.Active?.Name ?? "No profile")
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        operative.Activated += _ => GoTo(ShellTab.Profile);
        right.Add(operative, 0);
        right.Add(new Rule { VerticalAlignment = VerticalAlignment.Center }, 0);

        var quit = new Button(theme, "Quit")
        {
            Accent = ButtonAccent.Hostile, TextSize = 19,
            Padding = new Thickness(0, 8),
            VerticalAlignment = VerticalAlignment.Center,
        };
        quit.Activated += _ => Context.Host.Quit();
        right.Add(quit, 0);
        bar.Add(right, 0);

        header.AddChild(bar);
        return header;
    }

    private EdgePanel BuildFooter()
    {
        var footer = new EdgePanel(lineAtBottom: false);
        _hints = new KeyHintBar(Context.Theme)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(SideMargin, 0),
        };
        _hints.SetHints(Hints);
        footer.AddChild(_hints);
        return footer;
    }

    /// <summary>
    /// The shown labels differ from the enum names. Any other value falls back to its upper-cased
    /// name, so Home gives "HOME".
    /// </summary>
    private static string TabLabel(ShellTab tab) => tab switch
    {
        ShellTab.Campaign => "MISSIONS",
        ShellTab.Settings => "SETTINGS",
        ShellTab.Profile => "DOSSIER",
        ShellTab.Extras => "INTEL",
        _ => tab.ToString().ToUpperInvariant(),
    };

    /// <summary>
    /// Builds a single-entry switcher. Picking an entry goes to Home, and it is kept in _title so
    /// Back can close it.
    /// </summary>
    private GameSwitcher BuildTitle(UiTheme theme)
    {
        string[] titles = ["PROJECT I.G.I."];
        var switcher = new GameSwitcher(theme, "PROJECT I.G.I.", titles)
        {
            Subtitle = "I'M GOING IN",
            VerticalAlignment = VerticalAlignment.Center,
            CurrentIndex = 0,
            ItemDetail = _ => "TACTICAL ESPIONAGE ACTION",
            ItemEnabled = _ => true,
        };
        switcher.ItemSelected += _ => GoTo(ShellTab.Home);
        _title = switcher;
        return switcher;
    }

    private static string ShortName(string displayName)
    {
        int colon = displayName.IndexOf(':', System.StringComparison.Ordinal);
        return colon < 0 ? displayName : displayName[..colon].Trim();
    }

    private static string Tagline(string id, string displayName)
    {
        int colon = displayName.IndexOf(':', System.StringComparison.Ordinal);
        return colon >= 0
            ? displayName[(colon + 1)..].Trim().ToUpperInvariant()
            : id switch { "igi1" => "I'M GOING IN", "igi2" => "COVERT STRIKE", _ => "" };
    }

    /// <summary>
    /// Home, and any value not listed, maps to PauseScreen during a game and to MainMenuScreen
    /// otherwise.
    /// </summary>
    private static Screen CreateScreen(ShellTab tab, ShellContext context) => tab switch
    {
        ShellTab.Campaign => new CampaignScreen(context),
        ShellTab.Settings => new SettingsScreen(context),
        ShellTab.Profile => new ProfilesScreen(context),
        ShellTab.Extras => new ExtrasScreen(context),
        _ => context.InGame ? new PauseScreen(context) : new MainMenuScreen(context),
    };

    /// <summary>
    /// Draws a rule Px(1) thick along its bottom edge (used for the header) or its top edge (used
    /// for the footer).
    /// </summary>
    private sealed class EdgePanel : Panel
    {
        private readonly bool _lineAtBottom;

        public EdgePanel(bool lineAtBottom)
        {
            _lineAtBottom = lineAtBottom;
        }

        protected override void OnDraw(UiPainter painter)
        {
            float t = painter.Context.Px(1);
            painter.FillRect(
                new UiRect(Bounds.X, _lineAtBottom ? Bounds.Bottom - t : Bounds.Y,
                           Bounds.Width, t),
                UiPalette.Rule);
        }
    }
}

/// <summary>
/// Runs the wrapped action on the first Dispose. Clearing the field makes every later Dispose do
/// nothing.
/// </summary>
internal sealed class Unsubscribe : System.IDisposable
{
    private System.Action? _action;
    public Unsubscribe(System.Action action) => _action = action;
    public void Dispose() { _action?.Invoke(); _action = null; }
}
