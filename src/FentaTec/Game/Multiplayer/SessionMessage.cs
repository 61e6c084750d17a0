namespace FentaTec.Game.Multiplayer;

/// <summary>
/// What a session message is, sent first in eight bits. The server's name for a message and the
/// client's name for the same message share one value.
/// </summary>
public enum SessionMessage : byte
{
    /// <summary>The server asks a joining client to prove who it is.</summary>
    Challenge,
    /// <summary>The client's answer to the challenge.</summary>
    Proof,
    Welcome,
    Ready,
    /// <summary>A chat line; its number is the one SessionTalk writes (4 chat, 8 mark, 9 voice).</summary>
    Chat = 4,
    Going,
    Travel,
    Level,
    Mark = 8,
    Voice = 9,
    /// <summary>The level went back to its start.</summary>
    Reset,
    /// <summary>The match flow and the mode's report.</summary>
    State,
    Snapshot,
    /// <summary>A client's input commands.</summary>
    Commands,
    Kit,
    /// <summary>A weapon and its rounds handed to one player.</summary>
    Arms,
    Combat,
    /// <summary>A kill for the feed.</summary>
    Kill,
    Scoreboard,
    MapVote,
    Rcon,
    /// <summary>The list of files a session's map needs; its number is the one SessionFileList writes (22).</summary>
    Files = 22,
    /// <summary>A client asks for a file it lacks.</summary>
    FileWant,
    /// <summary>A piece of a file.</summary>
    File,

    Prove = Challenge,
    LevelReset = Reset,
    MatchState = State,
    Given = Arms,
    KillNote = Kill,
    FilePart = File,
}
