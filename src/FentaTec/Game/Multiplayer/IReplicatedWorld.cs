/*
 * Declares the co-op console variables and the host-side world contract. Apart from the first
 * block of members, most have default bodies that do nothing or report no support with false, null
 * or an empty list. A world therefore overrides only what its modes need. Some defaults call other
 * members, so overriding one can change another's behaviour, as with IsPlanting and IsUsing.
 */
using FentaTec.Core.Configuration;
using FentaTec.Core.Numerics;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Game.World;

namespace FentaTec.Game.Multiplayer;

[CVarContainer]
public static class CoopCVars
{
    public static readonly BoolCVar FriendlyFire = CVar.Bool("coop_friendlyfire", false, CVarOptions.None,
        "Whether co-op players' rounds hurt one another. The host's setting is the room's.");

    public static readonly NumericCVar<int> EnemyHealthPerPlayer = CVar.Int("coop_enemy_health", 0, 0, 200, CVarOptions.None,
        "Percent more health the soldiers have for each co-op player past the first. The host's setting is the room's.");

    public static readonly NumericCVar<int> ReviveSeconds = CVar.Int("coop_revive_seconds", 5, 1, 30, CVarOptions.None,
        "Seconds a teammate stands beside a downed co-op player to bring it back. The host's setting is the room's.");
}

public interface IReplicatedWorld
{
    int ChannelCount { get; }
    long CurrentTick { get; }
    LagCompensation LagCompensation { get; set; }
    int? AddPlayer(int slot, string name);
    void RemovePlayer(int slot);
    UserCommandBuffer CommandsFor(int slot);
    Snapshot Capture(long tick);
    int TeamOf(int slot);
    IReadOnlyList<WorldDeath> TakeDeaths();
    IReadOnlyList<IRoundObjective> RoundObjectives { get; }
    int CurrentObjective { get; set; }
    void Respawn(int slot);
    void SetSkin(int slot, string skin) { }
    /// <summary>
    /// The default cannot park a player: it removes the player outright and returns false.
    /// </summary>
    bool ParkPlayer(int slot, int parked) { RemovePlayer(slot); return false; }
    /// <summary>
    /// Without parking there is nothing to restore, so the default returns null.
    /// </summary>
    int? UnparkPlayer(int parked, int slot) => null;
    void ForgetPlayer(int parked) { }
    void HoldStill(bool held) { }
    bool TryPlayVersus(bool teams) => false;
    Vector3d? PositionOf(int slot) => null;
    float? YawOf(int slot) => null;
    void ShowWork(int slot, ModeWorkKind? work, int heldTicks, int totalTicks) { }
    void ShowCarrier(int slot) { }
    /// <summary>
    /// Planting defaults to IsUsing, and IsUsing itself defaults to false.
    /// </summary>
    bool IsPlanting(int slot) => IsUsing(slot);
    bool TakeBombDrop(int slot) => false;
    bool ThrowBomb(int slot, Vector3d from, float yaw, bool far) => false;
    Vector3d? ThrownBombAt => null;
    void TakeThrownBomb() { }
    /// <summary>
    /// The default answers true, so a world that does not track the bomb treats every slot as
    /// holding it.
    /// </summary>
    bool HoldsBomb(int slot) => true;
    bool IsUsing(int slot) => false;
    bool Give(int slot, string weapon, int rounds) => false;
    int? AmmoRoom(int slot, string weapon, int upTo) => null;
    IReadOnlyList<string> TakeCombatReport() => Array.Empty<string>();
    string? Describe(int slot) => null;
    /// <summary>
    /// Unlike most defaults, this one returns a message string instead of null, and the message
    /// says the players can't be moved.
    /// </summary>
    string? Teleport(int slot, int toSlot, double metres) => "this game can't move its players";
    void BeginMatch() { }
    IReadOnlyList<RearmedPlayer> TakeRearmed() => Array.Empty<RearmedPlayer>();
    void Blast(Vector3d at, double radius) { }
    WorldRayCast? Collision => null;
    /// <summary>
    /// The default treats a share of 1 or more as lethal and ignores smaller shares and the source
    /// point. Because KillPlayer's default is empty, a world overriding neither sees no effect.
    /// </summary>
    void BlastPlayer(int slot, float healthShare, Vector3d from) { if (healthShare >= 1f) KillPlayer(slot); }
    IReadOnlyList<(int Id, Vector3d At)> GlassNear(Vector3d at, double reach) => Array.Empty<(int, Vector3d)>();
    void ShatterGlass(int id, Vector3d from) { }
    /// <summary>
    /// The default spares no one; it falls back to a plain Blast.
    /// </summary>
    void BlastSparingPlayers(Vector3d at, double radius) => Blast(at, radius);
    void KillPlayer(int slot) { }
    void UseLayout(MpLayout layout) { }
    void SetTeam(int slot, int team) { }
    IReadOnlyList<CombatNote> TakeCombat() => Array.Empty<CombatNote>();
    void MarkLevelStart() { }
    void ResetToLevelStart() { }
    byte[]? CaptureLevel() => null;
    bool HoldsTheDead => false;
    IReadOnlyList<int> TakeRevivals() => Array.Empty<int>();
    bool CanRetryFromCheckpoint => false;
    void RetryFromCheckpoint() { }
    float? ReviveProgressOf(int entity) => null;
}
