using FentaTec.Core.Numerics;
using FentaTec.Game.Saves;

namespace FentaTec.Game.Player;

/// <summary>
/// The human player's seventeen hit zones, the table mapping a hit on the skinned mesh to one of
/// them, and their effect on health: retail's <c>InitBuildHumanModelArray</c> /
/// <c>InstantDeathRoutine</c> / <c>ProximityDeathRoutine</c>.
///
/// <para>The accumulated damage equals the incoming damage times the zone's multiplier
/// (<c>InstantDeathRoutine</c>) and the human is dead when that total reaches his maximum health
/// (<c>IsDead</c>).</para>
/// </summary>
public static class HumanDamage
{
    /// <summary>The number of hit zones.</summary>
    public const int ZoneCount = 17;

    /// <summary>The zone a hit on nothing the array covers is charged to (the torso).</summary>
    public const int DefaultZone = 12;

    /// <summary>The torso-rear zone, picked when a torso hit's local forward displacement is negative
    /// and outweighs the side displacement.</summary>
    public const int RearZone = 14;

    /// <summary>The torso-front zone (forward positive).</summary>
    public const int FrontZone = 13;

    /// <summary>A shot within <see cref="HeadProximityUnits"/> in front of the player's head counts as
    /// a hit on it (<c>ProximityDeathRoutine</c>).</summary>
    public const float HeadProximityUnits = 614.4f;

    /// <summary>The head's bone, the reference for <see cref="ProximityZone"/>.</summary>
    public const int ProximityBoneIndex = 4;

    /// <summary>The head zone, also taken by a hit within <see cref="HeadProximityUnits"/> of the
    /// head (<c>ProximityZone</c>).</summary>
    public const int ProximityZone = 15;

    /// <summary>The neck zone.</summary>
    public const int NeckZone = 16;

    /// <summary>The count of mapped body parts (0 .. 29).</summary>
    public const int MappedBodyPartCount = 30;

    /// <summary>The first of the three weapon-chain bones, 20 through 22 – a hit on any of them maps
    /// to no body part and so falls to <see cref="DefaultZone"/>.</summary>
    public const int WeaponChainFirstBone = 20;

    /// <summary>The chain links between the body bones: bones from
    /// <c>WeaponChainFirstBone + WeaponChainBoneCount</c> on are shifted down by this count to reach
    /// their body part.</summary>
    public const int WeaponChainBoneCount = 3;

    /// <summary>The zone each mapped body part takes, in part order 0 .. 29: torso ×4 → neck ×4 →
    /// left upper arm → left forearm → left hand ×4 → right upper arm → right forearm → right hand ×4
    /// → left thigh → left shin → left foot ×3 → right thigh → right shin → right foot ×3.</summary>
    private static readonly int[] ZoneByBodyPart =
    [
        12, 12, 12, 12,
        16, 16, 16, 16,
        11, 10, 9, 9, 9, 9,
        5, 4, 3, 3, 3, 3,
        8, 7, 6, 6, 6,
        2, 1, 0, 0, 0,
    ];

    /// <summary>The zone for a mapped body part (0 .. 29). Outside that range <see cref="DefaultZone"/>
    /// is returned.</summary>
    public static int ZoneOfBodyPart(int bodyPart) =>
        bodyPart < 0 || bodyPart >= MappedBodyPartCount ? DefaultZone : ZoneByBodyPart[bodyPart];

    /// <summary>The body part a bone is charged as, or <c>-1</c> when the bone is a weapon-chain link:
    /// bones below the chain are their own part, bones past it are shifted down by
    /// <see cref="WeaponChainBoneCount"/>.</summary>
    public static int BodyPartOfBone(int bone) =>
        bone < WeaponChainFirstBone ? bone
            : bone >= WeaponChainFirstBone + WeaponChainBoneCount ? bone - WeaponChainBoneCount
            : -1;

    /// <summary>The zone a bone takes; a weapon-chain or unmapped bone takes
    /// <see cref="DefaultZone"/>.</summary>
    public static int ZoneOfBone(int bone) => ZoneOfBodyPart(BodyPartOfBone(bone));

    /// <summary>The torso's zone refined by the hit's position on the body: front or rear (forward
    /// positive or negative, when it outweighs the side displacement). A non-torso zone is
    /// unchanged.</summary>
    public static int RefineByDirection(int zone, float localForward, float localSide) =>
        zone != DefaultZone ? zone
            : Math.Abs(localForward) > Math.Abs(localSide) && localForward <= 0f ? RearZone
            : Math.Abs(localForward) > Math.Abs(localSide) && localForward >= 0f ? FrontZone
            : zone;

    /// <summary>Retail's <c>ProximityDeathRoutine</c>: true when a shot lands in front of the head
    /// (<paramref name="localForward"/> not negative) within <see cref="HeadProximityUnits"/>.</summary>
    public static bool TakesProximityZone(float distanceFromBoneUnits, float localForward) =>
        localForward >= 0f && distanceFromBoneUnits < HeadProximityUnits;

    /// <summary>Human-readable zone name (the runtime's diagnostics).</summary>
    public static string ZoneName(int zone) => zone switch
    {
        0 => "right foot", 1 => "right shin", 2 => "right thigh", 3 => "right hand",
        4 => "right forearm", 5 => "right upper arm",
        6 => "left foot", 7 => "left shin", 8 => "left thigh", 9 => "left hand",
        10 => "left forearm", 11 => "left upper arm",
        12 => "torso", 13 => "torso (front)", 14 => "torso (rear)",
        15 => "HEAD", 16 => "neck",
        _ => $"zone {zone}",
    };

    /// <summary>The damage a hit transfers (<c>InstantDeathRoutine</c>: incoming damage × the struck
    /// zone's multiplier).</summary>
    public static float DamageOfHit(float zoneMultiplier, float damageFactor) =>
        zoneMultiplier * damageFactor;

    /// <summary>True once the accumulated damage reaches the maximum health (<c>IsDead</c>).</summary>
    public static bool IsDead(float accumulatedDamage, float maximumHealth) =>
        accumulatedDamage >= maximumHealth;

    /// <summary>The one-to-zero health fraction the HUD shows (1 full, 0 incapacitated) –
    /// <c>1.0 - totalHumanDamage / ourHealth</c>, never below zero.</summary>
    public static float RemainingFraction(float accumulatedDamage, float maximumHealth)
    {
        // A maximum health of zero or less is not guarded here. Zero damage over zero health gives
        // NaN, and NaN fails the `< 0` test, so it is returned unchanged. Callers must pass a
        // positive maximum.
        float remaining = 1f - accumulatedDamage / maximumHealth;
        return remaining < 0f ? 0f : remaining;
    }
}

/// <summary>What fell on the player – retail's <c>PeopleBouncing::doDamage</c> /
/// <c>getDamageCGF</c> / <c>getViewKick</c> / <c>getSearchRadius</c>.</summary>
/// <param name="SpeedMetresPerSecond">The landing speed (the tick velocity times <c>2^-12</c> and the
/// engine's 30 ticks a second).</param>
/// <param name="Damage">The health taken.</param>
/// <param name="SoundName">The fall sound (<see cref="string.Empty"/> = silent).</param>
/// <param name="ViewKickUnits">The flinch the screen takes (downward, never beyond 1024 units).</param>
/// <param name="HearingRadiusUnits">How far the noise carries (guards sweeping for it, retail's
/// <c>getSearchRadius</c>).</param>
public readonly record struct HumanFallImpact(
    float SpeedMetresPerSecond,
    float Damage,
    string SoundName,
    float ViewKickUnits,
    float HearingRadiusUnits);

/// <summary>
/// The hurt from a fall the player survives, decoded from retail's <c>PeopleBouncing</c>.
///
/// <para>Above 14 m/s the damage is <c>(speed - 14) / 13 * maximumHealth</c>; the sound is
/// <c>player_fall_1/2/3</c> by the fraction of the maximum health – no damage no sound, under a tenth
/// the first, under a fifth the second, the third above. The screen kicks down by
/// <c>min(speed / 8, 1) · 1024</c> units (<c>getViewKick</c>), and the noise carries
/// <see cref="SafeImpactHearingRadiusUnits"/>, or twice that when the fall dealt damage
/// (<c>getSearchRadius</c>).</para>
/// </summary>
public static class HumanFallDamage
{
    /// <summary>PEOPLEBO.CPP's <c>movingSpeed &gt; 14.0</c> test, in metres per second.</summary>
    public const float SafeSpeedMetresPerSecond = 14f;

    /// <summary>PEOPLEBO.CPP's <c>/ 13.0</c>: the lethal span above <see cref="SafeSpeedMetresPerSecond"/>.</summary>
    public const float LethalSpeedRangeMetresPerSecond = 13f;

    /// <summary>PEOPLEBO.CPP's <c>getDamageCGF</c> sound thresholds, as fractions of the maximum health:
    /// no damage no sound, under a tenth the first, under a fifth the second, the third above.</summary>
    public const float MediumSoundDamageFraction = 0.1f;

    /// <summary>
    /// This is the upper bound of the player_fall_2 band. A damage at or above a fifth of the
    /// maximum health plays player_fall_3.
    /// </summary>
    public const float HeavySoundDamageFraction = 0.2f;

    /// <summary>HUMANOB.CPP <c>getViewKick</c>'s <c>result = 1024.0</c> clamp.</summary>
    public const float MaximumViewKickUnits = 1024f;

    /// <summary>The hearing radius when the fall deals no damage, in units.</summary>
    public const float SafeImpactHearingRadiusUnits = 20480f;

    /// <summary>The same radius when the fall dealt damage: exactly two safe landings.</summary>
    public const float DamagingImpactHearingRadiusUnits = SafeImpactHearingRadiusUnits * 2f;

    /// <summary>The damage and sounds a landing at <paramref name="verticalVelocityUnitsPerTick"/>
    /// deals a player of <paramref name="maximumHealth"/> (the velocity's sign is ignored).</summary>
    public static HumanFallImpact Calculate(float verticalVelocityUnitsPerTick, float maximumHealth)
    {
        // Over one fixed tick: speed(m/s) = units_per_tick * 2.4414e-4 * 30.
        float speed = Math.Abs(verticalVelocityUnitsPerTick) * 0.00024414062f * 30f;
        // The kick is negative because the screen kicks downward. It reaches the full 1024 units
        // at 8 m/s. For example, 2048 units a tick is 2048 × 2⁻¹² × 30 = 15 m/s. Then 15 × 0.125 =
        // 1.875, which clamps to 1, giving −1024.
        float viewKick = -Math.Clamp(speed * 0.125f, 0f, 1f) * MaximumViewKickUnits;
        // Landings at or below 14 m/s deal nothing. At 14 + 13 = 27 m/s the damage equals the
        // whole maximum health. At 15 m/s it is 1/13 of the maximum, about 0.077, which is below a
        // tenth and so plays player_fall_1.
        float damage = Math.Max(0f, speed - SafeSpeedMetresPerSecond) * (1f / LethalSpeedRangeMetresPerSecond) * maximumHealth;
        // The tests run from the smallest band up, so a damage exactly on a threshold takes the
        // louder sound. For example, a damage of exactly a tenth of the maximum plays
        // player_fall_2. With a maximum health of zero the damage is zero and the landing is
        // silent.
        string sound = damage <= 0f ? string.Empty
            : damage < maximumHealth * MediumSoundDamageFraction ? "player_fall_1"
            : damage < maximumHealth * HeavySoundDamageFraction ? "player_fall_2"
            : "player_fall_3";
        // Any positive damage doubles the hearing radius, from 20480 to 40960 units, however small
        // the damage is.
        return new HumanFallImpact(speed, damage, sound, viewKick,
            damage > 0f ? DamagingImpactHearingRadiusUnits : SafeImpactHearingRadiusUnits);
    }
}

/// <summary>The distances the player's ground probe works with, in world units.</summary>
public static class HumanGroundQuery
{
    /// <summary>How far the feet may step down while airborne.</summary>
    public const double AirborneStepDownInUnits = 0d;

    /// <summary>How far the feet may step down while grounded.</summary>
    public const double GroundedStepDownInUnits = 2048d;

    /// <summary>How far the feet may step down while sliding.</summary>
    public const double SlidingStepDownInUnits = 8192d;

    /// <summary>The probe's origin above the feet when standing.</summary>
    public const double ProbeOriginStandingInUnits = 1638.4;

    /// <summary>The probe's origin above the feet when crouching.</summary>
    public const double ProbeOriginCrouchingInUnits = 819.2;

    /// <summary>The material probe's start above the feet.</summary>
    public const double MaterialProbeAboveInUnits = 204.8;

    /// <summary>The material probe's depth.</summary>
    public const double MaterialProbeDepthInUnits = 2048d;

    /// <summary>A roof closer than this is over the player.</summary>
    public const double RoofClearanceInUnits = 7372.8;

    /// <summary>The length of the downward ground ray.</summary>
    public const double GroundDropUnits = 4.096e+06;

    /// <summary>Two over pi: radians to a quarter-turn scale.</summary>
    public const float GroundAngleScale = 0.63661975f;

    /// <summary>How far the feet may step down this tick.</summary>
    public static double StepDownBudget(bool grounded, bool sliding) =>
        sliding ? SlidingStepDownInUnits
            : !grounded ? AirborneStepDownInUnits
            : GroundedStepDownInUnits;

    /// <summary>The probe's origin above the feet for the stance.</summary>
    public static double ProbeOrigin(bool crouching) =>
        !crouching ? ProbeOriginStandingInUnits : ProbeOriginCrouchingInUnits;

    /// <summary>True when the ground is within the step-down budget.</summary>
    public static bool IsStandingOn(double distanceToGround, double budget) =>
        distanceToGround <= budget;

    /// <summary>True when a roof is closer than <see cref="RoofClearanceInUnits"/>.</summary>
    public static bool IsUnderRoof(double distanceToRoof) =>
        distanceToRoof < RoofClearanceInUnits;
}

/// <summary>
/// The directional hurt overlay, decoded from HUMANOB.CPP (<c>doHit</c>,
/// <c>displayHurtPicture</c>): a hit lights the four edge sprites at a level drawn from the hit's
/// random into <b>[0.4, 0.8]</b>; the edges facing away from the hit's dominant axis are lit at half
/// that level. A zero view direction leaves every edge at the full level. Every edge fades by
/// <see cref="FadePerTick"/> each tick.
/// </summary>
public sealed class HumanDamageFlash
{
    /// <summary>The amount every lit edge fades per tick.</summary>
    public const float FadePerTick = 0.022222223f;

    /// <summary>The lowest hit level: <c>0.4 + random × 0.4</c>.</summary>
    public const float MinimumHitIntensity = 0.4f;

    /// <summary>
    /// The random adds at most this much to the minimum, so the hit level spans 0.4 to 0.8.
    /// </summary>
    public const float HitIntensityRange = 0.4f;

    /// <summary>An edge facing away from the hit is lit at this fraction of the hit's level.</summary>
    public const float OppositeEdgeScale = 0.5f;

    private float _topLeft;

    /// <summary>The top-left edge's alpha.</summary>
    public float TopLeft => _topLeft;

    /// <summary>The top-right edge's alpha.</summary>
    public float TopRight => _topRight;

    /// <summary>The bottom-right edge's alpha.</summary>
    public float BottomRight => _bottomRight;

    /// <summary>The bottom-left edge's alpha.</summary>
    public float BottomLeft => _bottomLeft;

    private float _topRight;
    private float _bottomRight;
    private float _bottomLeft;

    /// <summary>True while any edge is lit.</summary>
    public bool IsActive => _topLeft > 0f || _topRight > 0f || _bottomRight > 0f || _bottomLeft > 0f;

    /// <summary>
    /// The hit response. <paramref name="viewDirection"/> is the hit's direction relative to the view
    /// (X forward/back, Y up/down, Z side); <paramref name="randomUnit"/> is the game's random on
    /// [0, 1).
    /// </summary>
    public void Hit(Vector3f viewDirection, float randomUnit)
    {
        // The level is drawn before the zero-direction check, so a hit with no direction still
        // lights every edge in the 0.4 to 0.8 range.
        float full = RetailIntensity(randomUnit);
        // This is an exact comparison. A direction that is tiny but not zero still takes the
        // dominant-axis branches below.
        if (viewDirection == Vector3f.Zero)
        {
            SetCorners(full, full, full, full);
            return;
        }

        float opposite = full * OppositeEdgeScale;
        float forward = viewDirection.X;
        float up = viewDirection.Y;
        float side = viewDirection.Z;
        float absForward = MathF.Abs(forward);
        float absUp = MathF.Abs(up);
        float absSide = MathF.Abs(side);
        // The comparisons are strict, so forward wins only when it beats both other axes. A tie
        // with up or side falls through to the next branch. A hit from behind (forward ≤ 0) dims
        // the top pair and lights the bottom pair fully.
        if (absForward > absUp && absForward > absSide)
        {
            // Mostly forward/back: the top or the bottom pair is dimmed.
            SetCorners(
                forward <= 0f ? opposite : full,
                forward <= 0f ? opposite : full,
                forward <= 0f ? full : opposite,
                forward <= 0f ? full : opposite);
        }
        else if (absUp < absForward || absUp < absSide)
            // Mostly sideways: the left or the right pair is dimmed.
            SetCorners(
                side <= 0f ? full : opposite,
                side <= 0f ? opposite : full,
                side <= 0f ? opposite : full,
                side <= 0f ? full : opposite);
        else if (up <= 0f)
        {
            // Up dominates or ties here and is not positive, so every edge takes the full level,
            // the same as the zero-direction case.
            SetCorners(full, full, full, full);
        }
        else
        {
            // Up dominates and is positive, so the right-hand pair stays full and the left-hand
            // pair is dimmed to half.
            SetCorners(opposite, full, full, opposite);
        }
    }

    /// <summary>Lights every edge from its own random.</summary>
    public void HitEveryCorner(float topLeft, float topRight, float bottomRight, float bottomLeft) =>
        SetCorners(
            RetailIntensity(topLeft),
            RetailIntensity(topRight),
            RetailIntensity(bottomRight),
            RetailIntensity(bottomLeft));

    /// <summary>The hit level: <c>0.4 + clamp(random, 0, 1) × 0.4</c>.</summary>
    public static float RetailIntensity(float randomUnit) =>
        MinimumHitIntensity + Math.Clamp(randomUnit, 0f, 1f) * HitIntensityRange;

    /// <summary>The per-tick fade, on every edge whether or not it is lit (clamped at zero).</summary>
    public void Tick()
    {
        _topLeft = Fade(_topLeft);
        _topRight = Fade(_topRight);
        _bottomRight = Fade(_bottomRight);
        _bottomLeft = Fade(_bottomLeft);
    }

    /// <summary>
    /// The negated test also sends NaN and negative values to zero. FadePerTick is 1/45, so a 0.8
    /// edge goes dark after 36 ticks and a 0.4 edge after 18.
    /// </summary>
    private static float Fade(float corner) =>
        !(corner > 0f) ? 0f : Math.Max(0f, corner - FadePerTick);

    /// <summary>
    /// Every hit overwrites all four edges rather than adding to them. A weaker hit that lands
    /// while an edge is still bright therefore lowers it.
    /// </summary>
    private void SetCorners(float topLeft, float topRight, float bottomRight, float bottomLeft)
    {
        _topLeft = topLeft;
        _topRight = topRight;
        _bottomRight = bottomRight;
        _bottomLeft = bottomLeft;
    }
}

/// <summary>The player's health: the damage accumulated over the hit zones, scaled by difficulty,
/// and saved with the game.</summary>
public sealed class HumanHealth : IExchangedState, ISavedState
{
    /// <summary>
    /// The scale stays at 1 unless it is set by the initializer or by UseBody.
    /// </summary>
    private float _damageScale = 1f;

    /// <summary>
    /// The maximum health is not validated here. A zero or negative value passes straight to IsDead
    /// and RemainingFraction.
    /// </summary>
    public HumanHealth(IReadOnlyList<HumanHitZone> zones, float maximumHealth = 1f)
    {
        ArgumentNullException.ThrowIfNull(zones);
        Zones = zones;
        BaseMaximumHealth = maximumHealth;
        MaximumHealth = maximumHealth;
    }

    /// <summary>The hit zones with their multipliers.</summary>
    public IReadOnlyList<HumanHitZone> Zones { get; private set; }

    /// <summary>The maximum health the body was set up with.</summary>
    public float BaseMaximumHealth { get; private set; }

    /// <summary>The current maximum health.</summary>
    public float MaximumHealth { get; private set; }

    /// <summary>Changes the maximum health, keeping the remaining fraction.</summary>
    public void RescaleMaximumHealth(float maximumHealth)
    {
        // A non-positive maximum is ignored. An unchanged maximum returns early, so the damage is
        // not recomputed through a float round trip.
        if (maximumHealth <= 0f || MaximumHealth == maximumHealth)
            return;
        // The fraction must be read before MaximumHealth changes, because RemainingFraction
        // divides by the current maximum. For example, 25 damage of 100 leaves 0.75. Rescaling to
        // 200 then sets the damage to 50.
        float remaining = RemainingFraction;
        MaximumHealth = maximumHealth;
        // A dead body has a remaining fraction of 0, so it comes out with the damage equal to the
        // new maximum and stays dead. The clamp also keeps overkill from carrying over.
        Damage = Math.Clamp(maximumHealth * (1f - remaining), 0f, maximumHealth);
    }

    /// <summary>The factor every zone hit is multiplied by.</summary>
    public float DamageScale
    {
        get => _damageScale;
        init => _damageScale = value;
    }

    /// <summary>Switches to another body's zones, health and damage scale.</summary>
    public void UseBody(IReadOnlyList<HumanHitZone> zones, float maximumHealth, float damageScale)
    {
        ArgumentNullException.ThrowIfNull(zones);
        Zones = zones;
        // The damage scale and base maximum are replaced unconditionally. RescaleMaximumHealth
        // returns early when the maximum is unchanged, so the accumulated damage is kept as it is
        // in that case.
        _damageScale = damageScale;
        BaseMaximumHealth = maximumHealth;
        RescaleMaximumHealth(maximumHealth);
    }

    /// <summary>True while no damage is taken.</summary>
    public bool Invulnerable { get; set; }

    /// <summary>The damage scale for a difficulty: 0.75 on the easiest, 1.25 on the hardest.</summary>
    public static float DifficultyDamageScale(int difficulty) => difficulty switch
    {
        0 => 0.75f,
        2 => 1.25f,
        _ => 1f,
    };

    /// <summary>The accumulated damage.</summary>
    public float Damage { get; private set; }

    /// <summary>True once the damage reaches the maximum health.</summary>
    public bool IsDead => HumanDamage.IsDead(Damage, MaximumHealth);

    /// <summary>
    /// Only the damage and the hit count are exchanged. Maximum health, zones, damage scale and
    /// invulnerability come from the body setup. The read and write order must stay the same on
    /// save and load.
    /// </summary>
    void IExchangedState.Exchange(StateExchange exchange)
    {
        Damage = exchange.Real(Damage);
        Hits = exchange.Int(Hits);
    }

    /// <summary>The health fraction left.</summary>
    public float RemainingFraction => HumanDamage.RemainingFraction(Damage, MaximumHealth);

    /// <summary>The number of hits taken.</summary>
    public int Hits { get; private set; }

    /// <summary>Charges a hit on <paramref name="zone"/>; with instant death disabled a head or neck
    /// hit takes the plain damage instead of the zone's multiplier. Returns the damage dealt.</summary>
    public float Apply(int zone, float damageFactor, bool instantDeathDisabled = false)
    {
        // An invulnerable player neither takes the damage nor counts the hit.
        if (Invulnerable)
            return 0f;
        // The zone indexes the supplied Zones list, not a fixed seventeen. An index outside it is
        // dropped without counting a hit.
        if (zone < 0 || zone >= Zones.Count)
            return 0f;
        bool headOrNeck = zone is HumanDamage.ProximityZone or HumanDamage.NeckZone;
        // The head and neck multiplier is bypassed only here. The plain damage is still scaled by
        // difficulty on the next step.
        float damage = instantDeathDisabled && headOrNeck
            ? damageFactor
            : HumanDamage.DamageOfHit(Zones[zone].Multiplier, damageFactor);
        // For example, a zone multiplier of 2 and an incoming 10 on the hardest difficulty (1.25)
        // gives 25.
        damage *= DamageScale;
        // Damage is not capped at the maximum, so further hits keep adding past death.
        // RemainingFraction clamps the HUD value at zero.
        Damage += damage;
        Hits++;
        return damage;
    }

    /// <summary>Charges an unscaled damage on <paramref name="zone"/>. Returns the damage dealt.</summary>
    public float ApplyDirect(int zone, float damage)
    {
        if (Invulnerable)
            return 0f;
        // Non-positive damage is rejected, so this path can never heal. The damage also skips
        // DamageScale.
        if (zone < 0 || zone >= Zones.Count || damage <= 0f)
            return 0f;
        Damage += damage;
        Hits++;
        return damage;
    }

    /// <summary>Clears the damage and the hit count.</summary>
    public void Reset()
    {
        Damage = 0f;
        Hits = 0;
    }

    /// <summary>Heals a fraction of the maximum health. Returns the damage removed.</summary>
    public float HealFraction(float fraction)
    {
        // Nothing is healed when the fraction is not positive or the player is undamaged. The
        // returned 0 then means nothing changed.
        if (fraction <= 0f || Damage <= 0f)
            return 0f;
        float before = Damage;
        // The damage floors at zero, so the return is the damage actually removed. For example, 30
        // damage healed by 0.5 of 40 removes 20, and healing again removes the last 10.
        Damage = Math.Max(0f, Damage - MaximumHealth * fraction);
        return before - Damage;
    }
}

/// <summary>Where the hitscan meets the player body.</summary>
/// <param name="Position">The crossing point, world space.</param>
/// <param name="Distance">Distance from the ray origin.</param>
/// <param name="Zone">The hit zone (<see cref="HumanDamage.ZoneOfBodyPart"/>, refined front/rear).</param>
/// <param name="LocalForward">The point's displacement from the skeleton pivot along the body's
/// local forward (character-local units).</param>
/// <param name="LocalSide">The point's displacement along the body's local side axis.</param>
/// <param name="Bone">The skeleton bone owning the mesh part struck, or -1 when the hit is not over a
/// posed part.</param>
/// <param name="Material">The surface's material index (-1 = none).</param>
/// <param name="IsExit">True when the ray left the body.</param>
/// <param name="Normal">The body entry/exit face normal in world space. Zero for a synthetic
/// input.</param>
public readonly record struct HumanHit(
    Vector3d Position,
    double Distance,
    int Zone,
    float LocalForward,
    float LocalSide,
    int Bone = -1,
    int Material = -1,
    bool IsExit = false,
    Vector3f Normal = default);

/// <summary>
/// One surface crossing while walking ordered player-body hits: <see cref="Entering"/> is true for
/// the face the ray entered, <c>false</c> for the face it left, and <see cref="Material"/> is that
/// exact face's material.
/// </summary>
/// <param name="Entering">True when the ray enters the body; false when it leaves.</param>
/// <param name="Material">The crossed surface's material index.</param>
/// <param name="Hit">The crossing itself.</param>
public readonly record struct HumanBodyCrossing(bool Entering, int Material, HumanHit Hit);
