namespace FentaTec.Rendering;

/// <summary>Optional first-class open-world terrain arena.</summary>
public partial interface ITerrainArenaDevice
{
    /// <summary>Warm opaque draw-list key for a context-owned view.</summary>
    ulong TerrainArenaSetupKey => 0UL;

    /// <summary>Whether the install generation still appears in the backend's open-world arena.</summary>
    bool TerrainArenaInstalled(ulong generation) => false;

    /// <summary>Releases a context-owned bucket; future cross-map or far-site use needs no shader recompilation.</summary>
    void ReleaseTerrainBucket(int bucket) { }
}
