/*
 * Models one collectable prop placed in a level. Offer measures the distance from a viewer
 * position to the prop and only sets the picked-up flag. The next Run call sees the flag, plays
 * the pickup sound and takes the prop out of the world. The flag is also exposed as the script
 * variable "isPickedUp" and is written to and read from the save record. Script parameters fill
 * Position, Orientation and Model in that order, and the typed script get and set methods handle
 * the same three names.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Titles;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Saves;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Saves;

namespace FentaTec.Game.Igi2.Pickups;

/// <summary>
/// One level pickup prop.
/// </summary>
public sealed class Igi2GenericPickupTask
    : Igi2Task, IIgi2PlacedTask, IIgi2Destructible, ISavedState
{
    public const string TypeName = "GenericPickup";

    public const string PickupSound = "pickup";

    /// <summary>
    /// Acts as the floor for Reach and also as the extra margin above the reach on the vertical
    /// test in Offer.
    /// </summary>
    public const double MinimumReach = 4096.0;

    /// <summary>
    /// Any nonzero value counts as picked up. The script setter casts to byte, so 256 arrives as 0.
    /// </summary>
    byte _isPickedUp;

    /// <summary>Pickup model asset.</summary>
    [ScriptParam(ScriptParamType.VarString, "Model")]
    public string Model { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    [ScriptParam(ScriptParamType.Real32x9, "Orientation")]
    public Vector3f Orientation { get; set; }

    /// <summary>Whether the player has collected the pickup.</summary>
    public bool IsPickedUp => _isPickedUp != 0;

    /// <summary>No separate destroyed state exists in this class.</summary>
    public bool IsDestroyed => !IsInWorld;
    /// <summary>
    /// Explicit implementation that forwards the base task Id.
    /// </summary>
    int IIgi2Destructible.Id => Id;

    /// <summary>
    /// Level model resolver.
    /// </summary>
    [LevelService]
    public Func<string, MefModel>? Models { get; set; }

    /// <summary>Presentation sink for the pickup sound.</summary>
    public Action<string>? PlaySound { get; set; }

    /// <summary>World collection and placement state.</summary>
    public bool IsInWorld { get; private set; } = true;

    /// <summary>
    /// Player pickup-reach radius in world units: the model's native marker
    /// bound, floored at <see cref="MinimumReach"/>.
    /// </summary>
    public double Reach
    {
        get
        {
            // This stays null when no resolver is bound or the model lacks a bound, and it then
            // falls back to 0 below.
            float? nativeMarker = Models?.Invoke(Model)?.NativeMarkerBound;
            // A bound of 3000 gives 4096, and a bound of 5000 gives 5000.
            return Math.Max(nativeMarker.GetValueOrDefault(), MinimumReach);
        }
    }

    /// <summary>
    /// Player.Pickup offering: collected when the horizontal distance is
    /// inside the reach and the vertical offset lies inside
    /// (-6144 - reach, reach + <see cref="MinimumReach"/>).
    /// </summary>
    public void Offer(Vector3d viewPosition)
    {
        double reach = Reach;
        double dx = Position.X - viewPosition.X;
        double dy = Position.Y - viewPosition.Y;
        double dz = Position.Z - viewPosition.Z;
        // Only X and Y make up the horizontal plane; Z is checked separately as height.
        double horizontal = Math.Sqrt((dy * dy) + (dx * dx));
        // With a reach of 4096, dz must lie strictly between -10240 and 8192. Nothing here ever
        // clears the flag.
        if (horizontal < reach && (-6144.0 - reach) < dz
            && dz < (reach + MinimumReach))
        {
            _isPickedUp = 1;
        }
    }

    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        // IsInWorld turns false on the first pass, so the sound plays once even though the flag
        // stays set.
        if (_isPickedUp != 0 && IsInWorld)
        {
            PlaySound?.Invoke(PickupSound);
            IsInWorld = false;
        }
    }

    /// <summary>
    /// Position and Orientation are boxed structs and are never null, so true means the name
    /// matched (or Model held a value).
    /// </summary>
    public bool TryGetValue(string name, out object? value)
    {
        value = name switch
        {
            "Position" => Position,
            "Orientation" => Orientation,
            "Model" => Model,
            _ => null,
        };
        return value is not null;
    }

    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        _ = variables.BindInt(this, "isPickedUp", () => _isPickedUp, value => _isPickedUp = (byte)value, 1);
    }

    /// <summary>Task -> GenericPickup state record order.</summary>
    public bool IsSavedWithParent => true;

    public void WriteState(StateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        // The third argument is true while the prop is not yet picked up. The flag and Model
        // follow, and ReadState consumes them in that same order.
        Igi2ModelObjState.Write(
            writer,
            Position,
            EngineEuler.Rotation(Orientation.X, Orientation.Y, Orientation.Z),
            _isPickedUp == 0);
        writer.Bool(_isPickedUp != 0);
        writer.Text(Model);
    }

    public void ReadState(StateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // This block is read only to move past it; Position and Orientation are left as they are.
        _ = Igi2ModelObjState.Read(reader);
        // IsInWorld is not restored here, so a restored true flag makes the next Run remove the
        // prop and play the sound.
        _isPickedUp = reader.Bool() ? (byte)1 : (byte)0;
        Model = reader.Text();
    }

    protected override void BindLevelServices(IServiceCatalog services)
    {
        ArgumentNullException.ThrowIfNull(services);
        base.BindLevelServices(services);
        // If the catalogue has no resolver, any previously assigned Models is kept.
        if (services.TryGet(out Func<string, MefModel> models))
        {
            Models = models;
        }
    }

    /// <summary>
    /// The order must match the reads in BindScriptParameters.
    /// </summary>
    static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Position", ScriptParamType.Real64x3),
        new("Orientation", ScriptParamType.Real32x9), new("Model", ScriptParamType.VarString),
    ];

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        Position = reader.ReadReal64x3();
        Orientation = reader.ReadReal32x9();
        Model = reader.ReadString();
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
            case "Model":
                value = Model;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// A value of the wrong type returns false at once instead of being passed on to the base
    /// class.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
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
            case "Model":
                if (value is string model)
                {
                    Model = model;
                    return true;
                }
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }
}
