/*
 * A placed level node that carries a gun pickup's four script parameters and, once
 * Igi2PickupList.Build links it, both the live pickup and the list that steps it. Each Run marks
 * the pickup as driven so the list's own Run loop skips it, then advances it one step through the
 * list. Saving goes entirely to the pickup, and it happens only while a pickup exists that is not
 * deleted. Script access by name maps the same four names onto the properties, and any other name
 * falls through to the base task.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Saves;

namespace FentaTec.Game.Igi2.Pickups;

public sealed class Igi2GunPickupTask : Igi2Task, ISavedState
{
    public const string TypeName = "GunPickup";

    public bool IsSavedWithParent => true;

    /// <summary>
    /// False when no pickup was built, for example an unknown weapon id, or once it is deleted.
    /// </summary>
    public bool IsSaved => Pickup is { IsDelete: false };

    /// <summary>
    /// With no pickup, nothing is written or read.
    /// </summary>
    public void WriteState(StateWriter writer) => Pickup?.WriteState(writer);

    public void ReadState(StateReader reader) => Pickup?.ReadState(reader);

    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    [ScriptParam(ScriptParamType.Real32x9, "Orientation")]
    public Vector3f Orientation { get; set; }

    [ScriptParam(ScriptParamType.VarString, "ID")]
    public string WeaponId { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.VarString, "Respawn Time")]
    public string RespawnTime { get; set; } = string.Empty;

    /// <summary>The live pickup this node mounts, if built.</summary>
    public Igi2GunPickup? Pickup { get; set; }

    /// <summary>The list this node's pickup listens in.</summary>
    public Igi2PickupList? Pickups { get; set; }

    public override void Run(Igi2LevelRun level)
    {
        // Until Build has set both links, Run does nothing.
        if (Pickup is not { } pickup || Pickups is not { } list)
        {
            return;
        }
        // A deleted pickup still in the list is stepped once more, so Step can remove it and raise
        // Deleted exactly once.
        if (pickup.IsDelete && !list.Items.Contains(pickup))
        {
            // Done and removed: a finished pickup is never stepped again.
            return;
        }

        // Driven by this task from here on; the list never drives it.
        pickup.IsDriven = true;
        // The return value is dropped; removal shows up as absence from Items on the next Run.
        list.Step(pickup);
    }

    public override bool TryGetScriptValue(string name, out object value)
    {
        switch (name)
        {
            case "Position":
                value = Position;
                return true;
            case "Orientation":
                value = Orientation;
                return true;
            case "ID":
                value = WeaponId;
                return true;
            case "Respawn Time":
                value = RespawnTime;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// A value of the wrong type leaves the property unchanged and returns false; unknown names are
    /// passed to the base.
    /// </summary>
    public override bool TrySetScriptValue(string name, object value)
    {
        switch (name)
        {
            case "Position":
                if (value is Vector3d position)
                {
                    Position = position;
                    return true;
                }
                return false;
            case "Orientation":
                if (value is Vector3f orientation)
                {
                    Orientation = orientation;
                    return true;
                }
                return false;
            case "ID":
                if (value is string weaponId)
                {
                    WeaponId = weaponId;
                    return true;
                }
                return false;
            case "Respawn Time":
                if (value is string respawnTime)
                {
                    RespawnTime = respawnTime;
                    return true;
                }
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// The read order must match the serialized argument order, which is the same order as
    /// GeneratedScriptParameters.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        Position = reader.ReadReal64x3();
        Orientation = reader.ReadReal32x9();
        WeaponId = reader.ReadString();
        RespawnTime = reader.ReadString();
    }

    /// <summary>
    /// The names and types must stay in step with the ScriptParam attributes and the switch cases
    /// above.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new TaskParameter("Position", ScriptParamType.Real64x3),
        new TaskParameter("Orientation", ScriptParamType.Real32x9),
        new TaskParameter("ID", ScriptParamType.VarString),
        new TaskParameter("Respawn Time", ScriptParamType.VarString),
    ];
}
