/*
 * Bundles a built WorldScene with two counts and optional services that default to null.
 */
using GarnoVik.Engine.Simulation;

namespace GarnoVik.Game.World;

public readonly record struct WorldBuildResult(
    WorldScene Scene,
    int UnresolvedCount,
    int LightmappedCount,
    IGroundHeightField? Ground = null,
    IPlacementSpin? Spins = null,
    ObjectCollisionIndex? Solids = null,
    IPlacementVisibility? Visibility = null);
