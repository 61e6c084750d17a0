using FentaTec.Core.Titles;
using FentaTec.Engine.Titles;
using FentaTec.Formats;
using FentaTec.Game.Igi2.Ai;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.World;
using FentaTec.Scripting.Vocabulary;

namespace FentaTec.Game.Igi2;

/// <summary>
/// IGI-2 game title: its content modules, the IGI-2 layout of the native data, its asset formats
/// and its script vocabulary.
/// </summary>
public sealed class Igi2Runtime : IGameTitleRuntime
{
    /// <inheritdoc />
    public GameTitle Title => GameTitle.Igi2;

    /// <inheritdoc />
    public ITitleDataLayout Layout { get; } = new Igi2DataLayout();

    /// <inheritdoc />
    public AssetFormatProfile Formats => AssetFormatProfile.Igi2;

    /// <inheritdoc />
    public IReadOnlyList<IContentModule> Modules => Igi2ContentModules.All;

    /// <inheritdoc />
    public ScriptVocabulary CreateScriptVocabulary() =>
        DeclaredTaskFields.Add(TitleScriptVocabulary.Add(new ScriptVocabulary().Add(Igi2AiScriptApi.Signatures)
            .Add(Igi2MissionScriptVocabulary.Signatures)
            .Add(Igi2AiScriptApi.Families)
            .Add(FentaTec.Game.World.MissionScriptVocabulary.Families), TitleScriptVocabulary.RecordTaskFields(Modules)),
                                            Igi2TaskFields.Fields)
                                            .Add(Igi2MissionScriptVocabulary.Families)
                                            .AddGlobals(Igi2MissionScriptVocabulary.Globals);
}
