namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>
/// The two sides of a team match, numbered as a player's team is: IGI is team 0, the attackers
/// in search and destroy; T, the conspiracy, is team 1, who hold the bomb sites.
/// </summary>
public enum MpTeam
{
    Igi = 0,
    T = 1,
}
