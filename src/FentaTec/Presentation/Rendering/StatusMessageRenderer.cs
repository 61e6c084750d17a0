using FentaTec.Game.World;
using FentaTec.Rendering;
using FentaTec.UI;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;
using FentaTec.UI.Widgets;
using FentaTec.Presentation.Text;
using FentaTec.UI.Kit;

namespace FentaTec.Presentation.Rendering;
#pragma warning restore IDE0130

/// <summary>Draws native mission transmission and cutscene subtitle state.</summary>
public sealed class StatusMessageRenderer : IDisposable
{
    // Frames over which a message slides and fades in.
    private const float OpenTicks = 9f;
    private const int ExitFrames = 12;

    /// <summary>
    /// Equality on text plus occurrence is what ties a message across frames; the display state
    /// itself is not part of the identity.
    /// </summary>
    private readonly record struct FeedKey(string Text, int Occurrence) : IEquatable<FeedKey>
    {
        public string Text { get; init; } = Text;
        public int Occurrence { get; init; } = Occurrence;
    }

    private readonly record struct FeedItem(FeedKey Key, StatusMessageDisplay Message, int Order) : IEquatable<FeedItem>
    {
        public FeedKey Key { get; init; } = Key;
        public StatusMessageDisplay Message { get; init; } = Message;
        /// <summary>Current visual order; retiring entries retain theirs so the stack does not jump.</summary>
        public int Order { get; init; } = Order;
    }

    /// <summary>
    /// Order is copied from the last live position so a retiring entry keeps its place when the
    /// stack is sorted.
    /// </summary>
    private readonly record struct RetiringMessage(StatusMessageDisplay Message, int FramesRemaining, int Order) : IEquatable<RetiringMessage>
    {
        public StatusMessageDisplay Message { get; init; } = Message;
        public int FramesRemaining { get; init; } = FramesRemaining;
        public int Order { get; init; } = Order;
    }

    private const string LogCategory = "Messages";
    private readonly IGraphicsDevice _device;
    private readonly IFentaTecLogger _logger;
    // One member per role so the typography changes in one place. The two roles
    // are the message body and the small-caps system label.
    private UiFont? _body;
    private UiFont? _label;
    private bool _disposed;
    private readonly Dictionary<FeedKey, RetiringMessage> _retiring = [];
    private List<FeedItem> _previousFeed = [];

    /// <summary>Initializes message drawing resources.</summary>
    /// <param name="device">Graphics device used to load the font atlas.</param>
    /// <param name="logger">Diagnostics logger.</param>
    public StatusMessageRenderer(IGraphicsDevice device, IFentaTecLogger logger)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(logger);
        _device = device;
        _logger = logger;
    }

    /// <summary>Gets a value indicating whether the font resources are available for drawing.</summary>
    public bool IsReady => _body is not null;

    /// <summary>Loads the native IGI message font.</summary>
    /// <returns><see langword="true"/> when the message font loaded; otherwise, <see langword="false"/>.</returns>
    public bool Load()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Without typography the renderer stays not ready and Draw returns without drawing.
        if (!UiFontLibrary.TypographyAvailable)
        {
            _logger.Warning(LogCategory, $"No interface font at {UiFontLibrary.FontsDirectory}; messages cannot draw.");
            return false;
        }

        try
        {
            // The whole interface speaks one face now; these are its two roles.
            IgiTypography typography = UiFontLibrary.Typography(_device);
            _body = typography.Body;
            _label = typography.Heading;
            return true;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
            _logger.Warning(LogCategory, $"Could not build the message fonts: {ex.Message}");
            return false;
        }
    }

    /// <summary>Draws active messages through <c>RhiUiPainter</c>.</summary>
    /// <param name="batch">Active RHI sprite batch.</param>
    /// <param name="messages">Native message states.</param>
    /// <param name="screenWidth">Screen width in pixels.</param>
    /// <param name="screenHeight">Screen height in pixels.</param>
    /// <param name="topOffset">Extra top inset in real pixels for a view that draws under a top band, so the
    /// transmission stack clears it instead of printing on the burnt-in chrome.</param>
    public void Draw(SpriteBatch batch, IEnumerable<StatusMessageDisplay> messages, int screenWidth, int screenHeight, float topOffset = 0f)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(messages);
        UiFont? font = _body;
        // Draw is a no-op until Load has succeeded or after Dispose.
        if (font is null) return;

        // Both sizes are held at 1 or more, so the layout never sees a zero dimension.
        var layout = new LayoutContext(Math.Max(1, screenWidth), Math.Max(1, screenHeight));
        UiPainter painter = RhiPainterExtensions.Create(batch, layout);

        List<StatusMessageDisplay> subtitles;
        // Cutscene messages are split out here and never take part in the feed keys or retiring.
        List<FeedItem> currentFeed = BuildFeed(messages, out subtitles);
        BeginRetiring(currentFeed);

        // The transmission panel is laid out at full-HD design resolution and takes its physical size rather
        // than filling the screen: on a 4K window it is noticeably too large otherwise.
        float x = layout.Px(34f);
        // A negative top offset is ignored; only a positive one moves the stack down.
        float y = layout.Px(34f) + Math.Max(0f, topOffset);
        // The panel is also capped at 42% of the screen width, e.g. 537.6 px on a 1280-wide
        // window.
        float width = MathF.Min(layout.Px(520f), screenWidth * 0.42f);
        // Messages accumulate in reception order instead of replacing one toast.
        for (int i = 0; i < currentFeed.Count; i++)
        {
            FeedItem item = currentFeed[i];
            y += DrawMessage(painter, layout, font, item.Message, x, y, width, 1f) + layout.Px(16f);
        }

        // Drained keys are collected and removed only after the loop, so the dictionary being
        // enumerated is not shrunk mid-pass.
        var drained = Array.Empty<FeedKey>();
        foreach ((FeedKey key, RetiringMessage message) in _retiring.OrderBy(static entry => entry.Value.Order))
        {
            // Opacity steps down over ExitFrames draws: 12/12 on the first retiring frame, 1/12 on
            // the last, after which the entry is removed.
            float opacity = message.FramesRemaining / (float)ExitFrames;
            y += DrawMessage(painter, layout, font, message.Message, x, y, width, opacity) + layout.Px(16f);
            // The countdown is written back through a new copy because the record struct is
            // immutable.
            if (message.FramesRemaining <= 1) drained = [.. drained, key];
            else _retiring[key] = message with { FramesRemaining = message.FramesRemaining - 1 };
        }
        foreach (FeedKey key in drained) _retiring.Remove(key);

        // A cut-scene line stays grouped with its video rather than joining the transmission band's crawl.
        foreach (StatusMessageDisplay subtitle in subtitles)
        {
            DrawSubtitle(painter, layout, font, subtitle, screenWidth, screenHeight);
        }
        // Kept only after drawing, so the next frame's BeginRetiring compares against exactly what
        // was shown this frame.
        _previousFeed = currentFeed;
    }

    /// <summary>Draws one message panel at the given opacity and returns its height.</summary>
    private float DrawMessage(UiPainter painter, LayoutContext context, UiFont body, in StatusMessageDisplay message,
        float x, float y, float maxWidth, float lifecycleOpacity)
    {
        // If no heading face is available, the header row falls back to the body face.
        UiFont label = _label ?? body;

        // Ease-out cubic over the opening frames.
        float raw = Math.Clamp(message.DisplayFrame / OpenTicks, 0f, 1f);
        // Ease-out cubic: halfway through the opening (raw 0.5) the panel is already at 0.875 of
        // its final opacity and position.
        float draw = 1f - MathF.Pow(1f - raw, 3f);

        // Type size follows the same scale as the panel itself, so a 4K window is not rendered at 720p.
        float bodySize = context.Px(22f);
        float headerSize = context.Px(14f);
        float bar = context.Px(3f);
        float textX = x + context.Px(15f);
        float wrapWidth = maxWidth - (textX - x);
        string wrapped = body.WrapText(message.Text, bodySize, wrapWidth);
        // The panel height comes from the fully wrapped text, so the height stays fixed while the
        // text types out and the stack below does not shift.
        float panelHeight = body.Measure(wrapped.AsSpan(), bodySize).Y + context.Px(28f);

        // Draw a side strip and a header row, then type the message on letter by letter with a caret.
        // There is no backing panel: the text draws flat on the world.
        float slide = (1f - draw) * context.Px(22f) + (1f - lifecycleOpacity) * context.Px(18f);
        painter.PushOpacity(draw * lifecycleOpacity);
        painter.FillRect(new UiRect(x - slide, y + context.Px(2f), bar, panelHeight), Signal, UiBlend.Blend);
        UiVectors.DrawTracked(painter, label, "TRANSMISSION".AsSpan(), new UiVec2(textX - slide, y), headerSize,
            Muted, context.Px(1.8f));
        // Clamped so the slice below never runs past the text, whatever count the message state
        // reports.
        int shown = Math.Clamp(message.RevealedCharacters, 0, message.Text.Length);
        UiVec2 textAt = new(textX - slide, y + context.Px(20f));
        if (shown > 0)
        {
            // Only the typed prefix is wrapped here; the caret is placed from this wrapped string,
            // not from the full text.
            string typed = body.WrapText(message.Text[..shown], bodySize, wrapWidth);
            painter.DrawText(body, typed.AsSpan(), textAt, bodySize, Text, UiBlend.Blend);
            // The caret shows only while typing is incomplete, and only once one character is
            // visible.
            if (shown < message.Text.Length)
            {
                DrawCaret(painter, context, body, typed, textAt, bodySize);
            }
        }
        painter.PopOpacity();
        return panelHeight;
    }

    /// <summary>
    /// Builds the visible feed. Only in-mission transmissions stack; cut-scene lines draw separately
    /// (see the subtitle pass in <see cref="Draw"/>).
    /// </summary>
    private static List<FeedItem> BuildFeed(
        IEnumerable<StatusMessageDisplay> messages,
        out List<StatusMessageDisplay> subtitles)
    {
        var occurrences = new Dictionary<string, int>(StringComparer.Ordinal);
        var feed = new List<FeedItem>();
        subtitles = [];
        foreach (StatusMessageDisplay message in messages)
        {
            if (message.IsCutscene)
            {
                subtitles.Add(message);
                continue;
            }
            // Identical texts get separate keys by counting them in arrival order, e.g. two "Hold
            // position" lines become occurrences 0 and 1, so one ending retires only that copy.
            int occurrence = occurrences.GetValueOrDefault(message.Text);
            occurrences[message.Text] = occurrence + 1;
            // Order is the position among feed items only, so subtitles leave no gaps in it.
            feed.Add(new FeedItem(new FeedKey(message.Text, occurrence), message, feed.Count));
        }

        return feed;
    }

    private void BeginRetiring(IReadOnlyList<FeedItem> currentFeed)
    {
        var currentKeys = new HashSet<FeedKey>(currentFeed.Select(item => item.Key));
        foreach (FeedItem previous in _previousFeed)
        {
            if (!currentKeys.Contains(previous.Key) && !_retiring.ContainsKey(previous.Key))
            {
                // The copy is forced to DisplayFrame 9, which makes the ease-in in DrawMessage
                // finish (9 / OpenTicks = 1), and to full text, so a retiring entry fades out
                // fully typed instead of replaying its opening.
                StatusMessageDisplay display = previous.Message with
                {
                    DisplayFrame = 9,
                    RevealedCharacters = previous.Message.Text.Length
                };
                _retiring.Add(previous.Key, new RetiringMessage(display, ExitFrames, previous.Order));
            }
        }

        // A key that comes back into the feed stops retiring and is drawn as live again, so one
        // message never appears twice in the stack.
        foreach (FeedItem message in currentFeed)
        {
            _retiring.Remove(message.Key);
        }
    }

    /// <summary>Draws one cut-scene subtitle flat and page-centred (no backing panel, no caret).</summary>
    private static void DrawSubtitle(UiPainter painter, LayoutContext context, UiFont body, in StatusMessageDisplay message, int screenWidth, int screenHeight)
    {
        // Nothing is drawn until at least one character is revealed.
        if (message.RevealedCharacters <= 0) return;

        // Sits in the lower part of the screen with a dark drop shadow, so it reads over footage as well as
        // black. It wraps to a bounded width rather than spanning the screen, and each block is centred.
        float font = context.Px(27f);
        // Wrap width is the smaller of 72% of the screen and 1180 design pixels, so wide windows
        // still get short lines.
        float wrapWidth = MathF.Min(screenWidth * 0.72f, context.Px(1180f));
        string wrapped = body.WrapText(message.Text, font, wrapWidth);
        UiVec2 size = body.Measure(wrapped.AsSpan(), font);
        // Centred horizontally on the measured wrapped width, e.g. (1920 - 800) / 2 = 560.
        float x = (screenWidth - size.X) * 0.5f;
        // The block is centred on a fixed fraction of the screen height, e.g. about 934 px on a
        // 1080-high screen, minus half its own height.
        float y = screenHeight * 0.8645833f - size.Y * 0.5f;
        painter.DrawTextShadowed(body, wrapped.AsSpan(), new UiVec2(x, y), font,
            UiPalette.TextBright, Bgra32.FromRgba(0, 0, 0, 200), new UiVec2(context.Px(1.5f), context.Px(1.5f)));
    }

    private static void DrawCaret(UiPainter painter, LayoutContext context, UiFont font, string typed, UiVec2 textAt, float size)
    {
        // The caret follows the final glyph, including wrapped lines.
        int lineStart = typed.LastIndexOf('\n');
        ReadOnlySpan<char> lastLine = lineStart < 0 ? typed.AsSpan() : typed.AsSpan(lineStart + 1);
        int lines = 0;
        foreach (char character in typed)
        {
            if (character == '\n') lines++;
        }
        float caretX = textAt.X + font.MeasureWidth(lastLine, size) + context.Px(2f);
        // The caret row is the number of line breaks in the wrapped prefix times one line height.
        float caretY = textAt.Y + (lines * font.LineHeight(size));
        // A thin caret in the same accent colour as the side strip, blended over the world.
        painter.FillRect(new UiRect(caretX, caretY + context.Px(3f), context.Px(2f), size * 0.82f), Signal, UiBlend.Blend);
    }

    private static Bgra32 Signal => UiPalette.Accent;

    // The transmission window is a bare readout that draws no panel of its own; it sits directly on the world.
    private static Bgra32 Text => UiPalette.Text;
    private static Bgra32 Muted => UiPalette.TextSecondary;

    /// <summary>Releases font and sprite resources.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The fonts live in the process-wide UiFontLibrary: drop our shared references without freeing the atlases.
        _body = null;
        _label = null;
        _retiring.Clear();
        _previousFeed.Clear();
    }
}
