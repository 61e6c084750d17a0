namespace FentaTec.Game.World;

/// <summary>
///     A ground-vehicle or static-object definition: the per-object constants read from the object definitions.
///     A mover's speed and acceleration are given in <c>metres/second</c>, and an object carries an explosion wind-up
///     (<see cref="ExplosionDelayTicks" />) and a destroyed model (<see cref="DestroyedModel" />).
/// </summary>
public readonly record struct MagicObjectDefinition(string Name, string Model, int TaskType, string DestroyedModel = "",
    string ExplosionSound = "", float ExplosionFireballs = 0f, int ExplosionFragments = 0, int ExplosionDelayTicks = 0,
    float ExplosionDamageFactor = 0f, float ExplosionFalloffMetres = 0f, float ExplosionRadiusMetres = 0f, float ExplosionDamageThreshold = 0f,
    string Sound = "", float Speed = 0f, float Acceleration = 0f) {
    /// <summary>
    ///     The mounted gun the gunner sights. <c>null</c> when the definition carries no gun.
    /// </summary>
    public MagicGunMount? Gun { get; init; }

    /// <summary>
    ///     The hover lift damper (<c>MagicHeliWheel</c>): how far the lift leg travels and the touch-down point.
    ///     <c>null</c> when the definition has no hover lift.
    /// </summary>
    public MagicHeliWheel? HeliWheel { get; init; }

    /// <summary>
    ///     The landing-gear cycle (<c>MagicGear</c>). <c>null</c> when the definition carries no gear.
    /// </summary>
    public MagicGear? Gear { get; init; }

    /// <summary>
    ///     The hatch open angle in degrees. <c>null</c> when the definition has no hatch.
    /// </summary>
    public float? HatchDegrees { get; init; }

    /// <summary>
    ///     The rudder (<c>MagicRudder</c>). <c>null</c> when the definition has no rudder.
    /// </summary>
    public MagicRudder? Rudder { get; init; }

    /// <summary>
    ///     The canopy open angle in degrees. <c>null</c> when the definition has no canopy.
    /// </summary>
    public float? CanopyDegrees { get; init; }

    /// <summary>
    ///     The rocket pod delay in ticks. <c>null</c> when the definition carries no rocket pod delay.
    /// </summary>
    public int? RocketPodDelayTicks { get; init; }

    /// <summary>
    ///     The rescue hoist door (<c>MagicHeliDoor</c>). <c>null</c> when the definition carries no hoist door.
    /// </summary>
    public MagicHeliDoor? HeliDoor { get; init; }

    /// <summary>
    /// Replaces the record's built-in listing of every member, so the text shows only the name,
    /// model and task type. The optional gun, gear, hatch, rudder, canopy, rocket pod and door
    /// settings never appear here, and neither do the explosion, sound, speed or acceleration
    /// values. Two definitions that differ only in those members therefore print the same text. A
    /// definition named "A" with model "B" and task type 3 prints "A -&gt; B (type 3)".
    /// </summary>
    public override string ToString() {
        return $"{Name} -> {Model} (type {TaskType})";
    }
}
