using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Player;

/// <summary>
/// Which death a shot kills a soldier with.
/// </summary>
public enum SoldierDeathMode
{
    /// <summary>Flung backwards, face up: <c>Thrown_Set</c>.</summary>
    Thrown,

    /// <summary>Flung forwards, face down: <c>SoldierThrownFace_Set</c>.</summary>
    ThrownInTheFace,

    /// <summary>
    /// A wound-keyed fall: <c>Crumple_Set</c>. Where the hit lands then decides
    /// which of the pair plays.
    /// </summary>
    Crumple,
}

/// <summary>
/// Which clip a shot kills a soldier with (<c>Death_Line</c> in
/// <c>soldier.scr</c>).
/// </summary>
public static class SoldierDeath
{
    /// <summary>The regular soldier's backwards throw clip.</summary>
    public const int ThrownBackwardsAnimation = 28;

    /// <summary>The forwards counterpart.</summary>
    public const int ThrownForwardsAnimation = 71;

    /// <summary>The first crumple clip.</summary>
    public const int CrumpleFirstAnimation = 23;

    /// <summary>The other crumple clip (<c>SOLDIER22</c>).</summary>
    public const int CrumpleSecondAnimation = 22;

    /// <summary>The regular soldier's crumple pair.</summary>
    public static IReadOnlyList<int> CrumpleAnimations { get; } =
        [CrumpleFirstAnimation, CrumpleSecondAnimation];

    /// <summary>The head's damage zone.</summary>
    public const int HeadZone = 15;

    /// <summary>The neck's damage zone.</summary>
    public const int NeckZone = 16;

    /// <summary>The death mode a weapon category kills with.</summary>
    public static SoldierDeathMode ModeFor(WeaponCategory category) =>
        category == WeaponCategory.Shotgun ? SoldierDeathMode.Thrown : SoldierDeathMode.Crumple;

    /// <summary>
    /// Picks the clip: for a throw, by whether the shot came from the front;
    /// otherwise a fall where the hit landed. For the crumple pair the head
    /// and neck zones have clips of their own; <paramref name="zones"/> is the
    /// roster's hit zone table. <paramref name="coinFlip"/>'s parity picks the
    /// clip of a pair. A <paramref name="scriptOverride"/> other than -1 is
    /// returned as it is. -1 for a mode with no clip.
    /// </summary>
    public static int Choose(
        SoldierDeathClips clips,
        SoldierDeathMode mode,
        int zone,
        IReadOnlyList<HumanHitZone> zones,
        bool shotFromTheFront,
        int coinFlip,
        int scriptOverride = -1)
    {
        // The clip set and the zone table are both read below, so a null fails here before any
        // clip is chosen.
        ArgumentNullException.ThrowIfNull(clips);
        ArgumentNullException.ThrowIfNull(zones);
        // A script's choice wins over everything, even a mode or zone that would give -1.
        if (scriptOverride != -1)
        {
            return scriptOverride;
        }

        // Only the low bit counts, so a negative flip works too: -3 & 1 is 1, the second clip.
        int flip = coinFlip & 1;
        switch (mode)
        {
            // Both throw modes share one pair; the facing of the shot, not the mode, says
            // backwards or forwards.
            case SoldierDeathMode.Thrown:
            case SoldierDeathMode.ThrownInTheFace:
                return shotFromTheFront ? clips.ThrownBackwards : clips.ThrownForwards;
        }

        // A mode past the known ones has no clip and gets -1.
        if (mode != SoldierDeathMode.Crumple)
        {
            return -1;
        }

        // The unsigned subtraction accepts just 15 and 16: 14 wraps to a huge value, and 17 gives
        // 2. The count check keeps a short zone table from being indexed past its end.
        if ((uint)(zone - HeadZone) <= 1u && zone < zones.Count)
        {
            HumanHitZone zoned = zones[zone];
            return flip == 0 ? zoned.ReactionA : zoned.ReactionB;
        }

        return flip == 0 ? clips.CrumpleFirst : clips.CrumpleSecond;
    }

    /// <summary>
    /// The clip a hit kills with when there is no shot to pick a death from:
    /// the zone's first reaction. A <paramref name="scriptOverride"/> other
    /// than -1 is returned as it is. -1 for a zone outside the table.
    /// </summary>
    public static int ChooseByZone(
        int zone,
        IReadOnlyList<HumanHitZone> zones,
        int scriptOverride = -1)
    {
        ArgumentNullException.ThrowIfNull(zones);
        if (scriptOverride != -1)
        {
            return scriptOverride;
        }

        // Casting to uint sends a negative zone past the count, so one comparison rejects both
        // ends.
        return (uint)zone < zones.Count ? zones[zone].ReactionA : -1;
    }

    /// <summary>
    /// Whether <paramref name="mode"/>'s clip moves the soldier by its root and
    /// so needs him facing the shot.
    /// </summary>
    public static bool TurnsToTheShot(SoldierDeathMode mode) => mode <= SoldierDeathMode.ThrownInTheFace;

    /// <summary>
    /// Turns the soldier along the shot so a root-moving clip carries him on
    /// along it. A zero direction leaves the facing as it is.
    /// </summary>
    /// <param name="direction">
    /// The shot's travel (<c>Damage_Direction</c>), world-space.
    /// </param>
    /// <param name="forward">The soldier's forward vector.</param>
    /// <param name="facing">The soldier's.</param>
    /// <returns>
    /// Whether the backwards throw applies: <c>false</c> for a shot from behind,
    /// where the soldier is turned to face along the shot.
    /// </returns>
    public static bool TurnToTheShot(Vector3d direction, Vector3f forward, ref float facing)
    {
        // A zero vector has no heading to turn to and would divide by zero below.
        if (direction.X == 0.0 && direction.Y == 0.0 && direction.Z == 0.0)
        {
            return true;
        }

        double length = Math.Sqrt((direction.X * direction.X) + (direction.Y * direction.Y) + (direction.Z * direction.Z));
        double x = direction.X / length;
        double y = direction.Y / length;
        double z = direction.Z / length;
        // The shot's heading, as an angle about Z: a shot travelling along +Y gives 0, and one
        // along +X gives -π/2.
        float shooterFacing = (float)Math.Atan2(-x, y);
        // A dot product of zero or less means the soldier faces against the shot, so it hit him
        // from the front. He is turned half a circle so he faces back up the shot, and the
        // backwards throw carries him along it.
        if ((z * forward.Z) + (y * forward.Y) + (x * forward.X) <= 0.0)
        {
            facing = shooterFacing + MathF.PI;
            return true;
        }

        // From behind, he already faces along the shot, and the forwards clip plays.
        facing = shooterFacing;
        return false;
    }
}
