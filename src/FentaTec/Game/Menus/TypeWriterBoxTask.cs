namespace FentaTec.Game.Menus;

using FentaTec.Engine.Tasks;

/// <summary>
/// Dialog box whose text is revealed character by character. Mirrors the
/// <c>TypeWriterBox</c> helper of the original <c>igi/menu.cs</c>.
/// </summary>
public class TypeWriterBoxTask : MenuWindowTask
{
    public TypeWriterBoxTask()
    {
        LayoutWidth = 100;
        LayoutHeight = 100;
        CentreHorizontally = true;
        CentreVertically = true;
    }

    /// <summary>The full text being typed.</summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>Characters currently shown.</summary>
    public int Revealed { get; set; }

    /// <summary>The visible portion of <see cref="Text"/>.</summary>
    public string VisibleText
        => Text.Length == 0 ? string.Empty : Text[..Math.Clamp(Revealed, 0, Text.Length)];

    /// <summary> Ticks until the next character appears, as the original's TypeCountdown.</summary>
    public int Countdown { get; set; }

    /// <summary>Engine ticks per revealed character.</summary>
    public const int TicksPerCharacter = 3;

    protected override void OnUpdate()
    {
        Advance();
        base.OnUpdate();
    }

    /// <summary>
    /// Reveals one character once the countdown elapses.
    /// </summary>
    public void Advance()
    {
        // Each character waits TicksPerCharacter ticks plus the tick that reveals it: the first
        // character shows at once, then one every 4 ticks.
        if (Countdown > 0)
        {
            Countdown--;
            return;
        }

        // Once all the text is shown the countdown stays at 0 and later calls do nothing until
        // Text grows or Revealed is reset.
        if (Revealed < Text.Length)
        {
            Revealed++;
            Countdown = TicksPerCharacter;
        }
    }

    [ScriptParam(ScriptParamType.Int32, "Width")]
    public int Width { get => LayoutWidth; set => LayoutWidth = value; }

    [ScriptParam(ScriptParamType.Int32, "Height")]
    public int Height { get => LayoutHeight; set => LayoutHeight = value; }

    #region Script Binding

    private static readonly TaskParameter[] GeneratedScriptParameters = new TaskParameter[]
    {
        new TaskParameter("Width", ScriptParamType.Int32),
        new TaskParameter("Height", ScriptParamType.Int32),
    };

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        Width = reader.ReadInt32();
        Height = reader.ReadInt32();
    }

    public override bool TryGetScriptValue(string name, out object value)
    {
        switch (name)
        {
            case "Width": value = Width; return true;
            case "Height": value = Height; return true;
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    public override bool TrySetScriptValue(string name, object value)
    {
        switch (name)
        {
            case "Width":
                if (value is int width) { Width = width; return true; }
                return false;
            case "Height":
                if (value is int height) { Height = height; return true; }
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }

    #endregion
}
