using FentaTec.Game.World;
using FentaTec.Scripting.Vocabulary;

namespace FentaTec.Game.Igi1.World;

/// <summary>Script operations understood by the IGI1 mission director.</summary>
public static class Igi1MissionScriptVocabulary
{
    /// <summary>The IGI1 command list: shared mission operations, then IGI1's own verbs.</summary>
    public static IReadOnlyList<NativeSignature> Signatures { get; } =
    [
        .. MissionScriptVocabulary.Signatures,
        MissionScriptVocabulary.Action("Game_CutsceneDelete", [], "Removes the cut-scene that is playing."),
        MissionScriptVocabulary.Action("StatusMessageScreen_ClearMessages", [], "Clears the status messages on screen."),
    ];
}
