using FentaTec.Core.Diagnostics;
using FentaTec.Core.Titles;
using FentaTec.Engine.Titles;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Presentation;

namespace FentaTec.Host.Titles;

/// <summary>
/// The composition line where a concrete game title hands the host its
/// logic, its presentation, its world builder, its mission catalogue, its
/// optional title-private gameplay rules, and its data root.
/// </summary>
public sealed record TitleBinding(
    IGameTitleRuntime Runtime,
    ITitlePresentationProvider Presentation,
    ITitleWorldBuilder WorldBuilder,
    Func<IFentaTecLogger, IMissionCatalogue<MissionDescriptor>> Missions,
    string DataRoot,
    ITitleGameplay? Gameplay = null)
{
    /// <summary>
    /// Whether the title's game data is installed under the data root.
    /// </summary>
    public bool IsInstalled =>
        new GameProfile(Runtime.Title, DataRoot).IsInstalled;
}
