/*
 * Declares two player contracts: one for listing and picking weapon-wheel choices by name, and one
 * for reading the player's shot tally.
 */
using FentaTec.Game.Config;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Input;

namespace FentaTec.Game.Player;

public interface IWeaponWheelPlayer
{
    WeaponWheel Wheel { get; }

    (IReadOnlyList<string> Choices, int Current) WheelChoices();

    void ChooseFromWheel(string choice);
}

public interface IShotTallySource
{
    ShotTally PlayerShots { get; }
}
