using FentaTec.Core.Numerics;

namespace FentaTec.Game.Player;

/// <summary>The player/team placement read from an authored player task.</summary>
public readonly record struct PlayerSpawnPoint(
    Vector3d Position,
    float Gamma,
    string Model,
    int Team);
