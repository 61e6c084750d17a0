using FentaTec.Core.Numerics;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Game.Player;

namespace FentaTec.Host;

/// <summary>
/// A live match's scoreboard together with the match details the HUD and
/// spectator views read. Members beyond the scoreboard, the viewer's slot
/// and the title have neutral defaults.
/// </summary>
public interface ISessionScoreboard
{
    /// <summary>
    /// The live standings; the only member, with the viewer's slot and the title, that every
    /// implementation must supply.
    /// </summary>
    Scoreboard CurrentScoreboard { get; }

    /// <summary>
    /// The viewer's own roster slot, or null when there is none.
    /// </summary>
    int? LocalEntity { get; }

    /// <summary>
    /// The human-readable title of this match.
    /// </summary>
    string Title { get; }

    string? RoomCode => null;

    string Mode => string.Empty;

    /// <summary>The match's place name; the title by default.</summary>
    string Place => Title;

    float? OwnRevive => null;

    bool Relayed => false;

    /// <summary>
    /// Whether the viewer's connection is poor. False by default.
    /// </summary>
    bool PoorConnection => false;

    /// <summary>
    /// The live mode's banner, or null when there is none.
    /// </summary>
    MatchBanner? Banner => null;

    /// <summary>
    /// The live match's HUD row, or null when there is no live match.
    /// </summary>
    MatchHud? MatchHud(Vector3d? ownPosition) => null;

    /// <summary>
    /// The spectate target for the given pick, or null when there is none.
    /// </summary>
    SpectateTarget? Spectate(int pick) => null;

    /// <summary>
    /// Lines for the network graph overlay; empty by default rather than null.
    /// </summary>
    IReadOnlyList<string> NetGraph => Array.Empty<string>();

    CombatHud? Combat(Vector3d eye, Matrix3f view) => null;

    /// <summary>
    /// Hands the viewer's shot tally to the match. Ignored by default, so implementations without
    /// hit credit need not override it.
    /// </summary>
    void CreditHits(ShotTally own)
    {
    }

    /// <summary>
    /// The world position of a roster slot, or null when it is unknown.
    /// </summary>
    Vector3d? PositionOfSlot(int slot) => null;

    ModeReport? ModeReport => null;

    int OwnHandedOver => 0;

    IReadOnlyList<KillNote> KillFeed => Array.Empty<KillNote>();
}
