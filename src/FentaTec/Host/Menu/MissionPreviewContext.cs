namespace FentaTec.Host.Menu;

using System;
using System.Collections.Generic;
using FentaTec.Engine.Time;
using FentaTec.Engine.Flow;
using FentaTec.Game.World;
using FentaTec.Rendering;
using FentaTec.Engine.Resources;
using FentaTec.Host.Lighting;

/// <summary>
/// Immutable bundle of the services and state a menu mission preview draws on. Optional parameters
/// come last so callers can omit them; without TitleId or BlockCompressionSupported, the preview
/// targets "igi1" and raw RGBA textures. Record equality compares each member, so the dictionary
/// and lists compare by reference.
/// </summary>
public sealed record MissionPreviewContext(
    ITimeSource  TimeSource,
    IFlowHost    Host,
    IRenderScheduler Scheduler,
    GameMissionState         MissionState,
    MaterialDetailPack       DetailMaps,
    IReadOnlyDictionary<string, byte[]> SessionArchives,
    ResourceOverrides        Overrides,
    LampManifest             Lamps,
    DistanceFieldCache       DistanceFields,
    // Title content additions for multi-title support.
    FentaTec.Engine.Titles.IServiceCatalog TitleServices,
    IReadOnlyList<FentaTec.Engine.Titles.IContentModule> TitleModules,
    IReadOnlyList<string> StructuralTaskTypes,
    FentaTec.Formats.AssetFormatProfile Formats,
    // The generation-specific renderable-world assembly boundary.
    FentaTec.Game.World.ITitleWorldBuilder WorldBuilder,
    // Whether the rendering backend supports compute passes.
    Boolean ComputeSupported,
    // Per-title world ID. Defaults to "igi1".
    String TitleId = "igi1",
    // Whether the chosen rendering backend advertises block-compression
    // texture formats. Defaults to false (raw-RGBA backends).
    Boolean BlockCompressionSupported = false
);
