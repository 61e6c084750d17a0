using FentaTec.Engine.Titles;
using FentaTec.Core.Titles;
using FentaTec.Formats;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi1.Multiplayer;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.World;
using FentaTec.Scripting.Vocabulary;

namespace FentaTec.Game.Igi1;

/// <summary>
/// The IGI-1 runtime entry point. It provides this title's data layout,
/// asset formats, content modules, and native-call vocabulary.
/// </summary>
public sealed class Igi1Runtime : IGameTitleRuntime
{
    /// <summary>
    /// Creates the IGI-1 runtime and registers its bomb animations.
    /// </summary>
    public Igi1Runtime()
    {
        // Runs on every construction, so each new runtime registers the bomb animations again.
        Igi1BombAnimations.Register();
    }

    public GameTitle Title => GameTitle.Igi1;

    public AssetFormatProfile Formats => AssetFormatProfile.Igi1;

    public ITitleDataLayout Layout { get; } = new Igi1DataLayout();

    public IReadOnlyList<IContentModule> Modules => Igi1ContentModules.All;

    /// <summary>
    /// The weapon shown in the co-op preview; null would mean this title has none.
    /// </summary>
    public string? CoopPreviewWeapon => "WEAPON_ID_MP5SD";

    /// <summary>
    /// Builds the native-call vocabulary: the AI and mission signatures and
    /// constant families, the task fields of every content module, the
    /// IGI-1 task fields, and the mission globals.
    /// </summary>
    public ScriptVocabulary CreateScriptVocabulary()
    {
        // Each Add appends one group, so signatures, constant families, module task fields, IGI-1
        // task fields and mission globals all sit in one vocabulary.
        return new ScriptVocabulary()
            .Add(AiScriptVocabulary.Signatures)
            .Add(Igi1MissionScriptVocabulary.Signatures)
            .Add(AiScriptVocabulary.Families)
            .Add(MissionScriptVocabulary.Families)
            .Add(TitleScriptVocabulary.RecordTaskFields(Modules))
            .Add(Igi1TaskFields.Fields)
            .AddGlobals(MissionScriptVocabulary.Globals);
    }
}
