namespace FentaTec.Game.Igi2.World;

/// <summary>
/// One train of the water's wave field.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="SpatialFrequency"/> is already in radians per world unit — Rainmsh
/// folds <c>4096 * frequency</c> into them at load — which is why the runtime
/// argument needs no further constant: it is <c>(x*dx + y*dy + phase) * frequency
/// + seconds * speed</c>, nothing else. The direction is sine/cosine of the
/// header angle, unscaled.
/// </para>
/// </remarks>
public readonly record struct Igi2WaterWaveTrain(
    float DirectionX,
    float DirectionY,
    float SpatialFrequency,
    float AmplitudeUnits,
    float Speed);
