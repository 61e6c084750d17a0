/*
 * Holds a floor piece's script parameters. After parsing, it turns the Euler orientation into a
 * rotation frame and asks the closest lift above it in the task tree to refresh its internal data.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi2.Interaction;

/// <summary>A floor piece placed by position and orientation. Its frame is built at parse, and the
/// nearest enclosing lift then refreshes its internal data.</summary>
public sealed class Igi2FloorTask : Igi2Task
{
    public const string TypeName = "Floor";
    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    [ScriptParam(ScriptParamType.Real32x9, "Orientation")]
    public Vector3f Orientation { get; set; }

    /// <summary>
    /// Identity until OnParsed; a later change to Orientation through TrySetScriptValue does not
    /// rebuild it.
    /// </summary>
    public float[] Frame { get; private set; } = EngineEuler.Rotation(0.0F, 0.0F, 0.0F);

    protected override void OnParsed()
    {
        Frame = EngineEuler.Rotation(Orientation.X, Orientation.Y, Orientation.Z);
        // The walk starts at the direct parent, and a floor outside any lift triggers no update.
        for (var parent = Parent; parent is not null; parent = parent.Parent)
            if (parent is Igi2LiftTask lift)
            {
                // only the innermost lift.
                lift.UpdateInternalData();
                return;
            }
    }

    /// <summary>
    /// The order matches BindScriptParameters.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters = [new("Position", ScriptParamType.Real64x3), new("Orientation", ScriptParamType.Real32x9)];
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        Position = reader.ReadReal64x3();
        Orientation = reader.ReadReal32x9();
    }

    /// <summary>
    /// A wrong-typed value returns false and changes nothing; unknown names go to the base task.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Position":
                if (value is not Vector3d position)
                    return false;
                Position = position;
                return true;
            case "Orientation":
                if (value is not Vector3f orientation)
                    return false;
                Orientation = orientation;
                return true;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Position":
                value = Position;
                return true;
            case "Orientation":
                value = Orientation;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }
}
