/*
 * Draws the live match overlay by stacking widgets down from the top of the layout's safe
 * rectangle: a scoreboard strip, an objective caption, then status chips, where each helper
 * returns the y at which the next one starts. DrawMatchHud is the entry point. It builds a
 * LayoutContext for the screen size, computes one time-based pulse for the frame, and hands the
 * painter, theme, pulse and its local Px function to the private helpers. The stacking order is
 * simply the order of the calls that pass nextY along. The footer bar or hint, the result band and
 * the warning band are placed at fixed fractions of the safe rectangle instead.
 */
using FentaTec.Core.Graphics;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Rendering;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.Presentation.Igi1.World;

/// <summary>
/// The world-space face of a match: a scoreboard band, the objective notice,
/// a bomb read-out and the round/match verdicts, drawn at native resolution.
/// </summary>
/// <remarks>
/// Mode knowledge lives upstream: the Game layer produces a <see cref="MatchHud"/>
/// and this class only lays it out. Widescreen-safe — every anchor reads
/// the layout context's <c>SafeRect</c>.
/// </remarks>
internal sealed partial class RemasteredHudRenderer : IRemasteredHudPresenter, IDisposable
{
    /// <summary>Draws the live match HUD at native resolution.</summary>
    public void DrawMatchHud(SpriteBatch batch, MatchHud hud, string? warning, string useKey, int screenWidth, int screenHeight, string buyKey = "G")
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(hud);

        // The theme is read once into a local. If it is null, the method draws nothing and
        // returns.
        UiTheme? type = _theme;
        if (type is null)
        {
            return;
        }

        // The size is clamped to at least 1, so a zero or negative width or height still yields a
        // 1-by-1 context.
        var context = new LayoutContext(Math.Max(1, screenWidth), Math.Max(1, screenHeight));
        UiPainter painter = batch.Create(context, null);
        // Converts milliseconds to seconds, and the sine at 2.4 cycles per second is mapped into
        // 0..1. At t=0 the pulse is 0.5, and about 0.104 s later it peaks at 1.0. Every pulsing
        // colour in this frame shares this one value.
        double seconds = Environment.TickCount64 / 1000.0;
        float pulse = 0.5f + (0.5f * MathF.Sin((float)(seconds * Math.PI * 2.4)));

        // Everything below reads the layout's safe rect so nothing slides off
        // a wide monitor.
        UiRect safe = context.SafeRect;
        // The horizontal centre of the safe rectangle; the first row starts Px(12) below its top.
        float centreX = safe.X + (safe.Width * 0.5f);
        float topY = safe.Y + Px(12f);

        // Scoreboard strip: team sides + round clock, or solo rank + leader.
        float nextY = (hud.HasTeams ? TeamStrip(painter, type, hud, centreX, topY, pulse, Px) : SoloStrip(painter, type, hud, centreX, topY, pulse, Px)) + Px(8f);
        // The caption starts Px(8) below whatever height the chosen strip reported.
        nextY = Caption(painter, type, hud, centreX, nextY, Px);

        // Plant chips and notices, then the standing economy/buy chip.
        if (hud.Planted.Length > 0 && hud.Result is null)
        {
            // A plant chip appears only while Planted is non-empty and no result is showing. With
            // no role the text is neutral, an ATTACK role reads "defend", and any other role reads
            // "defuse". A notice chip is drawn only when the plant chip is not.
            bool holding = hud.Role == "ATTACK";
            string text = hud.Role is null ? $"BOMB PLANTED AT {hud.Planted}" : holding ? $"DEFEND THE BOMB AT {hud.Planted}" : $"DEFUSE THE BOMB AT {hud.Planted}";
            // The face alpha swings between 150 and 240 as the pulse runs from 0 to 1.
            nextY = Chip(painter, type, text, centreX, nextY, Enemy.WithAlpha((byte)(150 + (90 * pulse))), UiPalette.TextBright, Px);
        }
        else if (hud.Notice is not null)
        {
            nextY = Chip(painter, type, hud.Notice, centreX, nextY, StripFace, UiPalette.TextBright, Px);
        }

        if (hud.TeamNote is not null)
        {
            nextY = Chip(painter, type, hud.TeamNote, centreX, nextY, Ally.WithAlpha(150), UiPalette.TextBright, Px);
        }

        if (hud.BombNote is not null)
        {
            nextY = Chip(painter, type, hud.BombNote, centreX, nextY, hud.BombMarkAt is null ? StripFace : Enemy.WithAlpha(170), UiPalette.TextBright, Px);
        }

        // The free-loadout chip and the money chip need opposite Money states, so at most one is
        // drawn. Both sit at the same y, and neither return value is used.
        if (hud.FreeLoadout && hud.Money is null)
        {
            _ = Chip(painter, type, $"{buyKey}  LOADOUT", centreX, nextY, StripFace, Victory, Px);
        }

        if (hud.Money is { } credits)
        {
            // "$334" then the change just earned.
            string purse = $"${credits.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)}";
            // Example: credits 1250 with delta -300 gives "$1,250   -$300". Any delta that is not
            // positive gets the minus sign.
            if (hud.MoneyChange is { } delta)
            {
                purse += $"   {(delta > 0 ? "+" : "-")}${Math.Abs(delta).ToString("N0", System.Globalization.CultureInfo.InvariantCulture)}";
            }

            // While a buy clock is present, the buy key and remaining time are appended. The chip
            // also switches to a Victory-coloured face with dark ink.
            string text = hud.BuyClock is { } left ? $"{purse}   ·   {buyKey}  BUY  {left}" : purse;
            _ = Chip(painter, type, text, centreX, nextY, hud.BuyClock is { } ? Victory.WithAlpha(190) : StripFace, hud.BuyClock is { } ? Bgra32.FromRgb(20, 16, 10) : Victory, Px);
        }

        // Board footer: a plant/defuse bar or the mode's contextual prompt.
        float centreY = safe.Y + (safe.Height * 0.5f);
        if (hud.Progress is { } fill)
        {
            // A label beginning with "DEFUS" gets the Ally colour. Any other label, or a null one
            // shown as empty text, gets Enemy.
            ProgressBar(painter, type, hud.ProgressLabel ?? string.Empty, fill, centreX, centreY + Px(BoardRow), hud.ProgressLabel?.StartsWith("DEFUS", StringComparison.Ordinal) == true ? Ally : Enemy, Px);
        }
        else if (hud.Hint is { } hint)
        {
            // The hint is shown only when there is no progress bar, on the same row.
            Hint(painter, type, hint, useKey, centreX, centreY + Px(BoardRow), Px);
        }

        if (hud.Result is { } verdict)
        {
            // The band is told whether the match is in its final phase and whether a map vote is
            // present.
            ResultBand(painter, type, verdict, hud.Phase == MatchPhase.Final, centreX, safe, Px, hud.MapVote is not null);
        }

        if (warning is not null)
        {
            // The warning spans the full safe width, starts 28% down and is Px(56) tall. Its text
            // is centred by measuring its width first, and the band alpha pulses between 90 and
            // 160.
            float size = Px(30f);
            float width = UiPainter.MeasureLabel(type.Heading, warning.AsSpan(), size, 0.08f);
            var band = new UiRect(safe.X, safe.Y + (safe.Height * 0.28f), safe.Width, Px(56f));
            Band(painter, band, Enemy.WithAlpha((byte)(90 + (70 * pulse))));
            painter.DrawLabel(type.Heading, warning.AsSpan(), new UiVec2(centreX - (width * 0.5f), band.Y + Px(12f)), size, UiPalette.TextBright, 0.08f);
        }

        // Px forwards to the layout context. The helpers receive it as a delegate, so every size
        // follows this frame's context.
        float Px(float value) => context.Px(value);
    }

    /// <summary>Blue/red band with the round clock; sides mirror.</summary>
    private float TeamStrip(UiPainter painter, UiTheme type, MatchHud hud, float centre, float top, float pulse, Func<float, float> Px)
    {
        float height = Px(BoardFooter);
        float strip = Px(128f);
        float tab = Px(64f);
        TeamStrip left = hud.Left;
        TeamStrip right = hud.Right;
        // The left side is Ally unless only the right side is the player's own. If right is own
        // and left is not, left becomes Enemy and right Ally. In every other case, including both
        // or neither being own, left is Ally and right is Enemy.
        Bgra32 leftInk = left.IsOwn || !right.IsOwn ? Ally : Enemy;
        Bgra32 rightInk = left.IsOwn || !right.IsOwn ? Enemy : Ally;
        var band = new UiRect(centre - (strip * 0.5f), top, strip, height);

        // With no surfaces available, a default NineSlice is passed to the shadow call.
        NineSlice shadow = _surfaces?.Shadow ?? default;
        painter.DrawShadow(band, ref shadow, Bgra32.FromRgba(0, 0, 0, 120), Px(10f), new UiVec2(0f, Px(2f)));
        painter.FillGradient(band, [new UiGradientStop(0f, Bgra32.FromRgba(22, 26, 32, 236)), new UiGradientStop(1f, Bgra32.FromRgba(8, 10, 13, 236))]);
        painter.FillRect(new UiRect(band.X, band.Y + band.Height - Px(2f), band.Width, Px(2f)), StripEdge);

        // When a fuse is running, its text and the round label move to 56% across the band to make
        // room for the diamond on the left. A bar along the bottom is filled to FuseFraction of
        // the strip width.
        if (hud.Fuse is { } fuse)
        {
            // Post-plant: the bomb countdown replaces the round clock,
            // with a beating diamond.
            Bgra32 fuseColour = UiGeometry.Lerp(Enemy, UiPalette.TextBright, pulse * 0.35f);
            painter.FillDiamond(new UiVec2(band.X + Px(24f), band.Y + (height * 0.45f)), Px(9f + (2f * pulse)), fuseColour);
            Centred(painter, type.Display, fuse, band.X + (strip * 0.56f), band.Y + Px(6f), Px(KeyCapHeight), fuseColour, 0.02f);
            painter.FillRect(new UiRect(band.X, band.Y + height - Px(4f), strip, Px(4f)), Bgra32.FromRgba(255, 255, 255, 20));
            painter.FillRect(new UiRect(band.X, band.Y + height - Px(4f), strip * hud.FuseFraction, Px(4f)), fuseColour);
        }
        else
        {
            Bgra32 clock = hud.ClockUrgent ? UiGeometry.Lerp(Enemy, UiPalette.TextBright, pulse * 0.4f) : UiPalette.TextBright;
            Centred(painter, type.Display, hud.Clock ?? "--:--", centre, band.Y + Px(4f), Px(KeyCapHeight), clock, 0.02f);
        }

        // A positive round shows "ROUND n". Otherwise the label reads "WARMUP" during warmup and
        // "TIME" in any other phase.
        string round = hud.Round > 0 ? $"ROUND {hud.Round}" : hud.Phase == MatchPhase.Warmup ? "WARMUP" : "TIME";
        Centred(painter, type.Body, round, hud.Fuse is null ? centre : band.X + (strip * 0.56f), band.Y + Px(34f), Px(13f), UiPalette.TextSecondary, 0.14f);

        // The score tabs sit Px(4) outside the band on each side and share its height.
        var leftTab = new UiRect(band.X - tab - Px(4f), top, tab, height);
        var rightTab = new UiRect(band.Right + Px(4f), top, tab, height);
        ScoreBlock(painter, type, leftTab, left.Score, leftInk, UiCorners.BottomLeft, Px);
        ScoreBlock(painter, type, rightTab, right.Score, rightInk, UiCorners.BottomRight, Px);

        // Alive pips: vertical bars pointing outward so the loser's side empties first.
        Pips(painter, left.Alive, leftTab.X - Px(10f), top + Px(8f), -1, leftInk, Px);
        Pips(painter, right.Alive, rightTab.Right + Px(10f), top + Px(8f), 1, rightInk, Px);

        Centred(painter, type.Body, left.Name, leftTab.X + (tab * 0.5f), top + height + Px(4f), Px(13f), leftInk, 0.12f);
        Centred(painter, type.Body, right.Name, rightTab.X + (tab * 0.5f), top + height + Px(4f), Px(13f), rightInk, 0.12f);
        // Team names are drawn below the band at Px(4), so the next row starts Px(20) below the
        // band.
        return top + height + Px(20f);
    }

    /// <summary>FFA: a YOU block and a rival block around one round clock.</summary>
    private static float SoloStrip(UiPainter painter, UiTheme type, MatchHud hud, float centre, float top, float pulse, Func<float, float> Px)
    {
        // This strip has no shadow or bottom edge, and its blocks are wider than the team tabs.
        float height = Px(BoardFooter);
        float strip = Px(128f);
        float width = Px(150f);
        var band = new UiRect(centre - (strip * 0.5f), top, strip, height);
        painter.FillGradient(band, [new UiGradientStop(0f, Bgra32.FromRgba(22, 26, 32, 236)), new UiGradientStop(1f, Bgra32.FromRgba(8, 10, 13, 236))]);

        Bgra32 clock = hud.ClockUrgent ? UiGeometry.Lerp(Enemy, UiPalette.TextBright, pulse * 0.4f) : UiPalette.TextBright;
        Centred(painter, type.Display, hud.Clock ?? "--:--", centre, top + Px(4f), Px(KeyCapHeight), clock, 0.02f);
        Centred(painter, type.Body, hud.Phase == MatchPhase.Warmup ? "WARMUP" : "TIME", centre, top + Px(34f), Px(13f), UiPalette.TextSecondary, 0.14f);

        // Rank 1 tints the YOU block with Victory and changes the rival label to "NEXT". An empty
        // LeaderName shows "NO RIVAL YET".
        bool leading = hud.OwnRank == 1;
        var you = new UiRect(band.X - width - Px(4f), top, width, height);
        painter.FillCutRect(you, Px(12f), UiCorners.BottomLeft, (leading ? Victory : Ally).WithAlpha(220));
        painter.DrawLabel(type.Body, $"YOU  ·  {Place(hud.OwnRank)}".AsSpan(), new UiVec2(you.X + Px(12f), you.Y + Px(8f)), Px(13f), Bgra32.FromRgba(8, 10, 14, 230), 0.12f);
        painter.DrawLabel(type.Display, hud.OwnScore.ToString(System.Globalization.CultureInfo.InvariantCulture).AsSpan(), new UiVec2(you.X + Px(12f), you.Y + Px(20f)), Px(26f), Bgra32.FromRgb(8, 10, 14), 0f);
        var them = new UiRect(band.Right + Px(4f), top, width, height);
        painter.FillCutRect(them, Px(12f), UiCorners.BottomRight, StripFace);
        string rival = hud.LeaderName.Length > 0 ? leading ? $"NEXT  ·  {hud.LeaderName}" : $"LEADER  ·  {hud.LeaderName}" : "NO RIVAL YET";
        // The rival label is upper-cased and clipped to the block width minus Px(24) of padding.
        painter.DrawLabel(type.Body, Clip(type.Body, rival.ToUpperInvariant(), Px(13f), width - Px(24f)).AsSpan(), new UiVec2(them.X + Px(12f), them.Y + Px(6f)), Px(13f), UiPalette.TextSecondary, 0.12f);
        painter.DrawLabel(type.Display, hud.LeaderScore.ToString(System.Globalization.CultureInfo.InvariantCulture).AsSpan(), new UiVec2(them.X + Px(12f), them.Y + Px(20f)), Px(26f), UiPalette.TextBright, 0f);
        // No names sit below this strip, so it reports only Px(4) of spacing.
        return top + height + Px(4f);
    }

    /// <summary>Objective line under the strip — how the round is won or lost.</summary>
    private static float Caption(UiPainter painter, UiTheme type, MatchHud hud, float centre, float y, Func<float, float> Px)
    {
        // A zero or negative target adds no suffix. Round-based modes read "FIRST TO n"; otherwise
        // the text reads, for example with a target of 10, "FIRST TO 10 KILLS".
        string target = hud.Target <= 0 ? string.Empty : hud.Round > 0 ? $"FIRST TO {hud.Target}" : $"FIRST TO {hud.Target} KILLS";
        string line = target.Length > 0 ? $"{hud.Title}  ·  {target}" : hud.Title;
        float size = Px(14f);
        float lineWidth = UiPainter.MeasureLabel(type.Body, line.AsSpan(), size, 0.18f);
        float pill = hud.Role is { } role ? UiPainter.MeasureLabel(type.Heading, role.AsSpan(), size, 0.2f) + Px(18f) : 0f;
        float x = centre - ((lineWidth + pill + (pill > 0f ? Px(10f) : 0f)) * 0.5f);

        if (hud.Role is { } side)
        {
            var tab = new UiRect(x, y - Px(4f), pill, Px(22f));
            painter.FillCutRect(tab, Px(5f), UiCorners.TopLeft | UiCorners.BottomRight, (side == "ATTACK" ? Enemy : Ally).WithAlpha(210));
            painter.DrawLabel(type.Heading, side.AsSpan(), new UiVec2(tab.X + Px(9f), y - Px(1f)), size, UiPalette.TextBright, 0.2f);
            // The caption line begins after the pill and its gap.
            x += pill + Px(10f);
        }

        painter.DrawLabel(type.Body, line.AsSpan(), new UiVec2(x, y), size, UiPalette.TextSecondary, 0.18f);
        return y + Px(24f);
    }

    /// <summary>One side of the strip: bevelled colour block with the round score.</summary>
    private static void ScoreBlock(UiPainter painter, UiTheme type, UiRect rect, int score, Bgra32 colour, UiCorners cut, Func<float, float> Px)
    {
        painter.FillCutRect(rect, Px(12f), cut, colour.WithAlpha(226));
        // A white gloss over the top half fades from alpha 40 to transparent.
        painter.FillGradient(new UiRect(rect.X, rect.Y, rect.Width, rect.Height * 0.5f), [new UiGradientStop(0f, Bgra32.FromRgba(255, 255, 255, 40)), new UiGradientStop(1f, Bgra32.FromRgba(255, 255, 255, 0))]);
        Centred(painter, type.Display, score.ToString(System.Globalization.CultureInfo.InvariantCulture), rect.X + (rect.Width * 0.5f), rect.Y + Px(6f), Px(32f), Bgra32.FromRgb(255, 255, 255), 0f);
    }

    /// <summary>Alive pips, slanted bars; downed slots are struck through.</summary>
    private static void Pips(UiPainter painter, IReadOnlyList<bool> alive, float from, float top, int direction, Bgra32 colour, Func<float, float> Px)
    {
        float width = Px(9f);
        float height = Px(34f);
        float skew = Px(5f);
        float step = width + Px(5f);
        // At most 16 pips are drawn, whatever the list length.
        int count = Math.Min(alive.Count, 16);
        for (int index = 0; index < count; index++)
        {
            // Leftward pips start one full step inside from. With Px as identity the step is 14,
            // so index 0 is at from-14 and index 1 at from-28. Rightward pips start at from
            // itself.
            float x = direction < 0 ? from - ((index + 1) * step) : from + (index * step);
            // Only the top edge is shifted by the skew, so every bar leans to the right.
            UiVec2 topLeft = new UiVec2(x + skew, top);
            UiVec2 topRight = new UiVec2(x + skew + width, top);
            UiVec2 bottomRight = new UiVec2(x + width, top + height);
            UiVec2 bottomLeft = new UiVec2(x, top + height);
            if (alive[index])
            {
                painter.FillQuad(topLeft, topRight, bottomRight, bottomLeft, colour);
            }
            else
            {
                // A downed slot is filled with PipDown and struck by a faint line from its
                // top-right to its bottom-left.
                painter.FillQuad(topLeft, topRight, bottomRight, bottomLeft, PipDown);
                painter.StrokeLine(new UiVec2(x + skew + width, top + Px(4f)), new UiVec2(x, top + height - Px(4f)), Px(1.5f), colour.WithAlpha(120));
            }
        }
    }

    /// <summary>Small uppercase status chip; returns the next stacking y.</summary>
    private static float Chip(UiPainter painter, UiTheme type, string text, float centre, float y, Bgra32 face, Bgra32 ink, Func<float, float> Px)
    {
        float size = Px(13f);
        // Px(14) of padding on each side of the measured text. The chip is Px(26) tall, and the
        // returned y leaves a Px(6) gap before the next chip.
        float width = UiPainter.MeasureLabel(type.Heading, text.AsSpan(), size, 0.14f) + Px(28f);
        var tag = new UiRect(centre - (width * 0.5f), y, width, Px(26f));
        painter.FillCutRect(tag, Px(7f), UiCorners.TopLeft | UiCorners.BottomRight, face);
        painter.DrawLabel(type.Heading, text.AsSpan(), new UiVec2(tag.X + Px(14f), y + Px(6f)), size, ink, 0.14f);
        return y + Px(32f);
    }
}
