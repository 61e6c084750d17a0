/*
 * Mutable state for one impact particle: its current and previous position, velocity, tick life
 * and age, size, growth, gravity scale and drag, colour, flags for spark, glass shard, retail
 * sprite and retail smoke, a UV rectangle, and three glass corners with their normal.
 */
using GarnoVik.Core.Numerics;

namespace GarnoVik.Presentation.Rendering;

internal struct ImpactParticle
{
    public Vector3d Position;
    public Vector3d PreviousPosition;
    public Vector3f Velocity;
    public int LifeTicks;
    public int AgeTicks;
    public float Size;
    public float Growth;
    public float GravityScale;
    public float Drag;
    public float Red;
    public float Green;
    public float Blue;
    public bool IsSpark;
    public bool IsGlassShard;
    public bool IsRetailSprite;
    public bool IsRetailSmoke;
    public float RetailU0;
    public float RetailV0;
    public float RetailU1;
    public float RetailV1;
    public Vector3d GlassA;
    public Vector3d GlassB;
    public Vector3d GlassC;
    public Vector3d GlassNormal;
}
