using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Resources;
using FentaTec.Game.World;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;

namespace FentaTec.Presentation;

/// <summary>Everything resident soldier rendering needs beyond the soldier array itself.</summary>
/// <param name="Device">Graphics device meshes are streamed through.</param>
/// <param name="Resources">Engine resource cache the silhouettes are read from.</param>
/// <param name="Logger">Diagnostic log.</param>
/// <param name="Magic">Illusion registry; null when the session has none.</param>
/// <param name="DetailMaps">Shared material detail pack; null renders without it.</param>
/// <param name="Sun">Late-bound sun source; resolves once a level script has run.</param>
/// <param name="Lod">Late-bound distance-LOD policy; resolves once configured.</param>
public readonly record struct SoldierPresentationRequest(
    IGraphicsDevice Device,
    ResourceRegistry Resources,
    IFentaTecLogger Logger,
    MagicObjectRegistry? Magic = null,
    MaterialDetailPack? DetailMaps = null,
    Func<FixedFunctionSun?>? Sun = null,
    Func<ModelLodPolicy>? Lod = null);
