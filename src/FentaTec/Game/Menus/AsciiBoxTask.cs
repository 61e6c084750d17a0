/*
 * Shows lines of text in a scrolling box, driven by a vertical SlideBarTask that the box owns and
 * reports through OwnedWindows. Each update sizes the bar to the current line count and copies the
 * bar's index, clamped to a valid line, into ScrollOffset before the base update runs. The box
 * never takes focus itself, so scrolling reaches it only through the bar. Four script parameters
 * (font, text file, width, height) are read in a fixed order and can also be read or written by
 * name, with unknown names passed to the base class.
 */
namespace FentaTec.Game.Menus;

using FentaTec.Engine.Tasks;

/// <summary>
/// Scroll box displaying the lines of an ASCII file, with an associated
/// <see cref="SlideBarTask"/>. Mirrors <c>MenuAsciiBox</c> in <c>igi/menu.cs</c>.
/// </summary>
public class AsciiBoxTask : MenuWindowTask
{
    /// <summary>
    /// Defaults to a 100×100 box centred on both axes; script-bound Width and Height overwrite the
    /// size.
    /// </summary>
    public AsciiBoxTask()
    {
        LayoutWidth = 100;
        LayoutHeight = 100;
        CentreHorizontally = true;
        CentreVertically = true;
    }

    /// <summary>The lines of the loaded ASCII file.</summary>
    public IList<string> Lines { get; } = new List<string>();

    /// <summary>Associated scroll bar; it drives <see cref="ScrollOffset"/>.</summary>
    public SlideBarTask ScrollBar { get; } = new SlideBarTask { Horizontal = false };

    /// <summary>First visible line, taken from <see cref="ScrollBar"/>'s index.</summary>
    public int ScrollOffset { get; set; }

    public override IEnumerable<MenuWindowTask> OwnedWindows => [ScrollBar];

    /// <summary>
    /// The box itself is never focused; its first visible line changes only through the scroll
    /// bar's index.
    /// </summary>
    public override bool IsInteractive => false;

    protected override void OnUpdate()
    {
        // At least one option, so an empty file still gives the bar a single position instead of
        // zero.
        ScrollBar.NumOptions = Math.Max(1, Lines.Count);

        int offset = ScrollBar.GetIndex();
        // Keeps the offset on an existing line, e.g. 10 lines and a bar index of 12 give 9; with
        // no lines the upper bound is 0, so the offset is 0.
        ScrollOffset = Math.Clamp(offset, 0, Math.Max(0, Lines.Count - 1));

        base.OnUpdate();
    }

    [ScriptParam(ScriptParamType.Int32, "Width")]
    public int Width { get => LayoutWidth; set => LayoutWidth = value; }

    [ScriptParam(ScriptParamType.Int32, "Height")]
    public int Height { get => LayoutHeight; set => LayoutHeight = value; }

    #region Script Binding

    [ScriptParam(ScriptParamType.VarString, "Font Resource")]
    public string FontResource { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.VarString, "Text File")]
    public string TextFile { get; set; } = string.Empty;

    /// <summary>
    /// The order here must match the read order in BindScriptParameters.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters = new TaskParameter[]
    {
        new TaskParameter("Font Resource", ScriptParamType.VarString),
        new TaskParameter("Text File", ScriptParamType.VarString),
        new TaskParameter("Width", ScriptParamType.Int32),
        new TaskParameter("Height", ScriptParamType.Int32),
    };

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// Values are read positionally, so swapping two reads would put each value into the wrong
    /// property.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        FontResource = reader.ReadString();
        TextFile = reader.ReadString();
        Width = reader.ReadInt32();
        Height = reader.ReadInt32();
    }

    public override bool TryGetScriptValue(string name, out object value)
    {
        switch (name)
        {
            case "Font Resource": value = FontResource; return true;
            case "Text File": value = TextFile; return true;
            case "Width": value = Width; return true;
            case "Height": value = Height; return true;
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// A value of the wrong runtime type, such as a long for Width, is rejected with false and
    /// leaves the property unchanged.
    /// </summary>
    public override bool TrySetScriptValue(string name, object value)
    {
        switch (name)
        {
            case "Font Resource":
                if (value is string f) { FontResource = f; return true; }
                return false;
            case "Text File":
                if (value is string t) { TextFile = t; return true; }
                return false;
            case "Width":
                if (value is int fw) { Width = fw; return true; }
                return false;
            case "Height":
                if (value is int fh) { Height = fh; return true; }
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }

    #endregion
}
