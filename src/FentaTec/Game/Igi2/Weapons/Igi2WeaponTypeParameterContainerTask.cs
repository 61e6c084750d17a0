using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// One fire-type slot of a <see cref="Igi2WeaponTypeTask"/>: its first child is the fire type
/// (gun, zoom, knife, ...) the slot numbered <see cref="ParameterId"/> fires with.
/// </summary>
public sealed class Igi2WeaponTypeParameterContainerTask : Igi2Task
{
    /// <summary>Table type name.</summary>
    public const string TypeName = "WeaponTypeParameterContainer";

    /// <summary>The fire-type slot the container fills: 0 the primary fire, 1 the secondary.</summary>
    [ScriptParam(ScriptParamType.Int32, "Parameter ID")]
    public int ParameterId { get; set; }

    private static readonly TaskParameter[] GeneratedScriptParameters = [new("Parameter ID", ScriptParamType.Int32)];

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ParameterId = reader.ReadInt32();
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        if (name == "Parameter ID")
        {
            value = ParameterId;
            return true;
        }

        return base.TryGetScriptValue(name, out value);
    }

    public override bool TrySetScriptValue(string name, object? value)
    {
        if (name == "Parameter ID")
        {
            // A value that is not an int leaves the slot as it was.
            if (value is not int id)
            {
                return false;
            }

            ParameterId = id;
            return true;
        }

        return base.TrySetScriptValue(name, value);
    }
}
