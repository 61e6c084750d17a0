/*
 * Builds the multiplayer page afresh from fields on every build: the list of games, the details of
 * the picked game, the host form and the party controls. Because widgets are thrown away each
 * time, all state that must survive lives in fields, and every handler changes a field and then
 * calls Invalidate. BuildContent picks the phone layout or the grid layout and records what it
 * showed. OnUpdate asks for the listing again on a timer and rebuilds when anything it recorded
 * has changed. LeavePlace, OnBuilt, KeyOf and Find carry focus and the list's scroll offset across
 * each rebuild. Joining, hosting and party actions go to ICoopRooms and IPartyPanel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FentaTec.Core.Configuration;
using FentaTec.Core.Graphics;
using FentaTec.Game.Ai;
using FentaTec.Input;
using FentaTec.Game.Config;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.UI.Drawing;
using FentaTec.UI;
using FentaTec.UI.Focus;
using FentaTec.UI.Kit;
using FentaTec.UI.Kit.Widgets;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;
using FentaTec.UI.Widgets;

namespace FentaTec.Frontend.Screens;

/// <summary>
/// Multiplayer: browse the listed games and join one, host a game and set its rules, and keep a
/// party together. Wide and normal screens show the list with the picked game beside it; a phone
/// shows the list full height and opens a picked game as a sheet over it.
/// </summary>
public sealed class MultiplayerScreen : ShellScreen
{
    /// <summary>
    /// Number of grey placeholder rows drawn while the listing is null; it is also passed to each
    /// skeleton as the total count.
    /// </summary>
    private const int SkeletonRows = 7;
    /// <summary>
    /// Compared with the difference of two _clock readings in the row handler. A second press 0.35
    /// s after the first joins the game; one 0.45 s after only selects it.
    /// </summary>
    private const float DoubleClickSeconds = 0.4f;
    private const float PanelGap = 24f;
    private const float ButtonText = 17f;
    /// <summary>
    /// Also used as the alpha passed to UiPalette.White for the thin rules between the list
    /// sections, as well as for button letter spacing.
    /// </summary>
    private const float ButtonTracking = 0.12f;
    /// <summary>
    /// OnUpdate asks for a new listing once _sinceListed reaches this many seconds, but only while
    /// the coop phase is None.
    /// </summary>
    private const float RelistSeconds = 5f;
    /// <summary>
    /// Row Ids are this prefix followed by the game's code. A focused row therefore keeps the same
    /// key across rebuilds, and Find can locate the new row for the same game.
    /// </summary>
    private const string RowIdPrefix = "row:";
    /// <summary>
    /// Id of the party or room code box. _focusNext and Submit use it to refocus the box after a
    /// rebuild and to send Enter to the room join.
    /// </summary>
    private const string PartyCodeId = "party-code";
    /// <summary>
    /// Id shared by the search boxes on both layouts, so focus comes back to the box after each
    /// keystroke triggers a rebuild.
    /// </summary>
    private const string SearchId = "search";
    /// <summary>
    /// Upper bound for the party: the n/8 counts and the number of circles in the party cluster.
    /// </summary>
    private const int PartyPlaces = 8;

    /// <summary>
    /// Code and time of the last row press, used to detect a double press. The code is cleared
    /// after a double press, so a third press starts a new pair.
    /// </summary>
    private string? _clickedCode;
    private float _clickedAt;
    /// <summary>
    /// Sort direction for _sortBy. A heading press flips it when pressed on the current column and
    /// clears it when pressed on a new one.
    /// </summary>
    private bool _descending;
    /// <summary>
    /// Index into Kinds (0 to 5), read by KindShown. The cycling buttons wrap it with a modulo, so
    /// 5 goes back to 0.
    /// </summary>
    private int _kind;
    /// <summary>
    /// The kind shown before the last tab press. It is kept for exactly one build so the new tab
    /// strip can slide from it, then set back to null.
    /// </summary>
    private int? _kindBefore;
    /// <summary>
    /// Index into FilterModes; 0 lets every mode through ModeShown.
    /// </summary>
    private int _modeFilter;
    private bool _hideFull;
    /// <summary>
    /// Code of the picked game. BuildBrowseTab replaces it with the first shown game when the
    /// picked one is no longer shown, and sets it to null on an empty list.
    /// </summary>
    private string? _selectedCode;
    /// <summary>
    /// Whether the phone sheet is open. BuildCompact clears it when the picked game isn't shown or
    /// the Host tab is active, so the sheet doesn't reappear later by itself.
    /// </summary>
    private bool _sheet;
    /// <summary>
    /// Whether the phone search box was opened with its icon. The box also stays while the search
    /// text isn't empty; Back clears both.
    /// </summary>
    private bool _searching;
    private CoopStatus _shown;
    private IReadOnlyList<CoopRoomInfo>? _shownListing;
    private string? _shownError;
    /// <summary>
    /// Seconds since the last listing request. Manual refreshes and OnEnter reset it, so the
    /// automatic ask always comes RelistSeconds after the latest one.
    /// </summary>
    private float _sinceListed;
    /// <summary>
    /// Focus key taken by LeavePlace at the start of a build and resolved by OnBuilt once the new
    /// tree exists.
    /// </summary>
    private string? _keptFocus;
    /// <summary>
    /// 0 shows the Browse tab and 1 the Host tab. ShowContent, the key hints and HandleKeys all
    /// branch on it.
    /// </summary>
    private int _tab;
    private TabStrip? _tabs;
    private UiElement? _browseTab;
    private UiElement? _hostTab;
    /// <summary>
    /// Index into HostModes; HostMode clamps it whenever it is read.
    /// </summary>
    private int _hostMode;
    /// <summary>
    /// Index into the current HostMissions list. That list shrinks for arena modes, so every reader
    /// clamps the index first.
    /// </summary>
    private int _mission;
    /// <summary>
    /// 0 is public and 1 is private, matching Listings; Host sends listed as _listing == 0.
    /// </summary>
    private int _listing;
    /// <summary>
    /// Index into RunsOn. A value of 1 (dedicated) only takes effect where the code also checks
    /// coop.CanHostServer.
    /// </summary>
    private int _runsOn;
    /// <summary>
    /// Root of the current build. KeyOf and OnBuilt search it for controls without Ids.
    /// </summary>
    private UiElement? _page;
    /// <summary>
    /// Scroll view of the current list. LeavePlace reads its offset before the next build replaces
    /// it.
    /// </summary>
    private ScrollView? _listScroll;
    /// <summary>
    /// A focus key forced for the next build. LeavePlace uses it before the focused control's own
    /// key, and then clears it.
    /// </summary>
    private string? _focusNext;
    /// <summary>
    /// _initialFocus is what OnBuilt picked. _focusChosen says whether it came from ChosenFocus
    /// rather than from a kept key; LeavePlace uses both to tell whether the player has moved
    /// focus.
    /// </summary>
    private Control? _initialFocus;
    private bool _focusChosen;
    /// <summary>
    /// Time base for double presses. It only advances in OnUpdate, and only while Coop isn't null.
    /// </summary>
    private float _clock;
    /// <summary>
    /// Text returned by CopyInvite. It switches the invite labels to their copied form and is part
    /// of PartyKey, so setting or clearing it triggers a rebuild.
    /// </summary>
    private string? _copied;
    /// <summary>
    /// Whether the code entry is shown in place of the ENTER CODE button. Joining by code and Back
    /// both close it.
    /// </summary>
    private bool _joiningParty;
    /// <summary>
    /// Id of the party member whose actions show in the note. The self entry used when there is no
    /// party has id -1 and can never be picked.
    /// </summary>
    private int? _picked;

    /// <summary>The kinds of game the list can be narrowed to.</summary>
    private static readonly string[] Kinds = { "ALL", "SERVERS", "ROOMS", "LAN", "SAVED", "RECENT" };

    /// <summary>The modes a filter can pick; the first is any mode.</summary>
    private static readonly string[] FilterModes = { string.Empty, "coop", "tdm", "ffa", "elim", "sd" };
    /// <summary>
    /// Difficulty names. _difficulty indexes into them and the same index is passed to Host as the
    /// difficulty.
    /// </summary>
    private static readonly string[] Difficulties = AiDifficultyNames.All;
    /// <summary>
    /// Indexed by _listing and by the on/off value of friendly fire.
    /// </summary>
    private static readonly string[] Listings = { "Public", "Private" };
    private static readonly string[] OffOn = { "Off", "On" };

    /// <summary>
    /// Where a hosted game runs: in this game, or as a dedicated server on this machine.
    /// </summary>
    private static readonly string[] RunsOn = { "This game", "Dedicated" };
    /// <summary>The revive times, in seconds, a co-op host can pick.</summary>
    private static readonly int[] ReviveChoices = { 3, 5, 10 };
    /// <summary>Extra enemy health per player past the first, in percent.</summary>
    private static readonly int[] ToughnessChoices = { 0, 50, 100, 150 };

    /// <summary>The modes a host can pick, in the order the mode row shows them.</summary>
    private static readonly string[] HostModes = { "coop", "tdm", "ffa", "elim", "sd" };

    /// <summary>The rows shown in the list and the game each one stands for.</summary>
    private readonly Dictionary<ServerRow, CoopRoomInfo> _rows = new();
    /// <summary>
    /// The list starts sorted by ping, lowest first.
    /// </summary>
    private int _sortBy = ServerColumns.Ping;
    private string _search = string.Empty;
    /// <summary>
    /// -1 means not yet taken from the profile. BuildCoopRules fills it in on first use, and
    /// HostSummary and Host read the profile while it is still -1.
    /// </summary>
    private int _difficulty = -1;
    /// <summary>
    /// Text of the code box, kept so the box and its buttons come back as they were after a
    /// rebuild.
    /// </summary>
    private string _partyCode = string.Empty;
    /// <summary>
    /// PartyKey as of the last build. OnUpdate compares against it to notice party changes.
    /// </summary>
    private string _shownParty = string.Empty;

    public MultiplayerScreen(ShellContext context)
        : base(context) { }

    protected override ShellTab Tab => ShellTab.Coop;

    /// <summary>
    /// The Host tab's option rows take left and right to change values, so its hints add Adjust and
    /// a Tab hint for going back to Browse.
    /// </summary>
    protected override IReadOnlyList<KeyHint> Hints => _tab != 0
        ? new[] { new KeyHint("↑ ↓", "Select"), new KeyHint("← →", "Adjust"), new KeyHint("Tab", "Browse"), new KeyHint("Esc", "Back") }
        : new[] { new KeyHint("↑ ↓", "Select"), new KeyHint("Esc", "Back"), };

    /// <summary>
    /// Null when the host offers no co-op rooms. BuildContent then shows only the missing-library
    /// message, and OnUpdate and HandleInput skip their own work.
    /// </summary>
    private ICoopRooms? Coop => Context.Host.Coop;

    protected override UiElement BuildContent(LayoutContext context)
    {
        var theme = Context.Theme;
        // Must run before the fields below are cleared: it reads the old focus, the old
        // _initialFocus and the old _listScroll offset.
        var (focusNext, scrollTo) = LeavePlace();
        _keptFocus = focusNext;
        // References from the previous tree are dropped here; the builders below set them again.
        // Clearing _rows keeps rows that are no longer shown from being looked up.
        _page = null;
        _listScroll = null;
        _tabs = null;
        _rows.Clear();

        var coop = Coop;
        if (coop is null)
        {
            var column = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 16f,
                Margin = new Thickness(SideMargin, 56f),
            };
            column.AddChild(new SectionTitle(theme, "Together", "Multiplayer") { HorizontalAlignment = HorizontalAlignment.Left });
            column.AddChild(Body(theme, "Multiplayer needs this build's WebRTC library, which isn't beside the game.", theme.TextMuted));
            return column;
        }

        // Snapshots of what this build showed. OnUpdate compares the live status, listing, listing
        // error and party key against them and rebuilds only when one has moved.
        _shown = coop.Status;
        _shownListing = coop.Listing;
        _shownError = coop.ListingError;
        _shownParty = PartyKey;

        // The phone layout replaces the whole grid below; the scroll offset is restored in the
        // same way on both layouts.
        if (Size == ShellSize.Compact)
        {
            var phone = BuildCompact(theme, coop);
            // The ScrollView is new, so the offset read by LeavePlace is applied only after
            // BuildCompact has set _listScroll.
            if (scrollTo is { } phoneStayed)
            {
                _listScroll?.RestoreOffset(phoneStayed);
            }

            _page = phone;
            return phone;
        }

        var wide = Size == ShellSize.Wide;
        // Three rows: the header, the optional notes (an Auto row that stays empty when BuildNotes
        // returns null), and the tab content filling the rest.
        var page = new Grid
        {
            RowSpacing = 0f,
            Margin = new Thickness(SideMargin, wide ? 32f : 26f, SideMargin, wide ? 32f : 20f),
        };
        page.ColumnDefinitions.Add(GridLength.Star);
        page.RowDefinitions.Add(GridLength.Auto);
        page.RowDefinitions.Add(GridLength.Auto);
        page.RowDefinitions.Add(GridLength.Star);
        page.Add(BuildHeader(theme, coop), 0, 0);
        var notes = BuildNotes(theme, coop);
        if (notes is not null)
        {
            page.Add(notes, 1, 0);
        }

        // Both tabs occupy the same cell, and ShowContent collapses the one not chosen, so
        // switching tabs needs no rebuild.
        _browseTab = BuildBrowseTab(theme, coop);
        _hostTab = BuildHostTab(theme, coop);
        page.Add(_browseTab, 2, 0);
        page.Add(_hostTab, 2, 0);
        ShowContent();

        if (scrollTo is { } stayed)
        {
            _listScroll?.RestoreOffset(stayed);
        }

        _page = page;
        return page;
    }

    protected override void OnEnter()
    {
        // Restarting the timer here pairs with the request below, so the next automatic ask comes
        // a full RelistSeconds after entering the screen.
        _sinceListed = 0f;
        Coop?.RefreshListing();
    }

    protected override void OnExit()
    {
        // Forgets the copied note and the picked member, so coming back doesn't show them out of
        // date.
        _copied = null;
        _picked = null;
    }

    protected override void OnUpdate(float elapsedSeconds)
    {
        var coop = Coop;
        if (coop is null)
        {
            return;
        }

        _clock += elapsedSeconds;

        // Without this the page holds the first list it had and needs a fresh screen to find a game
        // since started. Asked again every few seconds, only while nothing is joined or set up.
        _sinceListed += elapsedSeconds;
        if (coop.Status.Phase == CoopPhase.None && _sinceListed >= RelistSeconds)
        {
            _sinceListed = 0f;
            coop.RefreshListing();
        }

        // The listing is compared by reference, so any new list object from the service triggers a
        // rebuild, even one with the same games in it.
        if (coop.Status != _shown || !ReferenceEquals(coop.Listing, _shownListing) || coop.ListingError != _shownError || PartyKey != _shownParty)
        {
            Invalidate();
        }
    }

    private Grid BuildHeader(UiTheme theme, ICoopRooms coop)
    {
        // Four columns: the title, the tabs, a star column that pushes the next one right, and the
        // party cluster.
        var header = new Grid { ColumnSpacing = Size == ShellSize.Wide ? 32f : PanelGap, Margin = new Thickness(0f, 0f, 0f, Size == ShellSize.Wide ? PanelGap : 21f) };
        header.RowDefinitions.Add(GridLength.Auto);
        header.ColumnDefinitions.Add(GridLength.Auto);
        header.ColumnDefinitions.Add(GridLength.Auto);
        header.ColumnDefinitions.Add(GridLength.Star);
        header.ColumnDefinitions.Add(GridLength.Auto);
        header.Add(new SectionTitle(theme, "Together", "Multiplayer") { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom }, 0, 0);
        // Zero while the listing is still null; this count appears under the Browse tab.
        var games = coop.Listing?.Count ?? 0;
        var tabs = new TabStrip(theme, new[] { "Browse", "Host" })
        {
            Notes = new[] { games.ToString(CultureInfo.InvariantCulture), string.Empty },
            SegmentHeight = 36f,
            TabPadding = 18f,
            TextSize = ButtonText,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        tabs.SelectedIndex = _tab;
        // Switches tabs in place, without Invalidate: it flips the visibility of the tabs, asks
        // for a new layout, has focus checked again, and refreshes the key hints for the new tab.
        tabs.SelectionChanged += index =>
        {
            _tab = index;
            ShowContent();
            RequestLayout();
            Focus?.Validate();
            RefreshHints();
        };
        _tabs = tabs;
        header.Add(tabs, 0, 1);
        var parties = Parties;
        if (parties is not null)
        {
            var cluster = BuildPartyCluster(theme, parties);
            cluster.HorizontalAlignment = HorizontalAlignment.Right;
            cluster.VerticalAlignment = VerticalAlignment.Bottom;
            header.Add(cluster, 0, 3);
        }

        return header;
    }

    private StackPanel BuildQuickActions(UiTheme theme, ICoopRooms coop)
    {
        // Returns the action row alone, or, when a last played game is known, the row followed by
        // a muted line about it.
        var rows = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 8f,
        };
        var actions = new Grid { ColumnSpacing = 12f };
        actions.RowDefinitions.Add(GridLength.Auto);
        actions.ColumnDefinitions.Add(GridLength.Star);

        // The F key hint is hidden on touch screens; HandleKeys handles F on the Browse tab
        // whatever the screen type.
        var quickPlay = new Button(theme, "QUICK PLAY")
        {
            Accent = ButtonAccent.Secondary,
            Key = Context.Host.TouchScreen ? string.Empty : "F",
            LeadingGlyph = Glyph(KitIcon.Play),
            GlyphSize = 16f,
            TextSize = ButtonText,
            Tracking = ButtonTracking,
            Padding = new Thickness(12f, 0f),
            Height = 44f,
            Tooltip = "Join the best open game listed: near, with people in it, room for you.",
        };
        quickPlay.Activated += _ => coop.QuickPlay();
        actions.Add(quickPlay, 0, 0);

        var lastPlayed = coop.LastPlayed;
        if (lastPlayed is not null)
        {
            // A second star column is added only with RECONNECT, so QUICK PLAY alone fills the
            // whole width.
            actions.ColumnDefinitions.Add(GridLength.Star);
            var join = new Button(theme, "RECONNECT")
            {
                Accent = ButtonAccent.Secondary,
                LeadingGlyph = Glyph(KitIcon.Reconnect),
                GlyphSize = 18f,
                TextSize = ButtonText,
                Tracking = ButtonTracking,
                Padding = new Thickness(12f, 0f),
                Height = 44f,
                Tooltip = "Join " + lastPlayed + " again, where you last played.",
            };
            join.Activated += _ => coop.Reconnect();
            actions.Add(join, 0, 1);
            rows.AddChild(actions);

            // Ago is only used when the time of the last game is known. For example, a game 90
            // minutes ago gives "Reconnect: name · 1h ago".
            var detail = coop.LastPlayedAt is { } when ? "Reconnect: " + lastPlayed + " · " + Ago(when) : "Reconnect: " + lastPlayed;
            // Fit shortens the line to the side column's width, less 4, in 13-pixel mono.
            rows.AddChild(new Label(theme.Mono, ServerRow.Fit(detail, theme.Mono, 13f, SideWidth - 4f), 13f, theme.TextMuted)
            {
                Margin = new Thickness(2f, 0f, 0f, 0f),
            });
            return rows;
        }

        rows.AddChild(actions);
        return rows;
    }

    /// <summary>
    /// Adapts a kit icon to the drawing delegate that buttons take for their glyphs.
    /// </summary>
    private static Action<UiPainter, UiVec2, float, Bgra32> Glyph(KitIcon icon) =>
        (painter, centre, size, ink) => KitIcons.Draw(painter, icon, centre, size, ink);

    private void ShowContent()
    {
        // Does nothing until both tabs have been built; the tab strip handlers can run before
        // that.
        if (_browseTab is null || _hostTab is null)
        {
            return;
        }

        _browseTab.Visibility = _tab == 0 ? Visibility.Visible : Visibility.Collapsed;
        _hostTab.Visibility = _tab == 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SwitchTab(int index)
    {
        // Does nothing when no tab strip has been built. Otherwise it sets the strip's index and
        // moves focus onto the strip.
        if (_tabs is not { } tabs)
        {
            return;
        }

        tabs.SelectedIndex = index;
        Focus?.Focus(tabs);
    }

    private StackPanel? BuildNotes(UiTheme theme, ICoopRooms coop)
    {
        // The negative top margin pulls the notes up toward the header.
        var notes = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 8f,
            Margin = new Thickness(0f, -8f, 0f, 16f),
        };
        var status = BuildStatus(theme, coop.Status);
        if (status is not null)
        {
            notes.AddChild(status);
        }

        var parties = Parties;
        if (parties is not null)
        {
            var party = BuildPartyNote(theme, parties);
            if (party is not null)
            {
                notes.AddChild(party);
            }
        }

        // Returning null leaves the page's Auto notes row empty instead of holding an empty panel.
        return notes.Children.Count > 0 ? notes : null;
    }

    /// <summary>
    /// Where you are: nothing while idle, the connecting, hosting or playing line with what is known
    /// of the game and a button to leave, or why playing together failed.
    /// </summary>
    private StackPanel? BuildStatus(UiTheme theme, CoopStatus status)
    {
        // Idle shows nothing, so BuildNotes can drop the whole row.
        if (status.Phase == CoopPhase.None)
        {
            return null;
        }

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 18f,
        };
        // Playing while hosting has to be checked before plain Playing. Every phase other than
        // these three falls to the default and is shown as a failure with status.Error.
        switch (status.Phase)
        {
            case CoopPhase.Playing when status.Hosting:
                row.AddChild(new Label(theme.Heading, "HOSTING ROOM", 14f, theme.Accent) { VerticalAlignment = VerticalAlignment.Center });
                row.AddChild(new Label(theme.Heading, status.Code ?? string.Empty, 30f, theme.TextBright) { VerticalAlignment = VerticalAlignment.Center });
                row.AddChild(new Label(theme.Body, "Friends join with this code, on the desktop or at play.example.", 16f, theme.TextSecondary) { VerticalAlignment = VerticalAlignment.Center });
                break;
            case CoopPhase.Playing:
                row.AddChild(StatusText(theme, status.Code is not null ? "In room " + status.Code + "." : "On a server.", UiPalette.TextBody));
                break;
            case CoopPhase.Connecting:
                row.AddChild(StatusText(theme, status.Hosting ? "Opening a room…" : status.Code is not null ? "Finding room " + status.Code + "…" : "Reaching the server…", UiPalette.TextBody));
                break;
            default:
                row.AddChild(StatusText(theme, "Couldn't play together: " + status.Error + ".", theme.Danger));
                break;
        }

        // The leave button only appears while connecting or playing, never on a failure line.
        if (status.Phase is CoopPhase.Connecting or CoopPhase.Playing)
        {
            var leave = new Button(theme, "LEAVE")
            {
                Accent = ButtonAccent.Secondary,
                TextSize = 15f,
                Tracking = ButtonTracking,
                Padding = new Thickness(16f, 0f),
                Height = 40f,
                VerticalAlignment = VerticalAlignment.Center,
            };
            leave.Activated += _ => Coop?.Leave();
            row.AddChild(leave);
        }

        return row;
    }

    /// <summary>How long ago a date was, in the words a player reads.</summary>
    private static string Ago(DateTimeOffset at)
    {
        // Times in the future give a negative age, which counts as "just now". For example, 90
        // minutes gives "1h ago", 30 hours "1 day ago" and 50 hours "2 days ago"; every value is
        // cut down to a whole number.
        var age = DateTimeOffset.UtcNow - at;
        return age.TotalMinutes < 1d ? "just now"
            : age.TotalHours < 1d ? string.Create(CultureInfo.InvariantCulture, $"{(int)age.TotalMinutes}m ago")
            : age.TotalDays < 1d ? string.Create(CultureInfo.InvariantCulture, $"{(int)age.TotalHours}h ago")
            : (int)age.TotalDays == 1 ? "1 day ago" : string.Create(CultureInfo.InvariantCulture, $"{(int)age.TotalDays} days ago");
    }

    private static Label StatusText(UiTheme theme, string text, Bgra32 colour, float size = 16f) =>
        new(theme.Body, text, size, colour) { VerticalAlignment = VerticalAlignment.Center };

    private static Label Body(UiTheme theme, string text, Bgra32 colour, float size = 16f) => new(theme.Body, text, size, colour)
    {
        Wrap = true,
        Margin = new Thickness(0f, 2f, 0f, 2f),
    };

    private static GlassPanel Panel(UiTheme theme, UiElement content, bool side = false, Thickness? padding = null)
    {
        // The phone tint (alpha 235) is nearly solid, while the larger layouts use 199 and let
        // more of the background through.
        var card = new GlassPanel(theme) { Padding = padding ?? new Thickness(0f) };
        card.Tint = Bgra32.FromRgba(12, 14, 15, ShellSizes.IsCompact(theme) ? (byte)235 : (byte)199);
        card.Border = UiPalette.White(0.12f);
        card.VerticalAlignment = VerticalAlignment.Top;
        card.AddChild(content);
        return card;
    }

    /// <summary>The title above a group of settings.</summary>
    private static GroupHeader GroupTitle(UiTheme theme, string title, Thickness margin) => new(theme, title) { Margin = margin };

    /// <summary>
    /// The backdrop under the phone sheet: not focusable, as large as the space it is given, and
    /// painted with 60 percent ink. BuildSheet closes the sheet when it is activated.
    /// </summary>
    private sealed class Dimmer : Control
    {
        public Dimmer(UiTheme theme)
            : base(theme) { }

        protected override bool IsFocusable => false;

        protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) => available;

        protected override void OnDraw(UiPainter painter) =>
            painter.FillRect(Bounds, UiPalette.InkAt(0.6f), UiBlend.Alpha);
    }

    /// <summary>
    /// The browse page: the game list, and beside it the quick actions above the picked game. The
    /// picked game stays picked while it is listed, else the first one shown is.
    /// </summary>
    private Grid BuildBrowseTab(UiTheme theme, ICoopRooms coop)
    {
        // Data flow: the listing goes through Passing (mode, search, hide full), then the kind
        // filter, then Order. Passing is also handed on so the filter bar can count games per
        // kind.
        var all = coop.Listing;
        var passing = Passing(all);
        var rooms = Order(passing.Where(r => KindShown(r, _kind)).ToList());
        // Keeps the picked game while it is still shown, otherwise falls back to the first shown
        // game. The choice is written back so rows and focus use the same code.
        var selected = rooms.FirstOrDefault(r => r.Code == _selectedCode) ?? rooms.FirstOrDefault();
        _selectedCode = selected?.Code;

        // The list takes the remaining width; the side column is fixed at SideWidth.
        var page = new Grid
        {
            ColumnSpacing = PanelGap,
            RowDefinitions = { GridLength.Star },
            ColumnDefinitions = { GridLength.Star, GridLength.Absolute(SideWidth) },
        };
        page.Add(BuildList(theme, coop, all, passing, rooms), 0, 0);

        var right = new Grid { RowSpacing = 12f };
        right.ColumnDefinitions.Add(GridLength.Star);
        right.RowDefinitions.Add(GridLength.Auto);
        right.RowDefinitions.Add(GridLength.Star);
        right.Add(BuildQuickActions(theme, coop), 0, 0);
        var detail = BuildDetail(theme, coop, selected);
        detail.VerticalAlignment = VerticalAlignment.Stretch;
        right.Add(detail, 1, 0);
        page.Add(right, 0, 1);
        return page;
    }

    private GlassPanel BuildList(UiTheme theme, ICoopRooms coop, IReadOnlyList<CoopRoomInfo>? all, List<CoopRoomInfo> passing, List<CoopRoomInfo> shown)
    {
        // Rows from top to bottom: filters, rule, column titles, rule, the scrolling rows (star),
        // and the host strip.
        var list = new Grid();
        list.ColumnDefinitions.Add(GridLength.Star);
        list.RowDefinitions.Add(GridLength.Auto);
        list.RowDefinitions.Add(GridLength.Auto);
        list.RowDefinitions.Add(GridLength.Auto);
        list.RowDefinitions.Add(GridLength.Auto);
        list.RowDefinitions.Add(GridLength.Star);
        list.RowDefinitions.Add(GridLength.Auto);
        list.Add(BuildFilters(theme, coop, passing, shown.Count, all?.Count ?? 0), 0, 0);
        list.Add(new Rule { Orientation = Orientation.Horizontal, Length = 0f, Color = UiPalette.White(ButtonTracking) }, 1, 0);
        list.Add(BuildColumns(theme), 2, 0);
        list.Add(new Rule { Orientation = Orientation.Horizontal, Length = 0f, Color = UiPalette.White(ButtonTracking) }, 3, 0);
        // Cleared again so that only rows built by this list map to games.
        _rows.Clear();
        var rows = new StackPanel { Orientation = Orientation.Vertical };
        // A null listing means no answer has arrived yet, so skeleton rows fill the list instead
        // of a message.
        if (all is null)
        {
            // Placeholder rows until the first listing has answered.
            for (var index = 0; index < SkeletonRows; index++)
            {
                rows.AddChild(new ServerRowSkeleton(index, SkeletonRows));
            }
        }

        // The message depends on the state: with a listing error and nothing shown, the error;
        // with no games listed, the host prompt; with games listed but none shown, the filter
        // note; with a null listing, no message.
        var notGot = all is not null
            ? coop.ListingError is { } listingError && shown.Count == 0 ? "Couldn't list servers: " + listingError + "." : shown.Count == 0 ? all.Count == 0 ? "No games are open right now. Host one, and it shows here for everyone." : "No games match these filters." : null
            : null;
        if (notGot is not null)
        {
            var slot = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 10f,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(PanelGap, 72f, PanelGap, 56f),
            };
            // The big heading uses the same three cases. A failure counts only once a listing
            // exists, and slot is only built when notGot has text.
            var failed = coop.ListingError is not null && all is not null;
            slot.AddChild(new Label(theme.Display, (failed ? "No answer" : all is not null && all.Count == 0 ? "No games open" : "Nothing matches").ToUpperInvariant(), 34f, failed ? theme.Danger : theme.Text) { HorizontalAlignment = HorizontalAlignment.Center });
            slot.AddChild(new Label(theme.Body, notGot, ButtonText, theme.TextSecondary) { HorizontalAlignment = HorizontalAlignment.Center });
            rows.AddChild(slot);
        }

        foreach (var room in shown)
        {
            rows.AddChild(BuildRow(theme, room));
        }

        // A new ScrollView is made on each build. BuildContent restores the previous offset on it
        // through _listScroll.
        var scroll = new ScrollView(theme);
        scroll.SetContent(rows);
        _listScroll = scroll;
        list.Add(scroll, 4, 0);
        list.Add(BuildHostCard(theme), 5, 0);
        return Panel(theme, list);
    }

    private StackPanel BuildFilters(UiTheme theme, ICoopRooms coop, List<CoopRoomInfo> passing, int shown, int heard)
    {
        // compact is true on the wide layout. There the kinds appear as a tab strip with counts
        // and a "shown of heard" tally; on the normal layout a single SHOW button cycles through
        // them.
        var compact = Size == ShellSize.Wide;
        var column = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 16f,
            Margin = new Thickness(16f),
        };
        // The R key hint is hidden on touch screens, as with QUICK PLAY.
        var refresh = new Button(theme, string.Empty)
        {
            Accent = ButtonAccent.Secondary,
            Key = Context.Host.TouchScreen ? string.Empty : "R",
            LeadingGlyph = Glyph(KitIcon.Refresh),
            GlyphSize = 18f,
            Padding = new Thickness(12f, 0f),
            Height = 44f,
            VerticalAlignment = VerticalAlignment.Center,
            Tooltip = "Ask for the list again. It is asked for by itself every few seconds.",
        };
        refresh.Activated += _ => Refresh(coop);
        var filters = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12f, VerticalAlignment = VerticalAlignment.Center };
        if (!compact)
        {
            // The count on the button is for the current kind, after the other filters, before
            // sorting.
            var showing = passing.Count(r => KindShown(r, _kind));
            var show = new Button(theme, string.Create(CultureInfo.InvariantCulture, $"SHOW: {Kinds[_kind]} {showing}"))
            {
                Accent = ButtonAccent.Secondary,
                TrailingGlyph = ChevronDown,
                GlyphSize = 12f,
                TextSize = ButtonText,
                Tracking = ButtonTracking,
                Padding = new Thickness(20f, 0f),
                Height = 44f,
                Tooltip = "Which kind of game the list shows: press for the next.",
            };
            // Each press moves to the next kind, wrapping from RECENT back to ALL, and rebuilds.
            show.Activated += _ => { _kind = (_kind + 1) % Kinds.Length; Invalidate(); };
            filters.AddChild(show);
        }

        var search = new TextBox(theme)
        {
            Id = SearchId,
            Placeholder = compact ? "Search name or map" : "Search",
            MaxLength = 32,
            Width = compact ? 250f : 190f,
            Height = 44f,
            LeadingGlyph = Glyph(KitIcon.Search),
            VerticalAlignment = VerticalAlignment.Center,
            Tooltip = "Show only the games whose name or map has this in it.",
        };
        search.Text = _search;
        // Every keystroke rebuilds the page. Setting _focusNext makes LeavePlace return the search
        // Id, so the new box gets focus again.
        search.TextChanged += text => { _search = text; _focusNext = SearchId; Invalidate(); };
        filters.AddChild(search);
        // Index 0 holds the empty string in FilterModes, so it is labelled ANY instead of being
        // passed to GameModes.Title.
        var mode = _modeFilter == 0 ? "ANY" : GameModes.Title(FilterModes[_modeFilter]).ToUpperInvariant();
        var modeButton = new Button(theme, "MODE: " + mode)
        {
            Accent = ButtonAccent.Secondary,
            TrailingGlyph = ChevronDown,
            GlyphSize = 12f,
            TextSize = ButtonText,
            Tracking = ButtonTracking,
            Padding = new Thickness(20f, 0f),
            Height = 44f,
            Tooltip = "Which mode the list shows: press for the next.",
        };
        modeButton.Activated += _ => { _modeFilter = (_modeFilter + 1) % FilterModes.Length; Invalidate(); };
        filters.AddChild(modeButton);
        var hide = new CheckChip(theme, "Hide full") { Checked = _hideFull, Tooltip = "Whether games with no room left show." };
        hide.Activated += _ => { _hideFull = !_hideFull; Invalidate(); };
        filters.AddChild(hide);
        // Strip columns: the kind control, a star gap, the shown-of-heard count (wide only) and
        // refresh at the far right.
        var strip = new Grid { ColumnSpacing = 12f };
        strip.RowDefinitions.Add(GridLength.Auto);
        strip.ColumnDefinitions.Add(GridLength.Auto);
        strip.ColumnDefinitions.Add(GridLength.Star);
        strip.ColumnDefinitions.Add(GridLength.Auto);
        strip.ColumnDefinitions.Add(GridLength.Auto);
        if (!compact)
        {
            strip.Add(filters, 0, 0);
            strip.Add(refresh, 0, 3);
            column.AddChild(strip);
        }
        else
        {
            // Each tab's note counts the passing games of that kind. For example, with 10 passing
            // games of which 3 are LAN, the LAN tab shows 3.
            var tabs = new TabStrip(theme, Kinds)
            {
                Notes = [.. Enumerable.Range(0, Kinds.Length).Select(kind => passing.Count(r => KindShown(r, kind)).ToString(CultureInfo.InvariantCulture))],
                SegmentHeight = 36f,
                TabPadding = 18f,
                TextSize = ButtonText,
                VerticalAlignment = VerticalAlignment.Center,
            };
            tabs.SelectedIndex = _kind;
            // The previous kind is used for one slide animation and then forgotten, so later
            // rebuilds don't slide again.
            var before = _kindBefore;
            if (before is { } was)
            {
                tabs.SlideFrom(was);
                _kindBefore = null;
            }

            tabs.SelectionChanged += index =>
            {
                // The old kind is saved before it is replaced, and the next build slides from it.
                _kindBefore = _kind;
                _kind = index;
                Invalidate();
            };
            strip.Add(tabs, 0, 0);
            // shown counts the games after every filter; heard counts every listed game.
            strip.Add(new Label(theme.Mono, string.Create(CultureInfo.InvariantCulture, $"{shown} of {heard}"), 14f, theme.TextSecondary) { VerticalAlignment = VerticalAlignment.Center }, 0, 2);
            strip.Add(refresh, 0, 3);
            column.AddChild(strip);
            column.AddChild(filters);
        }

        return column;
    }

    /// <summary>The downward chevron drawn on buttons that cycle through choices.</summary>
    private static void ChevronDown(UiPainter painter, UiVec2 centre, float size, Bgra32 ink) =>
        painter.DrawChevron(centre, size, UiDirection.Down, MathF.Max(1f, size * 0.16f), ink);

    /// <summary>
    /// The titles above the rows; pressing one orders the list by it, and pressing it again turns the
    /// order round.
    /// </summary>
    private Grid BuildColumns(UiTheme theme)
    {
        // Same wide-layout flag as in BuildFilters; it chooses the wide column widths.
        var compact = Size == ShellSize.Wide;
        var titles = new Grid { ColumnSpacing = 16f, Margin = new Thickness(8f, 0f, 16f, 0f) };
        titles.RowDefinitions.Add(GridLength.Auto);
        // A fixed 32-pixel column comes before the headings; each heading goes one column further
        // right.
        titles.ColumnDefinitions.Add(GridLength.Absolute(32f));
        for (var across = 0; across < ServerColumns.Across.Length; across++)
        {
            var column = ServerColumns.Across[across];
            var width = ServerColumns.Width(column, compact);
            // A width of zero or less makes the column a star column that takes the remaining
            // width.
            titles.ColumnDefinitions.Add(width > 0f ? GridLength.Absolute(width) : GridLength.Star);
            var ordered = column == _sortBy;
            var numeric = column == ServerColumns.Ping;
            // Order is -1 for descending, 1 for ascending and 0 for columns that aren't sorted.
            // Only the ping column is right-aligned.
            var heading = new SortHeading(theme, ServerColumns.Headings[column])
            {
                Order = ordered ? _descending ? -1 : 1 : 0,
                AlignRight = numeric,
                HorizontalAlignment = numeric ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
                Tooltip = ordered ? _descending ? "Ordered by this, highest first: press for lowest first." : "Ordered by this, lowest first: press for highest first." : "Order the list by this.",
            };
            heading.Activated += _ =>
            {
                // Pressing the sorted column flips the direction; pressing another column sorts it
                // ascending. For example, ping ascending, press ping for descending, press Players
                // for Players ascending.
                _descending = _sortBy == column && !_descending;
                _sortBy = column;
                Invalidate();
            };
            titles.Add(heading, 0, across + 1);
        }

        return titles;
    }

    /// <summary>
    /// A game's line, marked with why it can't be joined where it can't.
    /// </summary>
    private ServerRow BuildRow(UiTheme theme, CoopRoomInfo room)
    {
        var code = room.Code;
        // The reasons are checked in order: not answering, then another version, then full. A
        // password is not a reason; it only sets Locked and the tooltip.
        var row = new ServerRow(theme, LineOf(room))
        {
            Id = RowIdPrefix + code,
            Selected = code == _selectedCode,
            Saved = room.Favourite,
            Locked = room.Passworded,
            Wide = Size == ShellSize.Wide,
            Unjoinable = !room.Compatible || !room.Reachable,
            Reason = !room.Reachable ? "NOT RESPONDING"
                : !room.Compatible ? "OTHER VERSION OF THE GAME"
                : room.Players >= room.MaxPlayers ? "FULL" : string.Empty,
            ReasonIsFailure = !room.Reachable,
            Tooltip = !room.Reachable ? "This server is listed but isn't answering, so it can't be joined from here."
                : !room.Compatible ? "This server runs another version of the game."
                : room.Players >= room.MaxPlayers ? "This game is full."
                : room.Passworded ? "This game asks for a password. Double-click or ENTER joins it."
                : "Double-click or ENTER joins it.",
        };
        // Lets keyboard handling and ChosenFocus map a focused row widget back to its game.
        _rows[row] = room;

        row.Activated += _ =>
        {
            // On a phone a tap never joins; it picks the game and opens the sheet, and the join
            // button is in the sheet.
            if (Size == ShellSize.Compact)
            {
                _selectedCode = code;
                _sheet = true;
                Invalidate();
                return;
            }

            // Two presses on one row within DoubleClickSeconds is a double click: the second press is
            // the one that decides, so a joinable game is joined then and the first press selects.
            // On a game that can't be joined the second press selects instead.
            var joins = code == _clickedCode && _clock - _clickedAt <= DoubleClickSeconds;
            // Trace: press game A at _clock 10.0 and it is selected, with A remembered. Press A
            // again at 10.3 and joins becomes true, the remembered code is cleared, and A is
            // joined if it can be.
            _clickedCode = joins ? null : code;
            _clickedAt = _clock;
            if (joins && Joinable(room))
            {
                Coop?.Join(code);
                return;
            }

            // A press that doesn't join selects. Select skips the rebuild when the game is already
            // picked.
            Select(code);
        };
        return row;
    }

    private void Select(string code)
    {
        // Skipping the rebuild for the same code keeps arrow moves and repeated presses from
        // rebuilding the page for nothing.
        if (code == _selectedCode)
        {
            return;
        }

        _selectedCode = code;
        Invalidate();
    }

    /// <summary>
    /// Whether the game has a seat for you: it runs this version, it answers, and it isn't full.
    /// </summary>
    private static bool Joinable(CoopRoomInfo room) => room.Compatible && room.Reachable && room.Players < room.MaxPlayers;

    /// <summary>Asks for the list again and restarts the wait before the next automatic ask.</summary>
    private void Refresh(ICoopRooms coop)
    {
        _sinceListed = 0f;
        coop.RefreshListing();
    }

    /// <summary>
    /// The strip under the list that leads to hosting a game.
    /// </summary>
    private Grid BuildHostCard(UiTheme theme)
    {
        var card = new Grid
        {
            ColumnSpacing = 16f,
            RowDefinitions = { GridLength.Auto, GridLength.Auto },
            ColumnDefinitions = { GridLength.Star, GridLength.Auto },
        };
        // The rule spans both columns of the first row; the prompt and the button share the second
        // row.
        card.Add(new Rule { Orientation = Orientation.Horizontal, Length = 0f, Color = UiPalette.White(ButtonTracking) }, 0, 0, 1, 2);
        card.Add(new Label(theme.Body, "Nothing you like? Host your own game. Your party comes with you.", ButtonText, theme.TextSecondary) { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(PanelGap, 16f, 0f, 16f) }, 1, 0);
        var host = new Button(theme, "HOST A GAME")
        {
            Accent = ButtonAccent.Secondary,
            Key = Context.Host.TouchScreen ? string.Empty : "Tab",
            TrailingGlyph = Glyph(KitIcon.Forward),
            GlyphSize = 16f,
            TextSize = ButtonText,
            Tracking = ButtonTracking,
            Padding = new Thickness(20f, 0f),
            Height = 44f,
            Margin = new Thickness(0f, 16f, PanelGap, 16f),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Goes through SwitchTab, so the tab strip also takes focus.
        host.Activated += _ => SwitchTab(1);
        card.Add(host, 1, 1);
        return card;
    }

    /// <summary>
    /// The kind is LAN first, then SERVER for dedicated, then ROOM. The last field is the
    /// uppercased region when there is one, empty for LAN or dedicated, and otherwise "password" or
    /// "P2P".
    /// </summary>
    private ServerLine LineOf(CoopRoomInfo room) => new(
        room.Name,
        room.Lan ? "LAN" : room.Dedicated ? "SERVER" : "ROOM",
        room.Mode,
        room.Mode.Length > 0 ? GameModes.Title(room.Mode) : "—",
        MapName(room.MissionId),
        room.Players,
        room.MaxPlayers,
        room.PingMs,
        room.Region.Length > 0 ? room.Region.ToUpperInvariant() : room.Lan || room.Dedicated ? string.Empty : room.Passworded ? "password" : "P2P");

    private string MapName(int missionId)
    {
        // Looks the mission up by Id. An unknown id 12 gives "Mission 12".
        var mission = Context.Missions.FirstOrDefault(m => m.Id == missionId);
        return mission?.Name ?? "Mission " + missionId.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Kind indices match Kinds: 1 dedicated servers, 2 rooms that are neither dedicated nor LAN, 3
    /// LAN, 4 saved, 5 recent. Index 0, and any other value, shows everything.
    /// </summary>
    private static bool KindShown(CoopRoomInfo room, int kind) => kind switch
    {
        1 => room.Dedicated,
        2 => !room.Dedicated && !room.Lan,
        3 => room.Lan,
        4 => room.Favourite,
        5 => room.Recent,
        _ => true,
    };

    /// <summary>Every game passing the filters.</summary>
    private List<CoopRoomInfo> Passing(IReadOnlyList<CoopRoomInfo>? all)
    {
        // A null listing gives an empty list. Hide full keeps only games with Players below
        // MaxPlayers.
        return all is null ? [] : all.Where(r => ModeShown(r) && Searched(r) && (!_hideFull || r.Players < r.MaxPlayers)).ToList();
    }

    /// <summary>Whether a game's name or its map's name has the search text in it.</summary>
    private bool Searched(CoopRoomInfo room) => _search.Length == 0
        || room.Name.Contains(_search.Trim(), StringComparison.OrdinalIgnoreCase)
        || MapName(room.MissionId).Contains(_search.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Mode tags are compared without regard to case against the filter's tag.
    /// </summary>
    private bool ModeShown(CoopRoomInfo room) => _modeFilter == 0 || string.Equals(room.Mode, FilterModes[_modeFilter], StringComparison.OrdinalIgnoreCase);

    private List<CoopRoomInfo> Order(List<CoopRoomInfo> lines)
    {
        // The map column sorts by mission id, not by map name. Unknown pings count as
        // int.MaxValue, so they come last when ascending and first when descending.
        var key = _sortBy switch
        {
            ServerColumns.Mode => (Func<CoopRoomInfo, IComparable>)(r => GameModes.Title(r.Mode)),
            ServerColumns.Map => r => r.MissionId,
            ServerColumns.Players => r => r.Players,
            ServerColumns.Ping => r => r.PingMs ?? int.MaxValue,
            _ => r => r.Name.ToUpperInvariant(),
        };
        // Ties are broken by name ascending, without regard to case, whatever the direction, so
        // games with equal keys keep a steady order between rebuilds.
        return (_descending ? lines.OrderByDescending(key) : lines.OrderBy(key)).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The phone's page: the title and the Browse and Host tabs across the top, what is playing under
    /// them, and the chosen tab's content full height. A picked game opens as a sheet over the list.
    /// </summary>
    private Grid BuildCompact(UiTheme theme, ICoopRooms coop)
    {
        // Rows: the title and tabs, the optional status line, and the chosen tab's content filling
        // the rest.
        var page = new Grid { RowSpacing = 6f, Margin = new Thickness(SideMargin, 6f, SideMargin, 0f) };
        page.ColumnDefinitions.Add(GridLength.Star);
        page.RowDefinitions.Add(GridLength.Auto);
        page.RowDefinitions.Add(GridLength.Auto);
        page.RowDefinitions.Add(GridLength.Star);
        var tabs = new TabStrip(theme, new[] { "Browse", "Host" })
        {
            SegmentHeight = 36f,
            TabPadding = 22f,
            TextSize = 15f,
            VerticalAlignment = VerticalAlignment.Center,
        };
        tabs.SelectedIndex = _tab;
        // Like the wide header, it switches in place; it also closes an open sheet, since the
        // sheet belongs to the Browse tab.
        tabs.SelectionChanged += index =>
        {
            _tab = index;
            CloseSheet();
            ShowContent();
            RequestLayout();
            Focus?.Validate();
            RefreshHints();
        };
        _tabs = tabs;
        // The title, a weight-1 spacer and the tabs, so the tabs sit against the right edge.
        var head = new FlexPanel { Orientation = Orientation.Horizontal };
        head.Add(new SectionTitle(theme, string.Empty, "Multiplayer") { TitleSize = 24f, VerticalAlignment = VerticalAlignment.Center }, 0f);
        head.Add(new Panel(), 1f);
        head.Add(tabs, 0f);
        page.Add(head, 0, 0);
        var status = BuildStatus(theme, coop.Status);
        if (status is not null)
        {
            page.Add(status, 1, 0);
        }

        var all = coop.Listing;
        var passing = Passing(all);
        var shown = Order(passing.Where(r => KindShown(r, _kind)).ToList());
        // Unlike the wide layout there is no fallback to the first game: the sheet only opens for
        // a game that is actually shown.
        var selected = shown.FirstOrDefault(r => r.Code == _selectedCode);

        // Both tabs exist from the start so switching one just shows it. The game you pick is the sheet
        // that covers the list.
        _browseTab = BuildCompactBrowse(theme, coop, all, passing, shown);
        _hostTab = BuildCompactHost(theme, coop);
        page.Add(_browseTab, 2, 0);
        page.Add(_hostTab, 2, 0);
        ShowContent();
        // The sheet is only shown for a picked game that is still listed, and only on Browse.
        // Otherwise _sheet is cleared, so the sheet doesn't reopen when that game returns.
        if (_sheet && selected is not null && _tab == 0)
        {
            // The sheet shares row 2 with both tabs and is added after them.
            page.Add(BuildSheet(theme, coop, selected), 2, 0);
        }
        else
        {
            _sheet = false;
        }

        return page;
    }

    /// <summary>
    /// The phone's browse tab: party, reconnect and code entry on top, the filters under them, and the
    /// game list below in one column.
    /// </summary>
    /// <param name="all">Every game listed, or null while the list is still being asked for.</param>
    private Grid BuildCompactBrowse(UiTheme theme, ICoopRooms coop, IReadOnlyList<CoopRoomInfo>? all, List<CoopRoomInfo> passing, List<CoopRoomInfo> shown)
    {
        // Rows: actions, filters, the optional code entry, and the list filling the rest.
        var column = new Grid { RowSpacing = 8f };
        column.ColumnDefinitions.Add(GridLength.Star);
        column.RowDefinitions.Add(GridLength.Auto);
        column.RowDefinitions.Add(GridLength.Auto);
        column.RowDefinitions.Add(GridLength.Auto);
        column.RowDefinitions.Add(GridLength.Star);
        var action = new FlexPanel { Orientation = Orientation.Horizontal, Gap = 8f };
        if (Parties is { } compactParties)
        {
            var party = compactParties.Party;
            // With no party, counts as one so the label reads "Party 1/8".
            var members = party?.Members.Count ?? 1;
            var invite = CompactButton(theme, _copied is null ? string.Create(CultureInfo.InvariantCulture, $"Party {members}/{PartyPlaces}") : "Link copied", ButtonAccent.Secondary);
            invite.LeadingGlyph = Glyph(KitIcon.Invite);
            invite.Tooltip = party is null ? "Make a party you lead, and copy its invite link for friends." : "Copy a link friends open to join the party.";
            invite.Activated += _ => Invite(compactParties);
            action.Add(invite);
        }

        if (coop.LastPlayed is not null)
        {
            var again = CompactButton(theme, "Reconnect", ButtonAccent.Secondary);
            again.LeadingGlyph = Glyph(KitIcon.Reconnect);
            again.Activated += _ => coop.Reconnect();
            action.Add(again);
        }

        if (Parties is { } codedParties)
        {
            var enter = CompactButton(theme, "Enter code", ButtonAccent.Secondary);
            enter.LeadingGlyph = Glyph(KitIcon.InviteCode);
            enter.Selected = _joiningParty;
            // Toggles the code entry. Opening it points _focusNext at the code box; closing it
            // clears _focusNext.
            enter.Activated += _ => { _joiningParty = !_joiningParty; _focusNext = _joiningParty ? PartyCodeId : null; Invalidate(); };
            action.Add(enter);
            if (_joiningParty)
            {
                // Row 2 puts the entry under the filters. PARTY is left out when already in a
                // party.
                column.Add(BuildCodeEntry(theme, codedParties, codedParties.Party is not null), 2, 0);
            }
        }

        column.Add(action, 0, 0);

        var filters = new FlexPanel { Orientation = Orientation.Horizontal, Gap = 8f };
        var kinds = passing.Count(r => KindShown(r, _kind));
        var show = CompactButton(theme, Kinds[_kind] + " · " + kinds.ToString(CultureInfo.InvariantCulture), ButtonAccent.Secondary);
        show.TrailingGlyph = ChevronDown;
        show.GlyphSize = 12f;
        show.Activated += _ => { _kind = (_kind + 1) % Kinds.Length; Invalidate(); };
        filters.Add(show);
        var modeName = _modeFilter == 0 ? "Any" : GameModes.Title(FilterModes[_modeFilter]);
        var modeButton = CompactButton(theme, "Mode: " + modeName, ButtonAccent.Secondary);
        modeButton.TrailingGlyph = ChevronDown;
        modeButton.GlyphSize = 12f;
        modeButton.Activated += _ => { _modeFilter = (_modeFilter + 1) % FilterModes.Length; Invalidate(); };
        filters.Add(modeButton);
        // The search box and the search icon below it never show together: the box shows while
        // searching or while text remains, and the icon shows otherwise.
        if (_searching || _search.Length > 0)
        {
            var text = new TextBox(theme)
            {
                Id = SearchId,
                Placeholder = "Search",
                MaxLength = 32,
                Width = 150f,
                Height = 44f,
                VerticalAlignment = VerticalAlignment.Center,
                LeadingGlyph = Glyph(KitIcon.Search),
            };
            text.Text = _search;
            // Like the wide search, each change rebuilds and refocuses the box by its Id.
            text.TextChanged += value => { _search = value; _focusNext = SearchId; Invalidate(); };
            filters.Add(text);
        }

        // The weight-1 spacer pushes the icons that follow to the right edge.
        filters.Add(new Panel(), 1f);
        if (!_searching && _search.Length == 0)
        {
            var find = CompactIcon(theme, KitIcon.Search, "Search the games by name or map.");
            find.Activated += _ => { _searching = true; _focusNext = SearchId; Invalidate(); };
            filters.Add(find);
        }

        var quick = CompactIcon(theme, KitIcon.Play, "Quick play: join the best open game listed.");
        quick.Activated += _ => coop.QuickPlay();
        filters.Add(quick);
        var refresh = CompactIcon(theme, KitIcon.Refresh, "Ask for the list again.");
        refresh.Activated += _ => Refresh(coop);
        filters.Add(refresh);
        column.Add(filters, 1, 0);

        _rows.Clear();
        var rows = new StackPanel { Orientation = Orientation.Vertical };
        if (all is null)
        {
            for (var index = 0; index < SkeletonRows; index++)
            {
                rows.AddChild(new ServerRowSkeleton(index, SkeletonRows) { Compact = true });
            }
        }
        else if (shown.Count == 0)
        {
            // Same order as the wide list: a listing error wins, then no games listed, then
            // nothing matching. This branch is only reached once a listing exists and nothing is
            // shown.
            var notGot = coop.ListingError is { } failed ? "Couldn't list servers: " + failed + "."
                : all.Count == 0 ? "No games are open right now. Host one, and it shows here for everyone." : "No games match these filters.";
            rows.AddChild(new Label(theme.Body, notGot, 16f, coop.ListingError is null ? theme.TextSecondary : theme.Danger)
            {
                Wrap = true,
                Margin = new Thickness(16f, 20f),
            });
        }

        foreach (var room in shown)
        {
            var line = BuildRow(theme, room);
            // BuildRow also adds the row to _rows, so sheet opening and keyboard handling work the
            // same as on the wide list.
            line.Compact = true;
            rows.AddChild(line);
        }

        var scroll = new ScrollView(theme);
        scroll.SetContent(rows);
        _listScroll = scroll;
        column.Add(Panel(theme, scroll), 3, 0);
        return column;
    }

    /// <summary>
    /// The phone's host tab: the desktop's three host panels as rows, one under the other.
    /// </summary>
    private ScrollView BuildCompactHost(UiTheme theme, ICoopRooms coop)
    {
        var rows = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 10f,
            Margin = new Thickness(0f, 0f, 10f, 16f),
        };
        rows.AddChild(BuildGameSettings(theme, coop));
        // The middle panel follows the mode, so changing the mode (which rebuilds) swaps between
        // co-op rules and match rules.
        rows.AddChild(HostingCoop ? BuildCoopRules(theme) : BuildMatchRules(theme));
        rows.AddChild(BuildHostSide(theme, coop));
        var scroll = new ScrollView(theme);
        scroll.SetContent(rows);
        return scroll;
    }

    /// <summary>
    /// The picked game as a sheet over the phone's list: its mode, map and name, a save toggle, its
    /// players, ping, mode and region, why it can't be joined where it can't, and the join button.
    /// Tapping outside it closes it.
    /// </summary>
    private Panel BuildSheet(UiTheme theme, ICoopRooms coop, CoopRoomInfo room)
    {
        var line = LineOf(room);
        var code = room.Code;
        var map = MapName(room.MissionId);
        var column = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 10f,
            Margin = new Thickness(16f, 12f, 16f, 14f),
        };
        var head = new FlexPanel { Orientation = Orientation.Horizontal, Gap = 10f };
        head.Add(new Label(theme.Heading, ModeLook.Code(room.Mode), 15f, ModeLook.Colour(room.Mode)) { VerticalAlignment = VerticalAlignment.Center }, 0f);
        head.Add(new Label(theme.Display, map.ToUpperInvariant(), 22f, theme.Text) { VerticalAlignment = VerticalAlignment.Center }, 0f);
        head.Add(new Panel(), 1f);
        // saved is the value at build time; the button sends its opposite and rebuilds to show the
        // new state.
        var saved = room.Favourite;
        var save = CompactButton(theme, saved ? "Saved" : "Save", saved ? ButtonAccent.Primary : ButtonAccent.Secondary);
        save.Activated += _ => { coop.SetFavourite(code, !saved); Invalidate(); };
        head.Add(save, 0f);
        var close = CompactButton(theme, "Close", ButtonAccent.Secondary);
        close.Activated += _ => CloseSheet();
        head.Add(close, 0f);
        column.AddChild(head);
        column.AddChild(new Label(theme.Body, room.Name, 20f, theme.Text) { Wrap = true });
        var stats = new FlexPanel { Orientation = Orientation.Horizontal, Gap = 28f };
        stats.Add(new Stat(theme, "Players") { Value = string.Create(CultureInfo.InvariantCulture, $"{room.Players} / {room.MaxPlayers}"), ValueColor = line.Full ? theme.Danger : null, ValueSize = 18f }, 0f);
        var ping = room.PingMs;
        // Ping shows milliseconds when known, a dash for a dedicated server without one, and P2P
        // otherwise.
        stats.Add(new Stat(theme, "Ping") { Value = ping is { } millis ? string.Create(CultureInfo.InvariantCulture, $"{millis} ms") : room.Dedicated ? "—" : "P2P", ValueSize = 18f }, 0f);
        stats.Add(new Stat(theme, "Mode") { Value = line.Mode, ValueSize = 18f }, 0f);
        // The last stat is titled with the game's kind, for example ROOM, and shows its region or
        // a dash.
        stats.Add(new Stat(theme, line.Kind) { Value = line.Region.Length > 0 ? line.Region : "—", ValueSize = 18f }, 0f);
        column.AddChild(stats);
        // Checked in order: not answering, other version, full, password, empty. A game that can
        // be joined and has people in it and no password gets no line.
        var why = !room.Reachable ? "This server is listed, but it isn't answering. It can't be joined from here."
            : !room.Compatible ? "This server runs another version of the game, so it can't be joined from this one."
            : line.Full ? "This game is full. Wait for a place, or pick another."
            : room.Passworded ? "It asks for a password."
            : room.Players == 0 ? "Nobody here yet. You and your party would be first in." : null;
        if (why is not null)
        {
            // Lines for games that can be joined (password or empty) are drawn in the secondary
            // colour; the others use the warning colour.
            column.AddChild(new Label(theme.Body, why, 15f, Joinable(room) ? theme.TextSecondary : theme.Warning) { Wrap = true });
        }

        // The button's title names why it is blocked; it is disabled unless Joinable holds.
        var join = new PrimaryAction(theme, !room.Reachable ? "No answer" : !room.Compatible ? "Other version" : line.Full ? "Full" : "Join")
        {
            Subtitle = map.ToUpperInvariant() + " · " + line.Mode.ToUpperInvariant(),
            IsEnabled = Joinable(room),
            Height = 52f,
            TitleSize = 20f,
            SubtitleSize = 13f,
            SidePadding = 20f,
            CutCorner = 10f,
        };
        join.Activated += _ => coop.Join(code);
        column.AddChild(join);
        var scroll = new ScrollView(theme);
        scroll.SetContent(column);
        // Nearly opaque and unblurred. The 120-pixel left margin leaves a strip of the list
        // visible beside the sheet.
        var sheet = new GlassPanel(theme)
        {
            Tint = Bgra32.FromRgba(12, 14, 15, 250),
            Border = UiPalette.White(0.28f),
            Blur = 0f,
            Margin = new Thickness(120f, 0f, 0f, 8f),
        };
        sheet.AddChild(scroll);
        // The dimmer and the sheet share one panel, with the dimmer added first. Activating the
        // dimmer closes the sheet.
        var dimmer = new Dimmer(theme);
        dimmer.Activated += _ => CloseSheet();
        var hidden = new Panel();
        hidden.AddChild(dimmer);
        hidden.AddChild(sheet);
        return hidden;
    }

    private void CloseSheet()
    {
        // Already closed means no rebuild, so the tab handler and Back can call it freely.
        if (!_sheet)
        {
            return;
        }

        _sheet = false;
        Invalidate();
    }

    /// <summary>The phone's square glyph-only button with a tooltip.</summary>
    private static Button CompactIcon(UiTheme theme, KitIcon icon, string tooltip) => new(theme, string.Empty)
    {
        Accent = ButtonAccent.Secondary,
        LeadingGlyph = Glyph(icon),
        GlyphSize = 18f,
        Padding = new Thickness(13f, 0f),
        Height = 44f,
        VerticalAlignment = VerticalAlignment.Center,
        Tooltip = tooltip,
    };

    /// <summary>The phone's text button.</summary>
    private static Button CompactButton(UiTheme theme, string text, ButtonAccent accent) => new(theme, text)
    {
        Accent = accent,
        GlyphSize = 16f,
        TextSize = 15f,
        Tracking = 0.1f,
        Padding = new Thickness(14f, 0f),
        Height = 44f,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>How wide the column beside the list is.</summary>
    private float SideWidth => Size == ShellSize.Wide ? 520f : 470f;

    /// <summary>
    /// Whether the screen opens onto hosting rather than browsing. Set before the screen is built.
    /// </summary>
    public bool StartOnHost
    {
        // Only sets the starting tab; the tab strip and handlers change _tab after that.
        init => _tab = value ? 1 : 0;
    }

    /// <summary>
    /// The picked game beside the list: its plate, name and save toggle, players, ping and version,
    /// who is in it or why it can't be joined, and the join button.
    /// </summary>
    private GlassPanel BuildDetail(UiTheme theme, ICoopRooms coop, CoopRoomInfo? room)
    {
        // Rows: the plate and stats, then who is in the game (star), then the join button.
        var panel = new Grid();
        panel.ColumnDefinitions.Add(GridLength.Star);
        panel.RowDefinitions.Add(GridLength.Auto);
        panel.RowDefinitions.Add(GridLength.Star);
        panel.RowDefinitions.Add(GridLength.Auto);
        var top = new StackPanel { Orientation = Orientation.Vertical };
        var mission = room is null ? null : Context.Missions.FirstOrDefault(m => m.Id == room.MissionId);
        var map = room is null ? string.Empty : MapName(room.MissionId);
        // Only counts as searching when nothing is picked and no listing has arrived; an empty
        // listing shows "Nothing picked" instead.
        var searching = room is null && coop.Listing is null;
        top.AddChild(new ColourEdge { Colour = theme.Accent });
        // The plate number is two digits, so mission 7 shows as 07; without a known mission it is
        // empty.
        top.AddChild(new MissionPlate(
            theme,
            mission is not null ? mission.Number.ToString("00", CultureInfo.InvariantCulture) : string.Empty,
            room is not null ? "Map" : searching ? "Searching" : "Nothing picked",
            room is not null ? map : searching ? "Finding games" : "Pick a game",
            Size == ShellSize.Wide ? 200f : 176f)
        {
            Mode = room?.Mode is { Length: > 0 } mode ? mode : null,
            Picture = room is not null ? Context.Host.MissionPicture(room.MissionId) : null,
        });

        // With no game picked, only the plate and a hint are shown; there are no stats and no join
        // button.
        if (room is null)
        {
            top.AddChild(new Label(theme.Body, searching ? "Asking for the servers and rooms that are open. A friend's room can be joined by its code meanwhile: ENTER CODE, above." : "Pick a game in the list to see it here, or join a friend's room by its code: ENTER CODE, above.", ButtonText, theme.TextSecondary)
            {
                Wrap = true,
                Margin = new Thickness(20f, 20f, 20f, 0f),
            });
            panel.Add(top, 0, 0);
            return Panel(theme, panel, true);
        }

        var line = LineOf(room);
        var title = new Grid { ColumnSpacing = 12f, Margin = new Thickness(20f, 20f, 20f, 18f) };
        title.RowDefinitions.Add(GridLength.Auto);
        title.ColumnDefinitions.Add(GridLength.Star);
        title.ColumnDefinitions.Add(GridLength.Auto);
        var names = new StackPanel { Orientation = Orientation.Vertical, Spacing = 6f };
        // The eyebrow is the kind, followed by the region after a dot when there is one.
        names.AddChild(new Eyebrow(theme, line.Region.Length > 0 ? line.Kind + " · " + line.Region : line.Kind) { TextSize = 14f });
        names.AddChild(new Label(theme.Heading, room.Name, 30f, theme.Text) { Wrap = true });
        title.Add(names, 0, 0);
        var favourite = room.Favourite;
        var code = room.Code;
        // Captures the saved state at build time; the button sends its opposite and rebuilds.
        var save = new Button(theme, favourite ? "SAVED" : "SAVE")
        {
            Accent = favourite ? ButtonAccent.GhostActive : ButtonAccent.Ghost,
            LeadingGlyph = Glyph(KitIcon.Bookmark),
            GlyphSize = 18f,
            TextSize = ButtonText,
            Tracking = ButtonTracking,
            Padding = new Thickness(10f, 0f),
            Height = 40f,
            VerticalAlignment = VerticalAlignment.Stretch,
            Tooltip = favourite ? "Take it off your saved servers." : "Keep it in your saved servers, asked after even when it isn't listed.",
        };
        save.Activated += _ => { coop.SetFavourite(code, !favourite); Invalidate(); };
        title.Add(save, 0, 1);
        top.AddChild(title);

        var stats = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 32f, Margin = new Thickness(20f, 14f) };
        stats.AddChild(new Stat(theme, "Players") { Value = string.Create(CultureInfo.InvariantCulture, $"{room.Players} / {room.MaxPlayers}"), ValueColor = line.Full ? theme.Warning : null, ValueSize = 20f });
        stats.AddChild(new Stat(theme, "Ping")
        {
            Value = room.PingMs is { } millis ? string.Create(CultureInfo.InvariantCulture, $"{millis} ms") : room.Dedicated ? "—" : "P2P",
            ValueColor = room.PingMs is null || line.Bars > 1 ? null : theme.Warning,
            ValueSize = 20f,
        });
        stats.AddChild(new Stat(theme, "Version") { Value = room.Compatible ? "Same as yours" : "Another", ValueColor = room.Compatible ? theme.Success : theme.Warning, ValueSize = 20f });
        top.AddChild(new Rule { Orientation = Orientation.Horizontal, Length = 0f, Color = UiPalette.White(ButtonTracking), Margin = new Thickness(20f, 0f) });
        top.AddChild(stats);
        top.AddChild(new Rule { Orientation = Orientation.Horizontal, Length = 0f, Color = UiPalette.White(ButtonTracking), Margin = new Thickness(20f, 0f) });
        panel.Add(top, 0, 0);

        var inside = new StackPanel { Orientation = Orientation.Vertical, Spacing = 8f, Margin = new Thickness(20f, 18f, 20f, 12f) };
        inside.AddChild(new Eyebrow(theme, "In this game") { TextSize = 14f, Color = theme.TextMuted });
        // A full game that answers and runs this version gets no sentence here. It shows the
        // player slots in the warning colour instead.
        var why = !room.Reachable ? "This server is listed, but it isn't answering: it may be behind a router that lets nothing in. It can't be joined from here."
            : !room.Compatible ? "This server runs another version of the game, so it can't be joined from this one."
            : room.Players == 0 ? "Nobody yet. You and your party would be first in." : null;
        if (why is null)
        {
            inside.AddChild(new PlayerSlots
            {
                Players = room.Players,
                MaxPlayers = room.MaxPlayers,
                Colour = line.Full ? theme.Warning : ModeLook.Colour(room.Mode),
                Margin = new Thickness(0f, 2f, 0f, 4f),
            });
        }
        else
        {
            inside.AddChild(Body(theme, why, room.Compatible && room.Reachable ? theme.TextSecondary : theme.Warning, ButtonText));
        }

        // The password line is added only for games that answer and run this version, including
        // full ones.
        if (room.Passworded && room.Compatible && room.Reachable)
        {
            inside.AddChild(Body(theme, "It asks for a password.", theme.TextSecondary, ButtonText));
        }

        panel.Add(inside, 1, 0);

        // The subtitle explains no answer or full; every other case, including another version,
        // shows map and mode.
        var join = new PrimaryAction(theme, !room.Reachable ? "No answer" : !room.Compatible ? "Other version" : line.Full ? "Full" : "Join")
        {
            Subtitle = !room.Reachable ? "THE SERVER ISN'T ANSWERING: PICK ANOTHER GAME"
                : line.Full ? "WAIT FOR A SLOT OR PICK ANOTHER GAME"
                : map.ToUpperInvariant() + " · " + line.Mode.ToUpperInvariant(),
            IsEnabled = Joinable(room),
            Key = Context.Host.TouchScreen ? string.Empty : "Enter",
            Margin = new Thickness(20f, 0f, 20f, 20f),
        };
        join.Activated += _ => coop.Join(code);
        panel.Add(join, 2, 0);
        return Panel(theme, panel, true);
    }

    /// <summary>
    /// Treats an empty or whitespace-only code as no code, so the join buttons stay disabled and
    /// the join methods return early.
    /// </summary>
    private static bool HasCode(string code) => !string.IsNullOrWhiteSpace(code);

    /// <summary>
    /// Clamped so that an index out of range still names a mode, for example -1 gives coop.
    /// </summary>
    private string HostMode => HostModes[Math.Clamp(_hostMode, 0, HostModes.Length - 1)];

    private bool HostingCoop => HostMode == "coop";

    /// <summary>The host page: the game's settings, its rules, and the summary with the host button.</summary>
    private Grid BuildHostTab(UiTheme theme, ICoopRooms coop)
    {
        // Settings and rules share the width equally; the summary column is fixed at SideWidth,
        // like the browse side.
        var page = new Grid
        {
            ColumnSpacing = PanelGap,
            RowDefinitions = { GridLength.Star },
            ColumnDefinitions = { GridLength.Star, GridLength.Star, GridLength.Absolute(SideWidth) },
        };
        page.Add(BuildGameSettings(theme, coop), 0, 0);
        page.Add(HostingCoop ? BuildCoopRules(theme) : BuildMatchRules(theme), 0, 1);
        page.Add(BuildHostSide(theme, coop), 0, 2);
        return page;
    }

    private GlassPanel BuildGameSettings(UiTheme theme, ICoopRooms coop)
    {
        var column = FormColumn(theme, "Game");
        var mode = Row(theme, "Mode", [.. HostModes.Select(GameModes.Title)], _hostMode, "Co-op plays the mission against its guards, together. The others play its map as an arena, the guards gone, one side against the other or everyone for themselves.");
        // Rebuilds because the mission list, the rules panel, the plate colour and the summary all
        // depend on the mode.
        mode.SelectionChanged += index =>
        {
            _hostMode = index;
            Invalidate();
        };
        column.AddChild(mode);

        var missions = HostMissions(coop);
        if (missions.Count > 0)
        {
            // Switching to a mode with fewer arena maps clamps the index. For example, index 9
            // with 4 maps becomes 3, and that choice is kept.
            _mission = Math.Clamp(_mission, 0, missions.Count - 1);
            var mission = Row(theme, HostingCoop ? "Mission" : "Map", [.. missions.Select(m => string.Create(CultureInfo.InvariantCulture, $"{m.Number:00} {m.Name}"))], _mission);
            mission.SelectionChanged += index =>
            {
                _mission = index;
                Invalidate();
            };
            column.AddChild(mission);
        }

        if (HostingCoop)
        {
            var looks = PlayerSkins.All.ToList();
            // Finds the saved skin's index through PlayerSkins.Of. A miss gives -1, which Math.Max
            // turns into the first skin.
            var chosen = Math.Max(0, looks.FindIndex(s => s.Id == PlayerSkins.Of(PlayerSkins.Chosen.Value).Id));
            var look = Row(theme, "Operative", [.. looks.Select(s => s.Name)], chosen, "How you appear to the others.");
            look.SelectionChanged += index =>
            {
                // Saves the setting right away without a rebuild, since nothing else on the page
                // shows the skin.
                PlayerSkins.Chosen.Value = looks[index].Id;
                Context.Host.SaveSettings();
            };
            column.AddChild(look);
        }

        if (coop.CanHostServer)
        {
            // Clamped to the two RunsOn choices; the row only exists when a dedicated server can
            // be started here.
            _runsOn = Math.Clamp(_runsOn, 0, RunsOn.Length - 1);
            var runsOn = Row(theme, "Runs on", RunsOn, _runsOn, "This game: you host, and friends reach you through a room, nothing to open. Dedicated: a server runs on this machine on its own, on UDP port 26001, and you join it like everyone else.");
            runsOn.SelectionChanged += index =>
            {
                _runsOn = index;
                Invalidate();
            };
            column.AddChild(runsOn);
        }

        // Rebuilds so the summary text and the Host subtitle show the new listing.
        var listing = Row(theme, "Listing", Listings, _listing, "Public games show in everyone's server browser; a private one only lets in those you give the code to.");
        listing.SelectionChanged += index =>
        {
            _listing = index;
            Invalidate();
        };
        column.AddChild(listing);
        return FormPanel(theme, column);
    }

    private GlassPanel BuildCoopRules(UiTheme theme)
    {
        var column = FormColumn(theme, "Co-op rules");
        if (_difficulty < 0)
        {
            // Filled once from the active profile's difficulty, with 1 when there is no profile,
            // and clamped to the names that exist.
            _difficulty = Math.Clamp(Context.Config.Active?.Difficulty ?? 1, 0, Difficulties.Length - 1);
        }

        var difficulty = Row(theme, "Difficulty", Difficulties, _difficulty);
        difficulty.SelectionChanged += index =>
        {
            _difficulty = index;
            Invalidate();
        };
        column.AddChild(difficulty);

        // Writes the setting and saves it. The rebuild keeps the summary's "friendly fire on/off"
        // up to date.
        var friendlyFire = Row(theme, "Friendly fire", OffOn, CoopCVars.FriendlyFire.Value ? 1 : 0, "Whether your rounds hurt your teammates, and theirs you.");
        friendlyFire.SelectionChanged += index =>
        {
            CoopCVars.FriendlyFire.Value = index == 1;
            Context.Host.SaveSettings();
            Invalidate();
        };
        column.AddChild(friendlyFire);

        // A saved revive time that isn't one of the choices (say 7) gives IndexOf -1, so the row
        // shows 3 s. The setting itself only changes when the player picks a choice.
        var revive = Row(theme, "Revive time", [.. ReviveChoices.Select(s => string.Create(CultureInfo.InvariantCulture, $"{s} s"))], Math.Max(0, Array.IndexOf(ReviveChoices, CoopCVars.ReviveSeconds.Value)), "How long a teammate stands beside a downed player to bring them back.");
        revive.SelectionChanged += index =>
        {
            CoopCVars.ReviveSeconds.Value = ReviveChoices[index];
            // No rebuild is needed; the summary doesn't mention revive time.
            Context.Host.SaveSettings();
        };
        column.AddChild(revive);

        // Labels are "As alone" for 0 and "+50%" and so on; an unknown saved value shows the first
        // choice, in the same way as revive.
        var enemies = Row(theme, "Enemies", [.. ToughnessChoices.Select(p => p == 0 ? "As alone" : string.Create(CultureInfo.InvariantCulture, $"+{p}%"))], Math.Max(0, Array.IndexOf(ToughnessChoices, CoopCVars.EnemyHealthPerPlayer.Value)), "How much more health the guards have for each player past the first.");
        enemies.SelectionChanged += index =>
        {
            CoopCVars.EnemyHealthPerPlayer.Value = ToughnessChoices[index];
            Context.Host.SaveSettings();
        };
        column.AddChild(enemies);
        return FormPanel(theme, column);
    }

    private GlassPanel BuildMatchRules(UiTheme theme)
    {
        var column = FormColumn(theme, "Match rules");
        // These rules are read-only: the values come from new settings objects and the buy-time
        // setting, and the screen has no control to change them.
        var deathmatch = new DeathmatchSettings();
        var rounds = new RoundSettings();
        // Team and free-for-all modes show deathmatch limits. Every other non-coop mode (elim, sd)
        // shows round rules; for example, 120 round seconds reads "2 min".
        var rules = HostMode is "tdm" or "ffa"
            ? new (string Name, string Value)[]
            {
                ("Score limit", string.Create(CultureInfo.InvariantCulture, $"{deathmatch.ScoreLimit} kills")),
                ("Time limit", string.Create(CultureInfo.InvariantCulture, $"{deathmatch.TimeLimitMinutes:0} min")),
                ("Respawn", string.Create(CultureInfo.InvariantCulture, $"{deathmatch.RespawnSeconds:0} s")),
            }
            : new (string Name, string Value)[]
            {
                ("Rounds to win", rounds.RoundsToWin.ToString(CultureInfo.InvariantCulture)),
                ("Round time", string.Create(CultureInfo.InvariantCulture, $"{rounds.RoundSeconds / 60d:0} min")),
                ("Buy time", string.Create(CultureInfo.InvariantCulture, $"{NetCVars.BuyTime.Value:0} s")),
                ("Sides swap", rounds.SwapSides ? "At half" : "Never"),
            };

        foreach (var (name, value) in rules)
        {
            // Each rule is a fixed-height row with the name on the left and the value, uppercased,
            // on the right.
            var row = new Grid
            {
                Margin = new Thickness(ShellSizes.IsCompact(theme) ? 16f : 28f, 0f),
                Height = ShellSizes.IsCompact(theme) ? 48f : 64f,
            };
            row.RowDefinitions.Add(GridLength.Star);
            row.ColumnDefinitions.Add(GridLength.Star);
            row.ColumnDefinitions.Add(GridLength.Auto);
            row.Add(new Label(theme.Body, name, theme.BodyTextSize, theme.TextLabel) { VerticalAlignment = VerticalAlignment.Center }, 0, 0);
            row.Add(new Label(theme.Heading, value.ToUpperInvariant(), 18f, theme.Text) { VerticalAlignment = VerticalAlignment.Center }, 0, 1);
            column.AddChild(row);
        }

        column.AddChild(new Label(theme.Body, "The mode's rules as it plays them; a dedicated server's own cfg can change them.", 15f, theme.TextSecondary)
        {
            Wrap = true,
            Margin = new Thickness(ShellSizes.IsCompact(theme) ? 16f : 28f, 8f, 28f, 0f),
        });
        return FormPanel(theme, column);
    }

    /// <summary>
    /// The hosting summary: the mission plate, what will be hosted, the party coming along and the
    /// host button; or, while a dedicated server started here runs, its status and a stop button.
    /// </summary>
    private GlassPanel BuildHostSide(UiTheme theme, ICoopRooms coop)
    {
        var panel = new Grid();
        panel.ColumnDefinitions.Add(GridLength.Star);
        panel.RowDefinitions.Add(GridLength.Auto);
        panel.RowDefinitions.Add(GridLength.Star);
        panel.RowDefinitions.Add(GridLength.Auto);
        var missions = HostMissions(coop);
        // The same clamping as the mission row; with no missions the plate and Host button show
        // the "No missions" state.
        var mission = missions.Count > 0 ? missions[Math.Clamp(_mission, 0, missions.Count - 1)] : null;
        var name = mission?.Name ?? "No missions";
        var top = new StackPanel { Orientation = Orientation.Vertical };
        top.AddChild(new ColourEdge { Colour = ModeLook.Colour(HostMode) });
        top.AddChild(new MissionPlate(
            theme,
            mission is not null ? mission.Number.ToString("00", CultureInfo.InvariantCulture) : string.Empty,
            HostingCoop && mission is not null ? string.Create(CultureInfo.InvariantCulture, $"Mission {mission.Number:00}") : HostingCoop ? "Mission" : "Map",
            name,
            Size == ShellSize.Compact ? 110f : 260f)
        {
            Mode = HostMode,
            Picture = mission is not null ? Context.Host.MissionPicture(mission.Id) : null,
        });

        // While a server started here is running, the summary is replaced by its status text and a
        // Stop button, and the method returns early.
        var server = coop.ServerStatus;
        if (server is not null)
        {
            top.AddChild(new Eyebrow(theme, "Dedicated server") { Margin = new Thickness(PanelGap, 22f, PanelGap, 8f) });
            top.AddChild(Body(theme, server, theme.TextLabel));
            // Replaces the margin on the body label added just before it.
            top.Children[top.Children.Count - 1].Margin = new Thickness(PanelGap, 0f);
            panel.Add(top, 0, 0);
            var stop = new PrimaryAction(theme, "Stop")
            {
                Subtitle = "STOPS THE SERVER STARTED HERE",
                Margin = new Thickness(20f, 0f, 20f, 20f),
            };
            stop.Activated += _ =>
            {
                coop.StopServer();
                Invalidate();
            };
            panel.Add(stop, 2, 0);
            return Panel(theme, panel, true);
        }

        var summary = new StackPanel { Orientation = Orientation.Vertical, Spacing = 10f, Margin = new Thickness(20f, 20f, 20f, 0f) };
        summary.AddChild(new Eyebrow(theme, "Your game") { TextSize = 14f, Color = theme.TextMuted });
        summary.AddChild(Body(theme, HostSummary(), theme.Text, ButtonText));
        top.AddChild(summary);

        var party = Parties?.Party;
        // Party members count only once the party has a code; before that, and with no party, it
        // is just you.
        var coming = party is not null && party.Code is not null ? party.Members.Count : 1;
        // 4 places for co-op, 32 for a dedicated server, 16 otherwise; HostSummary uses the same
        // rule for its text.
        var places = HostingCoop ? 4 : (Coop?.CanHostServer ?? false) && _runsOn == 1 ? 32 : 16;
        var count = new Grid { Margin = new Thickness(20f, 14f, 20f, 0f) };
        count.RowDefinitions.Add(GridLength.Auto);
        count.ColumnDefinitions.Add(GridLength.Star);
        count.ColumnDefinitions.Add(GridLength.Auto);
        count.Add(new Label(theme.Body, "Your party joins automatically", 15f, theme.TextSecondary), 0, 0);
        count.Add(new Label(theme.Mono, string.Create(CultureInfo.InvariantCulture, $"{coming} / {places}"), 15f, theme.Text), 0, 1);
        top.AddChild(new Rule { Orientation = Orientation.Horizontal, Length = 0f, Color = UiPalette.White(ButtonTracking), Margin = new Thickness(20f, 16f, 20f, 0f) });
        top.AddChild(count);
        panel.Add(top, 0, 0);

        var dedicated = coop.CanHostServer && _runsOn == 1;
        // The subtitle reads, for example, "THIS GAME · PUBLIC". The button is disabled when the
        // mode has no missions.
        var host = new PrimaryAction(theme, "Host")
        {
            Subtitle = (dedicated ? "DEDICATED" : "THIS GAME") + " · " + Listings[_listing].ToUpperInvariant(),
            IsEnabled = mission is not null,
            Margin = new Thickness(20f, 0f, 20f, 20f),
        };
        host.Activated += _ => Host(coop);
        panel.Add(host, 2, 0);
        return Panel(theme, panel, true);
    }

    private string HostSummary()
    {
        var listing = _listing == 0 ? "Public listing" : "Private: only those with the code";
        if (HostingCoop)
        {
            // Resolves the difficulty the same way as Host, so the summary names the level that
            // hosting will use.
            var difficulty = Math.Clamp(_difficulty >= 0 ? _difficulty : Context.Config.Active?.Difficulty ?? 1, 0, Difficulties.Length - 1);
            return $"Co-op, {Difficulties[difficulty].ToLowerInvariant()} difficulty, friendly fire {(CoopCVars.FriendlyFire.Value ? "on" : "off")}. {listing}, up to 4 players.";
        }

        var places = (Coop?.CanHostServer ?? false) && _runsOn == 1 ? 32 : 16;
        // Limits come from new settings objects, the same defaults as the match rules panel.
        return HostMode switch
        {
            "tdm" => $"Team deathmatch to {new DeathmatchSettings().ScoreLimit} kills or {new DeathmatchSettings().TimeLimitMinutes:0} minutes. {listing}, up to {places} players.",
            "ffa" => $"Everyone for themselves to {new DeathmatchSettings().ScoreLimit} kills or {new DeathmatchSettings().TimeLimitMinutes:0} minutes. {listing}, up to {places} players.",
            _ => $"{GameModes.Title(HostMode)}, first to {new RoundSettings().RoundsToWin} rounds, one life a round. {listing}, up to {places} players.",
        };
    }

    /// <summary>The missions the chosen mode can be hosted on: every one for co-op, those with an arena otherwise.</summary>
    private List<MissionInfo> HostMissions(ICoopRooms coop) =>
        HostingCoop ? Context.Missions.ToList() : Context.Missions.Where(m => coop.HasArena(m.Id)).ToList();

    private void Host(ICoopRooms coop)
    {
        var missions = HostMissions(coop);
        // Returns without doing anything when the mode has no missions; the Host button is
        // disabled in that case too.
        if (missions.Count == 0)
        {
            return;
        }

        var missionId = missions[Math.Clamp(_mission, 0, missions.Count - 1)].Id;
        var listed = _listing == 0;
        // A dedicated server only gets the mission, mode and listing; it is started and the page
        // rebuilt, and the difficulty below is never touched.
        if (coop.CanHostServer && _runsOn == 1)
        {
            coop.HostServer(missionId, HostMode, listed);
            Invalidate();
            return;
        }

        // Uses the chosen difficulty, or the profile's, or 1, clamped. It is written back to the
        // active profile before hosting, so the profile keeps the level last hosted.
        var difficulty = Math.Clamp(_difficulty >= 0 ? _difficulty : Context.Config.Active?.Difficulty ?? 1, 0, Difficulties.Length - 1);
        var profile = Context.Config.Active;
        if (profile is not null)
        {
            profile.Difficulty = difficulty;
        }

        coop.Host(missionId, difficulty, listed, HostMode);
    }

    private static StackPanel FormColumn(UiTheme theme, string title)
    {
        // Phone forms use tighter margins, and the group title sits closer.
        var compact = ShellSizes.IsCompact(theme);
        var column = new StackPanel { Orientation = Orientation.Vertical };
        column.Margin = compact ? new Thickness(0f, 0f, 0f, 4f) : new Thickness(8f, 0f, 8f, 16f);
        column.AddChild(GroupTitle(theme, title, compact ? new Thickness(16f, 12f, 16f, 4f) : new Thickness(20f, 28f, 20f, 14f)));
        return column;
    }

    private static GlassPanel FormPanel(UiTheme theme, StackPanel column)
    {
        // Stretches the panel to the height of its grid cell, so the host columns line up.
        var panel = Panel(theme, column);
        panel.VerticalAlignment = VerticalAlignment.Stretch;
        return panel;
    }

    /// <summary>
    /// Every option row is inline with 260 pixels for its value. The tooltip defaults to empty.
    /// </summary>
    private static OptionCycler Row(UiTheme theme, string label, IEnumerable<string> options, int selected, string tooltip = "") =>
        new(theme, label, options, selected)
        {
            Inline = true,
            ContentWidth = 260f,
            Tooltip = tooltip,
        };

    protected override Control? InitialFocus => _initialFocus;

    /// <summary>
    /// Runs after each build. When the kept key resolves, focus stays with the player's choice and
    /// _focusChosen becomes false; otherwise ChosenFocus picks and the flag is set.
    /// </summary>
    protected override void OnBuilt()
    {
        var kept = _keptFocus is not null && _page is not null ? Find(_page, _keptFocus) : null;
        _focusChosen = kept is null;
        _initialFocus = kept ?? ChosenFocus();
    }

    protected override bool HandleInput(UiNavigation nav, InputState input)
    {
        var coop = Coop;
        if (coop is null)
        {
            return base.HandleInput(nav, input);
        }

        // While a text box has focus, Enter submits it and HandleKeys is never reached, so typing
        // F, R or Tab doesn't trigger the shortcuts.
        if (Focus?.Focused is TextBox box)
        {
            if (EnteredText(nav, input))
            {
                Submit(box);
                return false;
            }
        }
        else if (!IsPointerCaptured && HandleKeys(coop, nav, input))
        {
            return false;
        }

        // Back closes the innermost layer first: the sheet, then the code entry, then the search.
        // Only then does it reach the base screen.
        if (nav.Back && _sheet)
        {
            CloseSheet();
            return false;
        }

        if (nav.Back && _joiningParty)
        {
            _joiningParty = false;
            Invalidate();
            return false;
        }

        if (nav.Back && _searching)
        {
            _searching = false;
            // Closing the search also clears its text, which brings back the full list.
            _search = string.Empty;
            Invalidate();
            return false;
        }

        var handled = base.HandleInput(nav, input);
        // After the base has moved focus with a direction, a row that gains focus becomes the
        // picked game, so the detail panel follows the arrow keys.
        if (_tab == 0 && nav.Direction is not null && Focus?.Focused is ServerRow row && _rows.TryGetValue(row, out var room))
        {
            Select(room.Code);
        }

        return handled;
    }

    private bool HandleKeys(ICoopRooms coop, UiNavigation nav, InputState input)
    {
        // Tab switches tabs from either one; the other shortcuts only work on Browse.
        if (input.Keyboard.WasPressed(KeyCode.Tab))
        {
            SwitchTab(1 - _tab);
            return true;
        }

        if (_tab != 0)
        {
            return false;
        }

        if (input.Keyboard.WasPressed(KeyCode.F))
        {
            coop.QuickPlay();
            return true;
        }

        if (input.Keyboard.WasPressed(KeyCode.R))
        {
            Refresh(coop);
            return true;
        }

        // Enter on a focused row joins it when it can be joined and otherwise just selects it,
        // matching the double press.
        if (nav.Accept && Focus?.Focused is ServerRow focused && _rows.TryGetValue(focused, out var room))
        {
            if (Joinable(room))
            {
                coop.Join(room.Code);
            }
            else
            {
                Select(room.Code);
            }

            return true;
        }

        return false;
    }

    private void Submit(TextBox box)
    {
        // Only the code box acts on Enter; Enter in a search box submits nothing here.
        if (box.Id == PartyCodeId)
        {
            JoinRoomByEnteredCode();
        }
    }

    /// <summary>
    /// What to bring back after a rebuild: the key of the control to focus, and the list's scroll offset.
    /// </summary>
    private (string? Key, float? Offset) LeavePlace()
    {
        // A key forced by a handler wins. Otherwise the focused control's key is kept when focus
        // was kept from before or the player moved it. Focus still on the chosen start leaves the
        // key null, so ChosenFocus picks again, for example the newly picked row.
        var key = _focusNext;
        if (key is null && (!_focusChosen || !ReferenceEquals(Focus?.Focused, _initialFocus)))
        {
            key = KeyOf(Focus?.Focused as Control);
        }

        _focusNext = null;
        // The offset is null when the last build had no list; BuildContent then leaves the new
        // list at its top.
        return (key, _listScroll?.ScrollOffset);
    }

    private Control? ChosenFocus()
    {
        // On Browse, focus starts on the row of the picked game; otherwise, or when that row
        // wasn't built, on the tab strip.
        if (_tab == 0 && _selectedCode is { } selected)
        {
            foreach (var (row, room) in _rows)
            {
                if (room.Code == selected)
                {
                    return row;
                }
            }
        }

        return _tabs;
    }

    private string? KeyOf(Control? control)
    {
        if (control is null || _page is not { } page)
        {
            return null;
        }

        // A control with a non-empty Id is keyed by it. Unnamed controls are keyed by type and
        // their position among unnamed controls in tree order, for example "Button#3", which only
        // finds the same control when the rebuilt tree has the same order.
        if (control.Id is { Length: > 0 } id)
        {
            return id;
        }

        var place = 0;
        foreach (var unnamed in Unnamed(page))
        {
            if (ReferenceEquals(unnamed, control))
            {
                return PlaceKey(unnamed, place);
            }

            place++;
        }

        return null;
    }

    private static Control? Find(UiElement page, string key)
    {
        // Looks up by Id first. If the match isn't a Control, the result is null, without trying
        // position keys.
        if (page.FindById(key) is { } found)
        {
            return found as Control;
        }

        var place = 0;
        foreach (var control in Unnamed(page))
        {
            if (PlaceKey(control, place) == key)
            {
                return control;
            }

            place++;
        }

        return null;
    }

    private static IEnumerable<Control> Unnamed(UiElement page) =>
        page.Descendants().OfType<Control>().Where(c => c.Id == null);

    private static string PlaceKey(Control control, int place) =>
        string.Create(CultureInfo.InvariantCulture, $"{control.GetType().Name}#{place}");

    private IPartyPanel? Parties => Context.Host.Party;

    /// <summary>
    /// Joins the party's key, its failure, the order error and the copied text. A change in any of
    /// them makes OnUpdate rebuild; with no party panel it is empty.
    /// </summary>
    private string PartyKey
    {
        get
        {
            var parties = Parties;
            return parties is null ? string.Empty : $"{parties.Party?.Key}|{parties.Failure}|{parties.OrderError}|{_copied}";
        }
    }

    /// <summary>
    /// The party beside the header: its size and code, a circle per member and per free place, and the
    /// invite, code entry and leave buttons.
    /// </summary>
    private StackPanel BuildPartyCluster(UiTheme theme, IPartyPanel parties)
    {
        // Set here too, so building the cluster records the party state it showed.
        _shownParty = PartyKey;
        var party = parties.Party;
        var cluster = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16f };
        // With no party, or one without members yet, a single entry for you with id -1 is shown,
        // named from the profile.
        var members = party?.Members is { Count: > 0 } listed
            ? listed.ToList()
            : new List<PartyMemberView> { new(-1, ProfileName(), true, true, string.Empty) };

        var label = new StackPanel { Orientation = Orientation.Vertical, Spacing = 4f, VerticalAlignment = VerticalAlignment.Center };
        label.AddChild(new Eyebrow(theme, string.Create(CultureInfo.InvariantCulture, $"Party · {members.Count} / {PartyPlaces}")) { TextSize = 14f, HorizontalAlignment = HorizontalAlignment.Right });
        if (party is not null)
        {
            label.AddChild(new Label(theme.Mono, party.Code ?? "…", 13f, theme.Text) { HorizontalAlignment = HorizontalAlignment.Right });
        }

        cluster.AddChild(label);

        var slots = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6f, VerticalAlignment = VerticalAlignment.Center };
        foreach (var member in members)
        {
            var id = member.Id;
            var slot = new PartySlot(theme, Initial(member.Name))
            {
                Leads = member.Leads && members.Count > 1,
                IsYou = member.IsYou,
                Selected = _picked == id,
                Tooltip = member.Leads ? member.Name + " · leader" : member.Name,
            };
            slot.Activated += _ =>
            {
                // Pressing a picked member unpicks them, and pressing another switches to that
                // member. Id -1 can never be picked.
                _picked = _picked != id && id >= 0 ? id : null;
                Invalidate();
            };
            slots.AddChild(slot);
        }

        // The wide header shows all eight places. Otherwise it shows one free circle after the
        // members, capped at eight; for example, 3 members give 1 free circle and 8 give none.
        var places = Size == ShellSize.Wide ? PartyPlaces : Math.Min(members.Count + 1, PartyPlaces);
        for (var free = members.Count; free < places; free++)
        {
            var empty = new PartySlot(theme, null)
            {
                Tooltip = party is null ? "Invite a friend: makes a party and copies its link." : "Invite a friend: copies the party's link.",
            };
            empty.Activated += _ => Invite(parties);
            slots.AddChild(empty);
        }

        cluster.AddChild(slots);

        var invite = new Button(theme, _copied is null ? "INVITE" : "COPIED")
        {
            Accent = ButtonAccent.Secondary,
            LeadingGlyph = Glyph(KitIcon.Invite),
            GlyphSize = 18f,
            TextSize = ButtonText,
            Tracking = ButtonTracking,
            Padding = new Thickness(20f, 0f),
            Height = 44f,
            VerticalAlignment = VerticalAlignment.Center,
            Tooltip = party is null ? "Make a party you lead, and copy its invite link for friends." : "Copy a link friends open to join the party, in the browser or the game.",
        };
        invite.Activated += _ => Invite(parties);
        cluster.AddChild(invite);

        // While the entry is open it takes the place of the ENTER CODE button.
        if (_joiningParty)
        {
            cluster.AddChild(BuildCodeEntry(theme, parties, party is not null));
        }
        else
        {
            var enter = new Button(theme, "ENTER CODE")
            {
                Accent = ButtonAccent.Secondary,
                LeadingGlyph = Glyph(KitIcon.InviteCode),
                GlyphSize = 18f,
                TextSize = ButtonText,
                Tracking = ButtonTracking,
                Padding = new Thickness(20f, 0f),
                Height = 44f,
                VerticalAlignment = VerticalAlignment.Center,
                Tooltip = "Join a friend's room or party by its code.",
            };
            enter.Activated += _ =>
            {
                _joiningParty = true;
                _focusNext = PartyCodeId;
                Invalidate();
            };
            cluster.AddChild(enter);
        }

        if (party is not null)
        {
            var leave = new Button(theme, "LEAVE")
            {
                Accent = ButtonAccent.Secondary,
                TextSize = ButtonText,
                Tracking = ButtonTracking,
                Padding = new Thickness(16f, 0f),
                Height = 44f,
                VerticalAlignment = VerticalAlignment.Center,
                Tooltip = "Leave the party.",
            };
            leave.Activated += _ =>
            {
                // Also forgets the copied link and the picked member, which belonged to the party
                // just left.
                parties.Leave();
                _copied = null;
                _picked = null;
                Invalidate();
            };
            cluster.AddChild(leave);
        }

        return cluster;
    }

    private StackPanel BuildCodeEntry(UiTheme theme, IPartyPanel parties, bool inParty)
    {
        var entry = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6f, VerticalAlignment = VerticalAlignment.Center };
        var box = new TextBox(theme)
        {
            Id = PartyCodeId,
            Placeholder = "CODE",
            MaxLength = 6,
            Width = 150f,
            VerticalAlignment = VerticalAlignment.Center,
            Tooltip = "A friend's room or party code: six letters and digits.",
        };
        // Restores the text typed before the rebuild; the buttons below are enabled from it.
        box.Text = _partyCode;
        var room = new Button(theme, "ROOM")
        {
            Accent = ButtonAccent.Secondary,
            TextSize = ButtonText,
            Tracking = ButtonTracking,
            Padding = new Thickness(14f, 0f),
            Height = 44f,
            IsEnabled = HasCode(_partyCode),
            Tooltip = "Join the room with this code.",
        };
        var joinParty = new Button(theme, "PARTY")
        {
            Accent = ButtonAccent.Secondary,
            TextSize = ButtonText,
            Tracking = ButtonTracking,
            Padding = new Thickness(14f, 0f),
            Height = 44f,
            IsEnabled = HasCode(_partyCode),
            Tooltip = "Join the party with this code.",
        };
        // Updates the code and the buttons in place without a rebuild, so focus stays in the box
        // while typing.
        box.TextChanged += text =>
        {
            _partyCode = text;
            room.IsEnabled = HasCode(text);
            joinParty.IsEnabled = HasCode(text);
        };
        room.Activated += _ => JoinRoomByEnteredCode();
        joinParty.Activated += _ => JoinParty(parties);
        entry.AddChild(box);
        entry.AddChild(room);
        // PARTY is only offered when not already in a party; ROOM is always offered.
        if (!inParty)
        {
            entry.AddChild(joinParty);
        }

        return entry;
    }

    private void JoinRoomByEnteredCode()
    {
        // Returns without doing anything when there is no code or no room service. The code is
        // trimmed before joining and the entry closes.
        if (!HasCode(_partyCode) || Coop is not { } coop)
        {
            return;
        }

        coop.Join(_partyCode.Trim());
        _joiningParty = false;
        Invalidate();
    }

    /// <summary>
    /// The party's line under the header: what went wrong, what was copied, where the party is headed,
    /// or the picked member with what the leader can do to them.
    /// </summary>
    private StackPanel? BuildPartyNote(UiTheme theme, IPartyPanel parties)
    {
        var party = parties.Party;
        var note = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16f, HorizontalAlignment = HorizontalAlignment.Right };
        // With no party, the only possible line is why it was lost; with no failure, there is no
        // note at all.
        if (party is null)
        {
            if (parties.Failure is not { } failure)
            {
                return null;
            }

            note.AddChild(StatusText(theme, "The party was lost: " + failure + ".", theme.Danger, 15f));
            return note;
        }

        if (parties.OrderError is { } error)
        {
            note.AddChild(StatusText(theme, "Couldn't do that: " + error + ".", theme.Danger, 15f));
        }

        if (_copied is { } copied)
        {
            note.AddChild(StatusText(theme, "Copied " + copied, theme.Accent, 15f));
        }

        // _picked being null matches no member, so the note shows where the party is instead.
        var picked = party.Members.FirstOrDefault(m => m.Id == _picked);
        if (picked is null)
        {
            // No code yet gives "Reaching the party…". While playing, the leader sees "You lead
            // it", others "Following". A leader who isn't playing gets no line; anyone else is
            // told who they are waiting for.
            var where = party.Code is null ? "Reaching the party…"
                : party.Playing is { } playing ? party.Leading ? "You lead it, in " + playing + "." : $"Following {party.Leader} to {playing}."
                : party.Leading ? null : "Waiting for " + party.Leader + " to play somewhere.";
            if (where is not null)
            {
                note.AddChild(StatusText(theme, where, theme.TextMuted, 15f));
            }

            return note.Children.Count > 0 ? note : null;
        }

        note.AddChild(new Label(theme.Body, picked.Name, ButtonText, theme.TextBright) { VerticalAlignment = VerticalAlignment.Center });
        if (picked.Leads || picked.IsYou)
        {
            // Picks the tag: LEADER · YOU, LEADER, or YOU.
            note.AddChild(new Label(theme.Mono, picked.Leads ? picked.IsYou ? "LEADER · YOU" : "LEADER" : "YOU", 11f, theme.Accent) { VerticalAlignment = VerticalAlignment.Center });
        }

        if (picked.Where.Length > 0)
        {
            // Only the exact text "with the leader" is drawn in the success colour.
            note.AddChild(new Label(theme.Body, picked.Where, 15f, picked.Where == "with the leader" ? theme.Success : theme.TextMuted) { VerticalAlignment = VerticalAlignment.Center });
        }

        // Promote and kick are offered only to the leader, and only on someone other than
        // themselves.
        if (party.Leading && !picked.IsYou)
        {
            var id = picked.Id;
            var promote = new Button(theme, "MAKE LEADER")
            {
                Accent = ButtonAccent.Secondary,
                TextSize = 13f,
                Tracking = 0.2f,
                Padding = new Thickness(12f, 6f),
                VerticalAlignment = VerticalAlignment.Center,
                Tooltip = "Hand the party's lead to " + picked.Name + ": the party then follows them.",
            };
            promote.Activated += _ =>
            {
                parties.Promote(id);
                Invalidate();
            };
            var kick = new Button(theme, "KICK")
            {
                Accent = ButtonAccent.Secondary,
                TextSize = 13f,
                Tracking = 0.2f,
                Padding = new Thickness(12f, 6f),
                VerticalAlignment = VerticalAlignment.Center,
                Tooltip = "Put " + picked.Name + " out of the party.",
            };
            kick.Activated += _ =>
            {
                parties.Kick(id);
                // The kicked member leaves the party, so the pick is cleared with them.
                _picked = null;
                Invalidate();
            };
            note.AddChild(promote);
            note.AddChild(kick);
        }

        return note;
    }

    private void Invite(IPartyPanel parties)
    {
        // The first press makes a party and copies nothing. Later presses copy the invite and keep
        // the text it returns for the notes.
        if (parties.Party is null)
        {
            parties.Create();
        }
        else
        {
            _copied = parties.CopyInvite();
        }

        Invalidate();
    }

    private void JoinParty(IPartyPanel parties)
    {
        // Returns without doing anything when there is no code; otherwise it joins with the
        // trimmed code and closes the entry.
        if (!HasCode(_partyCode))
        {
            return;
        }

        parties.Join(_partyCode.Trim());
        _joiningParty = false;
        Invalidate();
    }

    private string ProfileName()
    {
        var name = Context.Config.Active?.Name;
        // An empty or missing profile name shows as "You".
        return name is { Length: > 0 } ? name : "You";
    }

    private static string Initial(string name)
    {
        // Takes the first character after trimming, uppercased, for example " ada" gives "A"; a
        // blank name gives "?".
        var trimmed = name.Trim();
        return trimmed.Length > 0 ? trimmed.Substring(0, 1).ToUpperInvariant() : "?";
    }
}
