using FentaTec.Core.Configuration;

namespace FentaTec.Host;

/// <summary>How the player talks to the room in co-op: when the microphone is open, the key that
/// opens it, and how loud the others are heard.</summary>
[CVarContainer]
public static class CoopVoiceCVars
{
    /// <summary>0 keeps the microphone shut, 1 opens it while <see cref="Key"/> is held, 2 leaves it open.</summary>
    public static readonly NumericCVar<int> Mode = CVar.Int(
        "coop_voice", 1, minimum: 0, maximum: 2, CVarOptions.Archive,
        help: "Co-op voice: 0 off, 1 push to talk, 2 open microphone.");

    /// <summary>The key held to talk in push-to-talk mode.</summary>
    public static readonly StringCVar Key = CVar.Text(
        "coop_voice_key", "b", CVarOptions.Archive,
        help: "The key held to talk to the room in push-to-talk mode.");

    /// <summary>How loud the other players' voices play, in percent.</summary>
    public static readonly NumericCVar<int> Volume = CVar.Int(
        "coop_voice_volume", 100, minimum: 0, maximum: 100, CVarOptions.Archive,
        help: "How loud the other players' voices are, 0 to 100.");
}
