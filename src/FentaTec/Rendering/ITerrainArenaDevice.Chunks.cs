using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Rendering;

/// <summary>
/// The renderer's terrain arena, one substrate two products read: the hardware backends' continuous-terrain
/// residency is one device arena of fixed bands, and the card transfer reads the same
/// acceptance into the push set and the PBRT emitter. The canonical shadow caster set
/// is derived from this arena's chunk residency
/// rather than maintained as a separate long-lived list: each band is laid out
/// sun-direction-sorted under one immutable content generation id (its road range a PIN),
/// eligibility and silhouette tiers both read acceptance here, and the device publishes one
/// published list per band with no sorted generation id of its own. Optional like
/// <see cref="IMapRenderDevice"/>: the software backend implements
/// none of it.
/// </summary>
public partial interface ITerrainArenaDevice
{
    /// <summary>
    /// True when <see cref="BeginTerrainArena"/> can accept placements: the mesh and volume
    /// buffer arenas are sized and per-band acceleration structures are buildable.
    /// </summary>
    bool TerrainArenaReady { get; }

    /// <summary>
    /// Adds an accepted chunk's geometry and density storage, splitting the part run into whole
    /// bands in tri-strip order (PRIMITIVE ORDER INVARIANT). Returns the chunk slot every later
    /// placement addresses, or -1 when the part count exceeds the fixed band count, a volume
    /// payload exceeds the aggregate buffer, or the arena cannot accept more chunks. Safe to
    /// call from a worker thread - the upload itself is deferred to the owning thread.
    /// </summary>
    int AddTerrainChunk(
        ReadOnlySpan<Vertex3D> vertices,
        ReadOnlySpan<ushort> indices,
        ReadOnlySpan<TerrainArenaPart> parts);

    /// <summary>
    /// Releases a chunk's bands and storage, deferred until the frame that last drew them has
    /// ended. Safe from a worker thread.
    /// </summary>
    void RemoveTerrainChunk(int slot);

    /// <summary>
    /// Opens the arena pass: re-places the unchanged accepted chunk instances and recompiles the
    /// camera-dependent storage for a new view. False when not <see cref="TerrainArenaReady"/>.
    /// Must not be called while a regular mesh pass is open; between the two passes the device
    /// provides the render-pass barrier the draws already require.
    /// </summary>
    bool BeginTerrainArena();

    /// <summary>Places one chunk instance for the next arena pass; no-op for an unknown slot.</summary>
    void PlaceTerrainChunk(int slot, in Matrix4f modelView);

    /// <summary>
    /// Draws one blend family of the whole populated arena as one record, bands in submission
    /// order: one buffer and acceleration structure binding for the
    /// pass. The device reorders its internal record arrays only when the sorted generation id
    /// changes.
    /// </summary>
    /// <remarks>
    /// Slots address the DRAWN frame's structure: all slots are bound before the first list
    /// builds, and a slot the list lacks is drawn as a pair of degenerate triangles - eight cost
    /// bytes a frame that still carries it discards wholesale at the next reorder - so
    /// invalidations land on the caller's schedule rather than pausing the stream, and the
    /// proved arena keeps its timing. Arena culling costs one list-entry read per band, so
    /// hiding is never a substitute for it.
    /// </remarks>
    void DrawTerrainBucket(int bucket, TextureHandle diffuse, BlendMode blend);
}
