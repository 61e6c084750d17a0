/*
 * Holds the ammo choice and round counts for a fire trigger.
 */
using FentaTec.Game.Igi2.Tasks;

namespace FentaTec.Game.Igi2.Weapons;

// Active ammo selection for the current fire trigger.
public readonly record struct Igi2FireTypeAmmo(
    Igi2AmmoTypeTask? AmmoType,
    int RoundsToFire,
    int BulletsPerRound,
    int RoundsPerClip)
{
    /// <summary>
    /// Absent is all zero, while None differs by keeping RoundsPerClip at 1.
    /// </summary>
    public static Igi2FireTypeAmmo Absent => default;

    public static Igi2FireTypeAmmo None => new(null, 0, 0, 1);

    public static Igi2FireTypeAmmo OneRound(Igi2AmmoTypeTask ammoType) => new(ammoType, 1, 1, 1);
}
