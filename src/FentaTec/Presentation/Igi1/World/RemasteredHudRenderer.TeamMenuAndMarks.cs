/*
 * Draws the multiplayer team-selection menu and the world-projected marks of the HUD. DrawTeamMenu
 * lays out a row of cards centred in the safe rectangle, hands each card to SideCard or AutoCard,
 * and records the card rectangles in _teamCards so callers can hit-test them through TeamMenuCards
 * after the frame is drawn. The explicit IRemasteredHudPresenter members forward to the class's
 * own drawing methods with the same arguments. DrawMark projects a mark's anchor to the screen,
 * pins anchors that are off screen or behind the camera to a side edge, and draws a diamond with a
 * name and distance caption above it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Presentation.Hud;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Rhi;
using FentaTec.UI.Text;
using FentaTec.UI.Widgets;

namespace FentaTec.Presentation.Igi1.World;

internal sealed partial class RemasteredHudRenderer : IRemasteredHudPresenter, IDisposable
{
    /// <summary>Badge colours.</summary>
    private static readonly Bgra32[] BadgeColours =
    {
        Bgra32.FromRgb(96, 165, 250), Bgra32.FromRgb(74, 222, 128), Bgra32.FromRgb(244, 114, 182),
        Bgra32.FromRgb(167, 139, 250), Bgra32.FromRgb(45, 212, 191), Bgra32.FromRgb(251, 146, 60),
        Bgra32.FromRgb(163, 230, 53), Bgra32.FromRgb(248, 113, 113),
    };

    private static readonly Bgra32 WarningInk = Bgra32.FromRgb(232, 170, 60);

    /// <summary>
    /// Holds the card rectangles from the latest DrawTeamMenu call, in draw order, with Index being
    /// the card's position in TeamPick.Choices; it is empty when that call returned early for lack
    /// of a theme.
    /// </summary>
    public IReadOnlyList<(int Index, float X, float Y, float W, float H)> TeamMenuCards => _teamCards;

    public void DrawTeamMenu(
        SpriteBatch batch,
        TeamPick pick,
        string modeTitle,
        string key,
        (float X, float Y) pointer,
        int screenWidth,
        int screenHeight)
    {
        // Cleared before the argument and theme checks, so rectangles from an earlier frame never
        // outlive a frame that draws nothing.
        _teamCards.Clear();
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(pick);
        if (_theme is not { } theme) return;

        // The Math.Max guard keeps the layout context from being built with a zero or negative
        // screen size.
        var context = new LayoutContext(Math.Max(1, screenWidth), Math.Max(1, screenHeight));
        float Px(float units) => context.Px(units);
        var painter = batch.Create(context);
        var screen = context.SafeRect;
        float middle = screen.X + screen.Width * 0.5f;

        float gap = Px(18f);
        // The width left after a 48-unit margin and two gaps is split 38/38/24 between the two
        // side cards and the auto card, capped at 300 and 200 units. Taking Px as identity and a
        // safe width of 1000, that width is 1000 - 48 - 36 = 916, so the side cards cap at 300,
        // the auto card at 200, and the stack is 836 wide.
        float sizeCardW = Math.Min(Px(300f), (screen.Width - Px(48f) - gap * 2f) * 0.38f);
        float autoCardW = Math.Min(Px(200f), (screen.Width - Px(48f) - gap * 2f) * 0.24f);
        float cardH = Px(330f);
        float stack = sizeCardW * 2f + autoCardW + gap * 2f;
        float left = middle - stack * 0.5f;
        // The cards sit at least 120 units below the safe top, otherwise at 42% of the spare
        // height, which places them a little above vertical centre.
        float contentTop = screen.Y + Math.Max(Px(120f), (screen.Height - cardH) * 0.42f);
        float boardTop = contentTop - Px(BoardRow);

        Band(
            painter,
            new UiRect(screen.X, boardTop, screen.Width, cardH + Px(124f)),
            Bgra32.FromRgba(6, 8, 11, 210));
        float barY = contentTop - Px(TeamBar);
        painter.DrawLabel(
            theme.Heading,
            "CHOOSE YOUR TEAM".AsSpan(),
            new UiVec2(left, barY - Px(4f)),
            Px(22f),
            FentaTec.UI.Widgets.UiPalette.TextBright,
            0.12f);
        string modeLabel = modeTitle.ToUpperInvariant();
        float modeSize = Px(13f);
        // The mode title is right-aligned to the stack's right edge by subtracting its measured
        // width, using the same size and tracking it is drawn with.
        painter.DrawLabel(
            theme.Mono,
            modeLabel.AsSpan(),
            new UiVec2(left + stack - UiPainter.MeasureLabel(theme.Mono, modeLabel.AsSpan(), modeSize, 0.20f), barY + Px(4f)),
            modeSize,
            VoteAccent,
            0.20f);
        painter.FillRect(new UiRect(left, contentTop - Px(12f), stack, Px(1f)), Bgra32.FromRgba(255, 255, 255, 30), UiBlend.AlphaBlend);

        float cardX = left;
        // The first two choices become team cards and every later one becomes an auto card, with
        // widths picked the same way.
        for (int card = 0; card < TeamPick.Choices.Count; card++)
        {
            float width = card < 2 ? sizeCardW : autoCardW;
            var rect = new UiRect(cardX, contentTop, width, cardH);
            // The hover test is inclusive on all four edges of the card.
            bool over = pointer.X >= rect.X && pointer.X <= rect.Right && pointer.Y >= rect.Y && pointer.Y <= rect.Bottom;
            if (card < 2)
            {
                // Card 0 shows team 0 and card 1 shows team 1, and the number drawn on each card
                // is its index plus one, matching the keys in the footer.
                int team = card == 0 ? 0 : 1;
                SideCard(painter, theme, rect, pick, team, card + 1, over, Px);
            }
            else
            {
                AutoCard(painter, theme, rect, over, Px);
            }
            // Each rectangle is stored in the same units as the pointer, so a later click can be
            // matched against it directly.
            _teamCards.Add((card, rect.X, rect.Y, rect.Width, rect.Height));
            cardX += width + gap;
        }

        string footer =
            $"PRESS 1–3 OR CLICK A TEAM  ·  {key.ToUpperInvariant()} OR ESC TO CLOSE  ·  {key.ToUpperInvariant()} OPENS THIS AGAIN TO SWITCH";
        const float footerSize = 12f;
        // The footer is centred on the screen middle, 20 units below the bottom of the cards.
        Centred(painter, theme.Mono, footer, middle, contentTop + cardH + Px(20f), Px(footerSize), FentaTec.UI.Widgets.UiPalette.TextMuted, 0.18f);

        // The pointer, last, over the panel.
        UiCursor.Draw(painter, new UiVec2(pointer.X, pointer.Y));
    }

    /// <summary>
    /// Draws one team's card from three facts read from pick: whether it is the player's own team,
    /// whether it still has room, and its roster.
    /// </summary>
    private static void SideCard(
        UiPainter painter,
        UiTheme type,
        UiRect card,
        TeamPick pick,
        int team,
        int number,
        bool over,
        Func<float, float> Px)
    {
        bool mine = pick.OwnTeam == team;
        bool open = pick.Open(team);
        Bgra32 accent = SideColour(team);
        IReadOnlyList<string> roster = pick.On(team);

        painter.FillRect(card, CardFace, UiBlend.AlphaBlend);
        // The hover tint appears only on a team the player could actually join: one that has room
        // and is not already theirs.
        if (over && open && !mine)
        {
            painter.FillRect(card, accent.WithAlpha(26), UiBlend.AlphaBlend);
        }
        // A full team keeps its colour but has its top strip and title dimmed.
        painter.FillRect(new UiRect(card.X, card.Y, card.Width, Px(4f)), open ? accent : accent.WithAlpha(90), UiBlend.AlphaBlend);

        float pad = Px(16f);
        float bottom = card.Y + Px(18f);
        painter.DrawLabel(
            type.Mono,
            number.ToString(CultureInfo.InvariantCulture).AsSpan(),
            new UiVec2(card.X + pad, bottom + Px(4f)),
            Px(15f),
            open ? VoteAccent : FentaTec.UI.Widgets.UiPalette.TextMuted, 0f);
        painter.DrawLabel(
            type.Heading,
            MatchState.TeamName(team).ToUpperInvariant().AsSpan(),
            new UiVec2(card.X + pad + Px(24f), bottom),
            Px(24f),
            open ? accent : accent.WithAlpha(120),
            0.10f);
        string count = roster.Count == 1 ? "1 PLAYER" : $"{roster.Count} PLAYERS";
        // Being on the team takes precedence over the team being full, and an open team that isn't
        // the player's gets an empty status, which the length check below uses to skip the label.
        string status = mine ? "YOUR TEAM" : open ? string.Empty : "FULL";
        bottom += Px(40f);
        painter.DrawLabel(type.Mono, count.AsSpan(), new UiVec2(card.X + pad, bottom), Px(12f), FentaTec.UI.Widgets.UiPalette.TextSecondary, 0.20f);
        if (status.Length > 0)
        {
            float statusSize = Px(12f);
            painter.DrawLabel(
                type.Mono,
                status.AsSpan(),
                new UiVec2(card.Right - pad - UiPainter.MeasureLabel(type.Mono, status.AsSpan(), statusSize, 0.20f), bottom),
                statusSize,
                mine ? Victory : Enemy,
                0.20f);
        }

        bottom += Px(24f);
        painter.FillRect(new UiRect(card.X + pad, bottom, card.Width - pad * 2f, Px(1f)), CardEdge, UiBlend.AlphaBlend);
        bottom += Px(12f);
        float lineSize = Px(15f);
        // With an empty roster this placeholder is the only line drawn, because the loop below
        // then runs zero times.
        if (roster.Count == 0)
        {
            painter.DrawLabel(type.Body, "Nobody yet".AsSpan(), new UiVec2(card.X + pad, bottom), lineSize, FentaTec.UI.Widgets.UiPalette.TextMuted, 0f);
        }
        for (int i = 0; i < roster.Count && i < TeamCardNames; i++)
        {
            // With more than eight players, the eighth row summarises the rest. For 10 players,
            // seven names are shown, then 10 - 8 + 1 = 3 are counted, so
            // the row reads "+3 more".
            string entry = i == 7 && roster.Count > TeamCardNames ? $"+{roster.Count - TeamCardNames + 1} more" : roster[i];
            painter.DrawLabel(type.Body, entry.AsSpan(), new UiVec2(card.X + pad, bottom), lineSize, FentaTec.UI.Widgets.UiPalette.TextBright, 0f);
            bottom += Px(24f);
        }

        // Border priority: a thick Victory outline for the player's own team, then a brighter
        // accent outline for a hovered open team, and otherwise the plain card edge.
        if (mine)
        {
            painter.StrokeRect(card, Px(2f), Victory, UiBlend.AlphaBlend);
        }
        else if (over && open)
        {
            painter.StrokeRect(card, Px(1f), accent.WithAlpha(160), UiBlend.AlphaBlend);
        }
        else
        {
            painter.StrokeRect(card, Px(1f), CardEdge, UiBlend.AlphaBlend);
        }
    }

    /// <summary>
    /// The auto card reads no team state, so its hover wash and brighter outline respond to the
    /// pointer alone.
    /// </summary>
    private static void AutoCard(UiPainter painter, UiTheme type, UiRect card, bool over, Func<float, float> Px)
    {
        painter.FillRect(card, CardFace, UiBlend.AlphaBlend);
        if (over)
        {
            painter.FillRect(card, Bgra32.FromRgba(255, 255, 255, 12), UiBlend.AlphaBlend);
        }
        float pad = Px(16f);
        float bottom = card.Y + Px(18f);
        painter.DrawLabel(type.Mono, "3".AsSpan(), new UiVec2(card.X + pad, bottom + Px(4f)), Px(15f), VoteAccent, 0f);
        painter.DrawLabel(type.Heading, "AUTO".AsSpan(), new UiVec2(card.X + pad + Px(24f), bottom), Px(24f), FentaTec.UI.Widgets.UiPalette.TextBright, 0.10f);
        bottom += Px(40f);
        painter.DrawLabel(type.Mono, "FEWER PLAYERS".AsSpan(), new UiVec2(card.X + pad, bottom), Px(12f), FentaTec.UI.Widgets.UiPalette.TextSecondary, 0.20f);
        bottom += Px(24f);
        painter.FillRect(new UiRect(card.X + pad, bottom, card.Width - pad * 2f, Px(1f)), CardEdge, UiBlend.AlphaBlend);
        bottom += Px(12f);
        painter.DrawLabel(type.Body, "Joins the side".AsSpan(), new UiVec2(card.X + pad, bottom), Px(15f), FentaTec.UI.Widgets.UiPalette.TextMuted, 0f);
        painter.DrawLabel(type.Body, "that needs you".AsSpan(), new UiVec2(card.X + pad, bottom + Px(24f)), Px(15f), FentaTec.UI.Widgets.UiPalette.TextMuted, 0f);
        painter.StrokeRect(card, Px(1f), over ? Bgra32.FromRgba(255, 255, 255, 120) : CardEdge, UiBlend.AlphaBlend);
    }

    /// <summary>
    /// Each explicit interface member forwards straight to the class method of the same name,
    /// passing the in-parameters on by reference.
    /// </summary>
    void IRemasteredHudPresenter.Draw(SpriteBatch batch, in RemasteredHudSnapshot snapshot, int screenWidth, int screenHeight)
        => Draw(batch, in snapshot, screenWidth, screenHeight);

    void IRemasteredHudPresenter.DrawNameTags(
        SpriteBatch batch,
        IReadOnlyList<WorldNameTag> tags,
        in Camera3D eye,
        float horizontalTangent,
        float aspectRatio,
        int screenWidth,
        int screenHeight)
        => DrawNameTags(batch, tags, in eye, horizontalTangent, aspectRatio, screenWidth, screenHeight);

    void IRemasteredHudPresenter.DrawCoopTalk(
        SpriteBatch batch,
        IReadOnlyList<HudChatLine> chat,
        HudChatEntry entry,
        string warning,
        IReadOnlyList<string> talking,
        IReadOnlyList<HudMark> marks,
        in Camera3D eye,
        float horizontalTangent,
        float aspectRatio,
        int screenWidth,
        int screenHeight)
        => DrawCoopTalk(batch, chat, entry, warning, talking, marks, in eye, horizontalTangent, aspectRatio, screenWidth, screenHeight);

    void IRemasteredHudPresenter.DrawInteractionPrompt(
        SpriteBatch batch,
        in InteractionPromptView view,
        in Camera3D eye,
        float horizontalTangent,
        float aspectRatio,
        int screenWidth,
        int screenHeight)
        => DrawInteractionPrompt(batch, in view, in eye, horizontalTangent, aspectRatio, screenWidth, screenHeight);

    /// <summary>
    ///   Draws one world-projected mark. A mark anchored behind the lens or off the
    ///   screen does not vanish: it pins to the nearer horizontal edge, so a target
    ///   you have to turn to find is still answered on the screen you are looking at.
    /// </summary>
    private static void DrawMark(
        UiPainter painter,
        LayoutContext context,
        UiFont font,
        NineSlice rounded,
        HudMark mark,
        in Camera3D eye,
        float horizontalTangent,
        float aspectRatio,
        int screenWidth,
        int screenHeight)
    {
        // The canvas is centred on the mark's anchor, so projecting the local point (0, 0) gives
        // the anchor's own screen position.
        var canvas = new WorldCanvas(
            mark.AnchorMetres, in eye, horizontalTangent, aspectRatio, screenWidth, screenHeight, MetresPerUnit);
        float edge = context.Px(48f);
        // The fallback runs when projection fails or when the point lands within the 48-unit
        // margin of any screen edge.
        if (!canvas.TryProject(0f, 0f, out float x, out float y)
            || x < edge || x > screenWidth - edge || y < edge || y > screenHeight - edge)
        {
            var lens = eye.Orientation;
            var right = lens.Row3;
            var offset = mark.AnchorMetres - eye.Position;
            // The sign of the X/Y cross product between the camera-to-anchor offset and the
            // orientation's third row picks the edge, with a positive result pinning the mark to
            // the right.
            bool onRight = offset.X * right.Y - offset.Y * right.X > 0.0;
            x = onRight ? screenWidth - edge : edge;
            // A successful projection keeps its height, clamped inside the margin. A failed one
            // falls back to mid-screen, so on a 1080-high screen y becomes 540.
            y = Math.Clamp(
                canvas.TryProject(0f, 0f, out _, out float projected) ? projected : screenHeight * 0.5f,
                edge,
                screenHeight - edge);
        }

        // Opacity is clamped to 0..1 before scaling, so 0.5 gives an alpha of 127 after
        // truncation.
        byte alpha = (byte)(255f * Math.Clamp(mark.Opacity, 0f, 1f));
        float argumentSize = context.Px(MarkSize);
        // The diamond is built from one-pixel rows whose half-width shrinks by one per step, above
        // and below the centre. With a size of 10, that gives 11 steps and row widths 20, 18, ...
        // 0.
        for (float step = 0f; step <= argumentSize; step += 1f)
        {
            float reach = argumentSize - step;
            painter.FillRect(new UiRect(x - reach, y - step, reach * 2f, 1f), Accent.WithAlpha(alpha), UiBlend.AlphaBlend);
            painter.FillRect(new UiRect(x - reach, y + step, reach * 2f, 1f), Accent.WithAlpha(alpha), UiBlend.AlphaBlend);
        }

        // The invariant culture and the "0" format round the distance to whole metres, so 12.4 is
        // shown as "12 m".
        string caption = string.Create(
            CultureInfo.InvariantCulture, $"{mark.Name}  {canvas.DistanceMetres:0} m");
        float size = context.Px(MarkLabelSize);
        float height = size * 1.6f;
        float width = font.MeasureWidth(caption.AsSpan(), size) + size * 1.2f;
        // The tag is centred on the mark but clamped so it stays on screen horizontally.
        float tagX = Math.Clamp(x - width * 0.5f, 0f, screenWidth - width);
        // The tag sits above the diamond's top point, with a 4-unit gap between them.
        var tag = new UiRect(tagX, y - argumentSize - height - context.Px(4f), width, height);
        // The background alpha is 190 scaled by the mark's opacity, and the corner radius is 22%
        // of the tag height.
        painter.FillRoundedRect(tag, in rounded, FentaTec.UI.Widgets.UiPalette.InkAt(0.82f).WithAlpha((byte)(190f * mark.Opacity)), height * 0.22f, UiBlend.AlphaBlend);
        painter.DrawLabel(
            font, caption.AsSpan(), new UiVec2(tag.X + size * 0.6f, UiRowStyle.CapsCenterY(font, size, tag)), size,
            Text.WithAlpha(alpha), 0.02f);
    }
}
