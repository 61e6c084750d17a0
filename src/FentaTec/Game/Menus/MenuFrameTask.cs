namespace FentaTec.Game.Menus;

using FentaTec.Engine.Tasks;

/// <summary>
/// Menu container task: draws (or not) its own sprite frame and passes the
/// commands it receives down to its child widgets — the C# counterpart
/// of <c>MenuFrame</c> in igi/menu.cs. Only a <c>Selectable</c> frame takes
/// part in inter-widget focus.
/// </summary>
public class MenuFrameTask : MenuWindowTask
{
    private static readonly TaskParameter[] GeneratedScriptParameters = new TaskParameter[]
    {
        new TaskParameter("Sprite Resource", ScriptParamType.VarString),
        new TaskParameter("X-Pos", ScriptParamType.Int32),
        new TaskParameter("Y-Pos", ScriptParamType.Int32),
        new TaskParameter("Width", ScriptParamType.Int32),
        new TaskParameter("Height", ScriptParamType.Int32),
        new TaskParameter("LineUpMode", ScriptParamType.Int32),
        new TaskParameter("X-Spacing", ScriptParamType.Int16),
        new TaskParameter("Y-Spacing", ScriptParamType.Int16),
        new TaskParameter("Is Selectable", ScriptParamType.Bool8),
    };

    /// <summary> When selectable, passes the pending command and highlight to the child windows.</summary>
    protected override void OnUpdate()
    {
        // A frame that is not selectable never forwards commands or highlight, so its children
        // keep their own state.
        if (IsInteractive)
        {
            foreach (MenuWindowTask child in Children.OfType<MenuWindowTask>())
            {
                // Every child window receives the same command on the same tick; none of them is
                // singled out as focused.
                child.PendingCommand = PendingCommand;
                child.IsHighlighted = IsHighlighted;
            }
        }

        // The command is cleared after forwarding so it is not handed to the children again on the
        // next tick.
        PendingCommand = MenuWindowCommand.None;
        base.OnUpdate();
    }

    /// <summary> Frame sprite (the script's <c>SpriteRes</c>; empty draws none).</summary>
    [ScriptParam(ScriptParamType.VarString, "Sprite Resource")]
    public string SpriteResource { get; set; } = string.Empty;

    /// <summary>Position and size in virtual pixels — the script's raw layout.</summary>
    [ScriptParam(ScriptParamType.Int32, "X-Pos")]
    public int X { get => LayoutX; set => LayoutX = value; }

    /// <summary>Vertical position.</summary>
    [ScriptParam(ScriptParamType.Int32, "Y-Pos")]
    public int Y { get => LayoutY; set => LayoutY = value; }

    /// <summary>Width.</summary>
    [ScriptParam(ScriptParamType.Int32, "Width")]
    public int Width { get => LayoutWidth; set => LayoutWidth = value; }

    /// <summary>Height.</summary>
    [ScriptParam(ScriptParamType.Int32, "Height")]
    public int Height { get => LayoutHeight; set => LayoutHeight = value; }

    /// <summary>How the layout pass flows the children (script <c>LineUpMode</c>).</summary>
    [ScriptParam(ScriptParamType.Int32, "LineUpMode")]
    public int LineUpMode { get => (int)LineUp; set => LineUp = (MenuLineUpMode)value; }

    /// <summary>Horizontal gap between flowed children (a <c>uint8</c> in the script).</summary>
    [ScriptParam(ScriptParamType.Int16, "X-Spacing")]
    public short SpacingX { get => (short)LayoutSpacingX; set => LayoutSpacingX = value; }

    /// <summary>Vertical gap between flowed children (a <c>uint8</c> in the script).</summary>
    [ScriptParam(ScriptParamType.Int16, "Y-Spacing")]
    public short SpacingY { get => (short)LayoutSpacingY; set => LayoutSpacingY = value; }

    /// <summary>Whether children can be switched between (script <c>b_Selectable</c>).</summary>
    [ScriptParam(ScriptParamType.Bool8, "Is Selectable")]
    public bool IsSelectable { get; set; }

    /// <summary>Only selectable frames take part in inter-widget focus.</summary>
    public override bool IsInteractive => IsSelectable;

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// The read order follows GeneratedScriptParameters; the two spacing values take 16 bits each
    /// and the flag takes one byte.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        SpriteResource = reader.ReadString();
        X = reader.ReadInt32();
        Y = reader.ReadInt32();
        Width = reader.ReadInt32();
        Height = reader.ReadInt32();
        LineUpMode = reader.ReadInt32();
        SpacingX = reader.ReadInt16();
        SpacingY = reader.ReadInt16();
        IsSelectable = reader.ReadBool8();
    }

    public override bool TryGetScriptValue(string name, out object value)
    {
        switch (name)
        {
            case "Sprite Resource": value = SpriteResource; return true;
            case "X-Pos": value = X; return true;
            case "Y-Pos": value = Y; return true;
            case "Width": value = Width; return true;
            case "Height": value = Height; return true;
            case "LineUpMode": value = LineUpMode; return true;
            case "X-Spacing": value = SpacingX; return true;
            case "Y-Spacing": value = SpacingY; return true;
            case "Is Selectable": value = IsSelectable; return true;
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    public override bool TrySetScriptValue(string name, object value)
    {
        switch (name)
        {
            case "Sprite Resource":
                if (value is string sprite) { SpriteResource = sprite; return true; }
                return false;
            case "X-Pos":
                if (value is int x) { X = x; return true; }
                return false;
            case "Y-Pos":
                if (value is int y) { Y = y; return true; }
                return false;
            case "Width":
                if (value is int width) { Width = width; return true; }
                return false;
            case "Height":
                if (value is int height) { Height = height; return true; }
                return false;
            case "LineUpMode":
                if (value is int mode) { LineUpMode = mode; return true; }
                return false;
            case "X-Spacing":
                // Only a boxed short is accepted here; an int or a byte value is rejected even
                // when it is in range.
                if (value is short spacingX) { SpacingX = spacingX; return true; }
                return false;
            case "Y-Spacing":
                if (value is short spacingY) { SpacingY = spacingY; return true; }
                return false;
            case "Is Selectable":
                if (value is bool selectable) { IsSelectable = selectable; return true; }
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }
}
