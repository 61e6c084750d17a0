using FentaTec.Engine.Tasks;
using FentaTec.Engine.Titles;
using FentaTec.Game.Hosting;
using FentaTec.Game.World;
using FentaTec.Presentation;

namespace FentaTec.Host;

/// <summary>
/// A mission level build that also carries the world presenter, set once
/// one exists.
/// </summary>
internal sealed class MissionBuild : MissionLevelBuild
{
    /// <summary>
    /// Passes every argument straight to the base build; the world presenter starts null.
    /// </summary>
    public MissionBuild(
        LevelUpdateWalker walker,
        IServiceCatalog services,
        LoadedMission loaded,
        LevelTask levelRoot,
        int id,
        bool promoted,
        MissionState world)
        : base(walker, services, loaded, levelRoot, id, promoted, world)
    {
    }

    /// <summary>
    /// Null until a world presenter exists, so readers must check it first.
    /// </summary>
    public IWorldPresenter? World { get; set; }
}
