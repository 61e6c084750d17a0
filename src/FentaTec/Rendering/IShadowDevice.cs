using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Rendering;

/// <summary>
/// The receive half of SDSM (FIDELITY.md §F5.2): per-light shadow state for the deferred
/// directional term, plus a layered depth render path for the frame's caster set. Mesh devices
/// without depth shadows return false from <see cref="IShadowDevice.BeginShadowCascade"/>, and
/// the resolve's receive then carries the light unshadowed.
/// </summary>
public interface IShadowDevice
{
    /// <summary>Floats per CPU-baked lamp-shadow record, and the distinct map slots the records
    /// address (FIDELITY.md §F5.2; HLSL.cs LampShadowRecordFloats). Only a device that publishes
    /// slots, and so receives these probes, supports cached lamp shadows.</summary>
    public const int LampMapRecordFloats = 20;
    /// <summary>
    /// The largest number of bounce map slots, with LampMapRecordFloats giving the record size per
    /// lamp.
    /// </summary>
    public const int LampBounceMapCapacity = 1020;
    /// <summary>Whether the presenter receives the sun shadow through a traced ray (~17% of the
    /// original's look-up-table attenuation, DispLkup.cpp), keeping the blanket map multiply at
    /// zero where the receive modulates.</summary>
    bool SunShadowTraced { get; }

    /// <summary>Publishes the sun cascades and their inverse view transform. Distinct lamps share
    /// one device, so the terrain manager calls this around each lamp's receive; a lamp with no
    /// lightmap-wide caster set publishes zero cascades and the receive skips the direct term.</summary>
    void SetShadows(
        in ShadowSettings settings,
        ReadOnlySpan<ShadowCascade> cascades,
        in DepthUnprojection unprojection,
        Matrix3f viewToWorld);

    /// <summary>Starts recording the caster set of one cascade.</summary>
    bool BeginShadowCascade(int cascade);

    /// <summary>Finishes recording the current cascade.</summary>
    void EndShadowCascade();

    /// <summary>Slots the backend caches for the batched directional lamps' omni shadows
    /// (FIDELITY.md §F5.2), fixed by the settings outside runtime map creation. Zero: per-light
    /// shadow pairs. Only a device with slots is ever asked for lamp shadow probes.</summary>
    int LampShadowMapSlots => 0;

    /// <summary>The map each light's record names, by mission light order (the -1 sentinel marks an
    /// emitter outside the cache). Called before the first probes of a receive pass.</summary>
    void SetLampShadowMapSlots(ReadOnlySpan<int> slotPerLight) { }

    /// <summary>The dense cached-map geometry: each light's first slot. The coarse engine's exact
    /// 600m level lives outside the 12m cascade atlas, so the term finds its own slot here instead
    /// of popping between map pairs — while the fine light keeps its distinct near cascade.</summary>
    void SetLampCoarseMapSlots(ReadOnlySpan<int> firstSlotPerLight) { }

    /// <summary>Records casters for a lamp's cached omni map; only the first probe of a
    /// MapUpdateRound actually renders. False unless this lamp's initial pass still runs.</summary>
    bool BeginLampShadowMap(int slot, Vector3d position, Matrix3f rotation, in Matrix4f projection) => false;

    /// <summary>Whether cached lamp maps survive between receive passes. Devices that answer false
    /// redraw one shared map per probe under content fingerprints — a slot's content belongs to the
    /// last light that rendered into it, which the probe cannot see.</summary>
    bool CachesLampShadowMaps => false;

    /// <summary>One layer of a cached-map render: the target clears unconditionally, the probe
    /// matrix <c>projection * rotation^T</c> with its child translation is baked once for every
    /// pixel's <c>camToWorld</c>, and the caster set is chosen per layer — filtered while the
    /// coarse level recasts every frame (FIDELITY.md §F5.2: -lightMapShadows). False unless this
    /// lamp's initial pass still runs.</summary>
    bool BeginLampShadowMapLayer(int slot, Vector3d position, Matrix3f rotation, in Matrix4f projection, bool staticCasters) => false;

    /// <summary>Finishes one layer of a cached-map render.</summary>
    void EndLampShadowMapLayer() => EndShadowCascade();

    /// <summary>Called after the once-per-round half of the visibility chain reports a landed new
    /// level: recomputes the cached endpoints from BaseLightLevelUnfiltered and marks the round's
    /// fringed slots for recast (FIDELITY.md §7.23.7.3). Only the first changed light of a round
    /// has an effect.</summary>
    void NoteLampLevelsChanged() { }

    /// <summary>A light's bounce cube, ALWAYS sampled at the original engine's own 128-pixel
    /// edge (FIDELITY.md §7.23.7.5) — publish blur keeps the shed lows' darkening away from the
    /// duel, while grower scenarios recast harder proportionally below that root. Twelve slots,
    /// three per axis, one per cube face (DispMgr.cpp:2959,6128-6130). A snapshot reads the
    /// settled indirect sun and distant lights from the previous accumulation, replaces screen
    /// indirect term for term (the routine's callers zero their screen terms), and evenly
    /// dithers the angular light in over two consecutive snapshot draws. False unless this
    /// lamp's initial pass still runs.</summary>
    bool BeginLampBounceMap(int slot, Vector3d position, Matrix3f rotation, in Matrix4f projection) => false;

    /// <summary>Version of the cached bounce cubes; zero when the device keeps none.</summary>
    int LampBounceMapVersion => 0;

    /// <summary>Writes the cached bounce cubes' data around <paramref name="origin"/>; devices
    /// without cubes clear the destination.</summary>
    void WriteLampBounceMaps(Vector3d origin, Span<float> destination) => destination.Clear();
}
