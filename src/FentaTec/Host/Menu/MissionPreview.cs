/*
 * Gathers the state of one loaded mission into a single record: its id and mission data, the game
 * loop and level task, the scene, collision and terrain data, points of interest, lighting and
 * probe data, resources, file system, distance-field state and the texture decode cache.
 */
using System;
using System.Collections.Generic;
using FentaTec.Core.Graphics;
using FentaTec.Engine.Flow;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Vfs;
using FentaTec.Game.World;
using FentaTec.Host.Lighting;
using FentaTec.Presentation.Cameras;
using FentaTec.Presentation.Rendering;

namespace FentaTec.Host.Menu;

/// <summary>
/// The last five members default to null, so callers may leave them out. The two distance-field
/// members are both nullable, so either may be absent.
/// </summary>
public sealed record MissionPreview(
    int MissionId,
    LoadedMission Mission,
    GameLoop Loop,
    LevelTask LevelRoot,
    WorldScene Scene,
    ObjectCollisionIndex Solids,
    TerrainSurface TerrainSurface,
    IReadOnlyList<Bgra32[]> GroundDetail,
    IReadOnlyList<ShowcasePoint> PointsOfInterest,
    DirectionalLightSettings? Sun,
    IrradianceVolume ProbeField,
    ResourceRegistry Resources,
    VirtualFileSystem FileSystem,
    EmissiveLightProposer.Proposal Lamps,
    SceneDistanceField? DistanceField,
    DistanceFieldBake? PendingDistanceField,
    int DistanceFieldResolution,
    TextureDecodeCache Decoded,
    IGroundHeightField? Ground = null,
    IPlacementSpin? Spins = null,
    IPlacementVisibility? Visibility = null,
    Action? BeforePlay = null,
    Func<string, WorldModelBinding>? Models = null);
