/*
 * Draws the match overlays: a centred banner plate with an optional headline and warning, a
 * right-aligned kill feed, and the intermission grid for voting on the next map. Each public draw
 * method builds its own LayoutContext from the screen size, creates a painter from the batch,
 * scales every design size through a local Px function, and draws nothing when _theme is unset.
 * DrawMapVote rebuilds _voteCards on every call and exposes it through MapVoteCards, so readers
 * see the card rectangles of the most recent draw. IntermissionAreas lays out the board and vote
 * lanes when the vote sits beside a board, and VoteCard paints one card.
 */
using System.Globalization;
using FentaTec.Core.Graphics;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Rendering;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.Presentation.Igi1.World;

/// <summary>
/// The overworld HUD that the match layers — the mission name and rules, the
/// live score strips up top, and the scrolling kill feed. Everything here exists
/// only while there is a match, so this renderer sits alongside the remastered
/// pause and radar rather than inside them: they are single-player chrome, while
/// these are what tell a held player whose objective this is and how he is doing.
/// </summary>
internal sealed partial class RemasteredHudRenderer : IRemasteredHudPresenter, IDisposable
{
    /// <summary>
    /// Expression-bodied properties, so each read builds the colour again through FromRgb or
    /// FromRgba.
    /// </summary>
    private static FentaTec.Core.Graphics.Bgra32 CardEdge => FentaTec.Core.Graphics.Bgra32.FromRgba(255, 255, 255, 34);
    private static FentaTec.Core.Graphics.Bgra32 Ally => FentaTec.Core.Graphics.Bgra32.FromRgb(86, 172, 255);
    private static FentaTec.Core.Graphics.Bgra32 Enemy => FentaTec.Core.Graphics.Bgra32.FromRgb(240, 86, 74);
    private static FentaTec.Core.Graphics.Bgra32 StripFace => FentaTec.Core.Graphics.Bgra32.FromRgba(10, 12, 16, 214);
    private static FentaTec.Core.Graphics.Bgra32 StripEdge => FentaTec.Core.Graphics.Bgra32.FromRgba(255, 255, 255, 28);
    private static FentaTec.Core.Graphics.Bgra32 PipDown => FentaTec.Core.Graphics.Bgra32.FromRgba(255, 255, 255, 34);
    private static FentaTec.Core.Graphics.Bgra32 Victory => FentaTec.Core.Graphics.Bgra32.FromRgb(255, 206, 92);

    /// <summary>
    /// Overview matchboard. rather than a letterbox along the top of the screen.
    /// On a 2160p display the old banner left little usable play space and then
    /// scaled its text by the display factor, which made a moderate widescreen
    /// window feel overlaid rather than laid out.
    /// </summary>
    public void DrawMatchBanner(SpriteBatch batch, MatchBanner banner, string? warning, int screenWidth, int screenHeight)
    {
        // The argument checks run before the theme check, so null arguments throw even when a
        // missing theme would draw nothing anyway.
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(banner);
        if (_theme is not { } theme)
        {
            return;
        }
        // Clamping to 1 keeps the layout context from getting a zero or negative size, for example
        // when a minimised window reports 0 by 0.
        LayoutContext context = new(Math.Max(1, screenWidth), Math.Max(1, screenHeight));
        UiPainter painter = batch.Create(context);
        // With Title "Assault" and Clock "04:12" this gives "Assault  ·  04:12". A null clock
        // leaves the bare title.
        string heading = banner.Clock is null ? banner.Title : $"{banner.Title}  ·  {banner.Clock}";
        var titleSize = Px(18f);
        // The 40 design pixels are 20 of padding on each side, which matches the x + Px(20) text
        // offset below.
        float width = theme.Heading.MeasureWidth(heading, titleSize) + Px(40f);
        // Centred inside the safe rect. A heading wider than the safe rect pushes x left of the
        // safe rect's edge.
        float x = context.SafeRect.X + (context.SafeRect.Width - width) * 0.5f;
        float y = context.SafeRect.Y + Px(14f);
        UiRect plate = new(x, y, width, Px(36f));
        NineSlice rounded = _surfaces?.Rounded ?? default;
        // With no surfaces a default NineSlice is used. A radius of 18 is half the 36-pixel plate
        // height, so the ends are fully round.
        painter.FillRoundedRect(plate, ref rounded, BoardFace, Px(18f));
        painter.DrawLabel(theme.Heading, heading, new UiVec2(x + Px(20f), y + Px(8f)), titleSize, UiPalette.TextBright, letterSpacing: 0.04f);
        if (banner.Headline is { } line)
        {
            var headlineSize = Px(44f);
            // Centring uses 1.06 times the measured width, the same factor as the 0.06 letter
            // spacing passed to DrawLabel.
            float w = theme.Heading.MeasureWidth(line, headlineSize) * 1.06f;
            // 60 design pixels below the plate top leaves 24 below the plate's 36-pixel bottom.
            float headlineY = y + Px(60f);
            painter.DrawLabel(theme.Heading, line, new UiVec2(context.SafeRect.X + (context.SafeRect.Width - w) * 0.5f, headlineY),
                headlineSize, Accent, letterSpacing: 0.06f);
        }
        if (warning is not null)
        {
            var warningSize = Px(30f);
            float w = theme.Heading.MeasureWidth(warning, warningSize) * 1.06f;
            // The warning sits 30% of the way down the safe rect, wherever the banner is, and is
            // drawn in Bad.
            painter.DrawLabel(theme.Heading, warning, new UiVec2(context.SafeRect.X + (context.SafeRect.Width - w) * 0.5f, context.SafeRect.Y + context.SafeRect.Height * 0.30f), warningSize, Bad, letterSpacing: 0.06f);
        }

        // All sizes in these methods are design pixels; context.Px converts them to screen pixels
        // for this resolution.
        float Px(float value) => context.Px(value);
    }

    /// <summary>Kills, newest at the bottom, fading as they age out.</summary>
    public void DrawKillFeed(SpriteBatch batch, IReadOnlyList<KillNote> kills, int screenWidth, int screenHeight)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(kills);
        // An empty list returns before any layout or painter is created.
        if (_theme is not { } theme || kills.Count == 0)
        {
            return;
        }
        LayoutContext context = new(Math.Max(1, screenWidth), Math.Max(1, screenHeight));
        UiPainter painter = batch.Create(context);
        var size = Px(16f);
        float gap = Px(10f);
        // The feed is anchored to a right edge 16 pixels inside the safe rect and starts 64 pixels
        // below its top.
        float right = context.SafeRect.X + context.SafeRect.Width - Px(16f);
        float top = context.SafeRect.Y + Px(64f);
        // Each note gets its own plate, stacked downward in list order. A note with an empty
        // Killer reads "Victim died"; otherwise it reads "Killer killed Victim".
        foreach (KillNote kill in kills)
        {
            (string text, FentaTec.Core.Graphics.Bgra32 colour)[] runs =
                kill.Killer.Length == 0
                ? [(kill.Victim, SideColour(kill.VictimTeam)), ("died", UiPalette.TextBody)]
                : [(kill.Killer, SideColour(kill.KillerTeam)), ("killed", UiPalette.TextBody), (kill.Victim, SideColour(kill.VictimTeam))];
            // The width starts with one gap and adds each run's width plus a gap, so the outer
            // padding and inter-run spacing are all `gap`. Runs of 70, 40 and 60 with a gap of 10
            // give 10+80+50+70 = 210.
            float width = gap;
            foreach ((var text, _) in runs)
            {
                width += theme.Body.MeasureWidth(text, size) + gap;
            }
            // Subtracting from `right` right-aligns the plates, so longer lines grow to the left.
            UiRect plate = new(right - width, top, width, Px(28f));
            NineSlice rounded = _surfaces?.Rounded ?? default;
            painter.FillRoundedRect(plate, ref rounded, BoardFace, Px(6f));
            float x = plate.X + gap;
            foreach ((var text, FentaTec.Core.Graphics.Bgra32 colour) in runs)
            {
                painter.DrawLabel(theme.Body, text, new UiVec2(x, top + Px(5f)), size, colour, 0f);
                x += theme.Body.MeasureWidth(text, size) + gap;
            }
            // A 32-pixel step under 28-pixel plates leaves 4 pixels between rows.
            top += Px(32f);
        }

        float Px(float value) => context.Px(value);
    }

    /// <summary>
    /// Any team value other than 0 or 1, such as -1 or 2, falls back to bright text.
    /// </summary>
    private static FentaTec.Core.Graphics.Bgra32 SideColour(int team) => team switch
    {
        0 => Accent,          // what our side does
        1 => Bad,             // what the other side does
        _ => UiPalette.TextBright,
    };

    /// <summary>
    /// Returns the live list itself, one (choice index, rectangle) entry per card painted by the
    /// last DrawMapVote.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<(int Index, float X, float Y, float W, float H)> MapVoteCards => _voteCards;

    /// <summary>
    /// The window for choosing the next map, drawn at intermission. A grid of map
    /// cards holding a tally each.
    ///
    /// Drawn in its own plane rather than squeezed into the banner: that is one
    /// line of text deep and reads as wallpaper, so the choice got missed and the
    /// match skipped a map with nobody picking it.
    /// </summary>
    public void DrawMapVote(
        SpriteBatch batch,
        NextMapVote vote,
        string? clock,
        (float X, float Y) pointer,
        int screenWidth,
        int screenHeight,
        bool besideBoard = false)
    {
        // The clear runs before the checks and the early return, so a failed or skipped draw
        // leaves no stale rectangles from an earlier frame.
        _voteCards.Clear();
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(vote);
        if (_theme is not { } theme || vote.Choices.Count == 0)
        {
            return;
        }

        LayoutContext context = new(Math.Max(1, screenWidth), Math.Max(1, screenHeight));
        UiPainter painter = batch.Create(context);
        UiRect safe = context.SafeRect;
        float centreX = safe.X + safe.Width * 0.5f;
        int total = vote.Choices.Count;
        // Beside a board, the cards fill the votes lane from IntermissionAreas; otherwise they
        // span the safe width less 48 pixels.
        UiRect? area = besideBoard
            ? IntermissionAreas(context).votes
            : null;
        // Beside a board there are at most two columns. Otherwise every choice sits in one row, so
        // rows is 1. Five choices beside a board give 2 columns and (5+1)/2 = 3 rows.
        int columns = besideBoard ? Math.Min(total, 2) : total;
        int rows = (total + columns - 1) / columns;
        float gap = Px(16f);
        float span = area?.Width ?? safe.Width - Px(48f);
        // Cards are capped at 272 pixels. A span of 1000 with three columns gives (1000-32)/3 ≈
        // 322.7, which is capped to 272.
        float cardWidth = Math.Min(Px(272f), (span - (gap * (columns - 1))) / columns);
        float cardHeight = Px(212f);
        float blockWidth = (cardWidth * columns) + (gap * (columns - 1));
        if (area is { } share)
        {
            centreX = share.X + share.Width * 0.5f;
        }
        // centreX has already moved to the lane's centre when there is a lane, so the block
        // centres within it.
        float left = centreX - (blockWidth * 0.5f);
        // Outside a lane, the grid starts 20% down the safe rect and below the MatchCardHeight and
        // TeamBar heights.
        float top = area is { } lane
            ? lane.Y + Px(56f)
            : safe.Y + (safe.Height * 0.20f) + Px(MatchCardHeight) + Px(TeamBar);
        float bandHeight = (cardHeight * rows) + (gap * (rows - 1));

        // Each choice gets one card. Nothing is dimmed as losing — the live
        // numbers already show where the vote is going.

        if (area is { } board)
        {
            // The backdrop covers the lane plus 16 pixels on each side, from 56 above the cards to
            // 44 below the band.
            painter.FillRect(new UiRect(board.X - Px(16f), top - Px(56f),
                                         board.Width + Px(32f), bandHeight + Px(100f)),
                             FentaTec.Core.Graphics.Bgra32.FromRgba(6, 8, 11, 196));
        }
        else
        {
            // This branch uses cardHeight, not bandHeight; that is equivalent here, because
            // without a board rows is always 1.
            Band(painter, new UiRect(safe.X, top - Px(56f), safe.Width, cardHeight + Px(100f)),
                 FentaTec.Core.Graphics.Bgra32.FromRgba(6, 8, 11, 196));
        }

        float header = top - Px(34f);
        painter.DrawLabel(theme.Mono, "VOTE FOR THE NEXT MAP".AsSpan(),
                          new UiVec2(left, header), Px(13f), VoteAccent, letterSpacing: 0.30f);

        // The denominator is max(Voters, Picked), so the count never exceeds the total: Picked 5
        // with Voters 4 shows "5 OF 5 VOTED".
        string tally = string.Create(CultureInfo.InvariantCulture, $"{vote.Picked} OF {Math.Max(vote.Voters, vote.Picked)} VOTED");
        // The countdown suffix appears only when there is at least one voter, all of them have
        // picked, and a clock was passed.
        string readout = vote.Picked >= vote.Voters && vote.Voters > 0 && clock is not null
            ? $"{tally}   ·   GOING ON IN {clock}"
            : tally;
        var readoutSize = Px(13f);
        // The readout is right-aligned to the block's right edge, measured with the same 0.20
        // spacing it is drawn with.
        painter.DrawLabel(theme.Mono, readout.AsSpan(), new UiVec2(left + blockWidth - UiPainter.MeasureLabel(theme.Mono, readout.AsSpan(), readoutSize, 0.20f), header),
                          readoutSize, UiPalette.TextSecondary, letterSpacing: 0.20f);

        painter.FillRect(new UiRect(left, top - Px(12f), blockWidth, Px(1f)), FentaTec.Core.Graphics.Bgra32.FromRgba(255, 255, 255, 30));

        // Leading is read once and compared by index, so a value outside the range of choices
        // marks no card as leading.
        int leading = vote.Leading;
        for (int index = 0; index < total; index++)
        {
            // Cards are placed in row-major order: with 2 columns, index 4 lands in column 0, row
            // 2.
            UiRect card = new(left + ((index % columns) * (cardWidth + gap)),
                               top + ((index / columns) * (cardHeight + gap)),
                               cardWidth, cardHeight);
            // The edges count as inside. Hover only changes how the card is painted.
            bool hover = pointer.X >= card.X && pointer.X <= card.Right && pointer.Y >= card.Y && pointer.Y <= card.Bottom;
            VoteCard(painter, theme, card, vote, index,
                     own: vote.OwnPick == index, lead: leading == index, hover, Px);
            // The recorded rectangle is exactly the one painted, in index order.
            _voteCards.Add((index, card.X, card.Y, card.Width, card.Height));
        }

        // A single choice gets the short "PRESS 1" text. The beside-board text is shorter to fit
        // the narrower lane.
        string footnote = total <= 1
            ? "PRESS 1 OR CLICK TO VOTE"
            : besideBoard
                ? string.Create(CultureInfo.InvariantCulture, $"PRESS 1–{total} OR CLICK A MAP  ·  CHANGE IT UNTIL THE CLOCK RUNS OUT")
                : string.Create(CultureInfo.InvariantCulture, $"PRESS 1–{total} OR CLICK A MAP TO VOTE  ·  YOU CAN CHANGE YOUR VOTE UNTIL THE CLOCK RUNS OUT");
        float instructionsY = top + bandHeight + Px(18f);
        Centred(painter, theme.Mono, footnote, centreX,
                instructionsY,
                Px(12f), UiPalette.TextMuted, 0.18f);
        // The cursor is drawn last so it sits above the cards.
        UiCursor.Draw(painter, new UiVec2(pointer.X, pointer.Y));

        float Px(float value) => context.Px(value);
    }

    /// <summary>The shared intermission lanes; callers never derive these locally or the boards can miss their layers.</summary>
    private static (UiRect board, UiRect votes) IntermissionAreas(LayoutContext context)
    {
        UiRect safe = context.SafeRect;
        // The lanes run from 254 pixels below the safe top to 24 pixels above its bottom.
        float top = safe.Y + context.Px(254f);
        float bottom = safe.Bottom - context.Px(24f);
        float gap = context.Px(40f);
        // The votes lane is at most 600 pixels or 40% of the safe width. The board gets BoardWidth
        // or what remains after the votes lane, the gap and a 48-pixel margin. At scale 1 with a
        // safe width of 1920: query = 600, board = min(BoardWidth, 1232).
        float query = Math.Min(context.Px(600f), safe.Width * 0.40f);
        float board = Math.Min(context.Px(BoardWidth), safe.Width - query - gap - context.Px(48f));
        float left = safe.X + (safe.Width - (board + gap + query)) * 0.5f;  // centred pair
        // The height is at least 200 pixels, so on a short safe rect the lanes can run past its
        // bottom.
        float extent = Math.Max(context.Px(200f), bottom - top);
        // Both lanes share the top and the height; the votes lane starts one gap to the right of
        // the board.
        return (new UiRect(left, top, board, extent), new UiRect(left + board + gap, top, query, extent));
    }

    private static void VoteCard(UiPainter painter, FentaTec.UI.Widgets.UiTheme type, UiRect card,
        NextMapVote vote, int index, bool own, bool lead, bool over, Func<float, float> Px)
    {
        MapChoice choice = vote.Choices[index];
        // Counts may be shorter than Choices; a card with no count entry shows 0 votes.
        int count = index < vote.Counts.Count ? vote.Counts[index] : 0;

        // The face: a touch lighter than the surface behind it, so a card reads as a
        // surface you could pick up. The chosen face is the one quiet piece of colour.
        painter.FillRect(card, CardFace);
        // The hover tint skips the voter's own card, which keeps its accent treatment instead.
        if (over && !own)
        {
            painter.FillRect(card, FentaTec.Core.Graphics.Bgra32.FromRgba(255, 255, 255, 10));
        }

        // The mission number, large and faint behind a hatched frame.
        UiRect frame = new(card.X + Px(10f), card.Y + Px(10f), card.Width - Px(20f), Px(84f));
        painter.FillRect(frame, FentaTec.Core.Graphics.Bgra32.FromRgba(255, 255, 255, 8));
        // The clip keeps the hatch lines and the oversized number inside the frame; PopClip
        // further down must pair with it.
        painter.PushClip(frame);
        float reach = Px(14f);
        // Each line rises by frame.Height over a run of frame.Height, so starting one height to
        // the left lets the first line reach the frame's left edge. The lines repeat every 14
        // pixels.
        for (float x = frame.X - frame.Height; x < frame.Right; x += reach)
        {
            painter.StrokeLine(new UiVec2(x, frame.Bottom), new UiVec2(x + frame.Height, frame.Y),
                               Px(5f), FentaTec.Core.Graphics.Bgra32.FromRgba(255, 255, 255, 9));
        }
        // Pads to two digits: mission 7 shows "07", mission 123 shows "123".
        string number = choice.Mission.ToString("00", CultureInfo.InvariantCulture);
        var numberSize = Px(72f);
        // The number is right-aligned 8 pixels inside the frame and starts 4 pixels above it, so
        // the clip trims its top. Alpha is 46 on the voter's own card and 28 otherwise.
        painter.DrawLabel(type.Display, number.AsSpan(),
                          new UiVec2(frame.Right - Px(8f) - UiPainter.MeasureLabel(type.Display, number.AsSpan(), numberSize, 0f), frame.Y - Px(4f)),
                          numberSize, FentaTec.Core.Graphics.Bgra32.FromRgba(255, 255, 255, own ? (byte)46 : (byte)28), 0f);
        painter.PopClip();

        // The pick number: what you press on the keyboard, what you click, and the
        // place index the ballot is stored by.
        string pick = (index + 1).ToString(CultureInfo.InvariantCulture);
        var pickSize = Px(13f);
        UiRect chip = new(frame.X + Px(8f), frame.Y + Px(8f), Px(24f), Px(24f));
        if (own)
        {
            painter.FillRect(chip, VoteAccent);
        }
        else
        {
            painter.FillRect(chip, FentaTec.Core.Graphics.Bgra32.FromRgba(0, 0, 0, 140));
            painter.StrokeRect(chip, Px(1f), FentaTec.Core.Graphics.Bgra32.FromRgba(255, 255, 255, 90));
        }
        // The chip is 24 pixels and the text 13, so the label sits (24-13)/2 = 5.5 pixels down.
        Centred(painter, type.Mono, pick, chip.X + chip.Width * 0.5f,
                chip.Y + (chip.Height - pickSize) * 0.5f, pickSize,
                own ? FentaTec.Core.Graphics.Bgra32.FromRgb(16, 14, 10) : UiPalette.TextBright, 0f);

        // The badge sits at the frame's bottom-left, inside its 8-pixel inset.
        if (choice.Again)
        {
            const string label = "PLAY AGAIN";
            var badgeSize = Px(10f);
            float barWidth = UiPainter.MeasureLabel(type.Mono, label.AsSpan(), badgeSize, 0.20f) + Px(12f);
            UiRect bar = new(frame.X + Px(8f), frame.Bottom - Px(8f) - Px(18f), barWidth, Px(18f));
            painter.FillRect(bar, FentaTec.Core.Graphics.Bgra32.FromRgba(0, 0, 0, 150));
            painter.StrokeRect(bar, Px(1f), FentaTec.Core.Graphics.Bgra32.FromRgba(255, 255, 255, 60));
            painter.DrawLabel(type.Mono, label.AsSpan(), new UiVec2(bar.X + Px(6f), bar.Y + Px(4f)),
                              badgeSize, UiPalette.TextSecondary, letterSpacing: 0.20f);
        }

        float left = card.X + Px(14f);
        float faceWidth = card.Width - Px(28f);
        // An empty name falls back to "Mission 7", unpadded unlike the frame number, and is then
        // upper-cased.
        string name = choice.Name.Length > 0 ? choice.Name : string.Create(CultureInfo.InvariantCulture, $"Mission {choice.Mission}");
        string shown = name.ToUpperInvariant();
        var titleSize = Px(21f);
        painter.DrawLabel(type.Heading, Clip(type.Heading, shown, titleSize, faceWidth).AsSpan(), new UiVec2(left, frame.Bottom + Px(12f)),
                          titleSize, UiPalette.TextBright, letterSpacing: 0.06f);

        string subtitle = GameModes.Title(choice.Mode);
        var subSize = Px(12f);
        painter.DrawLabel(type.Mono, subtitle.AsSpan(), new UiVec2(left, frame.Bottom + Px(42f)),
                          subSize, own ? VoteAccent : UiPalette.TextSecondary, letterSpacing: 0.22f);

        float barTop = card.Bottom - Px(22f);
        // The fraction is count over Voters, clamped to 0–1, and 0 when there are no voters. 3 of
        // 4 gives 0.75.
        float fraction = vote.Voters <= 0 ? 0f : Math.Clamp(count / (float)vote.Voters, 0f, 1f);
        // The track stops 70 pixels short of the face width, leaving room for the count text at
        // the right.
        UiRect track = new(left, barTop, faceWidth - Px(70f), Px(4f));
        painter.FillRect(track, FentaTec.Core.Graphics.Bgra32.FromRgba(255, 255, 255, 26));
        if (fraction > 0f)
        {
            painter.FillRect(new UiRect(track.X, track.Y, track.Width * fraction, track.Height),
                             lead ? VoteAccent : FentaTec.Core.Graphics.Bgra32.FromRgba(255, 255, 255, 150));
        }
        // Only exactly one vote takes the singular form; zero reads "0 VOTES".
        string countText = count == 1 ? "1 VOTE" : string.Create(CultureInfo.InvariantCulture, $"{count} VOTES");
        var countSize = Px(11f);
        painter.DrawLabel(type.Mono, countText.AsSpan(),
            new UiVec2(card.Right - Px(14f) - UiPainter.MeasureLabel(type.Mono, countText.AsSpan(), countSize, 0.12f), barTop - Px(5f)),
            countSize, lead ? VoteAccent : UiPalette.TextMuted, letterSpacing: 0.12f);
        if (lead)
        {
            painter.DrawLabel(type.Mono, "LEADING".AsSpan(), new UiVec2(left, barTop - Px(18f)),
                              Px(10f), VoteAccent, letterSpacing: 0.25f);
        }

        // The voter's own card gets a 2-pixel accent outline, a 4-pixel top strip and a "YOUR
        // VOTE" flag in the top-right corner.
        if (own)
        {
            painter.StrokeRect(card, Px(2f), VoteAccent);
            painter.FillRect(new UiRect(card.X, card.Y, card.Width, Px(4f)), VoteAccent);

            // Your mark, in words as well as in colour.
            const string mark = "YOUR VOTE";
            const float markSize = 10f;
            float markWidth = UiPainter.MeasureLabel(type.Mono, mark.AsSpan(), Px(markSize), 0.2f) + Px(14f);
            UiRect flag = new(card.Right - markWidth, card.Y, markWidth, Px(20f));
            painter.FillRect(flag, VoteAccent);
            painter.DrawLabel(type.Mono, mark.AsSpan(), new UiVec2(flag.X + Px(7f), flag.Y + Px(5f)),
                              Px(markSize), FentaTec.Core.Graphics.Bgra32.FromRgb(16, 14, 10), letterSpacing: 0.2f);
        }
        else
        {
            // Other cards get a 1-pixel outline, in accent at alpha 160 while hovered and CardEdge
            // otherwise.
            painter.StrokeRect(card, Px(1f), over ? VoteAccent.WithAlpha(160) : CardEdge);
        }
    }
}
