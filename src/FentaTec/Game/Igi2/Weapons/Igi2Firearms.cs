using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.Humans;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>Maps a fire type to its ammunition constraints.</summary>
public interface IIgi2FireTypeAmmo
{
    Igi2FireTypeAmmo AmmoInfo(Igi2WeaponTables tables);
}

/// <summary>The half of the human's weapon hand a firing mode needs.</summary>
public interface IIgi2GunOperator
{
    /// <summary>The sideways look.</summary>
    float LookAcross { get; }

    /// <summary>The vertical look.</summary>
    float LookUp { get; }

    /// <summary>
    /// The fire channel values, current and previous, as floats.
    /// </summary>
    float FireChannel { get; }
    float LastFireChannel { get; }
    int Team { get; }
    bool IsPlayer { get; }

    IgiRandom Random { get; }

    /// <summary>Counts a shot fired.</summary>
    void CountShot();

    Igi2HumanView View { get; }

    IReadOnlyList<float> AimFrame { get; }
}
