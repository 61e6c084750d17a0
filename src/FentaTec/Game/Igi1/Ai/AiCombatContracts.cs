using FentaTec.Core.Numerics;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// What order a body wrote onto a player-input slot.
/// </summary>
/// <param name="Slot">
/// The <see cref="Player.PlayerInputSlot"/> the write hit.
/// </param>
/// <param name="Value">
/// The magnitude written.
/// </param>
public readonly record struct AiRawInputWrite(
    int Slot,
    float Value);

/// <summary>
/// What order a body wrote into one of its own channels.
/// </summary>
/// <param name="Channel">
/// The channel the write addresses.
/// </param>
/// <param name="Slot">
/// The live input slot the channel's motion is read off, or
/// <see cref="AiCombatChannels.None"/> for an input channel the class
/// never wires.
/// </param>
/// <param name="Value">
/// The magnitude written.
/// </param>
public readonly record struct AiChannelWrite(
    AiCombatChannel Channel,
    int Slot,
    float Value);

/// <summary>
/// The per-class number block the combat table supplies.
/// </summary>
public sealed class AiCombatParameters
{
    // The clock the table's seconds are on and the scale of its metres.
    public const double TicksPerSecond = 30.0;

    /// <summary>
    /// Example: a grenade minimum of 2.5 metres becomes 10240 units.
    /// </summary>
    public const double UnitsPerMetre = 4096.0;

    public AiCombatParameters(HumanAiConfigItemTask item)
    {
        ArgumentNullException.ThrowIfNull(item);

        Source = item;
        InitialMovementDelayTicks = ToTicks(item.InitialMovementDelaySeconds);
        MovementDelayTicks = ToTicks(item.MovementDelaySeconds);
        MaximumRoundsPerSequence = item.MaximumRoundsPerSequence;
        TargetingTimeoutTicks = ToTicks(item.TargetingTimeoutSeconds);
        EvasiveActionProbability = item.EvasiveActionProbability;
        EvasiveStandRollOrLieDownProbability = item.EvasiveStandRollOrLieDownProbability;
        EvasiveKneelRollOrLieDownProbability = item.EvasiveKneelRollOrLieDownProbability;
        EvasiveStandRollSideProbability = item.EvasiveStandRollSideProbability;
        EvasiveKneelRollSideProbability = item.EvasiveKneelRollSideProbability;
        HitProbabilityAtMinimumRange = item.HitProbabilityAtMinimumRange;
        HitProbabilityAtMaximumRange = item.HitProbabilityAtMaximumRange;
        MinimumClipFraction = item.MinimumClipFraction;
        RandomClipFraction = item.RandomClipFraction;
        MinimumFiringDelaySeconds = item.MinimumFiringDelaySeconds;
        RandomFiringDelaySeconds = item.RandomFiringDelaySeconds;
        MinimumShotDelaySeconds = item.MinimumShotDelaySeconds;
        RandomShotDelaySeconds = item.RandomShotDelaySeconds;
        GrenadeThrowProbability = item.GrenadeThrowProbability;
        GrenadeThrowWhenReloadingProbability = item.GrenadeThrowWhenReloadingProbability;
        GrenadeMinimumDistanceInUnits = (float)(item.GrenadeMinimumDistanceMetres * UnitsPerMetre);
        GrenadeMaximumDistanceInUnits = (float)(item.GrenadeMaximumDistanceMetres * UnitsPerMetre);
        GrenadeMinimumFlyTimeSeconds = item.GrenadeMinimumFlyTimeSeconds;
        GrenadeRandomFlyTimeSeconds = item.GrenadeRandomFlyTimeSeconds;
        GrenadeMinimumExplodeTimeSeconds = item.GrenadeMinimumExplodeTimeSeconds;
        GrenadeRandomExplodeTimeSeconds = item.GrenadeRandomExplodeTimeSeconds;
        CloseCombatHitProbability = item.CloseCombatHitProbability;
        CloseCombatDamage = item.CloseCombatDamage;
        LieDownMinimumDistanceInUnits = item.LieDownMinimumDistanceMetres * UnitsPerMetre;
        TrackingDistanceInUnits = item.TrackingDistanceMetres * UnitsPerMetre;
        AimPrecision = item.AimPrecision;
        // The table's damage scale is taken as this class's maximum health.
        MaximumHealth = item.DamageScale;
        RecoilThreshold = item.RecoilThreshold;
    }

    /// <summary>
    /// The record the numbers were read from.
    /// </summary>
    public HumanAiConfigItemTask Source { get; }

    public int InitialMovementDelayTicks { get; }

    public int MovementDelayTicks { get; }

    public int MaximumRoundsPerSequence { get; }

    public int TargetingTimeoutTicks { get; }

    public float EvasiveActionProbability { get; }

    public float EvasiveStandRollOrLieDownProbability { get; }

    public float EvasiveKneelRollOrLieDownProbability { get; }

    public float EvasiveStandRollSideProbability { get; }

    public float EvasiveKneelRollSideProbability { get; }

    public float HitProbabilityAtMinimumRange { get; }

    public float HitProbabilityAtMaximumRange { get; }

    public float MinimumClipFraction { get; }

    public float RandomClipFraction { get; }

    public float MinimumFiringDelaySeconds { get; }

    public float RandomFiringDelaySeconds { get; }

    public float MinimumShotDelaySeconds { get; }

    public float RandomShotDelaySeconds { get; }

    public float GrenadeThrowProbability { get; }

    public float GrenadeThrowWhenReloadingProbability { get; }

    public float GrenadeMinimumDistanceInUnits { get; }

    public float GrenadeMaximumDistanceInUnits { get; }

    public float GrenadeMinimumFlyTimeSeconds { get; }

    public float GrenadeRandomFlyTimeSeconds { get; }

    public float GrenadeMinimumExplodeTimeSeconds { get; }

    public float GrenadeRandomExplodeTimeSeconds { get; }

    public float CloseCombatHitProbability { get; }

    public float CloseCombatDamage { get; }

    public double LieDownMinimumDistanceInUnits { get; }

    public double TrackingDistanceInUnits { get; }

    public double AimPrecision { get; }

    public float MaximumHealth { get; }

    public float RecoilThreshold { get; }

    /// <summary>
    /// A duration in seconds, in whole ticks.
    /// </summary>
    public static int ToTicks(float seconds)
    {
        // Truncates toward zero: 0.05 seconds is 1.5 ticks and becomes 1, and anything under one
        // tick becomes 0.
        return (int)(seconds * TicksPerSecond);
    }
}

/// <summary>
/// A target and the attackers aiming at it.
/// </summary>
public sealed class AiCombatTarget
{
    /// <summary>
    /// How many attackers one target tolerates.
    /// </summary>
    public const int PoolSize = 8;

    /// <summary>
    /// How many of the attackers may hold <see cref="AiAimMode.Aiming"/> at
    /// once.
    /// </summary>
    public const int MaximumAimers = 4;

    /// <summary>
    /// Parallel lists: the mode at each index belongs to the attacker at the same index, so every
    /// change must touch both.
    /// </summary>
    private readonly List<object> _attackers = [];
    private readonly List<AiAimMode> _modes = [];

    public AiCombatTarget(object target)
    {
        ArgumentNullException.ThrowIfNull(target);

        Target = target;
    }

    /// <summary>
    /// The object being attacked.
    /// </summary>
    public object Target { get; }

    /// <summary>
    /// The attackers, in the order they are held.
    /// </summary>
    public IReadOnlyList<object> Attackers => _attackers;

    /// <summary>
    /// The last position the target was seen at.
    /// </summary>
    public Vector3d Position { get; private set; }

    /// <summary>
    /// Whether the target has ever been seen.
    /// </summary>
    public bool HasBeenSeen { get; private set; }

    /// <summary>
    /// How many flagged releases let an attacker go while others remained.
    /// </summary>
    public int FlaggedRemovals { get; private set; }

    /// <summary>
    /// Whether any attacker is held.
    /// </summary>
    public bool IsLive => _attackers.Count > 0;

    /// <summary>
    /// Takes on an attacker, holding no aim mode yet.
    /// </summary>
    public void Add(object attacker)
    {
        ArgumentNullException.ThrowIfNull(attacker);

        // Adding an attacker already held is a no-op and keeps its current mode.
        if (_attackers.Contains(attacker))
        {
            return;
        }

        _attackers.Add(attacker);
        _modes.Add(AiAimMode.None);
    }

    /// <summary>
    /// Sets the mode an attacker holds.
    /// </summary>
    public void Aim(object attacker, AiAimMode mode)
    {
        // An attacker that is not held is ignored rather than added.
        int index = _attackers.IndexOf(attacker);
        if (index >= 0)
        {
            _modes[index] = mode;
        }
    }

    /// <summary>
    /// The mode an attacker holds.
    /// </summary>
    public AiAimMode ModeOf(object attacker)
    {
        int index = _attackers.IndexOf(attacker);
        return index < 0 ? AiAimMode.None : _modes[index];
    }

    /// <summary>
    /// How many attackers hold a mode.
    /// </summary>
    public int Count(AiAimMode mode)
    {
        int count = 0;
        foreach (AiAimMode value in _modes)
        {
            if (value == mode)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// The mode an attacker should take: Aiming while fewer than four hold
    /// it, Crowded otherwise, never None. The answer is given, not taken.
    /// </summary>
    public AiAimMode ModeToTake(object attacker)
    {
        // The asking attacker's own Aiming counts toward the four, so one already aiming may be
        // told Crowded when four hold it.
        return Count(AiAimMode.Aiming) < MaximumAimers ? AiAimMode.Aiming : AiAimMode.Crowded;
    }

    /// <summary>
    /// Records where the target was seen.
    /// </summary>
    public void Refresh(Vector3d position)
    {
        Position = position;
        HasBeenSeen = true;
    }

    /// <summary>
    /// Lets an attacker go.
    /// </summary>
    /// <param name="attacker">
    /// The attacker that is done.
    /// </param>
    /// <param name="flag">
    /// Whether the release bumps <see cref="FlaggedRemovals"/> when other
    /// attackers remain.
    /// </param>
    /// <returns>
    /// Whether no attacker is left.
    /// </returns>
    public bool Remove(object attacker, bool flag = false)
    {
        int index = _attackers.IndexOf(attacker);
        if (index < 0)
        {
            // Releasing an unknown attacker changes nothing and reports whether the pool is
            // already empty.
            return !IsLive;
        }

        // The last attacker's release never bumps FlaggedRemovals, even when flagged.
        if (_attackers.Count == 1)
        {
            _attackers.Clear();
            _modes.Clear();
            return true;
        }

        // Swaps the tail into the freed slot.
        int last = _attackers.Count - 1;
        // Order is not preserved: the tail attacker moves into the freed index together with its
        // mode.
        _attackers[index] = _attackers[last];
        _modes[index] = _modes[last];
        _attackers.RemoveAt(last);
        _modes.RemoveAt(last);

        if (flag)
        {
            FlaggedRemovals++;
        }

        return false;
    }
}

/// <summary>
/// What a burst is priced on, the weapon its creature holds.
/// </summary>
/// <param name="AmmoInClip">
/// The rounds left in the clip.
/// </param>
/// <param name="ClipSize">
/// The clip's size, the base the burst is measured against.
/// </param>
/// <param name="BurstSize">
/// The weapon's own burst.
/// </param>
/// <param name="Category">
/// The weapon's category, which decides whether and how the weapon fires a
/// burst.
/// </param>
public readonly record struct AiCombatWeaponState(
    int AmmoInClip,
    int ClipSize,
    int BurstSize,
    WeaponCategory Category);
