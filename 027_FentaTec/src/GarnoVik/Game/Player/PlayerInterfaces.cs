using GarnoVik.Game.Config;
using GarnoVik.Game.Weapons;
using GarnoVik.Game.World;
using GarnoVik.Input;

namespace GarnoVik.Game.Player;

public interface IWeaponWheelPlayer
{
    WeaponWheel Wheel { get; }

    (IReadOnlyList<string> Choices, int Focus) WheelChoices();

    void ChooseFromWheel(string choice);
}

public interface IShotTallySource
{
    ShotTally PlayerShots { get; }
}
