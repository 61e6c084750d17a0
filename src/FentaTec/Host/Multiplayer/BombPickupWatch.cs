using FentaTec.Game.Multiplayer.Modes;

namespace FentaTec.Host.Multiplayer;

/// <summary>
/// Sees the local player take up the loose bomb: the frame the screen goes from the bomb lying
/// loose to the player carrying it.
/// </summary>
public sealed class BombPickupWatch
{
    private bool _wasLoose;

    /// <summary>
    /// True on the frame the local player picks the loose bomb up. A bomb handed over at the
    /// round's start was never loose, so it does not count.
    /// </summary>
    public bool Saw(MatchHud? hud)
    {
        bool pickedUp = _wasLoose && hud is { CarriesBomb: true };
        _wasLoose = hud is { BombIsLoose: true };
        return pickedUp;
    }
}
