using FentaTec.Core.Numerics;

namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>
/// A body a spectator's view can be held over: its entity, name and position, whether it is the killer,
/// and a distance in metres.
/// </summary>
public readonly record struct SpectateTarget(int Entity, string Name, Vector3d Position, bool Killer = false,
    float Metres = 0);
