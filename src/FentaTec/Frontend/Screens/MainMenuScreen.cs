/*
 * Builds the shell's home screen: a briefing for the next campaign mission with Start/Continue and
 * Mission select actions, then a row of section tiles that switch shell tabs. BuildContent reads
 * campaign progress to pick the next mission, keeps the primary action in _continue for
 * InitialFocus, and places everything on a Canvas whose anchors depend on the compact size. Hero
 * is a hand-drawn element whose measure and draw passes walk the same rows in the same order,
 * caching its wrapped briefing by width. WayIn tiles paint their own fill, focus tint and text.
 * OnDrawBackground paints a vertical ink gradient that is darker when compact.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FentaTec.Core.Graphics;
using FentaTec.UI;
using FentaTec.UI.Animation;
using FentaTec.UI.Drawing;
using FentaTec.UI.Kit;
using FentaTec.UI.Kit.Widgets;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;
using FentaTec.UI.Widgets;

namespace FentaTec.Frontend.Screens;

// The app's home: a briefing for the next mission and the choice of where to go. Wide widths title it across the screen and
// ground it with the sections along the bottom; narrow keeps the briefing for the mission next in the campaign
// above the same sections on a single column.
public sealed class MainMenuScreen : ShellScreen {
    /// <summary>
    /// Set by each BuildContent run, and null when there is no next mission; InitialFocus hands it
    /// focus so Enter lands on Start/Continue.
    /// </summary>
    private PrimaryAction? _continue;

    public MainMenuScreen(ShellContext context) : base(context) { }

    protected override ShellTab Tab => ShellTab.Home;
    public override float BackdropBlur => 0;

    protected override IReadOnlyList<KeyHint> Hints => [new("Q E", "Sections"), new("Enter", "Select")];

    /// <summary>
    /// An empty version string gives plain "FentaTec" with no trailing space.
    /// </summary>
    protected override string FooterNote => BuildStamp.Version.Length > 0 ? "FentaTec " + BuildStamp.Version : "FentaTec";

    protected override Control? InitialFocus => _continue;

    protected override UiElement BuildContent(LayoutContext context) {
        var theme = Context.Theme;
        // Compact changes spacing, button sizes, tile layout and the anchoring of the whole column
        // below.
        bool compact = Size == ShellSize.Compact;
        // Key captions and Quit are for hosts with a keyboard and pointer, not touch screens.
        bool cursored = !Context.Host.TouchScreen;
        var column = new StackPanel {
            Orientation = Orientation.Vertical,
            Spacing = compact ? 10 : 18,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        // next is the mission at index done among missions whose Campaign is null: with done 3 it
        // is the fourth such mission. Once done reaches that count, FirstOrDefault yields null and
        // neither hero nor actions are added.
        var (done, total) = CampaignProgress();
        var next = Context.Missions.Where(m => m.Campaign == null).Skip(done).FirstOrDefault();
        // Cleared first so a rebuild with no next mission leaves InitialFocus null instead of a
        // control from an earlier tree.
        _continue = null;
        if (next != null) {
            bool starting = done == 0;
            column.AddChild(new Hero(theme, Size) {
                Eyebrow = string.Create(CultureInfo.InvariantCulture, $"{(starting ? "START" : "CONTINUE")} CAMPAIGN · MISSION {done + 1} OF {total}"),
                Title = next.Name,
                Briefing = next.Description,
                Difficulty = DifficultyName(),
                Done = done,
                Total = total,
            });
            _continue = new PrimaryAction(theme, starting ? "Start" : "Continue") {
                Key = cursored && !compact ? "Enter" : string.Empty,
                Width = Size switch { ShellSize.Wide => 460, ShellSize.Medium => 420, _ => 300 },
            };
            // The handler captures next. Difficulty comes from the active profile, or 1 when there
            // is none.
            _continue.Activated += _ => Context.Host.StartMission(next.Id, Context.Config.Active?.Difficulty ?? 1);
            var mission = new PrimaryAction(theme, "Mission select") {
                Secondary = true,
                Icon = PrimaryActionIcon.None,
                TitleSize = 19,
            };
            mission.Activated += _ => GoTo(ShellTab.Campaign);
            // Compact shrinks both buttons to one shared height, title size, corner cut and
            // padding so they line up side by side.
            if (compact) {
                foreach (var button in new[] { _continue, mission }) {
                    button.Height = 44;
                    button.TitleSize = 16;
                    button.CutCorner = 10;
                    button.SidePadding = 16;
                }
            }
            var actions = new FlexPanel {
                Orientation = Orientation.Horizontal,
                Gap = compact ? 10 : 16,
                Margin = new Thickness(0, compact ? 0 : 8, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            actions.Add(_continue);
            actions.Add(mission);
            column.AddChild(actions);
        }

        // The section tiles are added whether or not a next mission exists, so the screen is never
        // empty.
        column.AddChild(BuildWaysIn(theme, compact));

        var layer = new Canvas();
        if (compact) {
            // The column fills the screen below a top row holding the game switcher and, with a pointer, Quit.
            var footer = new FlexPanel { Orientation = Orientation.Horizontal };
            footer.Add(BuildGameSwitcher());
            // The empty panel, added with weight 1, takes up the free width, pushing Quit to the
            // far end of the row.
            footer.Add(new Panel(), 1);
            if (cursored) {
                var quit = new Button(theme, "Quit") { Accent = ButtonAccent.Quiet, TextSize = 16, Tracking = 0.12f, Padding = new Thickness(12, 10) };
                quit.Activated += _ => Context.Host.Quit();
                footer.Add(quit);
            }
            column.HorizontalAlignment = HorizontalAlignment.Stretch;
            // The column fills the screen below a 50 top inset, the room left for the switcher
            // row.
            layer.Add(column, new Anchor(UiVec2.Zero, UiVec2.One, new Thickness(SideMargin, 50, SideMargin, 16)));
            // Both anchors sit on the top edge; the row's -50 bottom inset mirrors the column's 50
            // top inset.
            layer.Add(footer, new Anchor(UiVec2.Zero, new UiVec2(1, 0), new Thickness(SideMargin, 6, SideMargin, -50)));
        } else {
            // Wider sizes give the column no top inset and 64 at the bottom; its Top alignment
            // keeps the hero at the top.
            layer.Add(column, new Anchor(UiVec2.Zero, UiVec2.One, new Thickness(SideMargin, 0, SideMargin, 64)));
        }
        return layer;
    }

    protected override void OnEnter() {
        // The mission preview is cleared with null only outside a game.
        if (!Context.InGame) {
            Context.Host.PreviewMission(null);
        }
    }

    protected override void OnDrawBackground(UiPainter painter) {
        ArgumentNullException.ThrowIfNull(painter);
        var screen = new UiRect(0, 0, painter.Context.Viewport.X, painter.Context.Viewport.Y);
        bool compact = Size == ShellSize.Compact;
        // Compact uses higher InkAt values (0.86 down to 0.72) than wider sizes (0.72 down to
        // 0.40), so the narrow backdrop stays darker from top to bottom.
        Span<UiGradientStop> stops = [
            new UiGradientStop(0, UiPalette.InkAt(compact ? 0.86f : 0.72f)),
            new UiGradientStop(0.55f, UiPalette.InkAt(compact ? 0.78f : 0.50f)),
            new UiGradientStop(1, UiPalette.InkAt(compact ? 0.72f : 0.40f)),
        ];
        painter.FillGradient(screen, stops, UiGradientDirection.Vertical, UiBlend.Alpha);
    }

    // The sections as equal tiles along the bottom of the column. Narrow lays the same sections out as an equal row of three,
    // with Profile's line condensed to the active profile and campaign progress.
    private FlexPanel BuildWaysIn(UiTheme theme, bool compact) {
        var row = new FlexPanel {
            Orientation = Orientation.Horizontal,
            Gap = compact ? 10 : 16,
            Margin = new Thickness(0, compact ? 4 : 16, 0, 0),
            HorizontalAlignment = compact ? HorizontalAlignment.Stretch : HorizontalAlignment.Center,
        };
        // Null when there is no Coop or nothing was last played, which selects the browse wording
        // below.
        string? session = Context.Host.Coop?.LastPlayed;
        // Singular only for exactly one profile; zero gives "0 operatives".
        string cast = Context.Config.Profiles.Count != 1
            ? FormattableString.Invariant($"{Context.Config.Profiles.Count} operatives")
            : "1 operative";
        var (done, total) = CampaignProgress();
        // Each entry pairs icon, title, detail line and target tab. In compact mode the Profile
        // entry uses the active name as its title and shows difficulty with done/total instead of
        // the profile count.
        var sections = new (KitIcon Icon, string Title, string Detail, ShellTab Tab)[] {
            (KitIcon.Multiplayer, "Multiplayer", session == null ? "Browse servers or host a game" : compact ? "Reconnect" : "Reconnect to " + session, ShellTab.Coop),
            (KitIcon.Settings, "Settings", compact ? "Graphics, audio" : "Graphics, controls, audio", ShellTab.Settings),
            compact
                ? (KitIcon.Profile, Context.Config.Active?.Name ?? "Profile", $"{DifficultyName()} · {done}/{total}", ShellTab.Profile)
                : (KitIcon.Profile, "Profile", $"{Context.Config.Active?.Name ?? "No profile"} · {DifficultyName()} · {cast}", ShellTab.Profile),
        };
        foreach (var (icon, title, detail, tab) in sections) {
            var sectionControl = new WayIn(theme, icon, title, detail, compact);
            // The deconstructed tab is a fresh variable on each iteration, so each tile opens its
            // own tab.
            sectionControl.Activated += _ => GoTo(tab);
            if (compact) {
                // Weight 1 makes the three compact tiles split the row equally; wide tiles keep
                // their measured 300 width.
                row.Add(sectionControl, 1);
            } else {
                row.Add(sectionControl);
            }
        }
        return row;
    }

    // The mission hero, drawn rather than built from flex panels because its progress segments are computed against their own
    // span: campaign eyebrow · the title · the wrapped briefing · the mission order.
    private sealed class Hero : UiElement {
        private readonly UiTheme _theme;
        private readonly ShellSize _size;
        /// <summary>
        /// The briefing wrapped at _wrappedAt; -1 ensures the first Wrapped call always wraps.
        /// </summary>
        private string _wrapped;
        private float _wrappedAt;

        public Hero(UiTheme theme, ShellSize size) {
            _theme = theme;
            _size = size;
            _wrapped = string.Empty;
            _wrappedAt = -1;
            Eyebrow = string.Empty;
            Title = string.Empty;
            Briefing = string.Empty;
            Difficulty = string.Empty;
        }

        public string Eyebrow { get; init; }
        public string Title { get; init; }
        public string Briefing { get; init; }
        public string Difficulty { get; init; }
        public int Done { get; init; }
        public int Total { get; init; }

        private bool Compact => _size == ShellSize.Compact;
        // The designed title size; FittedTitle shrinks it when the name is wider than the panel.
        private float TitleSize => _size switch { ShellSize.Wide => 112, ShellSize.Medium => 96, _ => 40 };
        private float EyebrowSize => Compact ? 13 : 14;
        private float BriefingSize => _size switch { ShellSize.Wide => 22, ShellSize.Medium => 21, _ => 15 };
        private float Gap => Compact ? 10 : 18;
        private float ProgressWidth => _size switch { ShellSize.Wide => 520, ShellSize.Medium => 494, _ => 300 };

        /// <summary>
        /// Width is capped at 1000 scaled px. Height adds the eyebrow line (1.2 × size), a gap and
        /// the fitted title height, then the briefing and progress rows only when they exist,
        /// matching what OnDraw lays down.
        /// </summary>
        protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) {
            // No padding or panel chrome: nothing reads as a rounded card around the briefing.
            float width = MathF.Min(available.X, context.Px(1000));
            string briefing = Wrapped(context, width);
            float height = context.Px(EyebrowSize) * 1.2f + context.Px(Gap) + TitleHeight(context, width);
            if (briefing.Length > 0) {
                height += context.Px(Gap) + _theme.Body.Measure(briefing, context.Px(BriefingSize)).Y;
            }
            if (Total > 0) {
                height += context.Px(Gap) + context.Px(Compact ? 4 : 24);
            }
            return new UiVec2(width, height);
        }

        protected override void OnDraw(UiPainter painter) {
            LayoutContext context = painter.Context;
            float y = Bounds.Y;
            float eyebrow = context.Px(EyebrowSize);
            var eyebrowBounds = new UiRect(Bounds.X, y, Bounds.Width, eyebrow * 1.2f);
            // The eyebrow is vertically centred on its capitals within a box 1.2 times its size.
            painter.DrawLabel(_theme.Heading, Eyebrow, new UiVec2(Bounds.X, UiRowStyle.CapsCenterY(_theme.Heading, eyebrow, eyebrowBounds)), eyebrow, _theme.Accent, 20 * 0.007f);
            y = eyebrowBounds.Bottom + context.Px(Gap);
            // Uppercased to match the string FittedTitle measures, so the fitted size holds for
            // what is drawn.
            string name = Title.ToUpperInvariant();
            float titleSize = FittedTitle(context, Bounds.Width);
            var titleBounds = new UiRect(Bounds.X, y, Bounds.Width, TitleHeight(context, Bounds.Width));
            painter.DrawLabel(_theme.Display, name, new UiVec2(Bounds.X, UiRowStyle.CapsCenterY(_theme.Display, titleSize, titleBounds)), titleSize, _theme.Text, 0.03f);
            y = titleBounds.Bottom;
            string briefing = Wrapped(context, Bounds.Width);
            if (briefing.Length > 0) {
                y += context.Px(Gap);
                float size = context.Px(BriefingSize);
                painter.DrawText(_theme.Body, briefing, new UiVec2(Bounds.X, y), size, _theme.TextSecondary, UiBlend.Alpha);
                y += _theme.Body.Measure(briefing, size).Y;
            }
            // Campaign progress: one cell per mission, the finished ones in accent, the next one in text colour, the rest dim.
            if (Total <= 0) {
                return;
            }
            y += context.Px(Gap);
            float height = context.Px(Compact ? 4 : 24);
            float left = Bounds.X;
            // The progress row stops at ProgressWidth even when the hero is wider.
            float right = Bounds.X + MathF.Min(Bounds.Width, context.Px(ProgressWidth));
            if (!Compact) {
                // The difficulty as a badge ahead of the cells and the done/total count after them.
                float badgeSize = context.Px(13);
                string badgeLabel = Difficulty.ToUpperInvariant();
                // The badge is 16 px wider than its label, 8 on each side, matching the 8 px label
                // offset below.
                float badgeWidth = UiPainter.MeasureLabel(_theme.Heading, badgeLabel, badgeSize, 10 * 0.008f) + context.Px(16);
                var badge = new UiRect(left, y, badgeWidth, height);
                painter.FillRect(badge, UiPalette.InkAt(0.35f), UiBlend.Alpha);
                painter.StrokeRect(badge, context.Px(1), _theme.Accent, UiBlend.Alpha);
                painter.DrawLabel(_theme.Heading, badgeLabel, new UiVec2(badge.X + context.Px(8), UiRowStyle.CapsCenterY(_theme.Heading, badgeSize, badge)), badgeSize, _theme.Accent, 10 * 0.008f);
                // The cells start 16 px after the badge; the count then trims the right end the
                // same way.
                left = badge.Right + context.Px(16);
                float countSize = context.Px(15);
                string count = FormattableString.Invariant($"{Done}/{Total}");
                float countWidth = _theme.Mono.MeasureWidth(count, countSize);
                painter.DrawText(_theme.Mono, count, new UiVec2(right - countWidth, UiRowStyle.CenterY(_theme.Mono, countSize, badge)), countSize, _theme.TextSecondary, UiBlend.Alpha);
                right -= countWidth + context.Px(16);
            }
            float gap = context.Px(3);
            // Example: left 0, right 300, Total 10 and gap 3 give (300 - 27) / 10 = 27.3 px per
            // cell.
            float cell = (right - left - ((Total - 1) * gap)) / Total;
            float barHeight = context.Px(4);
            // The 4 px bar is centred in the row: in wide sizes it sits 10 px down a 24 px row,
            // and in compact it fills the 4 px row.
            float barTop = y + ((height - barHeight) * 0.5f);
            for (int i = 0; i < Total; i++) {
                // With Done 3, cells 0 to 2 take the accent, cell 3 the text colour, and the rest
                // faint white.
                Bgra32 color = i < Done ? _theme.Accent : (i == Done ? _theme.Text : UiPalette.White(0.22f));
                painter.FillRect(new UiRect(left + (i * (cell + gap)), barTop, cell, barHeight), color, UiBlend.Alpha);
            }
        }

        // The name shrinks to fit the available width; names that fit keep the designed size.
        private float FittedTitle(LayoutContext context, float width) {
            float designed = context.Px(TitleSize);
            float measured = UiPainter.MeasureLabel(_theme.Display, Title.ToUpperInvariant(), designed, 0.03f);
            // Example: designed 112, measured 560, width 400 gives 112 × 400 / 560 = 80. The
            // measured > 0 check keeps an empty title at the designed size.
            return measured > width && measured > 0 ? designed * (width / measured) : designed;
        }

        /// <summary>
        /// The title row is 0.74 of the fitted size, roughly the capitals' height, so measure and
        /// draw share it.
        /// </summary>
        private float TitleHeight(LayoutContext context, float width) => FittedTitle(context, width) * 0.74f;

        // The briefing holds to a 720pt measure on every breakpoint and is wrapped again only when that measure changes.
        private string Wrapped(LayoutContext context, float available) {
            float measure = MathF.Min(available, context.Px(720));
            // Exact float comparison: any change in measure, such as a new scale or width,
            // rewraps; equal measures reuse the cached text.
            if (_wrappedAt != measure) {
                _wrappedAt = measure;
                // An empty briefing skips wrapping, and callers then omit the briefing row and its
                // gap.
                _wrapped = Briefing.Length == 0 ? string.Empty : _theme.Body.WrapText(Briefing, context.Px(BriefingSize), measure);
            }
            return _wrapped;
        }
    }

    // One entry into a part of the app with its current condition as secondary text. Wide tiles put the 24pt icon at the top
    // and the 24pt title above the detail at the bottom; narrow tiles are one row each (icon · title over detail) so the three
    // sections share the width.
    private sealed class WayIn : Control {
        private KitIcon _icon;
        private string _detail;
        private bool _compact;
        private readonly string _title;

        public WayIn(UiTheme theme, KitIcon icon, string title, string detail, bool compact) : base(theme) {
            _icon = icon;
            _detail = detail;
            _compact = compact;
            _title = title.ToUpperInvariant();
        }

        /// <summary>
        /// Fixed sizes: compact tiles are then widened by their flex weight, while wide tiles keep
        /// 300 × 116.
        /// </summary>
        protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) => _compact
            ? new UiVec2(context.Px(160), context.Px(56))
            : new UiVec2(context.Px(300), context.Px(116));

        protected override void OnDraw(UiPainter painter) {
            LayoutContext context = painter.Context;
            float appear = Visual.Appear;
            // tint is the larger of the focus animation and hover (1 or 0), so either one lights
            // the tile.
            float tint = MathF.Max(Visual.Focus, IsPointerOver ? 1 : 0);
            // The fill alpha is 235 compact or 184 wide, scaled by the appear animation so the
            // tile fades in.
            painter.FillRect(Bounds, Bgra32.FromRgba(12, 14, 15, (byte)((_compact ? 235 : 184) * appear)), UiBlend.Alpha);
            // Near-zero tint skips the highlight fill.
            if (tint > 0.001f) {
                painter.FillRect(Bounds, UiPalette.White(0.06f * tint * appear), UiBlend.Alpha);
            }
            // The border thickens to 2 px once focus passes half, and shifts from faint white to
            // AccentHover as tint rises.
            painter.StrokeRect(Bounds, context.Px(Visual.Focus > 0.5f ? 2 : 1), UiPalette.Fade(Interpolate.Lerp(UiPalette.White(0.12f), Theme.AccentHover, tint), appear), UiBlend.Alpha);
            float titleSize = context.Px(_compact ? 16 : 24);
            float detailSize = context.Px(_compact ? 14 : 15);
            float margin = context.Px(_compact ? 14.0f : 20.0f);
            // The icon and detail-accent colour follows the same tint ramp as the border.
            Bgra32 secondary = UiPalette.Fade(Interpolate.Lerp(Theme.TextSecondary, Theme.Accent, tint), appear);
            float titleHeight = titleSize * 0.72f;
            float lineHeight = Theme.Body.LineHeight(detailSize);
            float lineGap = context.Px(_compact ? 4 : 6);
            float left = Bounds.X + margin;
            if (_compact) {
                float iconSize = context.Px(20);
                KitIcons.Draw(painter, _icon, new UiVec2(left + iconSize * 0.5f, Bounds.Center.Y), iconSize, secondary);
                left += iconSize + context.Px(10);
            }
            // Compact centres the title, gap and detail block vertically; wide pins that block to
            // the bottom margin, leaving the icon at the top.
            float textTop = _compact ? Bounds.Center.Y - ((titleHeight + lineGap + lineHeight) * 0.5f) : Bounds.Bottom - margin - lineHeight - lineGap - titleHeight;
            if (!_compact) {
                float iconSize = context.Px(24);
                KitIcons.Draw(painter, _icon, new UiVec2(left + iconSize * 0.5f, Bounds.Y + margin + iconSize * 0.5f), iconSize, secondary);
            }
            // The text width runs from left, already past the compact icon, to the right margin;
            // both strings are fitted to it.
            float width = Bounds.Right - margin - left;
            var titleBounds = new UiRect(left, textTop, width, titleHeight);
            painter.DrawLabel(Theme.Heading, TextFit.ToWidth(Theme.Heading, _title, titleSize, width, 0), new UiVec2(left, UiRowStyle.CapsCenterY(Theme.Heading, titleSize, titleBounds)), titleSize, UiPalette.Fade(Theme.Text, appear), 0.10f);
            painter.DrawText(Theme.Body, TextFit.ToWidth(Theme.Body, _detail, detailSize, width, 0), new UiVec2(left, titleBounds.Bottom + lineGap), detailSize, UiPalette.Fade(Theme.TextSecondary, appear), UiBlend.Alpha);
        }
    }
}
