using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;
using FentaTec.Game.Player;

namespace FentaTec.Game.Igi2.Systems;

/// <summary>
/// Player-owned inputs for the immutable guest handoff. Level-scoped data
/// belongs in <see cref="Igi2GuestLevelStart"/>.
/// </summary>
/// <param name="Position">Authored human placement.</param>
/// <param name="Gamma">Authored facing on the engine XZ plane in degrees.</param>
/// <param name="Difficulty">Effective spawned-level difficulty for the player.</param>
public sealed record Igi2GuestPlayerStart(
    Vector3d Position,
    float Gamma,
    AiDifficulty Difficulty)
{
    /// <summary>Embedded-archive name of the playable Jones model (no extension).</summary>
    public const string JonesModel = "jones_1";

    /// <summary>Third-person character model resource name.</summary>
    public string Model { get; init; } = JonesModel;

    /// <summary>First-person view model resource name.</summary>
    public string FirstPersonModel { get; init; } = string.Empty;

    /// <summary>Primary weapon script resource name.</summary>
    public string WeaponScript { get; init; } = string.Empty;

    /// <summary>
    /// Audio constructed from sound-only files (Amb/Jon/Night/Sel). Null keeps
    /// the silent-bootstrap behavior for callers without ISound banks.
    /// </summary>
    public ITitleAudio? Audio { get; init; }
}
