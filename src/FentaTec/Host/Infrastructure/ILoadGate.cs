using FentaTec.Game.Multiplayer;
using FentaTec.Game.World;

namespace FentaTec.Host.Infrastructure;

/// <summary>
/// The one question the loading loop asks before revealing a mission: has anything the player
/// stands on still to arrive?
/// </summary>
public interface ILoadGate
{
    /// <summary>
    /// Whether <paramref name="mission"/> may be revealed now. When it may not, <paramref name="waitingFor"/>
    /// names what the loop is waiting on, for the overlay to say for itself; blank is allowed and reads
    /// as no comment at all.
    /// </summary>
    bool IsReady(MissionDescriptor mission, out string? waitingFor);
}
