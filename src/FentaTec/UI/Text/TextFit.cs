namespace FentaTec.UI.Text;

/// <summary>
/// Shortens a string until it fits the space the screen gave it, so every widget that
/// draws text has a way to say "as much as fits, marked".
/// </summary>
public static class TextFit
{
  private const string Ellipsis = "…"; // single code point, unlike "..."

  /// <summary>
  /// The longest prefix of <paramref name="text"/> — rendered at <paramref name="sizePx"/>
  /// pixels tall — that is at most <paramref name="maxWidth"/> logical units wide,
  /// with "…" appended when anything was cut.
  /// </summary>
  /// <returns>
  /// <paramref name="text"/> itself when it already fits — no allocation on the common path.
  /// </returns>
  public static string ToWidth(UiFont font, string text, float sizePx, float maxWidth,
    float trackingEm = 0f)
  {
    ArgumentNullException.ThrowIfNull(font);
    ArgumentNullException.ThrowIfNull(text);

    // The whole string is measured first, so text that already fits is returned without building
    // any candidate.
    if (UiPainter.MeasureLabel(font, text, sizePx, trackingEm) <= maxWidth)
      return text;

    // Width is monotonic in length, so binary search the cut point.
    int lo = 0, hi = text.Length - 1;
    while (lo < hi)
    {
      // The midpoint rounds up so that lo = mid always moves forward and the search ends.
      int mid = (lo + hi + 1) / 2;
      float width = UiPainter.MeasureLabel(
        font, string.Concat(text.AsSpan(0, mid).TrimEnd(), Ellipsis), sizePx, trackingEm);

      if (width <= maxWidth) lo = mid;
      else hi = mid - 1;
    }

    // If no prefix fits, the lone ellipsis is tried, then the empty string.
    if (lo == 0)
      return UiPainter.MeasureLabel(font, Ellipsis, sizePx, trackingEm) <= maxWidth
        ? Ellipsis
        : string.Empty;

    return string.Concat(text.AsSpan(0, lo).TrimEnd(), Ellipsis);
  }

  /// <summary>
  /// The longest prefix of <paramref name="text"/> that fits in <paramref name="columns"/>
  /// fixed-pitch columns, with "…" appended when anything was cut.
  /// </summary>
  /// <returns>
  /// <paramref name="text"/> itself when it already fits — no allocation on the common path.
  /// </returns>
  public static string ToColumns(string text, int columns)
  {
    ArgumentNullException.ThrowIfNull(text);

    // One column goes to the ellipsis: "abcdef" in 4 columns becomes "abc…". With one column or
    // fewer, the text comes back untrimmed.
    if (columns > 1 && text.Length > columns)
      return string.Concat(text.AsSpan(0, columns - 1), Ellipsis);

    return text;
  }
}
