using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.World;

/// <summary>The player as a mission's blows take them: the camera, its health
/// and death, and the senses the damage reaches.</summary>
internal sealed class MissionPlayer : IHarmedPlayer
{
    private readonly MissionWorld mission;
    private readonly IPlayerSenses senses;

    public MissionPlayer(MissionWorld mission, IPlayerSenses senses)
    {
        this.mission = mission;
        this.senses = senses;
    }

    /// <summary>
    /// Read from the mission on every access, so it follows any swap of the mission's player.
    /// </summary>
    public PlayerCamera Rig => mission.Player;

    public FentaTec.Game.Player.HumanHealth Health => mission.PlayerLife.Health;

    /// <summary>
    /// Writing this sets the mission's own flag; this class keeps no copy.
    /// </summary>
    public bool IsDead { get => mission.IsPlayerDead; set => mission.IsPlayerDead = value; }

    /// <summary>
    /// The same instance is used for the player's whole life, as given to the constructor.
    /// </summary>
    public IPlayerSenses Senses => senses;
}
