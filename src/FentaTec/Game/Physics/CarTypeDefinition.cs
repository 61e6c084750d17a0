using FentaTec.Core.Numerics;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Physics;

/// <summary>
/// A vehicle that a crew can ride: a ground vehicle body extended with its wheel assemblies,
/// whether it is a crawler, its engine sound, the debris vertices a wreck throws and the wreck
/// model.
/// </summary>
/// <param name="Vehicle">The vehicle parsed first, building the whole body and its model parts.</param>
/// <param name="Wheels">The wheel assemblies in the script's order.</param>
/// <param name="WheelContactLowering">
/// The amount, in world units, a wheel's contact point lowers through the body.
/// </param>
/// <param name="IsWheelsAttachObject">Whether the generated wheel objects attach under the body.</param>
/// <param name="IsCrawler">Whether the model is a crawler.</param>
/// <param name="EngineSound">The sound the type plays from its engine-sound source.</param>
/// <param name="ExplodeVertices">The debris vertices a wreck throws.</param>
/// <param name="DestroyedModel">The wreck body's model path.</param>
public sealed partial record CarTypeDefinition(
    VehicleTypeDefinition Vehicle,
    IReadOnlyList<CarWheelTypeDefinition> Wheels,
    float WheelContactLowering,
    bool IsWheelsAttachObject,
    bool IsCrawler,
    string EngineSound,
    IReadOnlyList<int> ExplodeVertices,
    string DestroyedModel) {

    /// <summary>
    /// The most wheel assemblies a car type holds.
    /// </summary>
    public const int MaxWheels = 16;

    /// <summary>
    /// The most debris vertices a wreck throws.
    /// </summary>
    public const int MaxExplodeVertices = 10;

    /// <summary>
    /// Reads a car type from <paramref name="arguments"/>, starting at the first argument.
    /// </summary>
    public static CarTypeDefinition Parse<TFpu>(IReadOnlyList<QvmValue> arguments)
        where TFpu : struct, IX87<TFpu> {
        // The index starts at zero so the whole argument list is read; the overload taking a
        // reference index lets a caller continue from a later position.
        int index = 0;
        // Any argument past what the car type consumes is left unread here, since the advanced
        // index is discarded.
        return Parse<TFpu>(arguments, ref index);
    }

    /// <summary>
    /// Reads a car type from <paramref name="arguments"/> at <paramref name="index"/> and advances
    /// past it: the vehicle, the wheel count and each wheel (steering, engine, maximum angle,
    /// contact point, spring travel, stiffness), the contact lowering, the attach and crawler
    /// flags, the engine sound, the debris vertex count and vertices, then the wreck model.
    /// Distances come in metres and are held in world units.
    /// </summary>
    public static CarTypeDefinition Parse<TFpu>(IReadOnlyList<QvmValue> arguments, ref int index)
        where TFpu : struct, IX87<TFpu> {
        ArgumentNullException.ThrowIfNull(arguments);
        VehicleTypeDefinition vehicle = VehicleTypeDefinition.Parse<TFpu>(arguments, ref index);
        // Counts past the limits read only the first MaxWheels wheels and MaxExplodeVertices vertices.
        var wheels = new CarWheelTypeDefinition[Math.Clamp(VehicleTypeDefinition.Int(arguments, ref index), 0, MaxWheels)];
        for (int i = 0; i < wheels.Length; i++) {
            bool steering = VehicleTypeDefinition.Int(arguments, ref index) != 0;
            bool engine = VehicleTypeDefinition.Int(arguments, ref index) != 0;
            float maxAngle = VehicleTypeDefinition.Single(arguments, ref index);
            int contactPoint = VehicleTypeDefinition.Int(arguments, ref index);
            float spring = VehicleTypeDefinition.Units<TFpu>(VehicleTypeDefinition.Single(arguments, ref index));
            float stiffness = VehicleTypeDefinition.Single(arguments, ref index);
            wheels[i] = new CarWheelTypeDefinition(steering, engine, maxAngle, contactPoint, spring, stiffness);
        }

        float lowering = VehicleTypeDefinition.Units<TFpu>(VehicleTypeDefinition.Single(arguments, ref index));
        bool attach = VehicleTypeDefinition.Int(arguments, ref index) != 0;
        bool crawler = VehicleTypeDefinition.Int(arguments, ref index) != 0;
        string engineSound = VehicleTypeDefinition.Text(arguments, ref index);
        var explode = new int[Math.Clamp(VehicleTypeDefinition.Int(arguments, ref index), 0, MaxExplodeVertices)];
        for (int i = 0; i < explode.Length; i++) {
            explode[i] = VehicleTypeDefinition.Int(arguments, ref index);
        }

        string destroyedModel = VehicleTypeDefinition.Text(arguments, ref index);
        return new CarTypeDefinition(vehicle, wheels, lowering, attach, crawler, engineSound, explode, destroyedModel);
    }
}
