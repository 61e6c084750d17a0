using FentaTec.Core.Titles;
using FentaTec.Formats;
using FentaTec.Scripting.Vocabulary;

namespace FentaTec.Engine.Titles;

/// <summary>
/// Everything FentaTec needs to host one game title: who it is, where its
/// bytes live inside the original install, how those bytes are encoded,
/// and which content modules should be brought up for it.
/// </summary>
/// <remarks>
/// A type implementing this interface is the unit of multi-title support.
/// Adding another game is a matter of shipping another implementation.
/// </remarks>
public interface IGameTitleRuntime
{
    /// <summary>
    /// Identifies this title.
    /// </summary>
    GameTitle Title { get; }

    /// <summary>
    /// Where the title's files sit inside its installation directory.
    /// </summary>
    ITitleDataLayout Layout { get; }

    /// <summary>
    /// The byte-level formats this title's data is stored in.
    /// </summary>
    AssetFormatProfile Formats { get; }

    /// <summary>
    /// The content modules this title installs.
    /// </summary>
    IReadOnlyList<IContentModule> Modules { get; }

    /// <summary>
    /// The content folders this title serves. Empty by default.
    /// </summary>
    IReadOnlyList<TitleContentFolder> ContentFolders => Array.Empty<TitleContentFolder>();

    /// <summary>
    /// The campaigns this title is played as, each with its missions in
    /// story order. Empty when the title declares no campaign.
    /// </summary>
    IReadOnlyList<TitleCampaign> Campaigns => Array.Empty<TitleCampaign>();

    /// <summary>
    /// The mods installed for this title. Empty by default.
    /// </summary>
    IReadOnlyList<FentaTec.Core.Content.ModReference> Mods => Array.Empty<FentaTec.Core.Content.ModReference>();

    /// <summary>
    /// The optional post-processing passes this title declares; empty for
    /// a title with no such effects.
    /// </summary>
    IReadOnlyList<TitlePostPass> PostPasses => Array.Empty<TitlePostPass>();

    /// <summary>
    /// The co-op preview weapon; null when the title declares none.
    /// </summary>
    string? CoopPreviewWeapon => null;

    /// <summary>
    /// The script vocabulary this title's assets use.
    /// </summary>
    ScriptVocabulary CreateScriptVocabulary() => new();
}
