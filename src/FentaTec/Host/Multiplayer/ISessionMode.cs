using FentaTec.Game.Multiplayer;
using FentaTec.Game.Multiplayer.Modes;

namespace FentaTec.Host.Multiplayer;

/// <summary>
/// The shared level: the mode the room agreed, and the layout the lobby composed for it
/// (empty from a host that did not, which then composes the mode's own).
/// </summary>
public interface ISessionMode
{
    string Mode { get; }
    /// <summary>
    /// Null when the host composed no layout, leaving the mode's own to be composed.
    /// </summary>
    MpLayout? Layout { get; set; }
}
