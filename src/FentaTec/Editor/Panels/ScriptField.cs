using FentaTec.Scripting.Qsc;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Editor.Widgets;
using FentaTec.UI.Layout;

namespace FentaTec.Editor.Panels;

/// <summary>The Inspector's expression editor: a small code editor stating one value</summary>
/// <remarks>
///     Saved on every change that reads. A line that does not compile is marked and the reason is
///     stated below it, and nothing is saved until it does compile.
/// </remarks>
internal sealed class ScriptField : EditorElement
{
    private readonly Func<string> _get;
    private readonly Action<string> _set;
    private readonly CodeEditor _code;

    private string _shown = string.Empty;
    private string? _error;

    public ScriptField(EditorTheme theme, Func<string> get, Action<string> set)
        : base(theme)
    {
        _get = get;
        _set = set;
        _code = new CodeEditor(theme) { Highlight = line => QscHighlighter.Line(theme, line) };
        _code.TextChanged += Commit;
        AddChild(_code);
        Refresh();
    }

    /// <returns>the rows this field needs, counting its margin</returns>
    public int Lines => Math.Clamp(_code.LineCount, 2, 8) + 1;

    /// <summary>Whether a value is a call: <c>Rand(3)</c> and not <c>0</c></summary>
    public static bool HoldsScript(string text) => text.Contains('(') && text.Contains(')');

    public void Refresh()
    {
        string now = _get();
        // While the user is typing, an outside value must not overwrite the half-edited text and
        // move the caret.
        if (now == _shown || _code.IsFocusWithin)
        {
            return;
        }

        _shown = now;
        _code.Text = now;
        _error = null;
        _code.ErrorLine = null;
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) => available;

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        // This strip left below the editor is where OnDraw writes the "Not saved" message.
        float margin = Theme.ControlHeight * 0.9f;
        _code.Place(context, contentRect with { Height = Math.Max(0f, contentRect.Height - margin) });
    }

    protected override void OnDraw(UiPainter painter)
    {
        UiRect line = new(Bounds.X + Theme.Px(2f), Bounds.Bottom - Theme.RowHeight, Bounds.Width, Theme.RowHeight);
        if (_error is not null)
        {
            EditorDraw.Label(painter, Theme, "Not saved: " + _error, line, Theme.Error);
        }
    }

    private void Commit()
    {
        string text = _code.Text;
        try
        {
            // Empty or blank text is saved without parsing, which lets a value be cleared.
            if (!string.IsNullOrWhiteSpace(text))
            {
                QscParser.ParseExpression(text);
            }

            _error = null;
            _code.ErrorLine = null;
            // Recording what was saved stops the next Refresh from writing the same text back into
            // the editor.
            _shown = text;
            _set(text);
        }
        catch (QscParseException ex)
        {
            // On a parse failure nothing is passed to the setter; the last good value stays saved
            // until the text compiles.
            _error = ex.Message;
            // The expression is one logical value, so the mark always goes on the first line.
            _code.ErrorLine = 0;
        }
    }
}
