using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FentaTec.Frontend.Settings;
using FentaTec.Game.Ai;
using FentaTec.Input;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Focus;
using FentaTec.UI.Kit;
using FentaTec.UI.Kit.Widgets;
using FentaTec.UI.Layout;
using FentaTec.UI.Screens;
using FentaTec.UI.Widgets;
using Control = FentaTec.UI.Widgets.Control;

namespace FentaTec.Frontend.Screens;

// Base for the front-end screens: a header across the top and a footer across the bottom, or a
// rail down the left on compact sizes, around a single body.
public abstract class ShellScreen : Screen
{
    // Fixed sizes of the chrome, in layout units.
    protected const float HeaderHeight = 72f;
    protected const float FooterHeight = 56f;
    protected const float RailWidth = 80f;

    // Canvas width from which the header spaces its entries wider and shows the key caps beside
    // the tabs.
    private const float RoomyHeaderWidth = 1600f;

    private Canvas _chrome;
    private GameSwitcher? _title;
    private KeyHintBar? _hints;

    // The tab this screen stands for in the header and the rail.
    protected abstract ShellTab Tab { get; }

    // The body, between the chrome. On compact sizes the rail spans the full height and the body
    // clears it on the left.
    protected abstract UiElement BuildContent(LayoutContext context);

    // Screens read the size, not a context: it is settled each time the root is built.
    protected ShellSize Size { get; private set; }

    // The body's side inset for the current size.
    protected float SideMargin => ShellSizes.SideMargin(Size);

    protected ShellScreen(ShellContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        Context = context;
        Name = GetType().Name;
    }

    // How the backdrop behind a shell is blurred and scaled.
    public virtual float BackdropBlur => 4f;

    public virtual float BackdropScale => 1f;

    protected ShellContext Context { get; }

    // The footer's key hints; a screen with keys of its own overrides this.
    protected virtual IReadOnlyList<KeyHint> Hints => [new KeyHint("Esc", "Back")];

    protected virtual string FooterNote => string.Empty;

    // The header and footer, or the rail, laid over the body.
    protected override UiElement Chrome => _chrome;

    // Re-reads the hints into the footer without rebuilding the shell.
    protected void RefreshHints() => _hints?.SetHints(Hints);

    protected override UiElement BuildRoot(LayoutContext context)
    {
        // The size and the theme metrics are settled before BuildContent runs, so the body reads
        // the current Size and row metrics.
        Size = ShellSizes.Of(context);
        ShellSizes.Apply(Context.Theme, Size);

        var root = new Canvas();
        var narrow = Size == ShellSize.Compact;

        // A switcher left over from an earlier build is dropped before the body builds, so one the
        // compact Home body builds itself is the one Back closes.
        _title = null;
        var content = BuildContent(context);
        // The body is inset by the chrome's fixed sizes: on compact sizes it clears only the rail
        // on the left, otherwise it clears the header above and the footer below.
        if (content is not null)
            root.Add(content, new Anchor(UiVec2.Zero, UiVec2.One, narrow
                ? new Thickness(RailWidth, 0f, 0f, 0f)
                : new Thickness(0f, HeaderHeight, 0f, FooterHeight)));

        // The chrome is added after the body so it draws over it. It is hit-test transparent, so
        // the empty parts between the bars let input reach the body.
        _chrome = new Canvas { IsHitTestTransparent = true };
        if (narrow)
        {
            // The compact rail has no footer, so the hints are cleared. RefreshHints then skips the
            // hints left over from an earlier wide build.
            _hints = null;
            // A negative right inset on a zero-width anchor gives the rail exactly RailWidth.
            _chrome.Add(BuildRail(), new Anchor(UiVec2.Zero, new UiVec2(0f, 1f), new Thickness(0f, 0f, -RailWidth, 0f)));
        }
        else
        {
            _chrome.Add(BuildFooter(), new Anchor(new UiVec2(0f, 1f), UiVec2.One, new Thickness(0f, -FooterHeight, 0f, 0f)));
            _chrome.Add(BuildHeader(context), new Anchor(UiVec2.Zero, new UiVec2(1f, 0f), new Thickness(0f, 0f, 0f, -HeaderHeight)));
        }

        root.Add(_chrome);
        return root;
    }

    // A body that outgrows its centre scrolls, and keeps the side margins at either end.
    protected ScrollView ScrollPage(UiElement content)
    {
        ArgumentNullException.ThrowIfNull(content);
        content.Margin = new Thickness(SideMargin, 10f, SideMargin, 24f);
        var scroll = new ScrollView(Context.Theme);
        scroll.SetContent(content);
        return scroll;
    }

    // Where the active profile stands in the main campaign: the index of its active mission among
    // the missions outside any other campaign, and how many of those there are.
    protected (int Completed, int Total) CampaignProgress()
    {
        var table = Context.Missions.Where(mission => mission.Campaign is null).ToList();
        int active = Context.Config.Active?.ActiveMission ?? 0;
        // A profile whose active mission is not in the table gives -1, which is clamped to 0. A
        // profile with no active mission is read as mission id 0. For example, an active mission
        // third among 12 gives (2, 12).
        return (Math.Max(0, table.FindIndex(mission => mission.Id == active)), table.Count);
    }

    protected string DifficultyName()
    {
        var names = AiDifficultyNames.All;
        var profile = Context.Config.Active;
        // Difficulty is clamped into the range of the names, so an out-of-range stored value shows
        // the nearest name and does not throw.
        return profile is null ? string.Empty : names[Math.Clamp(profile.Difficulty, 0, names.Length - 1)];
    }

    // Back closes an open game switcher first, then returns to Home. Q and E turn the tabs over
    // wherever focus is, unless a text box has it.
    protected override bool HandleInput(UiNavigation nav, InputState input)
    {
        ArgumentNullException.ThrowIfNull(nav);
        ArgumentNullException.ThrowIfNull(input);

        // The open switcher takes Back before anything else, so one Back press closes the switcher
        // and a second leaves for Home.
        if (nav.Back && _title is { IsOpen: true })
        {
            _title.Close();
            return false;
        }

        // On Home, Back falls through to the base handling rather than leaving for Home again.
        if (nav.Back && Tab != ShellTab.Home)
        {
            Leave(ShellTab.Home);
            return false;
        }

        // The check on focus keeps Q and E as typed letters while a text box has focus.
        if (Focus?.Focused is not TextBox)
        {
            if (input.Keyboard.WasPressed(KeyCode.Q))
            {
                StepTab(-1);
                return false;
            }
            if (input.Keyboard.WasPressed(KeyCode.E))
            {
                StepTab(1);
                return false;
            }
        }

        return base.HandleInput(nav, input);
    }

    // An accept that did not come from Space, which inside a text box types a character instead.
    protected static bool EnteredText(UiNavigation nav, InputState input)
    {
        ArgumentNullException.ThrowIfNull(nav);
        ArgumentNullException.ThrowIfNull(input);
        // Checking IsDown and WasPressed together skips Space both on the frame it is pressed and
        // while it is held. Only Enter-style accepts count as submitting text.
        return nav.Accept && !input.Keyboard.IsDown(KeyCode.Space) && !input.Keyboard.WasPressed(KeyCode.Space);
    }

    // Leaves for another tab; the current one stays as it is.
    protected void GoTo(ShellTab tab)
    {
        if (tab != Tab)
            Leave(tab);
    }

    // A screen may hold a departure and run the given action itself later, for instance once a
    // page-out has finished. False means the departure happens at once.
    protected virtual bool HoldDeparture(Action leave) => false;

    private void Leave(ShellTab tab)
    {
        // HoldDeparture gets the same reset as a closure; when it returns true the screen has
        // taken the departure and must run it later, so the reset must not also run here or two
        // screens would be pushed.
        if (!HoldDeparture(() => Context.Stack.Reset(CreateScreen(tab, Context), animate: true)))
            Context.Stack.Reset(CreateScreen(tab, Context), animate: true);
    }

    private void StepTab(int direction)
    {
        // Home is not in Order, so from Home the index is -1: E goes to the first tab (Campaign)
        // and Q goes to the last (Extras).
        int at = Array.IndexOf(Order, Tab);
        int next = at < 0
            ? (direction > 0 ? 0 : Order.Length - 1)
            : (at + direction + Order.Length) % Order.Length;
        GoTo(Order[next]);
    }

    private static readonly ShellTab[] Order =
    [
        ShellTab.Campaign, ShellTab.Coop, ShellTab.Settings, ShellTab.Profile, ShellTab.Extras,
    ];

    private static string TabName(ShellTab tab) => tab switch
    {
        ShellTab.Coop => "Multiplayer",
        _ => tab.ToString(),
    };

    // The top bar: the game switcher at the left, the five tabs with Q and E around them, then the
    // profile badge, Resume when a touch screen is in a mission, and Quit at the far end.
    private EdgePanel BuildHeader(LayoutContext context)
    {
        var theme = Context.Theme;
        var header = new EdgePanel(lineAtBottom: true);

        bool roomy = ShellSizes.Canvas(context).X >= RoomyHeaderWidth;

        var row = new FlexPanel
        {
            Orientation = Orientation.Horizontal,
            Gap = roomy ? 28f : 16f,
            Padding = new Thickness(roomy ? SideMargin : 40f, 0f),
        };

        row.Add(BuildTitle(theme));

        var tabs = new SectionTabs(theme, Context.SectionUnderline)
        {
            Orientation = Orientation.Horizontal,
            Gap = 4f,
            Margin = new Thickness(roomy ? 24f : 0f, 0f, 0f, 0f),
        };
        // The key caps only where the header has room for them.
        if (roomy)
            tabs.Add(new KeyCapLabel(theme, "Q") { VerticalAlignment = VerticalAlignment.Center });
        foreach (var tab in Order)
        {
            var header_ = new HeaderTab(theme, TabName(tab));
            if (!roomy)
                header_.Padding = new Thickness(14f, 0f);
            // The loop variable is copied so each handler keeps its own tab.
            var target = tab;
            header_.Activated += _ => GoTo(target);
            tabs.AddTab(header_, current: tab == Tab);
        }
        if (roomy)
            tabs.Add(new KeyCapLabel(theme, "E") { VerticalAlignment = VerticalAlignment.Center });
        row.Add(tabs);

        row.Add(new Panel(), grow: 1f);

        var utilities = new FlexPanel { Orientation = Orientation.Horizontal, Gap = roomy ? 28f : 16f};

        var (completed, total) = CampaignProgress();
        // The caption is left empty when there is no profile or no main-campaign missions, so it
        // never shows 0/0.
        var profile = new OperativeBadge(theme, Context.Config.Active?.Name ?? "No profile")
        {
            Caption = Context.Config.Active is not null && total != 0
                ? string.Create(CultureInfo.InvariantCulture, $"{DifficultyName().ToUpperInvariant()} · {completed}/{total}")
                : string.Empty,
            VerticalAlignment = VerticalAlignment.Center,
        };
        profile.Activated += _ => GoTo(ShellTab.Profile);
        utilities.Add(profile);
        utilities.Add(new Rule { VerticalAlignment = VerticalAlignment.Center });

        // Resume appears in the header only on touch screens, during a mission and off Home.
        if (Context.InGame && Context.Host.TouchScreen && Tab != ShellTab.Home)
        {
            var resume = HeaderButton(theme, "Resume");
            resume.Activated += _ => Resume();
            utilities.Add(resume);
        }

        var quit = HeaderButton(theme, "Quit");
        quit.LeadingGlyph = (painter, centre, size, ink) => KitIcons.Draw(painter, KitIcon.Power, centre, size, ink);
        quit.GlyphSize = 18f;
        quit.Activated += _ => Context.Host.Quit();
        utilities.Add(quit);

        row.Add(utilities);
        header.AddChild(row);
        return header;
    }

    private static Button HeaderButton(UiTheme theme, string text) => new(theme, text)
    {
        Accent = ButtonAccent.Cyan,
        TextSize = 17f,
        Tracking = 0.12f,
        Padding = new Thickness(0f, 12f),
        VerticalAlignment = VerticalAlignment.Center,
    };

    // Back into the mission, once any departure the screen holds has run.
    protected void Resume()
    {
        void Go() => Context.Host.ResumeMission();
        // Resuming waits for any held departure, the same way changing tabs does.
        if (!HoldDeparture(Go))
            Go();
    }

    // The bottom bar: an optional note at the left and the key hints at the right.
    private EdgePanel BuildFooter()
    {
        var footer = new EdgePanel(lineAtBottom: false);

        _hints = new KeyHintBar(Context.Theme)
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(SideMargin, 0f),
        };
        _hints.SetHints(Hints);

        if (FooterNote.Length > 0)
            footer.AddChild(new Label(Context.Theme.Mono, FooterNote, 13f, Context.Theme.TextMuted)
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(SideMargin, 0f),
            });

        footer.AddChild(_hints);
        return footer;
    }

    // The rail: the same six places in every tab, with this screen's tab selected.
    private SectionRail BuildRail()
    {
        var rail = new SectionRail(Context.Theme);
        rail.Add(KitIcon.Home, "Home", Tab == ShellTab.Home, () => GoTo(ShellTab.Home));
        rail.Add(KitIcon.Campaign, "Campaign", Tab == ShellTab.Campaign, () => GoTo(ShellTab.Campaign));
        rail.Add(KitIcon.Operatives, "Online", Tab == ShellTab.Coop, () => GoTo(ShellTab.Coop));
        rail.Add(KitIcon.Settings, "Settings", Tab == ShellTab.Settings, () => GoTo(ShellTab.Settings));
        rail.Add(KitIcon.Operative, "Profile", Tab == ShellTab.Profile, () => GoTo(ShellTab.Profile));
        rail.Add(KitIcon.Extras, "Extras", Tab == ShellTab.Extras, () => GoTo(ShellTab.Extras));
        return rail;
    }

    // The wordmark is the game switcher: it lists the games and, where the editor can be opened,
    // the editor after them.
    protected GameSwitcher BuildGameSwitcher() => BuildTitle(Context.Theme);

    private GameSwitcher BuildTitle(UiTheme theme)
    {
        var editor = Context.Host.CanOpenEditor && !Context.InGame && !Context.Host.TouchScreen;
        int games = Context.Games.Count;
        // If the active title is not among the games, the switcher starts on the first game.
        int current = 0;

        // The editor entry goes after every game, at index games. That way the game indices line
        // up with Context.Games.
        var names = new string[games + (editor ? 1 : 0)];
        if (editor) names[games] = "Editor";
        for (int i = 0; i < games; i++)
        {
            names[i] = ShortName(Context.Games[i].DisplayName);
            if (Context.Games[i].Id == Context.ActiveTitleId)
                current = i;
        }

        var title = new GameSwitcher(
            theme,
            games > 0 ? names[current] : string.Empty,
            names)
        {
            VerticalAlignment = VerticalAlignment.Center,
            TitleSize = 22f,
            CurrentIndex = current,
            ItemDetail = index => index >= 0 && index < Context.Games.Count
                ? Tagline(Context.Games[index].Id, Context.Games[index].DisplayName)
                : index == games && editor ? "MISSIONS AND MODS" : null,
            ItemEnabled = index => (index >= 0 && index < Context.Games.Count && Context.Games[index].IsPlayable)
                || (editor && index == games),
        };
        title.ItemSelected += index =>
        {
            if (editor && index == games)
            {
                // Choosing the editor resets the selection back to the running game, because the
                // editor opens separately and the switcher still stands for that game.
                title.CurrentIndex = current;
                Context.Host.OpenEditor();
                return;
            }

            if (index < 0 || index >= Context.Games.Count)
                return;

            // Choosing the game already running switches nothing and just goes Home.
            if (Context.Games[index].Id == Context.ActiveTitleId)
            {
                GoTo(ShellTab.Home);
                return;
            }

            // When the switch is refused, the selection returns to the running game.
            if (!Context.Host.SwitchTitle(Context.Games[index].Id))
                title.CurrentIndex = current;
        };
        _title = title;
        return title;
    }

    // The part of a game's name before its colon, for the switcher's entries.
    private static string ShortName(string displayName)
    {
        int colon = displayName.IndexOf(':', StringComparison.Ordinal);
        return colon >= 0 ? displayName[..colon].Trim() : displayName;
    }

    // The game switcher's second line: the part of the name after its colon, or else a known
    // tagline for the built-in games.
    private static string Tagline(string id, string displayName)
    {
        int colon = displayName.IndexOf(':', StringComparison.Ordinal);
        if (colon >= 0)
            return displayName[(colon + 1)..].Trim().ToUpperInvariant();

        return id switch
        {
            "igi1" => "I'M GOING IN",
            "igi2" => "COVERT STRIKE",
            _ => string.Empty,
        };
    }

    private static Screen CreateScreen(ShellTab tab, ShellContext context) => tab switch
    {
        ShellTab.Campaign => new CampaignScreen(context),
        ShellTab.Coop => new MultiplayerScreen(context),
        ShellTab.Settings => new SettingsScreen(context),
        ShellTab.Profile => new ProfilesScreen(context),
        ShellTab.Extras => new ExtrasScreen(context),
        _ when !context.InGame => new MainMenuScreen(context),
        _ => new PauseScreen(context),
    };

    // The header and footer background: a horizontal gradient with a hairline along the edge that
    // faces the body.
    private sealed class EdgePanel(bool lineAtBottom) : Panel
    {
        protected override void OnDraw(UiPainter painter)
        {
            Span<UiGradientStop> stops = lineAtBottom
                ?
                [
                    new(0f, UiPalette.InkAt(0.55f)),
                    new(1f, UiPalette.InkAt(0.90f)),
                ]
                :
                [
                    new(0f, UiPalette.InkAt(0.94f)),
                    new(1f, UiPalette.InkAt(0.78f)),
                ];
            painter.FillGradient(Bounds, stops, UiGradientDirection.Horizontal);

            // The hairline is one device pixel thick whatever the scale.
            float thickness = painter.Context.Px(1f);
            painter.FillRect(
                new UiRect(
                    Bounds.X,
                    lineAtBottom ? Bounds.Bottom - thickness : Bounds.Y,
                    Bounds.Width,
                    thickness),
                UiPalette.White(lineAtBottom ? 0.12f : 0.07f));
        }
    }
}

public static class ShellSizes
{
    // Below either compact bound the shell is compact; from WideFromWidth on it is wide.
    public const float CompactBelowWidth = 1100f;
    public const float CompactBelowHeight = 620f;
    public const float WideFromWidth = 1800f;

    public static ShellSize Of(LayoutContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var canvas = Canvas(context);
        // Either dimension alone can make the shell compact, so a short but wide window gets the
        // rail.
        if (canvas.X < CompactBelowWidth || canvas.Y < CompactBelowHeight)
            return ShellSize.Compact;
        return canvas.X >= WideFromWidth ? ShellSize.Wide : ShellSize.Medium;
    }

    public static UiVec2 Canvas(LayoutContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The safe area is divided by the scale, giving a size in layout units that can be
        // compared with the constants above.
        return new UiVec2(context.SafeRect.Width / context.Scale, context.SafeRect.Height / context.Scale);
    }

    // Sets the theme's large tier and its row metrics for the size; re-applied on every build.
    public static void Apply(UiTheme theme, ShellSize size)
    {
        ArgumentNullException.ThrowIfNull(theme);
        bool compact = size == ShellSize.Compact;

        // Apply only ever writes; nothing here resets these values, so the last size applied stays
        // in the shared theme.
        theme.Large = true;
        theme.RowDividers = true;
        theme.BodyTextSize = compact ? 16f : 20f;
        theme.RowHeight = compact ? 56f : 64f;
        theme.RowInset = compact ? 16f : 20f;
        theme.RowHints = UiRowHints.Auto;
    }

    // Whether the theme was last applied for a compact size: Apply writes a body text size of 16
    // there and 20 otherwise, so a panel built deep in a body can read it from the theme.
    public static bool IsCompact(UiTheme theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        // This reads back the body text size that Apply wrote: 16 for compact and 20 otherwise, so
        // 18 splits the two values. If either value changes in Apply, this threshold has to change
        // with it.
        return theme.BodyTextSize < 18f;
    }

    // The body's side inset for each size.
    public static float SideMargin(ShellSize size) => size switch
    {
        ShellSize.Wide => 80f,
        ShellSize.Medium => 56f,
        _ => 16f,
    };
}

// Runs an action once, on the first Dispose.
internal sealed class Unsubscribe(Action action) : IDisposable
{
    private Action? _action = action;

    /// <summary>
    /// Clearing the action makes any later Dispose do nothing. The action is read before it is
    /// cleared, so a Dispose called from inside the action runs it again.
    /// </summary>
    public void Dispose()
    {
        _action?.Invoke();
        _action = null;
    }
}
