/*
 * Extends MissionLevelBuild by passing all seven constructor arguments unchanged to its base, and
 * adds one settable slot for a world presenter.
 */
using GarnoVik.Engine.Tasks;
using GarnoVik.Engine.Titles;
using GarnoVik.Game.Hosting;
using GarnoVik.Game.World;
using GarnoVik.Presentation;
namespace GarnoVik.Host;

internal sealed class MissionBuild(
    LevelUpdateWalker walker,
    IServiceCatalog services,
    LoadedMission loaded,
    LevelTask levelRoot,
    int id,
    bool promoted,
    MissionState world)
    : MissionLevelBuild(walker, services, loaded, levelRoot, id, promoted, world)
{
    /// <summary>
    /// Starts null, and this class never assigns it.
    /// </summary>
    public IWorldPresenter? World { get; set; }
}
