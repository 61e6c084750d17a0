using System.Collections.Concurrent;
using FentaTec.UI.Animation;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;

namespace FentaTec.UI.Widgets;

/// <summary>The dark-glass control register's shared measures and frame, so every row widget
/// measures and draws consistently: a fixed row height and side inset, and the hairline frame every
/// state shares (quiet glass at rest, a lifted wash when focused; the original's focus border and
/// edge wash, translated down).</summary>
public static class UiRowStyle
{
    /// <summary>One control row's height: large and forgiving.</summary>
    public const float Height = 46f;

    /// <summary>The caption and control column inset from the row's sides.</summary>
    public const float Inset = 10f;

    /// <summary>The gap between the caption and the control column.</summary>
    public const float Gap = 16f;

    /// <summary>The row's combined highlight 0..1: the focus glide or the pointer entry, whichever
    /// is stronger, so the hairline and caption respond to either.</summary>
    public static float Highlight(Control control)
    {
        ArgumentNullException.ThrowIfNull(control);
        // Pointer hover counts as full highlight at once, while focus follows its animated value.
        // The stronger of the two wins, so leaving with the pointer drops straight to the focus
        // level.
        return MathF.Max(control.Visual.Focus, control.IsPointerOver ? 1f : 0f);
    }

    /// <summary>A row's measure under this theme: at least the theme's row height, and tall enough
    /// for the caption's two lines when the hint shows.</summary>
    public static UiVec2 Measure(Control control, LayoutContext context, UiVec2 available)
    {
        ArgumentNullException.ThrowIfNull(control);
        ArgumentNullException.ThrowIfNull(context);
        var theme = control.Theme;
        float captionSize = context.Px(theme.BodyTextSize);
        // The 12 units are padding around a caption-only row.
        float content = theme.Body.LineHeight(captionSize) + context.Px(12f);
        if (ShowsHint(control))
        {
            float hintSize = context.Px(HintSize(theme));
            content += context.Px(3f) + theme.Body.LineHeight(hintSize);
        }
        // The width is always what the parent offers, and the height never drops below the theme's
        // row height. Showing the hint can make the row grow.
        return new UiVec2(available.X, MathF.Max(context.Px(theme.RowHeight), content));
    }

    /// <summary>
    /// Fills a row's frame and paints its caption: none at rest, a faint wash and brighter caption
    /// copy when focused or pointed at, the disabled tone for disabled controls.
    /// The caption is clipped before the row's control column, or to its full width when the
    /// control sits elsewhere (a menu row's control is a badge at the far right).
    /// </summary>
    /// <remarks>The reach is animated: the wash and caption glide on the focus <see cref="Tween"/>,
    /// so focus leaves the layout untouched and fades back out when it moves on.</remarks>
    public static void DrawFrame(UiPainter painter, Control control, string caption, float highlight,
        float controlLeft = float.PositiveInfinity)
    {
        ArgumentNullException.ThrowIfNull(painter);
        ArgumentNullException.ThrowIfNull(control);
        var theme = control.Theme;
        float appear = control.Visual.Appear;
        var bounds = control.Bounds;
        if (theme.RowDividers)
        {
            float line = painter.Context.Px(1f);
            // The divider is drawn before any wash, so the focus fill lies over it.
            painter.FillRect(new UiRect(bounds.X, bounds.Bottom - line, bounds.Width, line),
                UiPalette.White((theme.Large ? 0.07f : 0.05f) * appear), UiBlend.AlphaBlend);
        }
        // Near-zero highlights skip the fill entirely instead of drawing an invisible wash every
        // frame.
        if (highlight > 0.001f)
        {
            painter.FillRect(bounds, theme.Large
                ? UiPalette.White(0.07f * highlight * appear)
                : UiPalette.Fade(theme.FocusFill, highlight * appear), UiBlend.AlphaBlend);
        }
        // The ring follows focus only, not pointer hover, so in the large register hovering washes
        // the row but never outlines it.
        if (theme.Large && control.Visual.Focus > 0.001f)
        {
            painter.StrokeRect(bounds, painter.Context.Px(2f),
                UiPalette.Fade(theme.AccentHover, control.Visual.Focus * appear), UiBlend.AlphaBlend);
        }
        // With an empty caption only the frame is drawn, and the hint is skipped as well.
        if (caption.Length == 0) return;
        float captionSize = painter.Context.Px(theme.BodyTextSize);
        var color = !control.IsEnabled ? theme.TextDisabled
            : Interpolate.Lerp(theme.TextLabel, theme.TextBright, highlight);
        float textLeft = bounds.X + painter.Context.Px(theme.RowInset);
        // By default controlLeft is infinity, so only the right inset limits the caption.
        // Otherwise it stops one Gap short of the control.
        float textRight = MathF.Min(bounds.Right - painter.Context.Px(theme.RowInset),
            controlLeft - painter.Context.Px(Gap));
        float textWidth = textRight - textLeft;
        var font = theme.Large ? theme.BodyStrong : theme.Body;
        // Sentence case is applied before fitting, so the text is measured in its final form.
        if (theme.Large) caption = SentenceCase(caption);
        caption = TextFit.ToWidth(font, caption, captionSize, textWidth);
        if (!ShowsHint(control))
        {
            // With one line, the caption's line height is centred in the row.
            float baseline = bounds.Y + (bounds.Height - font.LineHeight(captionSize)) * 0.5f;
            painter.DrawText(font, caption, new UiVec2(textLeft, baseline), captionSize,
                UiPalette.Fade(color, appear));
            return;
        }
        float hintSize = painter.Context.Px(HintSize(theme));
        float gap = painter.Context.Px(3f);
        float block = theme.Body.LineHeight(captionSize) + gap + theme.Body.LineHeight(hintSize);
        // The caption and hint are centred together as one block inside the row.
        float top = bounds.Y + (bounds.Height - block) * 0.5f;
        painter.DrawText(font, caption, new UiVec2(textLeft, top), captionSize,
            UiPalette.Fade(color, appear));
        var hint = TextFit.ToWidth(theme.Body, control.Hint, hintSize, textWidth);
        painter.DrawText(theme.Body, hint, new UiVec2(textLeft, top + theme.Body.LineHeight(captionSize) + gap),
            hintSize, UiPalette.Fade(theme.Large ? theme.TextSecondary : theme.TextMuted, appear));
    }

    // The hint sits just under the caption size.
    private static float HintSize(UiTheme theme)
    {
        // For example, 17 * 0.89 = 15.13 units.
        return theme.BodyTextSize * 0.89f;
    }

    /// <summary>
    /// Converted captions are cached by exact text and never evicted, so this suits the fixed set
    /// of menu captions.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Sentences = new(StringComparer.Ordinal);

    /// <summary>Exact acronym words stay caps while their neighbours become sentence case.</summary>
    public static string SentenceCase(string caption)
    {
        ArgumentNullException.ThrowIfNull(caption);
        // Single characters and single words are returned unchanged, without using the cache.
        if (caption.Length < 2 ||
            caption.IndexOf(' ', StringComparison.Ordinal) < 0 &&
            caption.IndexOf('-', StringComparison.Ordinal) < 0) return caption;
        return Sentences.GetOrAdd(caption, static text =>
        {
            var characters = text.ToCharArray();
            bool start = true, protectNext = false;
            // The loop runs one step past the end so the last word is processed too. Words are
            // split at spaces and hyphens.
            for (int i = 0, word = 0; i <= characters.Length; i++)
            {
                if (i < characters.Length && characters[i] is not (' ' or '-')) continue;
                int length = i - word;
                if (length > 0)
                {
                    // This flag holds for a word with one capital followed only by lowercase
                    // letters, such as "View".
                    bool acronym = char.IsUpper(characters[word]);
                    for (int j = word + 1; acronym && j < i; j++) acronym = char.IsLower(characters[j]);
                    // Such a word is lowercased unless it starts the caption, is a single letter,
                    // or follows a word that protects it. "Field Of View" becomes "Field of view".
                    if (acronym && !start && !protectNext && length > 1)
                        characters[word] = char.ToLowerInvariant(characters[word]);
                    // A later word that starts upper-case and is not in that pattern, such as
                    // "HUD", protects the word after it. "Show HUD Colors" is therefore left
                    // unchanged.
                    protectNext = !acronym && length > 1 && char.IsUpper(characters[word]) && !start;
                    start = false;
                }
                word = i + 1;
            }
            return new string(characters);
        });
    }

    /// <summary>Whether the row's hint presents under its theme and pointer state.</summary>
    public static bool ShowsHint(Control control)
    {
        ArgumentNullException.ThrowIfNull(control);
        // An empty hint never shows. In Focused mode the hint appears once focus passes halfway or
        // the pointer is over the row, so the row height can change on hover.
        return control.Hint.Length > 0 && (control.Theme.RowHints switch
        {
            UiRowHints.Always => true,
            UiRowHints.Focused => control.Visual.Focus > 0.5f || control.IsPointerOver,
            _ => false,
        });
    }

    /// <summary>The top edge that centers a font's line height in a box.</summary>
    public static float CenterY(UiFont font, float sizePx, UiRect box)
    {
        ArgumentNullException.ThrowIfNull(font);
        return box.Y + (box.Height - font.LineHeight(sizePx)) * 0.5f;
    }

    /// <summary>The top edge that centers a font's cap height in a box: display faces carry large
    /// line gaps whose glyph ink would otherwise ride above a line-height center. Small settings
    /// labels settle half a pixel high at this center, which is their metric of choice.</summary>
    public static float CapsCenterY(UiFont font, float sizePx, UiRect box)
    {
        ArgumentNullException.ThrowIfNull(font);
        // Cap height is taken as 70% of the size, not read from the font.
        float caps = sizePx * 0.7f;
        // The cap band's middle is put at the box's middle, and the ascent is subtracted to get
        // the line's top. A 46 px box at 14 px size puts the cap band's bottom at 27.9 px.
        return box.Y + (box.Height + caps) * 0.5f - font.Ascent(sizePx);
    }
}
