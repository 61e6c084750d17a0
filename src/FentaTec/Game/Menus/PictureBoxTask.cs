using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Menus;

/// <summary>
/// A window that shows a picture chosen by a value and draws nothing else.
/// <see cref="Picture"/> holds the artwork the active value selects, and a
/// presenter puts it on screen. <see cref="OnUpdate"/> keeps the picture in
/// step with a value that changes while the window is open.
/// </summary>
public class PictureBoxTask : MenuWindowTask
{
    /// <summary>The artwork the active value selects, or none when absent.</summary>
    public string Picture { get; set; } = string.Empty;

    /// <summary>Artwork per value, gathered by the collect script.</summary>
    public IDictionary<int, string> Entries { get; } = new Dictionary<int, string>();

    /// <summary>
    /// Collects the <see cref="Entries"/>. Runs from load-data, after which
    /// the active value is asked for and the picture selected.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "Collect Items")]
    public string CollectItems { get; set; } = string.Empty;

    /// <summary>The script that answers which value is active.</summary>
    [ScriptParam(ScriptParamType.VarString, "Get Active Picture")]
    public string GetActivePicture { get; set; } = string.Empty;

    /// <summary>
    /// Position and size are only defaults. Script Width and Height write straight into LayoutWidth
    /// and LayoutHeight.
    /// </summary>
    public PictureBoxTask()
    {
        // Centred on (320,240) with a 256x192 extent by default.
        LayoutX = 320;
        LayoutY = 240;
        LayoutWidth = 256;
        LayoutHeight = 192;
        CentreHorizontally = true;
        CentreVertically = true;
    }

    protected override void OnLoadData()
    {
        // On every enter, from fresh globals.
        Entries.Clear();
        // Entries are cleared first, so artwork from an earlier enter never survives into this
        // one.
        Run(CollectItems);
        Resolve();
    }

    /// <summary>
    /// Re-resolves every frame so a value that changes while the window is
    /// open shows up.
    /// </summary>
    protected override void OnUpdate()
    {
        Resolve();
        base.OnUpdate();
    }

    private void Resolve()
    {
        // Without a get script the Picture stays as it is; it is not cleared.
        if (GetActivePicture.Length == 0)
        {
            return;
        }

        int value = (int)Evaluate(GetActivePicture);
        // A value with no entry gives an empty Picture, so nothing is shown rather than stale art.
        Picture = Entries.TryGetValue(value, out string? picture) ? picture : string.Empty;
    }

    /// <summary>
    /// Script <c>Width</c> (int): the window's layout width.
    /// </summary>
    [ScriptParam(ScriptParamType.Int32, "Width")]
    public int Width
    {
        // Width is the layout width itself, so scripts and layout always agree.
        get => LayoutWidth;
        set => LayoutWidth = value;
    }

    /// <summary>Script <c>Height</c> (int): the window's layout height.</summary>
    [ScriptParam(ScriptParamType.Int32, "Height")]
    public int Height
    {
        get => LayoutHeight;
        set => LayoutHeight = value;
    }

    /// <summary>
    /// The script-facing properties, in the order they are read: the
    /// width, the height, and the two scripts.
    /// </summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters
        => GeneratedScriptParameters;

    /// <summary>
    /// Must follow the GeneratedScriptParameters order: width, height, collect script, then the get
    /// script.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        Width = reader.ReadInt32();            // Width
        Height = reader.ReadInt32();           // Height
        CollectItems = reader.ReadString();    // Collect Items
        GetActivePicture = reader.ReadString(); // Get Active Picture
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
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

    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Width":
                if (value is not int w) return false;
                Width = w;
                return true;
            case "Height":
                if (value is not int h) return false;
                Height = h;
                return true;
            case "Collect Items":
                if (value is not string ci) return false;
                CollectItems = ci;
                return true;
            case "Get Active Picture":
                if (value is not string gap) return false;
                GetActivePicture = gap;
                return true;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }

    private static readonly TaskParameter[] GeneratedScriptParameters =
    {
        new("Width", ScriptParamType.Int32),
        new("Height", ScriptParamType.Int32),
        new("Collect Items", ScriptParamType.VarString),
        new("Get Active Picture", ScriptParamType.VarString),
    };
}
