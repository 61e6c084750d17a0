namespace FentaTec.Rendering;

/// <summary>
/// Each setter changes state for the draw calls that follow, not for ones already issued.
/// </summary>
public interface ISceneEnvironmentDevice
{
    /// <summary>
    /// Sets volumetric fog state for the next draw calls.
    /// Default is Disabled (no fog applied).
    /// </summary>
    void SetVolumetricFog(in VolumetricFogSettings fog, FentaTec.Core.Numerics.Vector3f cameraPosition, ReadOnlySpan<LocalFogVolume> volumes);

    /// <summary>
    /// Sets crater and background surface wetness for the next draw calls. Disabled is the neutral
    /// state and matches dry compiled surface parameters exactly.
    /// </summary>
    void SetWetness(in WetnessSettings wetness);

    /// <summary>
    /// Sets the displayed level's authored shelter membership (the tool's shelter-map painter):
    /// map is a tab-map-resolution byte texture whose texel centres carry the cell's membership -
    /// byte 0 interior, 255 exterior, the game's own two byte values (MAP.BIN @0x47) so an
    /// authored membership bakes in verbatim - and transform is the world rectangle it spans.
    /// The engine's two shelter-dependent terms read it: weather's occlusion masks sky light by
    /// membership, and lightning's shelter match tests it exactly the way the engine tests a
    /// capture's cell. A default handle unbinds both - the engine-derived behaviour, which no
    /// level may depend on once painted membership is attached.
    /// </summary>
    /// <remarks>
    /// One shared slot: the same membership answers whichever scene replays, so the card capture
    /// shares the binding rather than carrying a second copy of the level's one shelter map.
    /// Bound four-square bilinearly - the nearest-neighbour tap it replaces stair-stepped a
    /// one-texel halo around every shelter, which at blast's full overlay weight on a wall top
    /// held sky confetti instead of shelter.
    /// </remarks>
    void SetShelterMap(TextureHandle map, in ShelterMapTransform transform);

    /// <summary>
    /// Sets scene reflection state: the static engine surface recipe plus any mirror backs and water
    /// planes of the compiled scenery model. Default is Disabled, which keeps the engine recipe at
    /// its measured strength and draws no mirror faces.
    /// </summary>
    void SetReflections(in ReflectionSettings settings);

    /// <summary>
    /// Colour grading table, cube map and debug view also persist until changed.
    /// </summary>
    void SetColourLookup(ColourLookupTable table);
    void SetEnvironmentCube(TextureHandle cube);
    void SetDebugView(DebugView view);
}
