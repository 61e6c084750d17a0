namespace FentaTec.Game.Igi2.Ai.Runtime;

/// <summary>
/// The formations a squad action sets its team in, as rows of the formation table
/// (<see cref="Igi2AiFormations"/>).
/// </summary>
public enum Igi2AiFormation
{
    /// <summary>A broad front: the members spread out to both sides behind the leader.</summary>
    Line = Igi2AiFormations.V,

    /// <summary>A narrow file: the members drop back one behind the other, alternating sides.</summary>
    Tunnel = Igi2AiFormations.StaggeredColumn,
}

/// <summary>
/// The squad events the squad actions raise or clear, numbered as the mission's <c>AIEVENT_*</c>
/// ordinals (<see cref="Igi2AiConstants"/>), the numbering the squad's and members' event lists
/// and scripts use.
/// </summary>
public enum Igi2AiSquadEventKind
{
    /// <summary>A disturbance heard: the rank at which a member only turns toward a sound.</summary>
    SoundHeard = 4,

    /// <summary><c>AIEVENT_SQUADCOMMAND</c>: the rank every order a squad hands its members takes.</summary>
    SquadMemberOutOfFormation = 28,

    /// <summary><c>AIEVENT_INQUIRETIMEOUT</c>: an inquiry ran out its time without a target found.</summary>
    HeardShotByMe = 29,

    /// <summary><c>AIEVENT_DANGERSTATETIMEOUT</c>: the danger state ran out its time.</summary>
    DangerTimedOut = 38,

    /// <summary><c>AIEVENT_SEARCHOVER</c>: a search along a direction reached its end.</summary>
    DirectionSearch = 43,
}

/// <summary>Bits of <see cref="Igi2AiSquad.Flags"/> the squad actions set and clear.</summary>
public static class Igi2AiSquadFlags
{
    /// <summary>The squad is in its danger state.</summary>
    public const int InDanger = 2;

    /// <summary>
    /// The squad is active against the player: set when its first target is noted and the player
    /// told, cleared when the squad returns to idle.
    /// </summary>
    public const int Active = 4;
}

/// <summary>The firing modes a squad action gives a team (<see cref="Igi2AiSquadTeam.FiringMode"/>).</summary>
public enum Igi2AiFiringMode
{
    /// <summary>Members stop to fire, one ordered to fire at a time; a team's mode until an action sets another.</summary>
    StopAccuracy = 1,

    /// <summary>Members fire on their own, aiming for accuracy.</summary>
    Accuracy = 2,
}

/// <summary>The team firing mode under which the squad hands out fire orders.</summary>
public static class Igi2FiringMode
{
    /// <summary>One member at a time holds the squad's fire order.</summary>
    public const int One = (int)Igi2AiFiringMode.StopAccuracy;
}
