using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Menus;

/// <summary>
/// A window that shows the selected entry's text: one chosen value selects the lines, set into <see cref="Lines"/>, which
/// the window then draws itself. Unlike <see cref="ListBoxTask"/>, which cycles
/// on click, this one never acts; it only displays.
/// </summary>
public class TextBoxTask : MenuWindowTask
{
    /// <summary>The lines the active value selects, or none when absent.</summary>
    public IList<string> Lines { get; } = new List<string>();

    /// <summary>The text each value selects, gathered by the collect script.</summary>
    public IDictionary<int, string> Entries { get; } = new Dictionary<int, string>();

    /// <summary>
    /// Script <c>Font Resource</c>: the font the text is drawn in.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "Font Resource")]
    public string FontResource { get; set; } = string.Empty;

    /// <summary>
    /// Collects the <see cref="Entries"/>. Runs on every enter, which also forgets the value
    /// last shown so the lines are rebuilt.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "Collect Items")]
    public string CollectItems { get; set; } = string.Empty;

    /// <summary>The script that answers which value is active.</summary>
    [ScriptParam(ScriptParamType.VarString, "Get Active Picture")]
    public string GetActivePicture { get; set; } = string.Empty;

    /// <summary>The active value last resolved, so the lines are set only when it moves.</summary>
    private int _shown = int.MinValue;

    public TextBoxTask()
    {
        LayoutX = 300;
        LayoutY = 230;
        LayoutWidth = 128;
        LayoutHeight = 128;
        CentreHorizontally = true;
        CentreVertically = true;
    }

    protected override void OnLoadData()
    {
        // Clearing Lines and resetting _shown together means the first Resolve after collecting
        // always rebuilds the lines, even when the value is unchanged.
        Lines.Clear();
        Entries.Clear();
        _shown = int.MinValue;
        Run(CollectItems);
        Resolve();
    }

    /// <summary>
    /// Re-resolves every frame so the lines follow a selection made while the window is open.
    /// </summary>
    protected override void OnUpdate()
    {
        Resolve();
        base.OnUpdate();
    }

    // Rebuilds the lines only when the active value differs from the one last shown.
    private void Resolve()
    {
        if (GetActivePicture.Length == 0)
        {
            return;
        }

        int value = (int)Evaluate(GetActivePicture);
        // Most frames stop here, so the lines are not rebuilt each frame.
        if (value == _shown)
        {
            return;
        }

        _shown = value;
        Lines.Clear();

        // A value with no entry, or an empty entry, leaves Lines empty.
        if (Entries.TryGetValue(value, out string? text) && text.Length > 0)
        {
            foreach (string line in text.Split('\n'))
            {
                // Splits on LF and then trims a trailing CR, so both LF and CRLF text give the
                // same lines. A trailing newline gives one last empty line.
                Lines.Add(line.TrimEnd('\r'));
            }
        }
    }

    /// <summary>Script <c>Width</c> (int): the window's extent.</summary>
    [ScriptParam(ScriptParamType.Int32, "Width")]
    public int Width
    {
        // Width and Height alias the layout size, so script values size the window directly.
        get => LayoutWidth;
        set => LayoutWidth = value;
    }

    /// <summary>Script <c>Height</c> (int).</summary>
    [ScriptParam(ScriptParamType.Int32, "Height")]
    public int Height
    {
        get => LayoutHeight;
        set => LayoutHeight = value;
    }

    /// <summary>
    /// The script-facing properties, in the order they are serialised:
    /// the font, then the size, then the two scripts.
    /// </summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters
        => GeneratedScriptParameters;

    /// <summary>
    /// Must follow the GeneratedScriptParameters order: the font, the width, the height, then the
    /// two scripts.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        FontResource = reader.ReadString();        // Font Resource
        Width = reader.ReadInt32();                // Width
        Height = reader.ReadInt32();               // Height
        CollectItems = reader.ReadString();        // Collect Items
        GetActivePicture = reader.ReadString();    // Get Active Picture
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Font Resource":
                value = FontResource;
                return true;
            case "Width":
                value = Width;
                return true;
            case "Height":
                value = Height;
                return true;
            case "Collect Items":
                value = CollectItems;
                return true;
            case "Get Active Picture":
                value = GetActivePicture;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// Rejects a value of the wrong type with false and leaves the property unchanged.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Font Resource":
                if (value is not string fontResource) return false;
                FontResource = fontResource;
                return true;
            case "Width":
                if (value is not int w) return false;
                Width = w;
                return true;
            case "Height":
                if (value is not int h) return false;
                Height = h;
                return true;
            case "Collect Items":
                if (value is not string collectItems) return false;
                CollectItems = collectItems;
                return true;
            case "Get Active Picture":
                if (value is not string getActivePicture) return false;
                GetActivePicture = getActivePicture;
                return true;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }

    private static readonly TaskParameter[] GeneratedScriptParameters =
    {
        new("Font Resource", ScriptParamType.VarString),
        new("Width", ScriptParamType.Int32),
        new("Height", ScriptParamType.Int32),
        new("Collect Items", ScriptParamType.VarString),
        new("Get Active Picture", ScriptParamType.VarString),
    };
}
