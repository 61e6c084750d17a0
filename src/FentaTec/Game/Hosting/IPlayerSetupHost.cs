/*
 * Supplies player setup with the file system, resources, terrain and scene, and receives stage
 * endings, terrain row reads and weapon drop and removal events.
 */
using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Flow;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Vfs;
using FentaTec.Game.World;

namespace FentaTec.Game.Hosting;

public interface IPlayerSetupHost
{
    IFentaTecLogger Logger { get; }
    GameLoop Game { get; }
    VirtualFileSystem FileSystem { get; }
    ResourceRegistry Resources { get; }
    /// <summary>
    /// Terrain and Scene may both be null.
    /// </summary>
    TerrainData? Terrain { get; }
    WorldScene? Scene { get; }

    void EndStage(string what);

    void WeaponDropped(LoadedMission loaded, GunPickup pickup);

    /// <summary>
    /// The row argument may be null.
    /// </summary>
    void TerrainRowRead(int? row);

    /// <summary>
    /// Does nothing unless overridden.
    /// </summary>
    void WeaponRemoved(GunPickup pickup)
    {
    }
}
