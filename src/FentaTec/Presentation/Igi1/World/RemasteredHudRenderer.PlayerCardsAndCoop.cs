/*
 * Draws several parts of the in-game HUD: scoreboard player rows and team header strips, the
 * downed/revive board, and the coop talk layer with head marks, a mixer notice, talking chips and
 * chat. The row and team-bar drawers take the same right-edge column positions for kills, deaths
 * and ping, and place every number with RightLabel so that values end on those edges. Small static
 * helpers draw the tags, signal bars and outlines, and pick a ping colour. DrawDowned and
 * DrawCoopTalk each build a fresh LayoutContext and painter from the sprite batch on every call,
 * and they return without drawing when no theme or font is loaded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FentaTec.Core.Graphics;
using FentaTec.Engine;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Rendering;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;
using FentaTec.Presentation;
using FentaTec.UI.Text;

namespace FentaTec.Presentation.Igi1.World;

/// <summary>
/// The remastered-style in-game chrome, drawn with the shared retained toolkit.
/// </summary>
internal sealed partial class RemasteredHudRenderer : IRemasteredHudPresenter, IDisposable
{
    /// <summary>
    /// Draws one scoreboard row with a tinted plate, a badge holding the name's initial, the name
    /// with HOST/YOU tags, an alive/down status line, kills and deaths, and a ping readout with
    /// signal bars. The killsRight, deathsRight and pingRight values are right edges, so each
    /// number ends on that column whatever its width.
    /// </summary>
    private void DrawPlayerCard(
        UiPainter painter, UiTheme type, LayoutContext context,
        UiRect row, ScoreboardLine line, bool own, bool teamed,
        float killsRight, float deathsRight, float pingRight)
    {
        // A row lifts off the card's field; our own seat takes an accent tint and a rule down its left edge.
        painter.FillRoundedRect(row, _surfaces?.Rounded ?? default, own ? Accent.WithAlpha(36) : RowFace, context.Px(6f), UiBlend.Over);
        if (own) painter.FillRect(new UiRect(row.X, row.Y + context.Px(2f), MathF.Max(2f, context.Px(3f)), row.Height - context.Px(4f)), Accent);

        // A slot of 1000 is treated as the host's row. The host gets a HOST tag, always shows four
        // muted signal bars, and shows a dash where the ping would be.
        bool host = line.Slot == 1000;
        // A downed player's badge fades to 55% opacity, which gives an alpha byte of (byte)(255 *
        // 0.55) = 140.
        float alpha = line.IsAlive ? 1f : 0.55f;
        float mark = context.Px(TeamBar);
        var badge = new UiRect(row.X + context.Px(16f), row.Y + (row.Height - mark) * 0.5f, mark, mark);
        // In a team match the badge is Info for team 0 and Accent for any other team. Otherwise
        // the colour comes from the palette by slot. The unsigned cast keeps the index in range
        // even for a negative slot; for example, slot 7 over a five-colour palette picks index 2.
        Bgra32 tone = teamed
            ? line.Team == 0 ? UiPalette.Info : Accent
            : BadgeColours[(int)((uint)line.Slot % (uint)BadgeColours.Length)];
        painter.FillRoundedRect(badge, _surfaces?.Rounded ?? default, tone.WithAlpha((byte)(255 * alpha)), context.Px(5f));
        // An empty name has no first character to show, so the badge shows "?" instead.
        string initial = line.Name.Length > 0 ? char.ToUpperInvariant(line.Name[0]).ToString() : "?";
        float initialSize = context.Px(22f);
        float initialWidth = type.Heading.MeasureWidth(initial.AsSpan(), initialSize);
        painter.DrawLabel(type.Heading, initial.AsSpan(), new UiVec2(badge.X + (badge.Width - initialWidth) * 0.5f, UiRowStyle.CapsCenterY(type.Heading, initialSize, badge)), initialSize, Bgra32.FromRgb(14, 16, 20), 0f);

        float textLeft = badge.Right + context.Px(16f);
        float nameSize = context.Px(24f);
        float nameTop = row.Y + context.Px(12f);
        painter.DrawLabel(
            type.Heading, line.Name.AsSpan(),
            new UiVec2(textLeft, nameTop),
            nameSize, line.IsAlive ? UiPalette.TextBright : UiPalette.TextMuted, 0.01f);
        // Tags start 12 px past the measured name. Tag returns its right edge, so when both tags
        // apply, YOU starts 8 px after HOST.
        float tagX = textLeft + type.Heading.MeasureWidth(line.Name.AsSpan(), nameSize) + context.Px(12f);
        if (host) tagX = Tag(painter, type, context, tagX, nameTop + context.Px(2f), "HOST", Accent, false) + context.Px(8f);
        if (own) Tag(painter, type, context, tagX, nameTop + context.Px(2f), "YOU", UiPalette.TextBright, true);

        float statusSize = context.Px(14f);
        // The status line sits 8 px below the bottom of the name, and its dot is vertically
        // centred on the status text.
        float statusTop = nameTop + nameSize + context.Px(8f);
        Bgra32 statusColour = line.IsAlive ? Alive : Down;
        string statusText = line.IsAlive ? "ALIVE" : "DOWN";
        painter.FillDot(new UiVec2(textLeft + context.Px(4f), statusTop + statusSize * 0.5f), context.Px(4f), statusColour);
        painter.DrawLabel(type.Heading, statusText.AsSpan(), new UiVec2(textLeft + context.Px(14f), statusTop), statusSize, statusColour, 0.1f);

        float scoreSize = context.Px(34f);
        float scoreY = UiRowStyle.CapsCenterY(type.Heading, scoreSize, row);
        RightLabel(painter, type.Heading, line.Kills.ToString(CultureInfo.InvariantCulture), killsRight, scoreY, scoreSize,
            line.IsAlive ? UiPalette.TextBright : UiPalette.TextMuted);
        RightLabel(painter, type.Heading, line.Deaths.ToString(CultureInfo.InvariantCulture), deathsRight, scoreY, scoreSize, UiPalette.TextMuted);

        // Ping maps to bars by threshold: 59 ms gives 4, 60–109 gives 3, 110–169 gives 2, and 170
        // or more gives 1. PingColour only splits at 60 and 110, so every ping from 110 up shares
        // the Bad colour even though it may show two bars or one.
        int bars = host ? 4 : line.Ping < 60 ? 4 : line.Ping < 110 ? 3 : line.Ping < 170 ? 2 : 1;
        Bgra32 signal = host ? UiPalette.TextMuted : PingColour(line.Ping);
        float signalWidth = context.Px(26f);
        DrawSignal(painter, context, new UiRect(pingRight - signalWidth, row.Y + (row.Height - context.Px(18f)) * 0.5f, signalWidth, context.Px(18f)), bars, signal);
        float pingSize = context.Px(22f);
        // The ping text's right edge sits 10 px left of the signal glyph, so the text and the bars
        // read as one unit that ends at pingRight.
        RightLabel(painter, type.Heading, host ? "-" : string.Create(CultureInfo.InvariantCulture, $"{line.Ping}ms"),
            pingRight - signalWidth - context.Px(10f), UiRowStyle.CapsCenterY(type.Heading, pingSize, row), pingSize, signal);
    }

    /// <summary>
    /// Draws a team's header strip with a tinted band, a colour rule, the team name, a win-count
    /// badge, an alive tally and team totals in the row columns. Side 0 and side 1 are named teams;
    /// any other side is drawn as UNASSIGNED in a muted tone and gets no win badge.
    /// </summary>
    private void DrawTeamBar(
        UiPainter painter, UiTheme type, LayoutContext context,
        UiRect bar, int side, ScoreboardLine[] team, int score,
        float killsRight, float deathsRight, float pingRight)
    {
        Bgra32 tone = side switch
        {
            0 => UiPalette.Info,
            1 => Accent,
            _ => UiPalette.TextMuted,
        };
        // A lifted strip on the card's field rather than a saturated lozenge: the team colour lives
        // in its rule and its one-word name, so the roster reads as a table, not a traffic light.
        painter.FillRoundedRect(bar, _surfaces?.Rounded ?? default, tone.WithAlpha(30), context.Px(6f));
        painter.FillRect(new UiRect(bar.X, bar.Y + context.Px(2f), MathF.Max(2f, context.Px(4f)), bar.Height - context.Px(4f)), tone);

        string name = side is 0 or 1
            ? MatchState.TeamName(side).ToUpperInvariant() : "UNASSIGNED";
        float nameSize = context.Px(20f);
        float left = bar.X + context.Px(18f);
        painter.DrawLabel(type.Heading, name.AsSpan(), new UiVec2(left, UiRowStyle.CapsCenterY(type.Heading, nameSize, bar)), nameSize, tone, 0.08f);
        // The measured width is widened by 8% to match the 0.08 spacing passed when the name is
        // drawn, so the next item does not collide with the stretched text.
        float nameRight = left + type.Heading.MeasureWidth(name.AsSpan(), nameSize) * 1.08f + context.Px(18f);

        if (side is 0 or 1)
        {
            string wins = score.ToString(CultureInfo.InvariantCulture);
            float winSize = context.Px(20f);
            float winWidth = type.Heading.MeasureWidth(wins.AsSpan(), winSize);
            // The badge is at least 34 px wide, and wider only when the number plus 18 px of
            // padding needs more room, so one- and two-digit scores share a width until the text
            // outgrows it.
            float badgeWidth = MathF.Max(context.Px(34f), winWidth + context.Px(18f));
            var badge = new UiRect(nameRight, bar.Y + context.Px(8f), badgeWidth, bar.Height - context.Px(16f));
            painter.FillRect(badge, tone);
            painter.DrawLabel(type.Heading, wins.AsSpan(), new UiVec2(badge.X + (badge.Width - winWidth) * 0.5f, UiRowStyle.CapsCenterY(type.Heading, winSize, badge)), winSize, Bgra32.FromRgb(14, 16, 20), 0f);
            // Once the badge is drawn, the tally starts 18 px past the badge instead of past the
            // name.
            nameRight = badge.Right + context.Px(18f);
        }

        // An empty team reads "0/0 ALIVE" in the muted colour. The tally turns Bad only when the
        // team has members and none of them are alive.
        int alive = team.Count(line => line.IsAlive);
        float tallySize = context.Px(14f);
        string tally = string.Create(CultureInfo.InvariantCulture, $"{alive}/{team.Length} ALIVE");
        painter.DrawLabel(type.Heading, tally.AsSpan(), new UiVec2(nameRight, UiRowStyle.CapsCenterY(type.Heading, tallySize, bar)), tallySize,
            team.Length > 0 && alive == 0 ? Bad : UiPalette.TextMuted, 0.12f);

        float cellSize = context.Px(22f);
        float cellY = UiRowStyle.CapsCenterY(type.Heading, cellSize, bar);
        // The team's kills and deaths are sums over its rows, and they land on the same right
        // edges as the per-player numbers below them.
        RightLabel(painter, type.Heading, team.Sum(line => line.Kills).ToString(CultureInfo.InvariantCulture), killsRight, cellY, cellSize, tone);
        RightLabel(painter, type.Heading, team.Sum(line => line.Deaths).ToString(CultureInfo.InvariantCulture), deathsRight, cellY, cellSize, UiPalette.TextMuted);
        // The host is left out of the average, and the guard matters because LINQ Average throws
        // on an empty sequence. A team with only the host therefore shows no average. Math.Round
        // rounds halves to even, so pings of 40 and 45 average 42.5 and display as 42.
        if (team.Any(line => line.Slot != 1000))
        {
            int averagePing = (int)Math.Round(team.Where(line => line.Slot != 1000).Average(line => line.Ping));
            RightLabel(painter, type.Heading, string.Create(CultureInfo.InvariantCulture, $"AVG {averagePing}MS"), pingRight, UiRowStyle.CapsCenterY(type.Heading, tallySize, bar), tallySize, UiPalette.TextMuted);
        }
    }

    /// <summary>
    /// A keyline-and-letter role tag, the measured width carrying the gap; <paramref name="filled"/>
    /// swaps the keyline for a solid plate with panel-ink letters, for our own seat.
    /// </summary>
    private static float Tag(UiPainter painter, UiTheme type, LayoutContext context, float left, float top, string text, Bgra32 colour, bool filled)
    {
        // The tag is 22 px tall. Its width is the text widened by 14% for the 0.12 spacing, plus
        // 14 px of padding, and the text starts 7 px in.
        float fontSize = context.Px(13f);
        float width = type.Heading.MeasureWidth(text.AsSpan(), fontSize) * 1.14f + context.Px(14f);
        var tag = new UiRect(left, top, width, context.Px(22f));
        // A filled tag is a solid plate with dark letters, while an unfilled tag is a 1.5 px
        // keyline with letters in the keyline colour.
        if (filled) painter.FillRect(tag, colour);
        else Outline(painter, tag, colour, MathF.Max(1f, context.Px(1.5f)));
        painter.DrawLabel(type.Heading, text.AsSpan(), new UiVec2(tag.X + context.Px(7f), UiRowStyle.CapsCenterY(type.Heading, fontSize, tag)), fontSize,
            filled ? Bgra32.FromRgb(14, 16, 20) : colour, 0.12f);
        // The tag returns its right edge so that callers can chain the next item after it.
        return tag.Right;
    }

    /// <summary>Four ascending bars - lit against a faint track in the connection's colour.</summary>
    private static void DrawSignal(UiPainter painter, LayoutContext context, UiRect area, int lit, Bgra32 colour)
    {
        // Four 4 px bars share the area, and the leftover width is split into three equal gaps. In
        // a 26 px area that gives (26 - 16) / 3 ≈ 3.33 px per gap.
        float barWidth = context.Px(4f);
        float gap = (area.Width - barWidth * 4f) / 3f;
        for (int i = 0; i < 4; i++)
        {
            // Bar heights step through 40%, 60%, 80% and 100% of the area, and each bar is
            // bottom-aligned. Bars at index lit or above are drawn as a faint white track.
            float height = area.Height * (0.4f + 0.2f * i);
            var bar = new UiRect(area.X + i * (barWidth + gap), area.Bottom - height, barWidth, height);
            painter.FillRect(bar, i < lit ? colour : Bgra32.FromRgba(255, 255, 255, 36));
        }
    }

    /// <summary>
    /// Draws the frame as four filled strips along the rectangle's edges, with the inner edge inset
    /// by the thickness.
    /// </summary>
    private static void Outline(UiPainter painter, UiRect rect, Bgra32 colour, float thickness)
    {
        painter.FillRect(new UiRect(rect.X, rect.Y, rect.Width, thickness), colour);
        painter.FillRect(new UiRect(rect.X, rect.Bottom - thickness, rect.Width, thickness), colour);
        painter.FillRect(new UiRect(rect.X, rect.Y, thickness, rect.Height), colour);
        painter.FillRect(new UiRect(rect.Right - thickness, rect.Y, thickness, rect.Height), colour);
    }

    /// <summary>A label whose right edge lands on a fixed column, under the card's own tracking.</summary>
    private static void RightLabel(UiPainter painter, UiFont font, string text, float right, float y, float size, Bgra32 colour)
        => painter.DrawLabel(font, text.AsSpan(),
            new UiVec2(right - font.MeasureWidth(text.AsSpan(), size), y), size, colour, 0.02f);

    /// <summary>A connection's colour by where its round trip lands on the game's thresholds.</summary>
    private static Bgra32 PingColour(int ping)
        => ping < 60 ? Alive : ping < 110 ? Down : Bad;

    public void DrawDowned(SpriteBatch batch, float progress, int screenWidth, int screenHeight)
    {
        // Everything is drawn only when a theme is loaded. The sizes are clamped to at least 1 so
        // the layout context never sees a zero-sized target.
        ArgumentNullException.ThrowIfNull(batch);
        UiTheme? type = _theme;
        if (type is null) return;
        var context = new LayoutContext(Math.Max(1, screenWidth), Math.Max(1, screenHeight));
        UiPainter painter = batch.Create(context);

        // The board is 560 px wide, capped at 90% of the safe width. It is centred horizontally,
        // and its top sits 62% of the way down the safe area.
        float boardWidth = MathF.Min(context.Px(560f), context.SafeRect.Width * 0.9f);
        float boardHeight = context.Px(150f);
        float left = context.SafeRect.X + (context.SafeRect.Width - boardWidth) * 0.5f;
        float top = context.SafeRect.Y + context.SafeRect.Height * 0.62f;
        var board = new UiRect(left, top, boardWidth, boardHeight);
        painter.FillRoundedRect(board, _surfaces?.Rounded ?? default, BoardFace, context.Px(10f));
        painter.FillRect(new UiRect(left, top, boardWidth, MathF.Max(2f, context.Px(3f))), Bad);

        float titleSize = context.Px(34f);
        // A positive progress switches the board from the downed state to the reviving state: the
        // title, its colour and the hint change, and the fill bar appears.
        string title = progress > 0f ? "BEING REVIVED" : "YOU'RE DOWN";
        // The title is centred on a width widened by 6%, which matches its 0.06 spacing.
        painter.DrawLabel(type.Heading, title.AsSpan(), new UiVec2(left + (boardWidth - type.Heading.MeasureWidth(title.AsSpan(), titleSize) * 1.06f) * 0.5f, top + context.Px(22f)), titleSize, progress > 0f ? Accent : Bad, 0.06f);
        string hint = progress > 0f
            ? "Stay put, a teammate is with you"
            : "A teammate can revive you by standing beside you  ·  Fire to watch another";
        float hintSize = context.Px(17f);
        float hintWidth = type.Body.MeasureWidth(hint.AsSpan(), hintSize);
        painter.DrawLabel(type.Body, hint.AsSpan(), new UiVec2(left + (boardWidth - hintWidth) * 0.5f, top + context.Px(68f)), hintSize, UiPalette.TextSecondary, 0.01f);

        var bar = new UiRect(left + context.Px(34f), top + boardHeight - context.Px(40f), boardWidth - context.Px(68f), context.Px(12f));
        painter.FillRoundedRect(bar, _surfaces?.Rounded ?? default, Bgra32.FromRgba(255, 255, 255, 26), context.Px(6f));
        // Progress is clamped to 0–1, and the fill is never narrower than the bar's height so that
        // it still reads as a rounded pill. For example, progress 0.01 on a 400 px bar would give
        // 4 px, so the fill is drawn 12 px wide.
        if (progress > 0f)
            painter.FillRoundedRect(new UiRect(bar.X, bar.Y, MathF.Max(bar.Height, bar.Width * Math.Clamp(progress, 0f, 1f)), bar.Height), _surfaces?.Rounded ?? default, Accent, context.Px(6f));
    }

    /// <summary>
    /// The coop talk surface as one pass: per-player marks above their heads, the mixer's notice
    /// above the chat, the chat in the screen's lower-left, the talking list over it.
    /// </summary>
    /// <param name="chat">The chat's current lines, oldest first.</param>
    /// <param name="entry">The player's open draft, or <see langword="null"/> when closed.</param>
    /// <param name="warning">The mixer's notice text, or <see langword="null"/>.</param>
    /// <param name="talking">Remote players with voice in the air right now.</param>
    /// <param name="marks">The rigs on screen with their projected anchors.</param>
    /// <param name="eye">The eye's camera, projecting the marks.</param>
    /// <param name="horizontalTangent">The eye's focal length - the second half of one projection.</param>
    /// <param name="aspectRatio">The eye's aspect, passed along with the other two to project the marks.</param>
    /// <param name="screenWidth">Output target width in pixels.</param>
    /// <param name="screenHeight">Output target height in pixels.</param>
    public void DrawCoopTalk(
        SpriteBatch batch, IReadOnlyList<HudChatLine> chat, HudChatEntry? entry,
        string? warning, IReadOnlyList<string> talking, IReadOnlyList<HudMark> marks,
        in Camera3D eye, float horizontalTangent, float aspectRatio,
        int screenWidth, int screenHeight)
    {
        // Only the batch, chat and marks are checked here; warning may be null, and in that case
        // the notice is skipped.
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(chat);
        ArgumentNullException.ThrowIfNull(marks);
        // Nothing is drawn until a face is loaded.
        UiFont? font = _body ?? _display;
        if (font is null) return;

        var context = new LayoutContext(Math.Max(1, screenWidth), Math.Max(1, screenHeight));
        UiPainter painter = batch.Create(context);
        NineSlice chip = _surfaces?.Rounded ?? default;

        // The marks first, so the notice and the chat draw over them if the two ever overlap.
        foreach (HudMark mark in marks)
            DrawMark(painter, context, font, chip, mark, in eye, horizontalTangent, aspectRatio,
                screenWidth, screenHeight);

        if (warning is not null && warning.Length > 0)
        {
            // The notice is 1.8 label sizes tall and as wide as the text plus 0.8 sizes of padding
            // on each side. It is centred horizontally, 18 px below the top of the safe area.
            float size = context.Px(LabelText);
            float height = size * 1.8f;
            float width = font.MeasureWidth(warning.AsSpan(), size) + size * 1.6f;
            var notice = new UiRect(
                context.SafeRect.X + (context.SafeRect.Width - width) * 0.5f,
                context.SafeRect.Y + context.Px(18f), width, height);
            painter.FillRoundedRect(notice, chip, UiPalette.InkAt(0.82f).WithAlpha(210),
                height * 0.22f);
            // A warning-coloured rule runs along the notice's left edge and covers the middle 60%
            // of its height.
            painter.FillRect(new UiRect(notice.X, notice.Y + height * 0.2f,
                MathF.Max(2f, size * 0.16f), height * 0.6f), WarningInk);
            painter.DrawLabel(font, warning.AsSpan(),
                new UiVec2(notice.X + size * 0.8f, UiRowStyle.CapsCenterY(font, size, notice)), size,
                Text, 0.02f);
        }

        // The chat and talking chips anchor to the safe area's lower-left corner. chipBottom is
        // the running bottom edge that the stack grows up from.
        float textSize = context.Px(ChatSize);
        float chipHeight = textSize * 1.7f;
        float chipLeft = context.SafeRect.X + context.Px(ChatLeft);
        float chipBottom = context.SafeRect.Bottom - context.Px(ChatBottom);

        // The talking list sits in its own chips above the chat body.
        foreach (string name in talking)
        {
            float glyph = chipHeight * 0.62f;
            // The chip width adds up a 0.55-size inset, the speaker glyph, a 0.45-size gap, the
            // name and a 0.8-size right pad. The name therefore starts at 1.0 size plus the glyph
            // width, which matches where the label is drawn.
            float width = textSize * 0.55f + glyph + textSize * 0.45f + font.MeasureWidth(name.AsSpan(), textSize) + textSize * 0.8f;
            var talk = new UiRect(chipLeft, chipBottom - chipHeight, width, chipHeight);
            painter.FillRoundedRect(talk, chip, UiPalette.InkAt(0.82f).WithAlpha(210), chipHeight * 0.5f);
            KitIcons.Draw(painter, KitIcon.Speaker,
                new UiVec2(talk.X + textSize * 0.55f + glyph * 0.5f, talk.Y + chipHeight * 0.5f),
                glyph, Accent);
            painter.DrawLabel(font, name.AsSpan(), new UiVec2(talk.X + textSize * 1.0f + glyph,
                UiRowStyle.CapsCenterY(font, textSize, talk)), textSize, Text, 0.02f);
            // Each chip raises the bottom by its height plus 4 px, so the first talking name sits
            // lowest and later names stack above it.
            chipBottom -= chipHeight + context.Px(4f);
        }

        // DrawChat receives the bottom edge after every talking chip has raised it, so the chat is
        // placed relative to the top of the chip stack.
        DrawChat(painter, context, chat, entry, chipBottom, chipLeft);
    }
}
