/*
 * Shows one campaign's missions as a list of cards beside a detail panel that holds the mission
 * title, the briefing, three option cyclers and a Play action. BuildContent keeps only the
 * missions of the chosen campaign. On the first build, or after the campaign changes, it selects
 * the frontier mission, builds both panels and then calls Refresh. Focus changes seen in OnUpdate
 * go through Select, which updates the cards, starts the shared reveal animation, refreshes and
 * asks the host for a preview. Refresh works out which missions are completed, available or
 * locked, and updates the cards, header, hero and Play button to match. Changes to the cheat CVars
 * also trigger Refresh, but only between OnEnter and OnExit.
 */
using FentaTec.Core.Configuration;
using FentaTec.Core.Graphics;
using FentaTec.Frontend.Settings;
using FentaTec.Game.Ai;
using FentaTec.Game.Player;
using FentaTec.Rendering;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Kit;
using FentaTec.UI.Kit.Widgets;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;
using FentaTec.UI.Widgets;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FentaTec.Frontend.Screens;

public sealed class CampaignScreen : ShellScreen
{
    /// <summary>
    /// The chosen index in this array goes to StartMission and also picks the Play subtitle, so
    /// DefaultDifficultyIndex clamps the configured value to this array's bounds.
    /// </summary>
    private static readonly string[] Difficulties = AiDifficultyNames.All;
    /// <summary>
    /// Cycler indices are cast straight to MissionTimeOfDay, and the starting index is cast back
    /// from it, so this order must match the enum values.
    /// </summary>
    private static readonly string[] TimesOfDay = ["Default", "Day", "Night"];
    /// <summary>
    /// Cycler indices are cast straight to MissionWeather, so this order must match that enum's
    /// values in the same way.
    /// </summary>
    private static readonly string[] Weathers = ["Default", "Rain", "Snow"];

    /// <summary>
    /// Parallel to _missions by index. Each BuildContent clears and refills it, so a card's
    /// position is its mission index.
    /// </summary>
    private readonly List<ListCard> _cards = [];
    /// <summary>
    /// Shared by the screen (backdrop scale and sweep), MissionHero (opacities, offsets, clip and
    /// blur) and the callback that Select passes to Start.
    /// </summary>
    private readonly TitleReveal _reveal = new();
    private CampaignHeader? _header;
    private MissionHero? _hero;
    private PrimaryAction? _play;
    private OptionCycler? _difficulty;

    /// <summary>
    /// Index into Campaigns. BuildContent clamps it, and the campaign selector sets it.
    /// </summary>
    private int _campaign;
    private List<MissionInfo> _missions = [];
    /// <summary>
    /// -1 means nothing is selected yet, so the next BuildContent selects the frontier mission. A
    /// campaign change resets it to -1.
    /// </summary>
    private int _selected = -1;
    /// <summary>
    /// Lags behind _selected until the reveal animation calls back, so the hero keeps the outgoing
    /// mission on screen while it flies away.
    /// </summary>
    private int _shown;  // the mission being shown, not the one chosen

    public CampaignScreen(ShellContext context) : base(context) { }

    /// <summary>
    /// Maps the unset -1 to 0 so _missions can be indexed safely once it holds any missions.
    /// </summary>
    public int SelectedMission => Math.Max(0, _selected);

    public override float BackdropScale => _reveal.BackgroundScale;

    protected override ShellTab Tab => ShellTab.Campaign;
    protected override IReadOnlyList<KeyHint> Hints =>
    [
        new("↑ ↓", "Mission"), new("← →", "Option"), new("Esc", "Back"),
    ];
    /// <summary>
    /// When there is no selection or no matching card, such as when the no-missions label was
    /// built, no initial focus is requested.
    /// </summary>
    protected override Control? InitialFocus => _selected < 0 || _selected >= _cards.Count
        ? null : _cards[_selected];

    protected override UiElement BuildContent(LayoutContext context)
    {
        UiTheme theme = Context.Theme;
        // BuildMissionList refills the cards. Clearing first keeps stale cards from an earlier
        // build out of the index mapping.
        _cards.Clear();

        List<string> campaigns = Campaigns;
        // Keeps _campaign inside the list. With no campaigns at all, Math.Max(0, -1) makes the
        // range 0..0.
        _campaign = Math.Clamp(_campaign, 0, Math.Max(0, campaigns.Count - 1));
        // With no campaign keys every mission is kept. Otherwise only missions whose Campaign
        // equals the selected key are kept, and that key may be null.
        _missions = Context.Missions
            .Where(mission => campaigns.Count is 0 || mission.Campaign == campaigns[_campaign])
            .ToList();
        // With nothing to show, only a message is returned. Refresh and Preview both return early
        // on an empty list.
        if (_missions.Count is 0)
        {
            return new Label(theme.Body, "No missions were found in this installation.",
                22f, theme.TextMuted)
            {
                Margin = new Thickness(SideMargin, 56f),
                VerticalAlignment = VerticalAlignment.Center,
            };
        }
        if (_selected < 0)
        {
            // The frontier is clamped in case the list is shorter than the index it reports.
            _selected = Math.Clamp(Frontier(), 0, _missions.Count - 1);
            _shown = _selected;
        }

        bool compact = Size is ShellSize.Compact;
        float listWidth = Size switch
        {
            ShellSize.Wide => 600f,
            ShellSize.Medium => 520f,
            _ => 268f,
        };
        float detailGap = Size switch
        {
            ShellSize.Wide => 48f,
            ShellSize.Medium => 38f,
            _ => 16f,
        };
        float inset = Size switch
        {
            ShellSize.Wide => 40f,
            ShellSize.Medium => 32f,
            _ => 10f,
        };

        var layout = new Canvas();
        // Anchored to the left edge across the full height, with the list starting at SideMargin
        // and ending listWidth later. On Wide that spans SideMargin to SideMargin + 600.
        layout.Add(BuildMissionList(theme), new Anchor(UiVec2.Zero, new UiVec2(0f, 1f),
            new Thickness(SideMargin, inset, -(SideMargin + listWidth), inset)));

        UiElement detail = BuildDetail(theme);
        // The compact detail stack may be taller than the screen, so it scrolls there.
        if (compact)
        {
            var scroll = new ScrollView(theme);
            scroll.SetContent(detail);
            detail = scroll;
        }
        // The detail starts after the list and the gap. On Wide its left edge is at SideMargin +
        // 648 and it stretches to the right margin.
        layout.Add(detail, new Anchor(UiVec2.Zero, UiVec2.One,
            new Thickness(SideMargin + listWidth + detailGap, inset, SideMargin, inset)));

        // Runs only after both panels exist, so the cards, header, hero and Play button receive
        // their first state. Enter then starts the entry animation.
        Refresh();
        _reveal.Enter();
        return layout;
    }

    /// <summary>
    /// Once the layout is built, the host previews the selected mission.
    /// </summary>
    protected override void OnBuilt() => Preview();
    protected override void OnEnter()
    {
        // Paired with the removals in OnExit. A handler left attached would keep this screen
        // referenced and refreshing after it leaves.
        PlayerCheatCVars.CheatsEnabled.Changed += OnUnlockCheatChanged;
        PlayerCheatCVars.UnlockAllLevels.Changed += OnUnlockCheatChanged;
    }
    protected override void OnExit()
    {
        PlayerCheatCVars.CheatsEnabled.Changed -= OnUnlockCheatChanged;
        PlayerCheatCVars.UnlockAllLevels.Changed -= OnUnlockCheatChanged;
    }

    protected override void OnUpdate(float elapsedSeconds)
    {
        _reveal.Update(elapsedSeconds);

        // Focus drives the spotlight, so Tab and the arrows steer both panels alike.
        if (Focus?.Focused is ListCard card)
        {
            // A focused card from an earlier build is not in _cards, so IndexOf returns -1 and it
            // is ignored.
            int index = _cards.IndexOf(card);
            if (index >= 0 && index != _selected)
            {
                Select(index);
            }
        }
    }

    protected override void OnDrawBackground(UiPainter painter)
    {
        ArgumentNullException.ThrowIfNull(painter);
        var screen = new UiRect(0f, 0f, painter.Context.Viewport.X, painter.Context.Viewport.Y);
        KitDraw.Sweep(painter, screen, _reveal.SweepProgress, _reveal.SweepOpacity);
    }

    // ---------------------------------------------------------------- panels

    private GlassPanel BuildMissionList(UiTheme theme)
    {
        bool compact = Size is ShellSize.Compact;
        // Single column with three rows: the selector and header size to their content, and the
        // list takes the remaining height.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(GridLength.Star);
        grid.RowDefinitions.Add(GridLength.Auto);   // campaign selector
        grid.RowDefinitions.Add(GridLength.Auto);   // header
        grid.RowDefinitions.Add(GridLength.Star);   // list

        List<string> campaigns = Campaigns;
        // A selector is shown only when there is more than one campaign to choose between.
        if (campaigns.Count > 1)
        {
            var selector = new OptionCycler(theme, "Campaign",
                [.. campaigns.Select(CampaignName)], _campaign)
            {
                Inline = true,
            };
            // Resetting _selected to -1 makes the rebuild select the new campaign's frontier
            // rather than keep an index that belongs to another list.
            selector.SelectionChanged += index =>
            {
                _campaign = index;
                _selected = -1;
                Invalidate();
            };
            grid.Add(selector, 0, 0);
        }

        // IsGameCampaign is true when there are no campaigns, so campaigns[_campaign] is only read
        // when the list is not empty.
        string title = IsGameCampaign ? "CAMPAIGN" : CampaignName(campaigns[_campaign]).ToUpperInvariant();
        _header = new CampaignHeader(theme, _missions.Count, title, compact);
        grid.Add(_header, 1, 0);

        var stack = new StackPanel { Orientation = Orientation.Vertical };
        for (int i = 0; i < _missions.Count; i++)
        {
            // A copy made per iteration: a for-loop variable is shared across iterations, so
            // capturing i would make every card select _missions.Count.
            int index = i;
            MissionInfo mission = _missions[i];
            // Numbers are padded to two digits with the invariant culture, so mission 7 reads
            // "07".
            var card = new ListCard(theme, mission.Number.ToString("00", CultureInfo.InvariantCulture), mission.Name)
            {
                Selected = i == _selected,
                RowHeight = compact ? 52f : 72f,
                TitleSize = compact ? 17f : 24f,
            };
            card.Activated += _ => Select(index);
            _cards.Add(card);
            stack.AddChild(card);
        }

        var scroll = new ScrollView(theme);
        scroll.SetContent(stack);
        grid.Add(scroll, 2, 0);

        var panel = new GlassPanel(theme)
        {
            // Larger layouts keep the backdrop visible behind the list.
            Tint = Bgra32.FromRgba(12, 14, 15, compact ? (byte)235 : (byte)199),
            Border = UiPalette.White(0.12f),
        };
        panel.AddChild(grid);
        return panel;
    }

    private StackPanel BuildDetail(UiTheme theme)
    {
        bool compact = Size is ShellSize.Compact;
        bool wide = Size is ShellSize.Wide;
        var stack = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = compact ? 10f : 32f,
            VerticalAlignment = compact ? VerticalAlignment.Center : VerticalAlignment.Stretch,
        };

        // The hero reads its animation values from the screen's _reveal, so Select and the hero
        // drawing stay in step.
        _hero = new MissionHero(theme, _reveal, Size);
        stack.AddChild(_hero);

        _difficulty = new OptionCycler(theme, "Difficulty", Difficulties, DefaultDifficultyIndex());
        // Refresh rewrites the Play subtitle with the newly chosen difficulty.
        _difficulty.SelectionChanged += _ => Refresh();   // the Play subtitle names the chosen difficulty
        var timeCycler = new OptionCycler(theme, "Time of day", TimesOfDay, (int)Context.Conditions.TimeOfDay);
        timeCycler.SelectionChanged += index =>
        {
            // The with expression copies the current conditions and replaces only TimeOfDay.
            // ChooseConditions then stores the copy and passes it to the host.
            MissionConditions conditions = Context.Conditions with { TimeOfDay = (MissionTimeOfDay)index };
            ChooseConditions(conditions);
        };
        var weatherCycler = new OptionCycler(theme, "Weather", Weathers, (int)Context.Conditions.Weather);
        weatherCycler.SelectionChanged += index =>
        {
            // Same pattern for weather: only Weather is replaced, and the time of day is kept from
            // Context.Conditions.
            MissionConditions conditions = Context.Conditions with { Weather = (MissionWeather)index };
            ChooseConditions(conditions);
        };
        OptionCycler[] conditionControls = [_difficulty, timeCycler, weatherCycler];

        // The "Enter" key hint is left out on touch screens and in compact layouts.
        _play = new PrimaryAction(theme, "Play")
        {
            Key = Context.Host.TouchScreen || compact ? string.Empty : "Enter",
        };
        _play.Activated += _ =>
        {
            // Plays the mission at SelectedMission with the difficulty index shown in the cycler.
            // Whether Play is enabled is kept up to date by Refresh.
            MissionInfo mission = _missions[SelectedMission];
            Context.Host.StartMission(mission.Id, _difficulty.SelectedIndex);
        };

        // Compact layout stacks the three cyclers in one tinted frame above a smaller Play action
        // and returns before the wide row is built.
        if (compact)
        {
            var selectors = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(0f, 0f, 0f, 0f) };
            foreach (OptionCycler item in conditionControls)
            {
                item.Inline = true;
                item.Height = 48f;
                selectors.AddChild(item);
            }
            var frame = new GlassPanel(theme)
            {
                Tint = Bgra32.FromRgba(12, 14, 15, 235),
                Border = UiPalette.White(0.12f),
            };
            frame.AddChild(selectors);
            stack.AddChild(frame);
            _play.Height = 52f;
            _play.TitleSize = 20f;
            _play.SubtitleSize = 13f;
            _play.SidePadding = 20f;
            _play.CutCorner = 10f;
            stack.AddChild(_play);
            return stack;
        }

        // Wider layouts put the cyclers in one fixed-height row with Play on the far right.
        var row = new FlexPanel { Orientation = Orientation.Horizontal, Gap = 12f, Height = 88f };
        foreach (OptionCycler control in conditionControls)
        {
            control.Width = wide ? 232f : 208f;
            row.Add(control, 0f);
        }
        row.Add(new Panel(), 1f);   // spacer, so the primary action sits on the right
        _play.Width = wide ? 380f : 292f;
        row.Add(_play, 0f);
        stack.AddChild(row);
        return stack;
    }

    // ------------------------------------------------------------- selection

    private void Select(int index)
    {
        // Ignores out-of-range indices and re-selecting the current mission, so activating the
        // selected card again restarts nothing.
        if (index < 0 || index >= _missions.Count || index == _selected)
        {
            return;
        }
        // Moving from mission 2 to 5 gives +1 and moving from 5 to 2 gives -1. The reveal uses
        // this to pick the direction the title flies.
        int direction = index > _selected ? 1 : -1;
        _selected = index;
        for (int i = 0; i < _cards.Count; i++)
        {
            _cards[i].Selected = i == index;
        }
        // The detail view flies the outgoing mission away before showing the next one.
        _reveal.Start(direction, () => { _shown = _selected; Refresh(); });
        // Updates cards and Play right away, while the hero keeps _shown until the callback fires.
        Refresh();
        Preview();
    }

    private void Preview()
    {
        // No preview is requested while a game is running or when there are no missions.
        if (Context.InGame || _missions.Count is 0)
        {
            return;
        }
        Context.Host.PreviewMission(_missions[SelectedMission].Id);
    }

    /// <summary>
    /// Recomputed on each read from every mission's Campaign value. It can hold null, which stands
    /// for the game's own campaign.
    /// </summary>
    private List<string> Campaigns =>
        [.. Context.Missions.Select(mission => mission.Campaign).Distinct()];

    private bool IsGameCampaign
    {
        get
        {
            List<string> campaigns = Campaigns;
            // True when there are no campaign keys or when the selected key is null.
            return campaigns.Count is 0 || campaigns[_campaign] is null;
        }
    }

    private static string CampaignName(string? campaign) => campaign ?? "The game";

    /// <summary>
    /// For the game's own campaign, returns the index of the mission whose Id matches the active
    /// config's ActiveMission, which defaults to 1. Any other campaign, or an unmatched Id, gives
    /// 0. With Ids 1..10 and ActiveMission 4, the result is 3.
    /// </summary>
    private int Frontier()
    {
        if (!IsGameCampaign)
        {
            return 0;
        }
        int active = Context.Config.Active?.ActiveMission ?? 1;
        for (int i = 0; i < _missions.Count; i++)
        {
            if (_missions[i].Id == active)
            {
                return i;
            }
        }
        return 0;
    }

    private void Refresh()
    {
        if (_missions.Count is 0)
        {
            return;
        }

        int frontier = Frontier();
        // The unlock-all cheat or any non-game campaign opens every mission. Otherwise only up to
        // the frontier is open.
        int playable = PlayerCheatOptions.Current.UnlockAllLevels || !IsGameCampaign
            ? _missions.Count - 1 : frontier;
        // With 10 missions and a frontier of 3: cards 0–2 read COMPLETED, card 3 reads AVAILABLE,
        // and cards 4–9 read LOCKED and are disabled. Bounding by both counts guards against lists
        // of different lengths.
        for (int i = 0; i < _cards.Count && i < _missions.Count; i++)
        {
            _cards[i].Tag = StatusOf(i, frontier, playable);
            _cards[i].TagColor = i < frontier ? Context.Theme.TextSecondary
                : i <= playable ? Context.Theme.Accent : Context.Theme.TextMuted;
            _cards[i].Mark = i < frontier ? ListCardMark.Completed
                : i <= playable ? ListCardMark.Play : ListCardMark.Locked;
            _cards[i].IsEnabled = i <= playable;
        }

        // The frontier index doubles as the number of completed missions in the header.
        _header?.Update(frontier);

        // The hero follows _shown, not _selected. The clamp protects it after the mission list
        // shrinks.
        int shown = Math.Clamp(_shown, 0, _missions.Count - 1);
        MissionInfo mission = _missions[shown];
        _hero?.Show(FormattableString.Invariant($"MISSION {mission.Number} / {_missions.Count}"),
            StatusOf(shown, frontier, playable), mission.Name, mission.Description);

        if (_play is not null)
        {
            MissionInfo current = _missions[SelectedMission];
            // Play stays disabled for a locked selection, and its subtitle explains why.
            _play.IsEnabled = SelectedMission <= playable;
            string difficulty = _difficulty is null ? string.Empty
                : Difficulties[_difficulty.SelectedIndex].ToUpperInvariant();
            _play.Subtitle = SelectedMission > playable
                ? "LOCKED · FINISH THE MISSION BEFORE IT"
                : FormattableString.Invariant($"MISSION {current.Number} · {difficulty}");
        }
    }

    /// <summary>
    /// Either cheat CVar changing can alter what is playable, so the whole display is refreshed.
    /// </summary>
    private void OnUnlockCheatChanged(object? sender, CVarChangedEventArgs args) => Refresh();

    /// <summary>
    /// Below the frontier is completed, up to the playable index is available, and anything beyond
    /// is locked.
    /// </summary>
    private static string StatusOf(int missionIndex, int frontierIndex, int playableIndex) =>
        missionIndex < frontierIndex ? "COMPLETED"
            : missionIndex <= playableIndex ? "AVAILABLE" : "LOCKED";

    private void ChooseConditions(MissionConditions conditions)
    {
        // Stored in the shared context so that later cycler changes copy from the latest
        // conditions, then passed on to the host.
        Context.Conditions = conditions;
        Context.Host.SetMissionConditions(conditions);
    }

    private int DefaultDifficultyIndex() =>
        Math.Clamp(Context.Config.Active?.Difficulty ?? 1, 0, Difficulties.Length - 1);

    // ----------------------------------------------------- mission dossier

    /// <summary>The campaign's title, its completed missions and a progress bar.</summary>
    private sealed class CampaignHeader : UiElement
    {
        private readonly UiTheme _theme;
        private readonly int _total;
        private readonly string _title;
        private readonly bool _compact;
        private string _count = string.Empty;
        private int _done;

        public CampaignHeader(UiTheme theme, int total, string title, bool compact)
        { _theme = theme; _total = total; _title = title; _compact = compact; }

        /// <summary>
        /// Must run before drawing, since _count starts empty. Refresh calls it with the frontier
        /// on every refresh.
        /// </summary>
        public void Update(int completed)
        {
            // Clamped so the count and bar never show more done than the total, or fewer than
            // zero.
            _done = Math.Clamp(completed, 0, _total);
            _count = _compact ? FormattableString.Invariant($"{_done}/{_total}")
                : FormattableString.Invariant($"{_done} / {_total} complete");
        }

        /// <summary>
        /// Full available width and a fixed height: 44 units in compact layouts, 119 otherwise.
        /// </summary>
        protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) =>
            new(available.X, context.Px(_compact ? 44f : 119f));

        protected override void OnDraw(UiPainter painter)
        {
            LayoutContext context = painter.Context;
            float inset = context.Px(_compact ? 12f : 28f);
            float left = Bounds.X + inset;
            float right = Bounds.Right - inset;
            float titleSize = context.Px(_compact ? 20f : 56f);
            float countSize = context.Px(_compact ? 13f : 15f);
            float countWidth = _theme.Mono.MeasureWidth(_count, countSize);

            // A one-pixel divider along the bottom edge.
            painter.FillRect(new UiRect(Bounds.X, Bounds.Bottom - context.Px(1f), Bounds.Width,
                context.Px(1f)), UiPalette.White(0.12f), UiBlend.Alpha);

            if (_compact)
            {
                // Compact: the campaign's name and the completion count share one line.
                painter.DrawLabel(_theme.Display, _title, new UiVec2(left, UiRowStyle.CapsCenterY(_theme.Display, titleSize, Bounds)),
                    titleSize, _theme.Text, 0.06f);
                painter.DrawText(_theme.Mono, _count,
                    new UiVec2(right - countWidth, UiRowStyle.CenterY(_theme.Mono, countSize, Bounds)),
                    countSize, _theme.TextSecondary, UiBlend.Alpha);
                return;
            }

            var titleBand = new UiRect(left, Bounds.Y + context.Px(28f), Bounds.Width, context.Px(53f));
            // The title is fitted to the width left after the right-aligned count and a 16-unit
            // gap, so the two never overlap.
            string title = TextFit.ToWidth(_theme.Display, _title, titleSize, right - left - countWidth - context.Px(16f), 0f);
            painter.DrawLabel(_theme.Display, title,
                new UiVec2(left, UiRowStyle.CapsCenterY(_theme.Display, titleSize, titleBand)),
                titleSize, _theme.Text, 0.03f);
            painter.DrawText(_theme.Mono, _count,
                new UiVec2(right - countWidth, titleBand.Bottom - context.Px(6f) - _theme.Mono.LineHeight(countSize)),
                countSize, _theme.TextSecondary, UiBlend.Alpha);

            float rawWidth = context.Px(3f);
            // Segments share the width minus the 3-unit gaps between them. A 500-pixel span with 6
            // missions gives (500 − 15) / 6 ≈ 80.8 each. Math.Max keeps a zero total from dividing
            // by zero.
            float segmentWidth = (right - left - (_total - 1) * rawWidth) / Math.Max(1, _total);
            float segmentY = titleBand.Bottom + context.Px(14f);
            for (int i = 0; i < _total; i++)
            {
                // Completed segments use the accent colour, the next mission uses the text colour,
                // and the rest are dim.
                Bgra32 tint = i < _done ? _theme.Accent : i == _done ? _theme.Text : UiPalette.White(0.22f);
                painter.FillRect(new UiRect(left + i * (segmentWidth + rawWidth), segmentY,
                    segmentWidth, context.Px(4f)), tint, UiBlend.Alpha);
            }
        }
    }

    /// <summary>The mission's number and status, its name and its briefing.</summary>
    private sealed class MissionHero : UiElement
    {
        /// <summary>
        /// Caps the briefing's wrap width at this many units however wide the column is.
        /// </summary>
        private const float DescriptionWidthUnits = 720f;

        private readonly UiTheme _theme;
        private readonly TitleReveal _reveal;
        private readonly ShellSize _size;
        private float TitleUnits => _size switch
        {
            ShellSize.Wide => 124f,
            ShellSize.Medium => 99f,
            _ => 34f,
        };
        private float DescriptionUnits => _size switch
        {
            ShellSize.Wide => 22f,
            ShellSize.Medium => 21f,
            _ => 15f,
        };
        private float MetaUnits => _size is ShellSize.Compact ? 13f : 14f;
        private float Gap => _size is ShellSize.Compact ? 8f : 16f;

        private string _meta = string.Empty;
        private string _status = string.Empty;
        private string _title = string.Empty;
        private string _description = string.Empty;
        private string _wrapped = string.Empty;
        private float _wrappedAt = -1f;

        public MissionHero(UiTheme theme, TitleReveal reveal, ShellSize shell)
        { _theme = theme; _reveal = reveal; _size = shell; }

        /// <summary>
        /// The title band is 0.76 of the title size, so Wide gives 124 × 0.76 = 94.24 units.
        /// </summary>
        private float TitleBox => TitleUnits * 0.76f;

        public void Show(string meta, string status, string title, string description)
        {
            _meta = meta;
            _status = status;
            _title = title.ToUpperInvariant();
            _description = description ?? string.Empty;
            // Resetting the cache key makes the next Wrapped call rewrap the new briefing.
            _wrappedAt = -1f;
        }

        protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
        {
            // Height is the meta line at 1.2× its size, a gap and the title band. The gap and the
            // wrapped briefing are added only when the briefing is not empty.
            float height = context.Px(MetaUnits * 1.2f) + context.Px(Gap) + context.Px(TitleBox);
            string paragraph = Wrapped(context, available.X);
            if (paragraph.Length > 0)
            {
                height += context.Px(Gap) + _theme.Body.Measure(paragraph, context.Px(DescriptionUnits)).Y;
            }
            return new UiVec2(available.X, height);
        }

        protected override void OnDraw(UiPainter painter)
        {
            LayoutContext context = painter.Context;
            float top = Bounds.Y;
            float metaSize = context.Px(MetaUnits);
            // The line's own height, so 14px text is not set in a 36px band.
            var metaBand = new UiRect(Bounds.X, top, Bounds.Width, metaSize * 1.2f);
            float metaY = UiRowStyle.CapsCenterY(_theme.Heading, metaSize, metaBand);
            painter.PushOpacity(_reveal.MetaOpacity);
            // Meta opacity and horizontal offset come from the reveal, so the meta line slides and
            // fades with the title.
            float metaLeft = Bounds.X + context.Px(_reveal.MetaOffset);
            UiVec2 end = painter.DrawLabel(_theme.Heading, _meta, new UiVec2(metaLeft, metaY),
                metaSize, _theme.Accent, 0.14f);
            float ruleWidth = context.Px(_size is ShellSize.Compact ? 20f : 48f);
            // The status label comes after a short rule drawn where the meta text ends, so its
            // position depends on the meta text's drawn width.
            float ruleLeft = end.X + context.Px(_size is ShellSize.Compact ? 8f : 16f);
            painter.FillRect(new UiRect(ruleLeft, metaBand.Center.Y,
                ruleWidth, context.Px(1f)), UiPalette.White(0.28f), UiBlend.Alpha);
            painter.DrawLabel(_theme.Heading, _status, new UiVec2(ruleLeft + ruleWidth +
                context.Px(_size is ShellSize.Compact ? 8f : 16f), metaY), metaSize, _theme.TextSecondary, 0.14f);
            painter.PopOpacity();

            // The title band is the line's own height, so the caps seat on its ink line.
            top = metaBand.Bottom + context.Px(Gap);
            float fontSize = context.Px(TitleUnits);
            float titleWidth = UiPainter.MeasureLabel(_theme.Display, _title, fontSize, _reveal.LetterSpacing);
            // Titles wider than the bounds are scaled down to fit. A title 800 pixels wide in a
            // 600-pixel box draws at 0.75 of its size.
            if (titleWidth > Bounds.Width && titleWidth > 0f)
            {
                fontSize *= Bounds.Width / titleWidth;
            }

            var titleBand = new UiRect(Bounds.X, top, Bounds.Width, context.Px(TitleBox));
            UiVec2 titleOrigin = new(Bounds.X,
                UiRowStyle.CapsCenterY(_theme.Display, fontSize, titleBand) + context.Px(_reveal.TitleOffset));
            // The reveal trims fractions of the width from each side to wipe the title in or out.
            float clipLeft = Bounds.X + Bounds.Width * _reveal.ClipLeft;
            float clipRight = Bounds.Right - Bounds.Width * _reveal.ClipRight;
            // Skips drawing when the clip has closed or the title is almost transparent.
            if (clipRight > clipLeft && _reveal.TitleOpacity > 0.002f)
            {
                // The clip extends 60 units above and below the band so the blurred shadow and
                // offset title are not cut off vertically.
                painter.PushClip(UiRect.FromEdges(clipLeft, titleBand.Y - context.Px(60f),
                    clipRight, titleBand.Bottom + context.Px(60f)));
                painter.PushOpacity(_reveal.TitleOpacity);
                // A soft shadow is drawn 4 units lower with a 14-unit blur, then the title is
                // drawn over it with the reveal's current blur.
                KitDraw.BlurredText(painter, _theme.Display, _title, titleOrigin + new UiVec2(0f, context.Px(4f)),
                    fontSize, UiPalette.InkAt(0.32f), _reveal.LetterSpacing, context.Px(14f));
                KitDraw.BlurredText(painter, _theme.Display, _title, titleOrigin, fontSize,
                    _theme.Text, _reveal.LetterSpacing, context.Px(_reveal.TitleBlur));
                painter.PopOpacity();
                painter.PopClip();
            }

            top = titleBand.Bottom + context.Px(Gap);
            string paragraph = Wrapped(context, Bounds.Width);
            if (paragraph.Length > 0)
            {
                painter.PushOpacity(_reveal.DescriptionOpacity);
                painter.DrawText(_theme.Body, paragraph,
                    new UiVec2(Bounds.X + context.Px(_reveal.DescriptionOffset), top), context.Px(DescriptionUnits),
                    _theme.TextSecondary, UiBlend.Alpha);
                painter.PopOpacity();
            }
        }

        /// <summary>
        /// Caches the wrapped briefing by width, so measuring and drawing at the same width wrap it
        /// only once.
        /// </summary>
        private string Wrapped(LayoutContext context, float available)
        {
            // Descriptions wrap to a readable measure rather than the full column width.
            float width = MathF.Min(available, context.Px(DescriptionWidthUnits));
            // Exact float comparison works as a cache key here because the same width is passed on
            // each call until the layout changes.
            if (_wrappedAt != width)
            {
                _wrappedAt = width;
                _wrapped = _description.Length is 0 ? string.Empty
                    : _theme.Body.WrapText(_description, context.Px(DescriptionUnits), width);
            }
            return _wrapped;
        }
    }
}
