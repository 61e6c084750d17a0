/*
 * Declares the plain data used when drawing world effects: int-backed enums for precipitation
 * style, impact surface and prompt method, and field-only structs for impact particles,
 * precipitation drops, curtains and splashes, and per-model frame entries. No type here has
 * behaviour. Because each struct is a value type, a copy read from an array or list changes
 * independently, so writes must go back to the stored element.
 */
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// Members take values from zero in declaration order, so Igi1 is 0 and Igi2 is 1, and inserting or
/// reordering members changes any cast or stored int.
/// </summary>
public enum PrecipitationStyle : int
{
    Igi1,
    Igi2
}

/// <summary>
/// The five members run from Stone as 0 to Flesh as 4.
/// </summary>
public enum ImpactSurfaceKind : int
{
    Stone,
    Metal,
    Dirt,
    Wood,
    Flesh
}

public enum InteractionPromptMethod : int
{
    Press,
    Hold
}

/// <summary>
/// Positions are double precision while velocity is single precision, and age and lifetime are
/// whole tick counts, unlike the float Age and Life of drops and splashes.
/// </summary>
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

internal struct PrecipitationDrop
{
    public Vector3d Position;
    public Vector3d Previous;
    public Vector3f Velocity;
    public float WindX;
    public float WindY;
    public float DriftX;
    public float DriftY;
    public float DriftZ;
    public float Gravity;
    public float Terminal;
    public float Life;
    public float Age;
    public float Seed;
    public float Scale;
    public int Cell;
}

internal struct PrecipitationCurtain
{
    public double X;
    public double Y;
    public double Z;
    public float Seed;
}

internal struct PrecipitationSplash
{
    public double X;
    public double Y;
    public double Z;
    public Vector3f Velocity;
    public float Age;
    public float Life;
    public float Radius;
    public int Variant;
    public bool Small;
    public bool FlipU;
}

internal struct WorldFrameEntry
{
    public bool Skip;
    public bool WasDestroyed;
    public int Variant;
    public bool HasRotor;
    public bool IsRotor;
    public bool Moving;
    public bool EyeCulled;
    /// <summary>
    /// Nullable, so an entry can hold no clip at all, and readers must check HasValue before using
    /// Value.
    /// </summary>
    public ViewClip? Clip;
    public ResolvedWorldModel Model;
    public WorldPlacement Displayed;
    public bool Unclaimed;
    public int ClaimEpoch;
    public WorldPlacement ClaimFor;
    public Vector3d Position;
    public Matrix3f Orientation;
    public RotorDrawState Rotor;
}
