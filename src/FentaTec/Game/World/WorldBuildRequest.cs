using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

/// <summary>
/// What populating one level's world needs: the loaded mission, the task the
/// world becomes part of, and the registries and services it draws on.
/// </summary>
public readonly record struct WorldBuildRequest(
    LoadedMission Mission,
    GameTask LevelRoot,
    ResourceRegistry Resources,
    MagicObjectRegistry Magic,
    IFentaTecLogger Logger,
    VehiclePhysicsRegistry? VehiclePhysics = null,
    Engine.Titles.IServiceCatalog? Services = null);
