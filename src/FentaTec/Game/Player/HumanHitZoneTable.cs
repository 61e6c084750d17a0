namespace FentaTec.Game.Player;

/// <summary>
/// The damage-multiplier tables the game weights a hit with. A zone's multiplier
/// is what raises or lowers the damage of a shot that struck it.
/// </summary>
public static class HumanHitZoneTable
{
    /// <summary>
    /// The starting health the records begin with.
    /// </summary>
    public const float MaximumHealth = 1.0f;

    /// <summary>
    /// The zone multiplier at which a single hit is lethal.
    /// </summary>
    public const float LethalMultiplier = 100f;

    /// <summary>
    /// The starting health in the versus game.
    /// </summary>
    public const float VersusMaximumHealth = 1.0f;

    /// <summary>
    /// The number of hits it takes to exhaust <see cref="MaximumHealth"/>, or
    /// <see cref="int.MaxValue"/> when a hit does no damage.
    /// </summary>
    /// <param name="damageFactor">The weapon's damage factor.</param>
    /// <param name="zoneMultiplier">The zone's multiplier.</param>
    public static int HitsToKill(float damageFactor, float zoneMultiplier)
    {
        // Example: a factor of 0.5 on a 0.75 zone gives 0.375 a hit, so ceil(1.0 / 0.375) = 3
        // hits. A zero or negative product never kills, so it maps to int.MaxValue instead of
        // dividing.
        float oneHit = damageFactor * zoneMultiplier;
        // A lethal-zone multiplier of 100 makes any positive factor at or above 0.01 kill in one
        // hit, since the ceiling of a value at most 1 is 1.
        return oneHit <= 0f
            ? int.MaxValue
            : (int)MathF.Ceiling(MaximumHealth / oneHit);
    }

    /// <summary>
    /// The versus table; its body rows carry multipliers 0.55 and 0.6.
    /// </summary>
    public static IReadOnlyList<HumanHitZone> Versus { get; } =
    [
        new(0.55f, 44, 23, 23), new(0.55f, 44, 23, 23), new(0.60f, 44, 23, 23),
        new(0.55f, 47, 28, 28), new(0.55f, 47, 28, 28), new(0.60f, 47, 28, 28),
        new(0.55f, 45, 23, 23), new(0.55f, 45, 23, 23), new(0.60f, 45, 23, 23),
        new(0.55f, 46, 28, 28), new(0.55f, 46, 28, 28), new(0.60f, 46, 28, 28),

        new(0.70f, 27, 28, 28), new(0.80f, 27, 28, 28), new(0.80f, 27, 29, 29),
        new(100f, 27, 30, 30), new(100f, 27, 22, 22),
    ];

    /// <summary>
    /// The player's own table.
    /// </summary>
    public static IReadOnlyList<HumanHitZone> Player { get; } =
    [
        new(0.50f, 93, 201, 202), new(0.75f, 93, 201, 202), new(1.00f, 93, 201, 202),
        new(0.50f, 97, 201, 202), new(0.75f, 97, 201, 202), new(1.00f, 97, 201, 202),
        new(0.50f, 95, 201, 202), new(0.75f, 95, 201, 202), new(1.00f, 95, 201, 202),
        new(0.50f, 96, 201, 202), new(0.75f, 96, 201, 202), new(1.00f, 96, 201, 202),

        new(1.00f, 63, 201, 202), new(1.00f, 63, 201, 202),
        new(1.00f, 63, 215, 215), new(1.00f, 63, 112, 112), new(1.00f, 63, 204, 204),
    ];

    /// <summary>
    /// A multiplier table nothing selects; it ends on a 100,000 multiplier.
    /// </summary>
    public static IReadOnlyList<float> UnusedSecondTable { get; } =
    [
        0.5f, 0.75f, 1.0f, 0.5f, 0.75f, 1.0f, 0.5f, 0.75f, 1.0f,
        0.5f, 0.75f, 1.0f,   1f,    1f,    1f, 100000f, 100000f,
    ];

    /// <summary>
    /// The soldiers' table, which the per-role tables take their multipliers from.
    /// </summary>
    public static IReadOnlyList<HumanHitZone> Soldier { get; } =
    [
        new(0.50f, 44, 23, 23), new(0.75f, 44, 23, 23), new(1.00f, 44, 23, 23),
        new(0.50f, 47, 28, 28), new(0.75f, 47, 28, 28), new(1.00f, 47, 28, 28),
        new(0.50f, 45, 23, 23), new(0.75f, 45, 23, 23), new(1.00f, 45, 23, 23),
        new(0.50f, 46, 28, 28), new(0.75f, 46, 28, 28), new(1.00f, 46, 28, 28),

        new(1.00f, 27, 28, 28), new(1.00f, 27, 28, 28), new(1.00f, 27, 29, 29),
        new(100f, 27, 30, 30), new(100f, 27, 22, 22),
    ];

    // ------------------------------------------------------------------
    // The per-role tables, which keep the soldiers' multipliers and replace the
    // limb animation and reaction pair of each row.

    /// <summary>
    /// The female soldier: limb animation 6 and reaction 13 on every row.
    /// </summary>
    public static IReadOnlyList<HumanHitZone> FemaleSoldier { get; } =
        WithAnimations(static _ => (6, 13));

    /// <summary>
    /// The RPG soldier: limb animation 13 on every row, reaction 16, 18 and 12 on
    /// rows 14 to 16 and 15 on the others.
    /// </summary>
    public static IReadOnlyList<HumanHitZone> RpgSoldier { get; } = WithAnimations(static zone =>
        (13, zone switch { 14 => 16, 15 => 18, 16 => 12, _ => 15 }));

    /// <summary>
    /// The pistol soldier's limb animations and reactions.
    /// </summary>
    public static IReadOnlyList<HumanHitZone> PistolSoldier { get; } = WithAnimations(static zone =>
        zone switch
        {
            < 3 => (45, 26), < 6 => (48, 27), < 9 => (46, 26),
            < 12 => (47, 27), 14 => (25, 28), 15 => (25, 44), 16 => (25, 24),
            _ => (25, 27),
        });

    // ------------------------------------------------------------------
    private static HumanHitZone[] WithAnimations(
        Func<int, (int LimbAnimation, int Reaction)> clips)
    {
        // The multipliers carry over from the soldiers' table.
        var result = new HumanHitZone[Soldier.Count];
        // Rows are indexed by zone number, and each role's selector switches on that index, so the
        // row order here must match the soldiers' table.
        for (int zone = 0; zone < result.Length; zone++)
        {
            (int limb, int reaction) = clips(zone);
            // The with-expression copies the soldier row, so only the multiplier is inherited;
            // both reaction slots receive the same value because the selector yields a single
            // reaction.
            result[zone] = Soldier[zone] with
            {
                LimbAnimation = limb,
                ReactionA = reaction,
                ReactionB = reaction,
            };
        }
        // The array is built once per role at type initialisation, and the property exposes it as
        // a read-only list.
        return result;
    }
}
