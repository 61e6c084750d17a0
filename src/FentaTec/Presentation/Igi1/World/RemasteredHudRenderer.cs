/*
 * Draws two parts of the multiplayer HUD: the buy menu and the chat dock. DrawBuyMenu lays out one
 * row per armoury item and stores each drawn row's rectangle in _buyRows, which BuyMenuRows
 * exposes so the caller can match clicks to items. DrawChat draws the chat dock in one of two
 * states. When closed, it shows a washed log of recent lines. When open, it stacks a caption, a
 * clipped and scrollable log, a banner of hidden lines, the entry field and key hints.
 * DrawChatRows walks the lines from newest to oldest, wrapping each through Wrap, and returns the
 * oldest index it drew so DrawChat can count the lines hidden above. Both entry points draw
 * nothing until _theme is set.
 */
using System.Globalization;
using FentaTec.Core.Graphics;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;
using FentaTec.UI.Widgets;

namespace FentaTec.Presentation.Igi1.World;

internal sealed partial class RemasteredHudRenderer : IRemasteredHudPresenter, IDisposable
{
    /// <summary>The chat dock's width.</summary>
    private const float ChatWidthUnits = 520;

    /// <summary>The chat log's body type size.</summary>
    private const float ChatTextUnits = 16;

    /// <summary>Rows the log shows while the entry is open.</summary>
    private const int ChatOpenRows = 9;

    /// <summary>The Controls panel's frame, before this renderer's scale.</summary>
    private const float ControlsWidth = 1240;
    private const float ControlsHeader = 84;
    private const float ControlsRow = 40;
    private const float ControlsSectionHead = 40;
    private const float ControlsFooter = 50;
    private const float KeyCapHeight = 28;

    public const float MessageTopInsetDesign = 116;

    public const float BadgeRadiusDesign = 21;

    /// <summary>Metres per design unit.</summary>
    public const float MetresPerUnit = 0.0019f;
    private static Bgra32 HitWhite => Bgra32.FromRgb(255, 255, 255);
    private static Bgra32 HitKill => Bgra32.FromRgb(255, 72, 60);
    private static Bgra32 DamageRed => Bgra32.FromRgb(232, 40, 32);

    private readonly IGraphicsDevice _device;
    private readonly Core.Diagnostics.IFentaTecLogger _logger;
    private UiFont? _body;
    private UiFont? _display;
    private UiTheme? _theme;
    private UiSurfaces? _surfaces;
    private InteractionBadgeSprite? _badge;
    private bool _disposed;

    private const float IntermissionCardTop = 76;
    private const float MatchCardHeight = 150;
    private const float NameTagSize = 17;
    private const float NameTagFarScale = 0.78f;
    private const double NameTagNearMetres = 8;
    private const double NameTagReachMetres = 140;
    private const double NameTagFadeMetres = 30;
    private const double NameTagDistanceMetres = 25;
    private const float BoardWidth = 1100;
    private const float BoardHeader = 92;
    private const float BoardColumns = 46;
    private const float BoardRow = 70;
    private const float BoardRowCompact = 46;
    private const float BoardRowGap = 7;
    private const float TeamBar = 44;
    private const float BoardFooter = 52;
    private const float BoardPad = 34;
    private const float LabelText = 14;
    private const float ChatSize = 16;
    private const float ChatLeft = 34;
    private const float ChatBottom = 210;
    private const float MarkSize = 9;
    private const float MarkLabelSize = 14;
    private const int TeamCardNames = 8;

    /// <summary>Where each visible row sits: (index, x, y, width, height). The menu owns the view.</summary>
    public IReadOnlyList<(int Index, float X, float Y, float W, float H)> BuyMenuRows => _buyRows;

    /// <summary>
    /// Draws the buy screen: numbered rows with each item's name and price, green when affordable,
    /// dim when not, and "FULL" for a taken slot. A free loadout shows no wallet.
    /// </summary>
    public void DrawBuyMenu(
        SpriteBatch batch,
        IReadOnlyList<FentaTec.Game.Multiplayer.Modes.ArmouryItem> items,
        int? money,
        string? buyClock,
        (float X, float Y) pointer,
        int screenWidth,
        int screenHeight)
    {
        // Clearing comes before the early returns, so a frame that draws no menu leaves no rows
        // from an earlier frame for the caller to hit-test.
        _buyRows.Clear();
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(items);
        // An empty item list draws nothing at all, not even the cursor.
        if (_theme is not { } type || items.Count == 0)
        {
            return;
        }

        // A zero screen size is clamped to 1 so the layout context never works from an empty
        // viewport.
        var context = new LayoutContext(Math.Max(1, screenWidth), Math.Max(1, screenHeight));
        float Px(float units) => context.Px(units);
        var painter = batch.Create(context);
        UiRect safe = context.SafeRect;
        float rowHeight = Px(40);
        // The panel is 460 units wide but never more than 60% of the safe area's width.
        float panelWidth = Math.Min(Px(460), safe.Width * 0.6f);
        float header = Px(64);
        // The panel sits 45% of the way down the spare height, and never higher than 90 units
        // below the safe top. For example, with Px at 1:1, a safe height of 1000 and 5 items, the
        // spare height is 1000 − 64 − 200 = 736, so the top offset is 331.2 and the height is 64 +
        // 200 + 12 = 276.
        var panel = new UiRect(
            safe.X + Px(24),
            safe.Y + Math.Max(Px(90), (safe.Height - header - rowHeight * items.Count) * 0.45f),
            panelWidth,
            header + rowHeight * items.Count + Px(12));
        Band(painter, panel, StripFace);

        // Armoury mode sells identities and owns the wallet; the round-start loadout is free.
        bool free = money is null;
        string title = free ? "LOADOUT" : "ARMOURY";
        painter.DrawLabel(
            type.Heading,
            title.AsSpan(),
            new UiVec2(panel.X + Px(18), panel.Y + Px(14)),
            Px(20),
            FentaTec.UI.Widgets.UiPalette.TextBright,
            letterSpacing: 0.12f);

        // The wallet and the time left to buy, or a note that the loadout is free.
        string clock = free
            ? "FREE   ·   NOW OR NEXT SPAWN"
            : string.Create(CultureInfo.InvariantCulture, $"${money:N0}{(buyClock is null ? string.Empty : "   ·   " + buyClock)}");
        float clockSize = Px(15);
        painter.DrawLabel(
            type.Mono,
            clock.AsSpan(),
            new UiVec2(
                panel.Right - Px(18) - UiPainter.MeasureLabel(type.Mono, clock.AsSpan(), clockSize, 0.06f),
                panel.Y + Px(18)),
            clockSize,
            Victory,
            letterSpacing: 0.06f);

        float top = panel.Y + header;
        for (int index = 0; index < items.Count; index++)
        {
            ArmouryItem item = items[index];
            var row = new UiRect(panel.X + Px(8), top, panel.Width - Px(16), rowHeight - Px(4));

            // A full slot or an unaffordable price can't be bought.
            bool buyable = !item.Full && (free || item.Price <= money!.Value);
            // The hover test is inclusive on all four edges, and rows that can't be bought never
            // highlight.
            if (pointer.X >= row.X && pointer.X <= row.Right && pointer.Y >= row.Y && pointer.Y <= row.Bottom && buyable)
            {
                painter.FillRect(row, Victory.WithAlpha(60));
            }

            Bgra32 name = buyable ? FentaTec.UI.Widgets.UiPalette.TextBright : FentaTec.UI.Widgets.UiPalette.TextMuted;
            float numberSize = Px(16);
            // This centres the text vertically in the row, which is 4 px shorter than the step
            // between rows.
            float textY = row.Y + (row.Height - numberSize) * 0.5f;

            // Keys 1–9; rows past nine have no single key.
            string key = index < 9 ? (index + 1).ToString(CultureInfo.InvariantCulture) : " ";
            painter.DrawLabel(type.Mono, key.AsSpan(), new UiVec2(row.X + Px(10), textY), numberSize, buyable ? Victory : FentaTec.UI.Widgets.UiPalette.TextMuted, letterSpacing: 0);
            painter.DrawLabel(type.Heading, item.Name.ToUpperInvariant().AsSpan(), new UiVec2(row.X + Px(40), textY), numberSize, name, letterSpacing: 0.08f);

            // FULL takes precedence over FREE, so a taken slot reads FULL even in the free
            // loadout.
            string price = item.Full ? "FULL" : free ? "FREE" : string.Create(CultureInfo.InvariantCulture, $"${item.Price:N0}");
            painter.DrawLabel(
                type.Mono,
                price.AsSpan(),
                new UiVec2(
                    row.Right - Px(10) - UiPainter.MeasureLabel(type.Mono, price.AsSpan(), numberSize, 0f),
                    textY),
                numberSize,
                buyable ? Victory : Enemy.WithAlpha(200),
                letterSpacing: 0);

            // Rows are stored in screen pixels and in draw order. Each one is inset 8 px from the
            // panel's sides, so hit tests miss the panel edges and the gaps between rows.
            _buyRows.Add((index, row.X, row.Y, row.Width, row.Height));
            top += rowHeight;
        }

        // The cursor is drawn last so it sits above the panel.
        UiCursor.Draw(painter, new UiVec2(pointer.X, pointer.Y));
    }

    /// <summary>
    /// Draws the dock with its lower edge at bottom and its left edge at left. With no entry open,
    /// only the recent log is drawn; with an entry, the full log, field and hints are drawn.
    /// </summary>
    private void DrawChat(
        UiPainter painter,
        LayoutContext context,
        IReadOnlyList<HudChatLine> chat,
        HudChatEntry? entry,
        float bottom,
        float left)
    {
        float Px(float units) => context.Px(units);
        if (_theme is not { } type)
        {
            return;
        }

        float size = Px(ChatTextUnits);
        // The row height is rounded to whole pixels so stacked rows don't drift; for example, a
        // size of 16 gives 24.8, which becomes 25.
        float rowHeight = MathF.Round(size * 1.55f);
        float width = Math.Min(Px(ChatWidthUnits), context.SafeRect.Width - Px(80));

        // Opening the entry raises the dock clear of the on-screen keyboard.
        if (entry?.KeyboardInset > 0)
        {
            // Math.Min means the keyboard inset can only raise the dock, never lower it.
            bottom = Math.Min(bottom, context.Viewport.Y - entry.KeyboardInset - Px(14));
        }

        if (entry is null)
        {
            // Up to three wrapped rows per line.
            int closedRows = chat.Count * 3;
            DrawChatRows(painter, type, chat, chat.Count - 1, new UiRect(left, bottom - rowHeight * closedRows, width, rowHeight * closedRows), size, rowHeight, closedRows, washed: true, out _);
            return;
        }

        float caption = Px(11);
        float textLeft = left + Px(18);
        float textWidth = width - Px(18);
        // A touch entry has no key-hint row, so it reserves no height for one.
        float keysHeight = entry.Touch ? 0 : Px(30);
        float fieldHeight = Px(20);
        // fieldTop is the whole field block: the scope label line, the text line and a gap below
        // them.
        float fieldTop = Px(18) + fieldHeight + Px(12);
        float logHeight = rowHeight * ChatOpenRows;

        // CHAT, and how many older lines sit off the top.
        float captionHeight = type.Mono.LineHeight(caption) + Px(12);
        // The caption's y is found by stacking upward from bottom: key hints, field block, a
        // 14-unit gap, the log, then the caption.
        float captionY = bottom - keysHeight - fieldTop - Px(14) - logHeight - captionHeight;

        // The log fades the world behind it.
        var backdrop = new UiRect(left, captionY - Px(10), width + Px(60), bottom - captionY + Px(18));
        // The backdrop reaches 60 units past the dock so its horizontal fade ends beyond the text,
        // running from 66% ink to transparent.
        Span<UiGradientStop> backdropFade = [new UiGradientStop(0, UiPalette.InkAt(0.66f)), new UiGradientStop(0.75f, UiPalette.InkAt(0.4f)), new UiGradientStop(1, UiPalette.InkAt(0))];
        painter.FillGradient(backdrop, backdropFade, UiGradientDirection.Horizontal);
        painter.FillRect(new UiRect(left, backdrop.Y, Px(3), backdrop.Height), Accent);
        painter.DrawLabel(type.Mono, "CHAT".AsSpan(), new UiVec2(textLeft, captionY), caption, Accent, letterSpacing: 0.28f);

        // The clip keeps a wrapped line from drawing into the caption above.
        var logArea = new UiRect(textLeft, captionY + captionHeight, textWidth, logHeight);
        // Scroll counts lines back from the newest. For example, 20 lines with Scroll 3 start the
        // log at index 16. When Scroll reaches the count, the result clamps to -1, nothing is
        // drawn and oldest comes back as 0.
        int newest = Math.Clamp(chat.Count - 1 - entry.Scroll, -1, chat.Count - 1);
        painter.PushClip(logArea);
        DrawChatRows(painter, type, chat, newest, logArea, size, rowHeight, ChatOpenRows, washed: false, out int oldest);
        painter.PopClip();

        // How many lines sit off either end of the log.
        int olderHidden = oldest;
        // Capped at the line count so that an over-scrolled log still reports a real number.
        int newerHidden = Math.Min(entry.Scroll, chat.Count);
        string? banner = (olderHidden, newerHidden) switch
        {
            ( > 0, > 0) => string.Create(CultureInfo.InvariantCulture, $"{olderHidden} OLDER  ·  {newerHidden} NEWER"),
            ( > 0, _) => string.Create(CultureInfo.InvariantCulture, $"{olderHidden} OLDER"),
            (_, > 0) => string.Create(CultureInfo.InvariantCulture, $"{newerHidden} NEWER"),
            _ => null,
        };
        if (banner is not null)
        {
            painter.DrawLabel(
                type.Mono,
                banner.AsSpan(),
                new UiVec2(logArea.Right - UiPainter.MeasureLabel(type.Mono, banner.AsSpan(), caption, 0.28f), captionY),
                caption,
                Muted,
                letterSpacing: 0.28f);
        }

        // With no lines, a placeholder sits in the log's bottom row, where the newest line would
        // go.
        if (chat.Count == 0)
        {
            painter.DrawLabel(
                type.Body,
                "No messages yet.".AsSpan(),
                new UiVec2(textLeft, logArea.Bottom - rowHeight + (rowHeight - size) * 0.5f),
                size,
                Muted.WithAlpha(150), 0f);
        }

        // The field rectangle spans the whole block, while fieldHeight is passed on as the entry
        // text's size.
        var field = new UiRect(textLeft, logArea.Bottom + Px(14), textWidth, fieldTop);
        DrawChatField(painter, type, entry, field, fieldHeight, Px);

        if (!entry.Touch)
        {
            // The key hints sit 8 units below the field block, left-aligned with the text.
            DrawChatKeys(painter, context, type, new UiVec2(textLeft, field.Bottom + Px(8)));
        }
    }

    /// <summary>
    /// Walks the chat from <paramref name="newest"/> upward, each line an optional tag, a name and
    /// a body that wraps to the log's width. Tags stay worded (<c>TEAM</c>, <c>TEAM · DEAD</c>)
    /// rather than relying on colour alone.
    /// </summary>
    private static void DrawChatRows(
        UiPainter painter,
        UiTheme type,
        IReadOnlyList<HudChatLine> chat,
        int newest,
        UiRect area,
        float size,
        float rowHeight,
        int rows,
        bool washed,
        out int oldest)
    {
        float nameSize = size * 0.66f;    // a third smaller than the body
        float gap = size * 0.5f;
        float bottom = area.Bottom;
        int used = 0;
        int index = newest;
        // The walk ends at the first line or once the row budget is spent, whichever comes first.
        for (; index >= 0 && used < rows; index--)
        {
            var line = chat[index];
            // Enemy senders are tinted Bad, except on server lines, which keep the accent.
            Bgra32 label = line.Enemy && line.Kind != ChatKind.Server ? Bad : Accent;
            // Other kinds get a tag only when the sender is dead.
            string? gear = line.Kind switch
            {
                ChatKind.Team => line.Dead ? "TEAM · DEAD" : "TEAM",
                ChatKind.Server => "SERVER",
                _ => line.Dead ? "DEAD" : null,
            };
            // Each prefix width includes its trailing gap, and an absent tag or an empty name adds
            // nothing.
            float gearWide = gear is null ? 0 : UiPainter.MeasureLabel(type.Mono, gear.AsSpan(), nameSize, 0.24f) + gap;
            string name = line.Name.ToUpperInvariant();
            float nameWide = name.Length == 0 ? 0 : UiPainter.MeasureLabel(type.Heading, name.AsSpan(), size, 0.06f) + gap;

            // Only the first row is narrowed by the gear and name. A line that no longer fits ends
            // the walk, unless nothing has been drawn yet.
            List<string> rowsOf = Wrap(type.Body, line.Text, size, area.Width - gearWide - nameWide, area.Width);
            // For example, with 9 rows and 7 used, a line that wraps to 3 stops the walk. If
            // nothing is drawn yet, the line is drawn whole even past the area, and the open log's
            // clip trims it.
            if (used + rowsOf.Count > rows && used > 0)
            {
                break;
            }

            used += rowsOf.Count;
            // Rows are placed from the bottom up, so the newest line sits lowest.
            bottom -= rowHeight * rowsOf.Count;
            // The line's opacity scales the alpha of every colour drawn for it, including the wash
            // and its edge bar.
            float emit = Math.Clamp(line.Opacity, 0f, 1f);
            Bgra32 Fade(Bgra32 ink) => ink.WithAlpha((byte)(ink.A * emit));

            float rowTop = bottom + (rowHeight - size) * 0.5f;

            // A wash behind each line sets it off from the world.
            if (washed)
            {
                // A single-row line adds its prefix width. A wrapped line uses only its widest
                // text row, since its later rows start at the left edge.
                float widest = rowsOf.Max(r => type.Body.MeasureWidth(r.AsSpan(), size)) + (rowsOf.Count == 1 ? gearWide + nameWide : 0);
                // The ribbon starts 0.75 text sizes left of the text and runs 4.5 sizes past it,
                // so the gradient's tail clears the words.
                var ribbon = new UiRect(area.X - size * 0.75f, bottom, widest + size * 4.5f, rowHeight * rowsOf.Count);
                Span<UiGradientStop> fade = [new UiGradientStop(0, UiPalette.InkAt(0.55f * emit)), new UiGradientStop(0.7f, UiPalette.InkAt(0.35f * emit)), new UiGradientStop(1, UiPalette.InkAt(0))];
                painter.FillGradient(ribbon, fade, UiGradientDirection.Horizontal);
                painter.FillRect(new UiRect(ribbon.X, ribbon.Y + size * 0.25f, MathF.Max(2, size * 0.14f), ribbon.Height - size * 0.5f), Fade(label));
            }

            float x = area.X;

            // The smaller tag text is nudged slightly below true centre against the body text.
            float gearY = rowTop + (size - nameSize) * 0.55f;
            if (gear is not null)
            {
                painter.DrawLabel(type.Mono, gear.AsSpan(), new UiVec2(x, gearY), nameSize, Fade(line.Kind == ChatKind.Server ? Accent : Muted), letterSpacing: 0.24f);
                x += gearWide;
            }

            if (name.Length > 0)
            {
                painter.DrawLabel(type.Heading, name.AsSpan(), new UiVec2(x, rowTop), size, Fade(label), letterSpacing: 0.06f);
                x += nameWide;
            }

            for (int wrapped = 0; wrapped < rowsOf.Count; wrapped++)
            {
                // Only the first wrapped row starts after the prefix; later rows return to the
                // area's left edge.
                painter.DrawLabel(type.Body, rowsOf[wrapped].AsSpan(), new UiVec2(wrapped == 0 ? x : area.X, rowTop + wrapped * rowHeight), size, Fade(Text), 0f);
            }
        }

        // A break leaves index on the line that didn't fit, and a finished loop leaves it one
        // below the last line drawn. In both cases index + 1 is the topmost line drawn, or newest
        // + 1 when nothing was drawn.
        oldest = index + 1;
    }

    /// <summary>
    /// The entry strip: a diamond and its audience, a length counter near the limit, and the line
    /// itself with its caret. Sentence case keeps the actual message readable; only the short
    /// labels stay monospaced and mechanical.
    /// </summary>
    private static void DrawChatField(
        UiPainter painter,
        UiTheme type,
        HudChatEntry entry,
        UiRect field,
        float size,
        Func<float, float> Px)
    {
        float smallSize = Px(11);
        string scope = entry.Team ? "TO TEAM" : "TO ALL";
        Bgra32 scopeColor = entry.Team ? Accent : Text;
        painter.FillDiamond(new UiVec2(field.X + Px(3), field.Y + Px(6)), Px(6), scopeColor);
        UiVec2 scopeEnd = painter.DrawLabel(type.Mono, scope.AsSpan(), new UiVec2(field.X + Px(14), field.Y), smallSize, scopeColor, letterSpacing: 0.18f);
        // The Tab hint is shown only when the entry has a physical keyboard.
        if (!entry.Touch)
        {
            painter.DrawLabel(type.Mono, (entry.Team ? "TAB FOR ALL" : "TAB FOR TEAM").AsSpan(), new UiVec2(scopeEnd.X + Px(16), field.Y), smallSize, Muted.WithAlpha(150), letterSpacing: 0.18f);
        }

        // The counter appears from 90 characters and turns Bad at 120.
        if (entry.Text.Length >= 90)
        {
            string count = string.Create(CultureInfo.InvariantCulture, $"{entry.Text.Length} / 120");
            Bgra32 countTone = entry.Text.Length >= 120 ? Bad : Muted;
            painter.DrawLabel(type.Mono, count.AsSpan(), new UiVec2(field.Right - UiPainter.MeasureLabel(type.Mono, count.AsSpan(), smallSize, 0.28f), field.Y), smallSize, countTone, letterSpacing: 0.28f);
        }

        // The text line sits 18 units below the field's top, under the scope label.
        float textY = field.Y + Px(18);

        // The clip starts 2 units above the text and is 6 units taller than it, leaving room for
        // the caret bar.
        var textArea = new UiRect(field.X, textY - Px(2), field.Width, size + Px(6));
        if (entry.Text.Length == 0)
        {
            painter.DrawLabel(type.Body, (entry.Team ? "Say to your team" : "Say to everyone").AsSpan(), new UiVec2(field.X, textY), size, Muted.WithAlpha(130), 0f);
        }

        // A message that outgrows the field scrolls to keep the caret in view.
        float caret = UiPainter.MeasureLabel(type.Body, entry.Text.AsSpan(0, entry.Caret), size, 0f);
        float scroll = Math.Max(0, caret - (textArea.Width - Px(16)));
        painter.PushClip(textArea);
        painter.DrawLabel(type.Body, entry.Text.AsSpan(), new UiVec2(field.X - scroll, textY), size, Text, 0f);
        if (entry.CaretOn)
        {
            // The caret bar is a little taller than the text and at least one pixel wide.
            painter.FillRect(new UiRect(field.X - scroll + caret + Px(1), textY - size * 0.04f, Math.Max(1, Px(2)), size * 1.08f), Accent);
        }

        painter.PopClip();

        // The accent ruled under the line.
        painter.FillRect(new UiRect(field.X, field.Bottom - Px(2), field.Width, Px(2)), Accent.WithAlpha(185));
    }

    private static void DrawChatKeys(UiPainter painter, LayoutContext context, UiTheme type, UiVec2 at)
    {
        float keySize = context.Px(11);
        float x = at.X;
        // The hints are drawn left to right in this order.
        ReadOnlySpan<(string Key, string Means)> keys = [("ENTER", "SEND"), ("↑", "LAST SENT"), ("PG UP", "SCROLL"), ("ESC", "CLOSE")];
        foreach ((string key, string means) in keys)
        {
            UiRect cap = KitDraw.KeyCap(painter, type, key, new UiVec2(x, at.Y), KeyCapStyle.Small);
            // DrawLabel returns the end of the label it drew, so each hint starts 18 units past
            // the previous one.
            x = painter.DrawLabel(type.Mono, means.AsSpan(), new UiVec2(cap.Right + context.Px(7), UiRowStyle.CapsCenterY(type.Mono, keySize, cap)), keySize, Muted, letterSpacing: 0.2f).X + context.Px(18);
        }
    }

    /// <summary>Greedy word wrap that breaks a word wider than a row where it stops fitting.</summary>
    private static List<string> Wrap(UiFont font, string text, float size, float first, float rest)
    {
        var rowsOut = new List<string>(2);
        int start = 0;
        // A budget of at least one text size stops a zero or negative first width from stalling
        // the wrap.
        float budget = Math.Max(size, first);
        while (start < text.Length)
        {
            // If the rest of the text fits, it becomes the last row and the loop ends.
            if (font.MeasureWidth(text.AsSpan(start), size) <= budget)
            {
                rowsOut.Add(text[start..]);
                break;
            }

            // This is a binary search for the longest prefix that fits, with its length between 1
            // and the characters left. Because fit starts at 1, each pass takes at least one
            // character, even one wider than the budget. Rounding mid up keeps the search from
            // looping forever.
            int fit = 1;
            int cap = text.Length - start;
            while (fit < cap)
            {
                int mid = (fit + cap + 1) / 2;
                if (font.MeasureWidth(text.AsSpan(start, mid), size) <= budget)
                {
                    fit = mid;
                }
                else
                {
                    cap = mid - 1;
                }
            }

            // Searches backward for a space within the fitted prefix only. A space at start gives
            // no usable break, so the row is cut at the fitted length, which splits an overlong
            // word.
            int space = text.LastIndexOf(' ', start + fit - 1, fit);
            int end = space > start ? space : start + fit;
            rowsOut.Add(text[start..end]);
            start = end;
            // The break's spaces are dropped, so the next row never begins with them.
            while (start < text.Length && text[start] == ' ')
            {
                start++;
            }

            // Every row after the first uses the full width.
            budget = Math.Max(size, rest);
        }

        // Empty text still yields one empty row, so a blank message takes up a line.
        if (rowsOut.Count == 0)
        {
            rowsOut.Add(string.Empty);
        }

        return rowsOut;
    }
}
