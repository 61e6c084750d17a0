using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Core.Threading;
using FentaTec.Formats.Textures;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation;

/// <summary>One frame's view parameters for drawing the terrain. A value, not a class — terrain
/// draws a single batch, so there is nothing to construct per frame and nothing to dispose.</summary>
/// <param name="Batching">Combines the level's static draws into the fewest possible submissions.
/// It changes how often bindings change, never what is drawn — see
/// <see cref="IBatchedDrawList"/> for the exceptions.</param>
public readonly record struct TerrainFrame(
    Camera3D Camera,
    Matrix4f Projection,
    float VerticalFieldOfView,
    float AspectRatio,
    int ViewDistance,
    bool Batching,
    bool OcclusionCulling,
    // The WORLD is shadow-mapped, but the cockpit and the ground are not: the environment cube
    // deliberately skips this pass. A caster submitted un-gated lands in the shadowed lit pass and
    // paints a shadow onto our own gauges.
    bool CastsIntoCascades = false);

/// <summary>Everything that knows how to draw THE TERRAIN — the strip, and nothing else.
/// Window, input, the camera and the HUD all remain the client's. The terrain is not a
/// presentation concern (it is simulation state), and is <b>nullable</b>: without a level there
/// is no terrain, and drawing continues without it.</summary>
/// <remarks>One instance draws one level; the host rebuilds it when the level changes, and
/// disposes it. Not thread-safe.</remarks>
public interface ITerrainPresenter : IDisposable
{
    /// <summary>A one-line description for the window title, or an empty string.</summary>
    string Summary { get; }

    /// <summary>Draws the terrain for this frame. <paramref name="frame"/> carries the camera,
    /// projection and draw-distance state; the <see cref="IGraphicsDevice"/> given at construction
    /// supplies the backend.</summary>
    void Draw(in TerrainFrame frame);

    /// <summary>Adds the presenter's diagnostic lines, if any.</summary>
    void Describe(ICollection<string> into);

    /// <summary>The shadow pass: adds the terrain's cross strip to the frame already being built,
    /// so it falls into every cascade. The default draws nothing.</summary>
    void DrawShadowCaster(in Camera3D lightCamera) { }
    /// <summary>Points the revealed-country overlay at <paramref name="tiles"/>.
    /// The default does nothing.</summary>
    void ReloadTiles(TexAtlasFile tiles) { }
    /// <summary>Bakes the level's country colour tile for the overhead pictures.
    /// Returns false when the terrain or its surface is absent — callers render without the
    /// country layer.</summary>
    bool ExportOverhead(Vector3d min, Vector3d max, TexAtlasFile tiles, IOverheadSink sink) => false;

    /// <summary>The level's editable heightfield, so the editor can paint it.
    /// Null when the title has no terrain. Callers that get a non-null value must not retain
    /// it past the level's lifetime.</summary>
    IEditableTerrain? Editable => null;
}

/// <summary>The inputs the terrain presenter needs. GL-free and decision-free: the device, the
/// parsed surface, the logger, the derived detail maps and an optional work scheduler. The
/// session does the work of preparing them. The device is the binding-set executor; the terrain
/// no longer builds or caches a MaterialProgram.</summary>
public readonly record struct TerrainPresentationRequest(
    IGraphicsDevice Device,
    TerrainSurface Surface,
    IFentaTecLogger Logger,
    MaterialDetailPack DetailMaps,
    IReadOnlyList<Bgra32[]> DerivedDetail,
    IWorkScheduler? Work = null);
