using FentaTec.Core.Graphics;
using FentaTec.UI.Layout;

namespace FentaTec.UI.Editor.Input;

/// <summary>The transient message overlay: a few toasts stacked over the window's
/// bottom-right corner, each fading out at the end of its seconds.</summary>
public sealed class Toasts
{
    /// <summary>How many toasts the overlay can stack at once.</summary>
    private const int MaxShown = 4;

    /// <summary>The fade-out window at the end of a toast's life, in seconds.</summary>
    private const float FadeSeconds = 0.4f;

    private readonly List<(string Message, ToastKind Kind, float Ttl)> _shown = [];

    /// <summary>How high, in pixels, the stack rests above the bottom edge.</summary>
    public float BottomInset { get; set; }

    /// <summary>The messages currently shown, oldest first.</summary>
    public IEnumerable<string> Messages => _shown.Select(static t => t.Message);

    /// <summary>Shows a toast for <paramref name="seconds"/>; an already-shown
    /// message is refreshed instead of duplicated.</summary>
    /// <param name="message">The toast text.</param>
    /// <param name="kind">The toast kind, deciding its accent colour.</param>
    /// <param name="seconds">The display duration, in seconds.</param>
    public void Show(string message, ToastKind kind = ToastKind.Info, float seconds = 5)
    {
        ArgumentNullException.ThrowIfNull(message);
        // Removing and re-adding a message moves it to the newest slot and restarts its timer.
        // Duplicates are matched on exact text only.
        _shown.RemoveAll(t => t.Message == message);
        _shown.Add((message, kind, seconds));
        // Past four toasts, the oldest are dropped first. For example, a fifth Show evicts the
        // first one still shown.
        while (_shown.Count > MaxShown)
            _shown.RemoveAt(0);
    }

    /// <summary>Advances the toasts' timers, closing the ones that ran out.</summary>
    /// <param name="elapsedSeconds">The time elapsed since the last update, in seconds.</param>
    public void Update(float elapsedSeconds)
    {
        // The loop runs backwards, so RemoveAt does not skip the next toast.
        for (int i = _shown.Count - 1; i >= 0; i--)
        {
            float ttl = _shown[i].Ttl - elapsedSeconds;
            if (ttl <= 0)
                _shown.RemoveAt(i);
            else
                _shown[i] = (_shown[i].Message, _shown[i].Kind, ttl);
        }
    }

    /// <summary>Draws the toast stack over the window bottom-right corner from the root's
    /// overlay pass — above every popup, so nothing floats over a message.</summary>
    /// <param name="painter">The painter to draw with.</param>
    /// <param name="theme">The theme to draw with.</param>
    /// <param name="window">The window rectangle the stack is anchored to.</param>
    public void Draw(UiPainter painter, Theme.EditorTheme theme, UiRect window)
    {
        ArgumentNullException.ThrowIfNull(theme);
        float margin = theme.Px(12);
        float width = MathF.Min(theme.Px(380), window.Width - margin * 2);
        float height = theme.Px(40);
        float bottom = window.Bottom - BottomInset - margin;
        // The newest toast is drawn lowest and the older ones stack upward, each 40 plus 8 scaled
        // pixels above the last.
        for (int i = _shown.Count - 1; i >= 0; i--)
        {
            (string message, ToastKind kind, float ttl) = _shown[i];
            bottom -= height;
            UiRect rect = new(window.Right - margin - width, bottom, width, height);
            bottom -= theme.Px(8);
            // Opacity is full until the last 0.4 s. For example, at a ttl of 0.2 it is 0.5.
            float alpha = Math.Clamp(ttl / FadeSeconds, 0, 1);
            painter.PushOpacity(alpha);
            Theme.EditorDraw.Shadow(painter, theme, rect);
            Theme.EditorDraw.Frame(painter, theme, rect, theme.Popup, theme.BorderStrong);
            Bgra32 accent = kind switch
            {
                ToastKind.Success => theme.Success,
                ToastKind.Warning => theme.Warning,
                ToastKind.Error => theme.Error,
                _ => theme.Accent,
            };
            Theme.EditorDraw.Fill(painter, theme,
                new UiRect(rect.X, rect.Y, theme.Px(3), rect.Height), accent,
                theme.Px(1.5f));
            string icon = kind switch
            {
                ToastKind.Success => "check_circle",
                ToastKind.Warning => "warning",
                ToastKind.Error => "error",
                _ => "info",
            };
            UiRect iconRect = new(rect.X + theme.Px(10), rect.Y, theme.Px(20),
                rect.Height);
            Theme.EditorDraw.Icon(painter, theme, icon, iconRect, accent, theme.Px(18));
            float textX = iconRect.Right + theme.Px(8);
            string fit = Theme.EditorDraw.Fit(theme.Font, message, theme.TextSize,
                rect.Right - textX - theme.Px(10));
            Theme.EditorDraw.Label(painter, theme, fit,
                new UiRect(textX, rect.Y, rect.Right - textX - theme.Px(10),
                    rect.Height), theme.Text);
            painter.PopOpacity();
        }
    }
}
