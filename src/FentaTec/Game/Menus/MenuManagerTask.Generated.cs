using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Menus;

public partial class MenuManagerTask
{
    /// <summary>
    /// The script's argument list, in the order of the <see cref="ScriptParamAttribute"/>
    /// properties: the screen to start on, the menu's resource path, and whether it owns the
    /// display.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new TaskParameter("Current menuscreen", ScriptParamType.EnumInt32),
        new TaskParameter("Resource path", ScriptParamType.VarString),
        new TaskParameter("isOwnDisplay", ScriptParamType.Bool8),
    ];

    /// <inheritdoc/>
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <inheritdoc/>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        CurrentMenuScreen = reader.ReadInt32();
        ResourcePath = reader.ReadString();
        IsOwnDisplay = reader.ReadBool8();
    }
}
