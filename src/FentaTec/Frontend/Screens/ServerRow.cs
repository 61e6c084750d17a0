/*
 * Draws one server-list entry from a ServerLine, plus a pulsing placeholder row shown in its
 * place. ServerRow keeps the line it was built with and reads its flags (Selected, Saved, Locked,
 * Unjoinable, Reason, ReasonIsFailure, Wide, Compact) at draw time, so a change shows on the next
 * draw. OnDraw paints the background, hover, selection, focus ring and divider. It then hands off
 * to DrawCompact, or places the star, name, badge, map, players and ping at the x positions
 * ServerColumns.Lay returns. Fit shortens any text that would overflow its room. ServerRowSkeleton
 * paints grey blocks at the same heights and column places, with a brightness wave sweeping across
 * them.
 */
using System.Globalization;
using FentaTec.Core.Graphics;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;
using FentaTec.UI.Widgets;

namespace FentaTec.Frontend.Screens;

/// <summary>
/// One row of the server list: the saved star, the name with its subtitle or warning, the game-mode
/// badge in the mode's own colour (<see cref="ModeLook"/>), the map, the player count and the ping.
/// Narrow windows get a condensed form instead.
/// </summary>
internal sealed class ServerRow(UiTheme theme, ServerLine line) : Control(theme)
{
  public bool Selected { get; set; }

  public bool Saved { get; set; }

  /// <summary>
  /// Adds a lock icon after the name, and the name's fitted width shrinks to make room for it.
  /// </summary>
  public bool Locked { get; set; }

  /// <summary>
  /// Turns the text colours produced by the ink function in OnDraw to the secondary text colour and
  /// dims the signal bars. In the compact form it also lets Reason replace the detail line.
  /// </summary>
  public bool Unjoinable { get; set; }

  /// <summary>
  /// Whether <see cref="Reason"/> is a failure rather than a warning, which draws it in the danger
  /// colour with a close mark; otherwise the mark keeps the warning colour.
  /// </summary>
  public bool ReasonIsFailure { get; set; }

  /// <summary>
  /// Empty means no caption. In the wide form any non-empty reason replaces the subtitle. The
  /// compact form shows it only when the server is unjoinable or full.
  /// </summary>
  public string Reason { get; set; } = string.Empty;

  /// <summary>
  /// Passed to the column layout. It must agree with the header over the same rows so the cells stay
  /// under their labels.
  /// </summary>
  public bool Wide { get; set; } = true;

  /// <summary>
  /// The condensed form used when the window is narrow. The columns fold into one block so the join
  /// control keeps its room.
  /// </summary>
  public bool Compact { get; set; }

  private readonly ServerLine _line = line;

  /// <summary>
  /// The row's second line: the server's kind and, when it differs, its region.
  /// </summary>
  private readonly string _under = DescribeSecond(line);

  /// <summary>
  /// The height depends only on Compact: 60 or 72 logical pixels, scaled by Px. ServerRowSkeleton
  /// uses the same numbers, so placeholders occupy the rows' exact space.
  /// </summary>
  protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) =>
    new(available.X, context.Px(Compact ? 60f : 72f));

  protected override void OnDraw(UiPainter painter)
  {
    LayoutContext context = painter.Context;
    float appear = Visual.Appear;
    // The stronger of the focus animation and hover. Hovering gives the full highlight at once,
    // while focus fades in with its animation value.
    float lift = MathF.Max(Visual.Focus, IsPointerOver ? 1f : 0f);
    UiRect bounds = Bounds;
    float middle = bounds.Y + bounds.Height / 2f;

    // Applies the row's appear fade to a colour, and swaps in the secondary text colour when
    // Unjoinable. The wide-form helpers take this function, so one flag greys all their cells.
    Func<Bgra32, Bgra32> ink = colour => UiPalette.Fade(Unjoinable ? Theme.TextSecondary : colour, appear);

    if (Selected)
    {
      painter.FillRect(bounds, UiPalette.AccentAt(0.13f * appear), UiBlend.Alpha);
      painter.StrokeRect(bounds, context.Px(1f), UiPalette.AccentAt(0.45f * appear));
      // A 4 px accent strip on the left edge; the compact form indents its text by 4 px when
      // selected to clear it.
      painter.FillRect(new UiRect(bounds.X, bounds.Y, context.Px(4f), bounds.Height),
        UiPalette.Fade(Theme.Accent, appear), UiBlend.Alpha);
    }
    else if (lift > 0.001f)
    {
      painter.FillRect(bounds, UiPalette.White(0.07f * lift * appear), UiBlend.Alpha);
    }

    // The focus ring outlines the whole row.
    if (Visual.Focus > 0.001f)
    {
      painter.StrokeRect(bounds, context.Px(2f), UiPalette.Fade(Theme.AccentHover, Visual.Focus * appear));
    }

    // A one-pixel divider along the bottom edge, drawn in both forms before any content.
    painter.FillRect(new UiRect(bounds.X, bounds.Bottom - context.Px(1f), bounds.Width, context.Px(1f)),
      UiPalette.White(0.07f * appear), UiBlend.Alpha);

    if (Compact)
    {
      // Returns early, so the column layout below is never computed for compact rows.
      DrawCompact(painter);
      return;
    }

    ServerColumnPlaces places = ServerColumns.Lay(context, bounds, Wide);

    // The star cell is taken as 32 px wide, and this centres the icon in it.
    UiVec2 starCentre = new(places.Star + context.Px(32f) / 2f, middle);
    if (Saved)
    {
      FillStar(painter, starCentre, context.Px(18f), UiPalette.Fade(Theme.Accent, appear));
    }
    else
    {
      KitIcons.Draw(painter, KitIcon.StarHollow, starCentre, context.Px(18f), UiPalette.Fade(Theme.TextMuted, appear));
    }

    DrawName(painter, places.Name, places.NameWidth, ink);
    DrawBadge(painter, places.Mode, middle, UiPalette.Fade(ModeLook.Colour(_line.ModeId), appear));

    float body = context.Px(17f);
    painter.DrawText(Theme.Body, Fit(_line.Map, Theme.Body, body, places.MapWidth),
      new UiVec2(places.Map, UiRowStyle.CenterY(Theme.Body, body, bounds)), body, ink(Theme.Text));

    DrawPlayers(painter, places.Players, middle, ink);
    DrawPing(painter, places.PingRight, middle, ink);
  }

  private static void FillStar(UiPainter painter, UiVec2 centre, float size, Bgra32 colour)
  {
    float outer = size * 0.5f;
    // Ten points alternate between the outer radius (even i) and 40% of it (odd i), stepping 36
    // degrees from -π/2. For example, i = 0 gives a sine of -1 and the tip at (centre.X, centre.Y
    // - outer).
    Span<UiVec2> points = stackalloc UiVec2[10];
    for (int i = 0; i < 10; i++)
    {
      float radius = i % 2 == 0 ? outer : outer * 0.4f;
      (float sine, float cosine) = MathF.SinCos(i * MathF.PI / 5f - MathF.PI / 2f);
      points[i] = new UiVec2(centre.X + cosine * radius, centre.Y + sine * radius);
    }

    for (int i = 0; i < 10; i++)
    {
      // A fan of ten triangles from the centre fills the star; the modulo joins the last point
      // back to the first.
      painter.FillTriangle(centre, points[i], points[(i + 1) % 10], colour);
    }
  }

  /// <summary>
  /// The condensed block: the name with its lock and star over either the mode, map and count or the
  /// reason the server can't be joined, with the ping and signal bars on the right.
  /// </summary>
  private void DrawCompact(UiPainter painter)
  {
    LayoutContext context = painter.Context;
    float appear = Visual.Appear;
    UiRect bounds = Bounds;
    float pad = context.Px(12f);
    float right = bounds.Right - pad;

    // A chevron at the row's right edge.
    painter.DrawChevron(new UiVec2(right - context.Px(4f), bounds.Center.Y), context.Px(10f), UiDirection.Right,
      context.Px(2f), UiPalette.Fade(Theme.TextSecondary, appear));
    // The compact layout runs right to left: 22 px is kept for the chevron, then the ping and the
    // bars each move right further left by their own width.
    right -= context.Px(22f);

    float mono = context.Px(15f);
    // A missing ping shows a dash; unlike DrawPing, no " ms" suffix is added here.
    string ping = _line.Ping?.ToString(CultureInfo.InvariantCulture) ?? "—";
    float pingWidth = Theme.Mono.MeasureWidth(ping, mono);
    painter.DrawText(Theme.Mono, ping, new UiVec2(right - pingWidth, UiRowStyle.CenterY(Theme.Mono, mono, bounds)),
      mono, UiPalette.Fade(Unjoinable ? Theme.TextMuted : Theme.Text, appear));
    right -= pingWidth + context.Px(8f);

    // The four signal bars, dimmed while the server cannot be joined.
    float[] barHeights = [4f, 7f, 10f, 14f];
    Bgra32 lit = Unjoinable ? Theme.TextSecondary : Theme.Text;
    // Four 3 px bars at a 5 px pitch span 3 × 5 + 3 = 18 px, so barLeft is the first bar's left
    // edge.
    float barLeft = right - context.Px(18f);
    for (int i = 0; i < barHeights.Length; i++)
    {
      float height = context.Px(barHeights[i]);
      // Every bar's bottom sits 7 px below the centre. Bars counts lit bars from the shortest:
      // with Bars = 2 the first two are lit, ≤ 0 lights none and ≥ 4 lights all.
      painter.FillRect(new UiRect(barLeft + i * context.Px(5f), bounds.Center.Y + context.Px(7f) - height,
        context.Px(3f), height), UiPalette.Fade(i < _line.Bars ? lit : UiPalette.White(0.18f), appear), UiBlend.Alpha);
    }

    right = barLeft - context.Px(12f);

    float left = bounds.X + pad + (Selected ? context.Px(4f) : 0f);
    float titleSize = context.Px(17f);
    float detailSize = context.Px(14f);
    float gap = context.Px(2f);
    float block = Theme.BodyStrong.LineHeight(titleSize) + gap + Theme.Body.LineHeight(detailSize);
    // Centres the two-line block of title and detail vertically in the row.
    float top = bounds.Y + (bounds.Height - block) / 2f;

    // The title gives up 22 px for each icon drawn after it, so the lock and star fit before the
    // bars.
    float iconSize = (Locked ? context.Px(22f) : 0f) + (Saved ? context.Px(22f) : 0f);
    string title = Fit(_line.Name, Theme.BodyStrong, titleSize, right - left - iconSize);
    painter.DrawText(Theme.BodyStrong, title, new UiVec2(left, top), titleSize,
      UiPalette.Fade(Unjoinable ? Theme.TextSecondary : Theme.Text, appear));

    // The icons follow the measured, possibly shortened title rather than a fixed column.
    float trailing = left + Theme.BodyStrong.MeasureWidth(title, titleSize) + context.Px(10f);
    float iconMid = top + Theme.BodyStrong.LineHeight(titleSize) / 2f;
    if (Locked)
    {
      KitIcons.Draw(painter, KitIcon.Assets, new UiVec2(trailing + context.Px(6f), iconMid), context.Px(14f),
        UiPalette.Fade(Theme.TextSecondary, appear));
      trailing += context.Px(22f);
    }

    if (Saved)
    {
      FillStar(painter, new UiVec2(trailing + context.Px(7f), iconMid), context.Px(15f),
        UiPalette.Fade(Theme.Accent, appear));
    }

    float detailTop = top + Theme.BodyStrong.LineHeight(titleSize) + gap;
    // A reason alone is not enough here; the server must also be unjoinable or full, or the mode,
    // map and count line is shown.
    if (Reason.Length > 0 && (Unjoinable || _line.Full))
    {
      Bgra32 warn = UiPalette.Fade(ReasonIsFailure ? Theme.Danger : Theme.Warning, appear);
      float mark = context.Px(14f);
      UiRect markRect = new(left, detailTop, right - left, Theme.Body.LineHeight(detailSize));
      KitIcons.Draw(painter, ReasonIsFailure ? KitIcon.Close : KitIcon.AlertTriangle,
        new UiVec2(left + context.Px(8f), markRect.Center.Y), context.Px(14f), warn);
      painter.DrawLabel(Theme.Heading, Fit(Reason, Theme.Heading, mark, markRect.Width - context.Px(22f)),
        new UiVec2(left + context.Px(22f), UiRowStyle.CapsCenterY(Theme.Heading, mark, markRect)), mark, warn,
        letterSpacing: 0.08f);
    }
    else
    {
      // Invariant formatting keeps the player counts free of culture-specific digits or
      // separators.
      string inline = FormattableString.Invariant(
        $"{ModeLook.Code(_line.ModeId)} · {_line.Map} · {_line.Players}/{_line.MaxPlayers}");
      painter.DrawText(Theme.Body, Fit(inline, Theme.Body, detailSize, right - left), new UiVec2(left, detailTop),
        detailSize, UiPalette.Fade(Theme.TextSecondary, appear));
    }
  }

  private void DrawBadge(UiPainter painter, float x, float mid, Bgra32 colour)
  {
    LayoutContext context = painter.Context;
    float size = context.Px(13f);
    string code = ModeLook.Code(_line.ModeId);
    // The badge is the label's tracked width plus 8 px of padding on each side, and 24 px tall,
    // centred on mid.
    float width = UiPainter.MeasureLabel(Theme.Heading, code, size, 0.08f) + context.Px(16f);
    UiRect badge = new(x, mid - context.Px(12f), width, context.Px(24f));
    // A fixed dark fill whose alpha of 89 scales with Appear; for example, Appear 0.5 gives alpha
    // 44.
    painter.FillRect(badge, Bgra32.FromRgba(10, 12, 13, (byte)(89f * Visual.Appear)), UiBlend.Alpha);
    painter.StrokeRect(badge, context.Px(1f), colour);
    painter.DrawLabel(Theme.Heading, code, new UiVec2(badge.X + context.Px(8f), UiRowStyle.CapsCenterY(Theme.Heading, size, badge)),
      size, colour, letterSpacing: 0.08f);
  }

  private void DrawName(UiPainter painter, float x, float room, Func<Bgra32, Bgra32> ink)
  {
    LayoutContext context = painter.Context;
    UiRect bounds = Bounds;
    float appear = Visual.Appear;
    float titleSize = context.Px(18f);
    float detailSize = context.Px(15f);
    float gap = context.Px(3f);
    float block = Theme.BodyStrong.LineHeight(titleSize) + gap + Theme.Body.LineHeight(detailSize);
    float top = bounds.Y + (bounds.Height - block) / 2f;

    // The lock sits after the name, so the name gives up room for it.
    float iconSize = Locked ? context.Px(24f) : 0f;
    // The name's room shrinks by 24 px when locked, so the lock drawn after it stays inside the
    // column.
    string title = Fit(_line.Name, Theme.BodyStrong, titleSize, room - iconSize);
    painter.DrawText(Theme.BodyStrong, title, new UiVec2(x, top), titleSize, ink(Theme.Text));

    if (Locked)
    {
      // The lock's centre is 8 px past an 8 px gap after the drawn title, so the 16 px icon starts
      // right at the gap's end.
      float after = x + Theme.BodyStrong.MeasureWidth(title, titleSize) + context.Px(8f);
      KitIcons.Draw(painter, KitIcon.Assets, new UiVec2(after + context.Px(8f),
        top + Theme.BodyStrong.LineHeight(titleSize) / 2f), context.Px(16f), ink(Theme.TextSecondary));
    }

    float underTop = top + Theme.BodyStrong.LineHeight(titleSize) + gap;
    if (Reason.Length == 0)
    {
      painter.DrawText(Theme.Body, Fit(_under, Theme.Body, detailSize, room),
        new UiVec2(x, underTop), detailSize, UiPalette.Fade(Theme.TextSecondary, appear));
      return;
    }

    // A warning caption takes the subtitle's line: a mark and the reason beside it.
    Bgra32 warning = UiPalette.Fade(ReasonIsFailure ? Theme.Danger : Theme.Warning, appear);
    float caption = context.Px(14f);
    UiRect notice = new(x, underTop, room, Theme.Body.LineHeight(detailSize));
    // The mark follows this order: a close mark for failures, a stop mark for full servers, and an
    // alert triangle otherwise.
    KitIcons.Draw(painter, ReasonIsFailure ? KitIcon.Close : _line.Full ? KitIcon.Stop : KitIcon.AlertTriangle,
      new UiVec2(x + context.Px(8f), notice.Center.Y), context.Px(14f), warning);
    painter.DrawLabel(Theme.Heading, Fit(Reason, Theme.Heading, caption, notice.Width - context.Px(22f)), new UiVec2(
      x + context.Px(22f), UiRowStyle.CapsCenterY(Theme.Heading, caption, notice)), caption, warning, letterSpacing: 0.08f);
  }

  private void DrawPlayers(UiPainter painter, float x, float mid, Func<Bgra32, Bgra32> ink)
  {
    LayoutContext context = painter.Context;
    float count = context.Px(15f);
    float barHeight = context.Px(6f);
    float caption = context.Px(6f);
    float block = Theme.Mono.LineHeight(count) + caption + barHeight;
    // The block is the count's line height plus a 6 px gap plus the 6 px bar, centred on mid.
    float blockTop = mid - block / 2f;

    string label = FormattableString.Invariant($"{_line.Players} / {_line.MaxPlayers}");
    painter.DrawText(Theme.Mono, label, new UiVec2(x, blockTop), count,
      _line.Full ? UiPalette.Fade(Theme.Warning, Visual.Appear) : ink(Theme.Text));

    // One segment per slot, capped at 16 and at least 1. Filled is the rounded-up share: 5 of 12
    // fills 5, 5 of 32 fills ceil(2.5) = 3. Zero max fills none, and players above max clamp to
    // all segments.
    int segments = Math.Clamp(_line.MaxPlayers, 1, 16);
    int filled = _line.MaxPlayers <= 0
      ? 0 : Math.Clamp((int)MathF.Ceiling((float)(_line.Players * segments) / _line.MaxPlayers), 0, segments);
    float gap = context.Px(2f);
    // The bar is 114 px in total; with 16 segments each is (114 - 15 × 2) / 16 = 5.25 px wide.
    float wide = (context.Px(114f) - gap * (segments - 1)) / segments;
    float barTop = blockTop + Theme.Mono.LineHeight(count) + caption;
    for (int i = 0; i < segments; i++)
    {
      painter.FillRect(new UiRect(x + i * (wide + gap), barTop, wide, barHeight),
        i < filled ? ink(Theme.Text) : UiPalette.White(0.16f * Visual.Appear), UiBlend.Alpha);
    }
  }

  private void DrawPing(UiPainter painter, float right, float mid, Func<Bgra32, Bgra32> ink)
  {
    LayoutContext context = painter.Context;
    float mono = context.Px(15f);
    string ping = _line.Ping is { } millis
      ? FormattableString.Invariant($"{millis} ms") : "—";
    // The danger colour is used only when there is no ping and the reason is a failure; otherwise
    // the reading follows ink.
    Bgra32 pingInk = _line.Ping is null && ReasonIsFailure
      ? UiPalette.Fade(Theme.Danger, Visual.Appear) : ink(Theme.Text);

    float pingWidth = Theme.Mono.MeasureWidth(ping, mono);
    float pingLeft = right - pingWidth;
    painter.DrawText(Theme.Mono, ping, new UiVec2(pingLeft, UiRowStyle.CenterY(Theme.Mono, mono, Bounds)), mono, pingInk);

    // Four signal bars of rising height to the left of the reading.
    float[] barHeights = [4f, 7f, 10f, 13f];
    // Four 3 px bars plus three 2 px gaps give 18 px, placed 8 px left of the ping text.
    float barsWidth = context.Px(barHeights.Length * 3f + (barHeights.Length - 1) * 2f);
    float left = pingLeft - context.Px(8f) - barsWidth;
    for (int i = 0; i < barHeights.Length; i++)
    {
      float height = context.Px(barHeights[i]);
      painter.FillRect(new UiRect(left, mid + context.Px(6.5f) - height, context.Px(3f), height),
        i < _line.Bars ? ink(Theme.Text) : UiPalette.White(0.18f * Visual.Appear), UiBlend.Alpha);
      left += context.Px(5f);
    }
  }

  /// <summary>
  /// Cuts a run down to the room it has, ending it with an ellipsis.
  /// </summary>
  internal static string Fit(string text, UiFont font, float size, float width)
  {
    // A non-positive width, or text that already fits, returns the text unchanged.
    if (width <= 0f || font.MeasureWidth(text, size) <= width)
    {
      return text;
    }

    // Tries prefixes one character shorter each time, down to two characters, trimming trailing
    // spaces before the ellipsis. The first that fits is the longest one, and if none fits a lone
    // ellipsis is returned.
    for (int end = text.Length - 1; end > 1; end--)
    {
      string clip = string.Concat(text.AsSpan(0, end).TrimEnd(), "…");
      if (font.MeasureWidth(clip, size) <= width)
      {
        return clip;
      }
    }

    return "…";
  }

  private static string DescribeSecond(ServerLine line)
  {
    // Any Kind longer than one character other than "LAN" keeps its first character and lowercases
    // the rest; for example, "OFFICIAL" becomes "Official".
    string kind = line.Kind.Length > 1 && line.Kind != "LAN"
      ? line.Kind[..1] + line.Kind[1..].ToLowerInvariant() : line.Kind;
    // The region is added after a middle dot unless it is empty or equals the raw Kind.
    return line.Region.Length > 0 && line.Region != line.Kind ? kind + " · " + line.Region : kind;
  }
}

internal sealed class ServerRowSkeleton(int index, int count) : UiElement
{
  public bool Compact { get; set; }

  private readonly int _index = index;

  /// <summary>
  /// Kept at least 1 so the fade in OnDraw never divides by zero.
  /// </summary>
  private readonly int _count = Math.Max(1, count);

  /// <summary>
  /// Seconds accumulated by OnUpdate; they drive the pulse phase.
  /// </summary>
  private float _time;

  protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) =>
    new(available.X, context.Px(Compact ? 60f : 72f));

  protected override void OnUpdate(float elapsedSeconds) => _time += elapsedSeconds;

  protected override void OnDraw(UiPainter painter)
  {
    LayoutContext context = painter.Context;
    UiRect bounds = Bounds;
    float middle = bounds.Y + bounds.Height / 2f;
    // Rows further down fade: index 0 gives 1, and index 2 of 4 gives 1 - 0.75 × 2 / 4 = 0.625,
    // approaching 0.25 near the end.
    float localised = 1f - 0.75f * _index / _count;

    void Block(float x, float y, float width, float height)
    {
      // Phase is the block centre's fraction across the row. Subtracting it from time makes the
      // bright crest travel rightwards, and each row's index offsets it by 0.06 of a cycle.
      float phase = (x + width / 2f - bounds.X) / MathF.Max(1f, bounds.Width);
      float pulse = 0.5f + 0.5f * MathF.Sin(2f * MathF.PI * (_time * 0.55f - phase - _index * 0.06f));
      // The pulse runs from 0 to 1 and is squared, so alpha moves from 0.05 to 0.12, times the row
      // fade.
      painter.FillRect(new UiRect(x, y, width, height), UiPalette.White((0.05f + 0.07f * pulse * pulse) * localised),
        UiBlend.Alpha);
    }

    painter.FillRect(new UiRect(bounds.X, bounds.Bottom - context.Px(1f), bounds.Width, context.Px(1f)),
      UiPalette.White(0.05f * localised), UiBlend.Alpha);

    // Always the wide column layout, whatever the header uses.
    ServerColumnPlaces places = ServerColumns.Lay(context, bounds, true);

    if (Compact)
    {
      float left = bounds.X + context.Px(12f);
      // Widths vary by row through (index × 7 mod 5) / 4; for example, index 1 gives 2 / 4, so the
      // width is 0.3 + 0.09 = 0.39 of the row.
      float width = bounds.Width * 0.3f + bounds.Width * 0.18f * ((_index * 7 % 5) / 4f);
      Block(left, middle - context.Px(14f), width, context.Px(13f));
      Block(left, middle + context.Px(5f), context.Px(150f), context.Px(9f));
      Block(bounds.Right - context.Px(90f), middle - context.Px(6f), context.Px(50f), context.Px(12f));
      return;
    }

    // The same per-row variation scales the name placeholder between 34% and 56% of the name
    // column.
    float nameWidth = places.NameWidth * (0.34f + 0.22f * ((_index * 7 % 5) / 4f));
    Block(places.Name, middle - context.Px(15f), nameWidth, context.Px(14f));
    Block(places.Name, middle + context.Px(7f), context.Px(96f), context.Px(8f));
    Block(places.Mode, middle - context.Px(12f), context.Px(52f), context.Px(24f));
    Block(places.Map, middle - context.Px(6f), MathF.Min(places.MapWidth, context.Px(120f)), context.Px(12f));
    Block(places.Players, middle - context.Px(14f), context.Px(48f), context.Px(10f));
    Block(places.Players, middle + context.Px(5f), context.Px(114f), context.Px(6f));
    Block(places.PingRight - context.Px(64f), middle - context.Px(6f), context.Px(64f), context.Px(12f));
  }
}
