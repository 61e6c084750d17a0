/*
 * A named level system that builds from a LevelBuild or a type derived from it. Because TBuild is
 * contravariant, a system for LevelBuild can stand in for one that wants a derived build.
 */
using GarnoVik.Core.Diagnostics;
using GarnoVik.Engine.Flow;
using GarnoVik.Engine.Tasks;
using GarnoVik.Game.Hosting;

namespace GarnoVik.Game.Level;

public interface ILevelSystem<in TBuild>
    where TBuild : LevelBuild
{
    string Name { get; }

    void Build(TBuild build);
}
