using System.Globalization;
using FentaTec.Core.Graphics;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Rendering;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.Presentation.Igi1.World;

/// <summary>
/// The multiplayer scoreboard: a header with the mode and the match stats, then one row per player
/// with kills, deaths and ping, grouped under team bars when the match is teamed.
/// </summary>
internal sealed partial class RemasteredHudRenderer : IRemasteredHudPresenter, IDisposable
{
    // The board's running layout, written by DrawScoreboard and read by its row drawing: the next
    // row's top, the rows' left edge, width and height, and the right edges of the three columns.
    private float _y;
    private float _rowX;
    private float _rowWidth;
    private float _rowHeight;
    private float _killsRight;
    private float _deathsRight;
    private float _pingRight;

    /// <inheritdoc />
    public void DrawScoreboard(SpriteBatch batch, Scoreboard board, int? localEntity,
        string? roomCode, string place, int screenWidth, int screenHeight, ScoreboardControls? controls = null,
        bool relayed = false, string mode = "", bool besideVote = false)
    {
        // The hit-test list is cleared before any early return, so a frame that draws no board
        // leaves no stale remove buttons behind to click.
        _removeButtons.Clear();
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(board);
        // Without a theme nothing can be measured or drawn, so the whole overlay is skipped for
        // this frame.
        if (_theme is null)
        {
            return;
        }

        // Sizes are clamped to at least one pixel so layout never divides by or scales from a
        // zero-sized screen.
        var context = new LayoutContext(Math.Max(1, screenWidth), Math.Max(1, screenHeight));
        var painter = RhiPainterExtensions.Create(batch, context, null);

        // Versus modes with teams, and any board whose players span more than one team, are drawn
        // in per-team sections; everything else is one flat list.
        bool teamed = (GameModes.IsVersus(mode) && GameModes.HasTeams(mode))
            || board.Lines.Select(line => line.Team).Distinct().Count() > 1;
        // Rows sort by team, then most kills first, with fewer deaths breaking ties.
        var lines = board.Lines.OrderBy(line => line.Team).ThenByDescending(line => line.Kills)
            .ThenBy(line => line.Deaths).ToArray();
        // Teams 0 and 1 are always drawn in a teamed board even with nobody on them, plus any
        // other team a player is on; Union keeps the first-seen order and drops duplicates.
        int[] teamsDrawn = teamed ? [.. new[] { 0, 1 }.Union(lines.Select(line => line.Team))] : [];
        // Each team with no players gets a "NO PLAYERS" card, so its height is counted here to
        // keep the card tall enough.
        int emptyTeams = teamsDrawn.Count(side => lines.All(line => line.Team != side));
        // Every gap below a bar or card is 7 units, matching the increments of _y in the drawing
        // loop.
        float sectionsHeight = teamsDrawn.Length * (Px(TeamBar) + Px(BoardRowGap)) + emptyTeams * (Px(46f) + Px(BoardRowGap));
        float totalContentHeight = Px(BoardHeader) + Px(BoardColumns) + Px(14f) + Px(BoardFooter) + sectionsHeight;
        // Beside the vote panel the card takes the free area on the left of the screen instead of
        // being centred, and its rows shrink to fit that area.
        Nullable<UiRect> freeLeft = besideVote ? IntermissionAreas(context).board : null;
        // Beside the vote panel the free height left after fixed content is shared among the rows,
        // clamped between 46 and BoardRow; for example, 300 spare over 5 rows gives 60 minus the 7
        // gap, so 53 per row. With no rows the default height is used, avoiding a divide by zero.
        _rowHeight = freeLeft is {} region && lines.Length != 0
            ? Math.Clamp((region.Height - totalContentHeight) / lines.Length - Px(BoardRowGap), Px(BoardRowCompact), Px(BoardRow))
            : Px(BoardRow);
        float matchH = lines.Length * (_rowHeight + Px(BoardRowGap));
        float boardH = totalContentHeight + matchH;
        // The centred card is capped at 94% of the safe width so narrow screens keep a margin.
        float boardW = freeLeft is {} leftRegion ? leftRegion.Width
            : MathF.Min(Px(BoardWidth), context.SafeRect.Width * 0.94f);
        float boardX = freeLeft is {} leftSide ? leftSide.X : context.SafeRect.X + (context.SafeRect.Width - boardW) * 0.5f;
        float boardT = freeLeft is {} leftTop ? leftTop.Y
            : context.SafeRect.Y + MathF.Max(Px(20f), (context.SafeRect.Height - boardH) * 0.35f);
        float barInset = Px(BoardPad), right = boardX + boardW - barInset;
        var rect = new UiRect(boardX, boardT, boardW, boardH);
        // The card: an edge-coloured rounded rect with the face drawn just inside it.
        float edge = MathF.Max(1f, Px(1f));
        NineSlice rounded = _surfaces?.Rounded ?? default;
        painter.FillRoundedRect(rect, ref rounded, BoardEdge, Px(10f));
        // The nine-slice is passed by ref and may be changed by the first fill, so it is reloaded
        // before the second.
        rounded = _surfaces?.Rounded ?? default;
        // The face is inset by one edge width on every side and its corner radius shrinks by the
        // same amount, so the border stays even around the curves.
        painter.FillRoundedRect(new UiRect(rect.X + edge, rect.Y + edge, rect.Width - (edge * 2f),
            rect.Height - (edge * 2f)), ref rounded, BoardFace, Px(10f) - edge);
        var header = new UiRect(boardX, boardT, boardW, Px(BoardHeader));
        bool showsBears = GameModes.IsVersus(mode) || mode == "objective";
        string secondaryTitle = showsBears ? GameModes.Title(mode)
            : teamed ? "TEAM" : "CO-OP";
        float titleSize = Px(16f);
        float badgeW = UiPainter.MeasureLabel(_theme.Heading, secondaryTitle.AsSpan(), titleSize, 0.1f) + Px(24f);
        // The mode badge: a rust pill at the header's left, with the room or server block to its right.
        var badge = new UiRect(boardX + barInset, header.Y + (header.Height - Px(36f)) * 0.5f,
            badgeW, Px(36f));
        painter.FillRect(badge, Accent);
        painter.DrawLabel(_theme.Heading, secondaryTitle.AsSpan(),
            new UiVec2(badge.X + Px(12f), UiRowStyle.CapsCenterY(_theme.Heading, titleSize, badge)), titleSize,
            Bgra32.FromRgb(20, 16, 10), 0.1f);
        float statLeft = badge.Right + Px(22f);
        string roomLabel = roomCode is null ? "SERVER" : "ROOM";
        Stat(painter, _theme, context, statLeft, header, roomLabel, roomCode ?? place, Text, true, Px(30f));
        float x = right;
        int alive = lines.Count(l => l.IsAlive);
        if (teamed)
        {
            string greenName = MatchState.TeamName(0).ToUpperInvariant();
            string blueName = MatchState.TeamName(1).ToUpperInvariant();
            // Stats walk leftwards from the right edge: blue score first, then green, then the
            // round, each one bar width further left.
            x = Stat(painter, _theme, context, x, header, blueName, board.BadScore.ToString(CultureInfo.InvariantCulture), Accent);
            x = Stat(painter, _theme, context, x - Px(TeamBar), header, greenName, board.GoodScore.ToString(CultureInfo.InvariantCulture), UiPalette.Info);
            Stat(painter, _theme, context, x - Px(TeamBar), header, "ROUND", board.Round.ToString(CultureInfo.InvariantCulture), Text);
        }
        else if (showsBears)
        {
            x = Stat(painter, _theme, context, x, header, "ALIVE", $"{alive}/{lines.Length}",
                alive == 0 ? Bad : Alive);
            // MaxBy throws on an empty sequence of lines, so an empty board takes the default
            // line, whose zero kills skip the leader stat.
            var top = lines.Length == 0 ? default : lines.MaxBy(l => l.Kills);
            if (top.Kills > 0)
            {
                Stat(painter, _theme, context, x - Px(TeamBar), header, "LEADER", top.Name.ToUpperInvariant(), Accent);
            }
        }
        else
        {
            x = Stat(painter, _theme, context, x, header, "ALIVE", $"{alive}/{lines.Length}",
                alive == 0 ? Bad : Alive);
            x = Stat(painter, _theme, context, x - Px(TeamBar), header, "SQUAD KILLS",
                lines.Sum(l => l.Kills).ToString(CultureInfo.InvariantCulture), Text);
            if (roomCode is not null)
            {
                x = Stat(painter, _theme, context, x - Px(TeamBar), header, "LINK",
                    relayed ? "RELAYED" : "DIRECT", relayed ? Down : Alive);
            }
            // The mission stat shows only for a room with a known place, and the "Mission " prefix
            // is stripped to save header width.
            if (roomCode is not null && place.Length > 0)
            {
                string mission = place.StartsWith("Mission ", StringComparison.Ordinal)
                    ? place["Mission ".Length..] : place;
                Stat(painter, _theme, context, x - Px(TeamBar), header, "MISSION", mission, Accent);
            }
        }
        painter.FillRect(new UiRect(boardX, header.Bottom, boardW, 1f), Hairline);
        // The column edges are kept in fields so row drawing right-aligns its numbers under these
        // headings; ping sits 10 units inside the bar inset, deaths 150 further left and kills 120
        // left of that.
        _pingRight = right - Px(10f);
        _deathsRight = _pingRight - Px(150f);
        _killsRight = _deathsRight - Px(120f);
        var column = new UiRect(boardX, header.Bottom, boardW, Px(BoardColumns));
        const float columnFont = 14f;
        float columnY = UiRowStyle.CapsCenterY(_theme.Heading, Px(columnFont), column) + Px(4f);
        string nameHeading = "OPERATIVE";
        painter.DrawLabel(_theme.Heading, nameHeading.AsSpan(), new UiVec2(boardX + barInset + Px(4f), columnY),
            Px(columnFont), UiPalette.TextMuted, 0.12f);
        RightLabel(painter, _theme.Heading, "KILLS", _killsRight, columnY, Px(columnFont), UiPalette.TextMuted);
        RightLabel(painter, _theme.Heading, "DEATHS", _deathsRight, columnY, Px(columnFont), UiPalette.TextMuted);
        RightLabel(painter, _theme.Heading, "PING", _pingRight, columnY, Px(columnFont), UiPalette.TextMuted);
        _y = column.Bottom + Px(4f);
        // The rows start a little left of the header's inset and run a little wider than it.
        _rowX = boardX + barInset - Px(14f);
        _rowWidth = boardW - barInset * 2f + Px(28f);
        // A flat board draws its rows here. teamsDrawn is empty when untimed, so the loop below
        // adds nothing.
        if (!teamed)
        {
            DrawRows(lines);
        }
        int[] teamOrder = teamsDrawn;
        foreach (int side in teamOrder)
        {
            var teamLines = lines.Where(l => l.Team == side).ToArray();
            // Only teams 0 and 1 have a board score; any other team shows zero.
            int sideScore = side == 0 ? board.GoodScore : side == 1 ? board.BadScore : 0;
            DrawTeamBar(painter, _theme, context, new UiRect(_rowX, _y, _rowWidth, Px(TeamBar)), side,
                teamLines, sideScore, _killsRight, _deathsRight, _pingRight);
            // _y advances by exactly the amounts counted in sectionsHeight, so the drawn content
            // fills the card height computed up front.
            _y += Px(TeamBar) + Px(BoardRowGap);
            if (teamLines.Length == 0)
            {
                var emptyCard = new UiRect(_rowX, _y, _rowWidth, Px(46f));
                rounded = _surfaces?.Rounded ?? default;
                painter.FillRoundedRect(emptyCard, ref rounded, RowFace.WithAlpha(6), Px(6f));
                float emptySize = Px(14f);
                painter.DrawLabel(_theme.Heading, "NO PLAYERS".AsSpan(),
                    new UiVec2(emptyCard.X + Px(18f), UiRowStyle.CapsCenterY(_theme.Heading, emptySize, emptyCard)),
                    emptySize, UiPalette.TextMuted, 0.12f);
                _y += Px(46f) + Px(BoardRowGap);
            }
            DrawRows(teamLines);
        }
        // Footer: a rule, the wordmark on the left and the hold-TAB hint on the right.
        float footerY = boardT + boardH - Px(BoardFooter);
        painter.FillRect(new UiRect(boardX, footerY, boardW, 1f), Hairline);
        var footer = new UiRect(boardX, footerY, boardW, Px(BoardFooter));
        const float footerFont = 14f;
        float footerTextY = UiRowStyle.CapsCenterY(_theme.Heading, Px(footerFont), footer);
        painter.DrawLabel(_theme.Heading, "FENTATEC".AsSpan(), new UiVec2(boardX + barInset, footerTextY), Px(footerFont),
            UiPalette.TextMuted, 0.14f);
        // Beside the vote panel without a pointer the key hint is left off.
        if (besideVote && controls is null)
        {
            return;
        }
        // The key width is padded by 14% plus a fixed margin, matching the letter spacing used
        // when measuring other labels.
        float keyWidth = _theme.Heading.MeasureWidth("TAB".AsSpan(), Px(footerFont)) * 1.14f + Px(22f);
        var keyCap = new UiRect(right - keyWidth, footer.Y + (footer.Height - Px(KeyCapHeight)) * 0.5f,
            keyWidth, Px(KeyCapHeight));
        Outline(painter, keyCap, UiPalette.TextMuted.WithAlpha(160), MathF.Max(1f, Px(1.5f)));
        painter.DrawLabel(_theme.Heading, "TAB".AsSpan(),
            new UiVec2(keyCap.X + Px(11f), UiRowStyle.CapsCenterY(_theme.Heading, Px(footerFont), keyCap)), Px(footerFont), Text, 0.12f);
        RightLabel(painter, _theme.Heading, "HOLD", keyCap.X - Px(12f), footerTextY, Px(footerFont), UiPalette.TextMuted);
        // The pointer is drawn last so it sits over the board.
        if (controls is not null)
        {
            UiCursor.Draw(painter, new UiVec2(controls.PointerX, controls.PointerY));
        }

        float Px(float units) => context.Px(units);
        // One player card per line down the card from _y, each followed by the 7-unit gap counted
        // in matchH; a host's removable squads get the remove button left of the kills column.
        void DrawRows(ScoreboardLine[] rows)
        {
            foreach (var line in rows)
            {
                var row = new UiRect(_rowX, _y, _rowWidth, _rowHeight);
                bool own = localEntity is { } self && line.Entity == self;
                DrawPlayerCard(painter, _theme, context, row, line, own, teamed, _killsRight, _deathsRight, _pingRight);
                if (controls is not null && !own && controls.Removable.Contains(line.Entity))
                {
                    DrawRemove(painter, _theme, context, row, _killsRight - Px(90f), line.Entity, controls);
                }
                _y += _rowHeight + Px(BoardRowGap);
            }
        }
    }

    /// <summary>One stat, right-aligned to <paramref name="edge"/>: the small muted label above its
    /// value. Returns the left edge, so successive stats walk leftwards along the header.</summary>
    private static float Stat(UiPainter painter, UiTheme type, LayoutContext context, float edge, UiRect header, string label,
        string value, Bgra32 colour, bool leftAligned = false, float? valueSize = null)
    {
        float labelSize = context.Px(13f);
        float resolvedValueSize = valueSize ?? context.Px(30f);
        float labelW = type.Heading.MeasureWidth(label.AsSpan(), labelSize) * 1.14f;
        float valueW = type.Heading.MeasureWidth(value.AsSpan(), resolvedValueSize);
        float width = MathF.Max(labelW, valueW);
        // Left-aligned stats grow rightwards from the edge and return that edge unchanged;
        // right-aligned ones return their new left edge.
        float left = leftAligned ? edge : edge - width;
        float labelY = header.Y + context.Px(22f);
        float valueY = labelY + labelSize + context.Px(6f);
        if (leftAligned)
        {
            painter.DrawLabel(type.Heading, label.AsSpan(), new UiVec2(left, labelY), labelSize, UiPalette.TextMuted, 0.12f);
            painter.DrawLabel(type.Heading, value.AsSpan(), new UiVec2(left, valueY), resolvedValueSize, colour, 0.02f);
        }
        else
        {
            // Label and value are each right-aligned on their own, so the narrower of the two ends
            // flush with the wider.
            painter.DrawLabel(type.Heading, label.AsSpan(), new UiVec2(edge - labelW, labelY), labelSize, UiPalette.TextMuted, 0.12f);
            painter.DrawLabel(type.Heading, value.AsSpan(), new UiVec2(edge - valueW, valueY), resolvedValueSize, colour, 0.02f);
        }
        return left;
    }

    /// <summary>Draws the button that removes a client from the host's match: a danger-bordered capsule,
    /// first a prompt and then a confirmation so a slip cannot boot a player. The button's rect is recorded
    /// so the game layer can hit-test the same geometry the eye sees.</summary>
    private void DrawRemove(UiPainter painter, UiTheme type, LayoutContext context, UiRect row, float right, int entity, ScoreboardControls hand)
    {
        // Only the entity currently marked as confirming shows CONFIRM; every other row shows
        // REMOVE.
        bool confirming = hand.Confirming == entity;
        string label = confirming ? "CONFIRM" : "REMOVE";
        float size = context.Px(14f);
        float width = type.Heading.MeasureWidth(label.AsSpan(), size) * 1.14f + context.Px(24f);
        float height = context.Px(30f);
        var button = new UiRect(right - width, row.Y + ((row.Height - height) * 0.5f), width, height);
        // The hover test includes the border pixels, the same inclusive bounds recorded for
        // hit-testing below.
        bool lit = hand.PointerX >= button.X && hand.PointerX <= button.X + button.Width
            && hand.PointerY >= button.Y && hand.PointerY <= button.Y + button.Height;
        if (confirming || lit)
        {
            painter.FillRect(button, confirming ? Bad : Bad.WithAlpha(70));
        }
        Outline(painter, button, Bad, MathF.Max(1f, context.Px(1f)));
        painter.DrawLabel(type.Heading, label.AsSpan(), new UiVec2(button.X + context.Px(12f), UiRowStyle.CapsCenterY(type.Heading, size, button)), size,
            confirming ? Bgra32.FromRgb(20, 16, 10) : Text, 0.1f);
        // The rect is recorded in screen space exactly as drawn, and the list is rebuilt every
        // frame by DrawScoreboard.
        _removeButtons.Add((entity, button.X, button.Y, button.Width, button.Height));
    }
}
