using FentaTec.Core.Numerics;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Physics;

/// <summary>
/// A missile type: the vehicle base it is built on, together with its smoke effect, guidance,
/// fuel and burn values, its smoke trail parameters, the smoke sprite and its sound.
/// </summary>
public sealed class MissileTypeDefinition {
    /// <summary>
    /// The vehicle base the missile type is built on.
    /// </summary>
    public VehicleTypeDefinition Vehicle { get; }

    /// <summary>
    /// The smoke effect number.
    /// </summary>
    public int Smoke { get; private init; }

    /// <summary>
    /// The guidance value the script chose.
    /// </summary>
    public int Guidance { get; private init; }

    /// <summary>
    /// The fuel value.
    /// </summary>
    public float Fuel { get; private init; }

    /// <summary>
    /// The burn value.
    /// </summary>
    public float Burn { get; private init; }

    /// <summary>
    /// The initial smoke size.
    /// </summary>
    public float SmokeSize { get; private init; }

    /// <summary>
    /// The final smoke size.
    /// </summary>
    public float SmokeEndSize { get; private init; }

    /// <summary>
    /// The smoke density.
    /// </summary>
    public float SmokeDensity { get; private init; }

    /// <summary>
    /// The smoke life time.
    /// </summary>
    public float SmokeLifeTime { get; private init; }

    /// <summary>
    /// The smoke sprite and the sound names.
    /// </summary>
    public string SmokeSprite { get; private init; } = string.Empty;
    /// <summary>
    /// The sound name defaults to empty rather than null, as the smoke sprite does, so an instance
    /// built without it still holds a string.
    /// </summary>
    public string Sound { get; private init; } = string.Empty;

    /// <summary>The task type name a missile's physics obj model is registered under.</summary>
    public const string TaskTypeName = "Missile";

    /// <summary>
    /// The missile type a physics obj model defines, read from its parameters in the order of the
    /// properties above after the vehicle base, or <see langword="null"/> for a model of another
    /// task type.
    /// </summary>
    public static MissileTypeDefinition? Of<TFpu>(PhysicsObjectType type)
        where TFpu : struct, IX87<TFpu> {
        ArgumentNullException.ThrowIfNull(type);
        if (!string.Equals(type.TaskTypeName, TaskTypeName, StringComparison.Ordinal)) {
            return null;
        }

        IReadOnlyList<QvmValue> arguments = type.Parameters;
        int index = 0;
        VehicleTypeDefinition vehicle = VehicleTypeDefinition.Parse<TFpu>(arguments, ref index);
        return new MissileTypeDefinition(vehicle) {
            Smoke = VehicleTypeDefinition.Int(arguments, ref index),
            Guidance = VehicleTypeDefinition.Int(arguments, ref index),
            Fuel = VehicleTypeDefinition.Single(arguments, ref index),
            Burn = VehicleTypeDefinition.Single(arguments, ref index),
            SmokeSize = VehicleTypeDefinition.Single(arguments, ref index),
            SmokeEndSize = VehicleTypeDefinition.Single(arguments, ref index),
            SmokeDensity = VehicleTypeDefinition.Single(arguments, ref index),
            SmokeLifeTime = VehicleTypeDefinition.Single(arguments, ref index),
            SmokeSprite = VehicleTypeDefinition.Text(arguments, ref index),
            Sound = VehicleTypeDefinition.Text(arguments, ref index),
        };
    }

    /// <summary>
    /// The constructor is private, so only code inside this type can create instances; the vehicle
    /// base is fixed here while the other values come through private init setters.
    /// </summary>
    private MissileTypeDefinition(VehicleTypeDefinition vehicle) {
        // The vehicle base is the one value set outside an initializer, so it is the only property
        // with no setter at all.
        Vehicle = vehicle;
    }
}
