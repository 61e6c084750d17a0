/*
 * Tracks a human's damage: a running total, plus a separate total for each of 17 body zones. Clear
 * resets both totals and loads the zone multipliers from a table that must have exactly 17
 * entries. Add adds the same amount to one zone and to the total, using X87Single arithmetic.
 * MaxDamage starts at 0, so IsFatal holds until MaxDamage is set above Damage.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.Humans;

/// <summary>
/// The damage a human has taken: how much, and where.
/// </summary>
public sealed class Igi2HumanDamage
{
    public const int PartCount = 17;

    private readonly float[] _parts = new float[PartCount];
    private readonly float[] _multipliers = new float[PartCount];

    /// <summary>The accumulated damage.</summary>
    public float Damage { get; set; }

    public float MaxDamage { get; set; }

    public Igi2DamagePart LastPart { get; set; }

    public float PartDamage(Igi2DamagePart part) => _parts[(int)part];

    public float Multiplier(Igi2DamagePart part) => _multipliers[(int)part];

    public bool IsFatal => Damage >= MaxDamage;

    public void Clear(IReadOnlyList<float> multipliers)
    {
        ArgumentNullException.ThrowIfNull(multipliers);
        if (multipliers.Count != PartCount)
        {
            throw new ArgumentException($"A damage table has {PartCount} zones, not {multipliers.Count}.", nameof(multipliers));
        }

        // MaxDamage and LastPart are left as they were.
        Damage = 0f;
        for (var part = 0; part < PartCount; part++)
        {
            _parts[part] = 0f;
            _multipliers[part] = multipliers[part];
        }
    }

    public void Add(Igi2DamagePart part, float amount)
    {
        // Adding 10 twice to a fresh zone makes that zone 20 and Damage 20. Add does not set
        // LastPart, and it does not apply the multiplier.
        _parts[(int)part] = ((X87Single)amount + (X87Single)_parts[(int)part]).F;

        Damage = ((X87Single)amount + (X87Single)Damage).F;
    }
}
