using System;
using GarnoVik.Core.Numerics;

namespace GarnoVik.Game.World;

/// <summary>
/// The shadow carried by one fallen soldier, between the corpse state machine
/// observing the fall and the weather/lighting plane consuming the result. Mirrors
/// <c>SCharacterHuman</c>'s use of <c>SDecal</c>: the shadow is NOT a standalone
/// scene object — it is a sprite plus a placement plane.
/// </summary>
/// <remarks>
/// Construction (<c>SCharacterHuman</c> at 7a9d50, PUSH 1843.2): each human
/// corpse creates its own <c>SCharacterHuman._m_commonBloodShadow</c>, immediately
/// <c>Enable(0)</c>-ed before the shadow starts following any body. Texture
/// assignment lives in the per-variant activation paths:
/// <list type="bullet">
/// <item><description><c>SCharacterHuman::Execution1</c> (709fa0): shadow
/// texture is <c>"shadow1.tex"</c> (via <c>s_shadowFileName</c>); the
/// <c>SDecal::Enable(0)</c> + <c>SetTransform(0,0,0)</c> clears follow after.
/// </description></item>
/// <item><description><c>SCharacterHuman::Execution6</c> (70c010) and
/// <c>SCharacterHuman::BeingExecuted</c> (70c1c0): on a confirmed kill,
/// <c>SDecal::SetTextureDef("bloodpool.tex")</c> swaps the shared sprite to
/// the blood-pool image when the corpse lands on the ground.
/// </description></item>
/// </list>
/// Max-distance constant <c>4.096e+06</c> is only selected by IGI 1: IGI 2 uses
/// <c>40960.0</c> (70c10a) so the shadow disappears well before
/// <c>SetDistanceRange</c>'s far plane.
/// </remarks>
public sealed class HumanShadow
{
    /// <summary>
    /// The shared sprite texture every human corpse uses until it lands and
    /// is converted to a blood pool. Fixed by <c>s_shadowFileName</c> in
    /// IGI 2's table and by the IGI-1 literal in <c>SCharacterHuman::Execution1</c>.
    /// </summary>
    public const string ShadowTexture = "shadow1.tex";

    /// <summary>
    /// The blood-pool image swapped in on landing. Set through
    /// <c>SDecal::SetTextureDef("bloodpool.tex")</c> in <c>Execution6</c> /
    /// <c>BeingExecuted</c> after the air-killed/executed corpse hits the
    /// terrain.
    /// </summary>
    public const string PoolTexture = "bloodpool.tex";

    /// <summary>Sprite size in world units: <c>PUSH 1843.2</c> into <c>EDI+0x1c0</c> at 7a9d50.</summary>
    public const float Radius = 1843.2f;

    /// <summary>IGI 1's <c>SetDistanceRange</c> max-distance constant.</summary>
    public const float Igi1MaxDistance = 4096000f;

    /// <summary>IGI 2's <c>SetDistanceRange</c> max-distance (70c10a), so far-away shadows fade out before the scene's far plane.</summary>
    public const float Igi2MaxDistance = 40960f;

    /// <summary>Raised above the soldier so the decal isn't z-fighting the terrain.</summary>
    public const float Hover = 10f;

    /// <summary>
    /// Blood-pool growth per tick: <see cref="Run"/> adds it until the pool reaches
    /// <see cref="Radius"/>, which takes 150 ticks from zero.
    /// </summary>
    public const float PoolGrowth = 12.288f;

    /// <summary>
    /// Creates the shadow with the shared sprite at full size, facing straight up.
    /// </summary>
    public HumanShadow(float maxDistance)
    {
        // The constructor does not choose between Igi1MaxDistance and Igi2MaxDistance; the caller
        // does. Zero here would make Strength divide by zero.
        MaxDistance = maxDistance;
        Texture = ShadowTexture;
        // Faces straight up until the first Place supplies a floor normal.
        Normal = new Vector3f(0f, 0f, 1f);
        // Starts at full size. Growth is still 0, so Run leaves it there until BecomePool with
        // spread restarts it.
        Size = Radius;
    }

    /// <summary>
    /// Maximum world distance of the decal render, given at construction.
    /// </summary>
    public float MaxDistance { get; }

    /// <summary>
    /// The sprite texture currently bound to the shared shadow.
    /// Initialized to <see cref="ShadowTexture"/> at construction; swapped to
    /// <see cref="PoolTexture"/> by the kill path.
    /// </summary>
    public string Texture { get; private set; }

    /// <summary><c>true</c> once <see cref="BecomePool"/> has run, and stays set — nothing disables these decals.</summary>
    public bool IsEnabled { get; private set; }

    /// <summary>
    /// Where the shadow is sitting, when one has landed: the soldier's position with its
    /// X/Y updated as the floor passes under it (2080b029 stores the body's X and Y each
    /// floor block while single) and <see cref="Hover"/> above the sampled <c>Z</c>.
    /// </summary>
    public Vector3d Position { get; private set; }

    /// <summary>
    /// The unit length of the up vector the floor placement hands in — the compose rotates
    /// the sprite's up onto this (208d12).
    /// </summary>
    public Vector3f Normal { get; private set; }

    /// <summary>
    /// Distance from the sampler to the surface (2080fb stores the querier's +0x470 range
    /// maximum back into +0x47c): the height above the floor for falling and stopped
    /// bodies alike. <see cref="Strength"/> divides it by the fixed <see cref="MaxDistance"/>,
    /// so the opacity lightens with height.
    /// </summary>
    public float Distance { get; private set; }

    /// <summary>
    /// The last placement validated this frame (<c>SDecal::IsPositionValid</c>): set by
    /// <see cref="Place"/>, cleared by <see cref="Lose"/>.
    /// </summary>
    public bool IsPositionValid { get; private set; }

    /// <summary>
    /// The sprite's current radius: <see cref="Radius"/> for the shared shadow; the blood pool
    /// grows toward <see cref="Radius"/> by <see cref="Growth"/> each tick. Rendering uses it
    /// as the half-extent.
    /// </summary>
    public float Size { get; private set; }

    /// <summary>
    /// The decal's own light, as set by the kill path. <c>null</c> until the shadow becomes a
    /// blood pool.
    /// </summary>
    public float? Light { get; private set; }

    /// <summary>Where the shadow is opaque as paper: full by the time half the view range away (208bcc).</summary>
    public float Strength =>
        Math.Clamp((1f - Distance / MaxDistance) * 0.8f, 0.3f, 1f);

    /// <summary>
    /// Places the shadow at <paramref name="position"/>, facing along the unit length of
    /// <paramref name="normal"/> (kept as given when it has no length), at
    /// <paramref name="distance"/> from the surface.
    /// </summary>
    public void Place(Vector3d position, Vector3f normal, float distance)
    {
        Position = position;
        // A zero-length normal is stored unchanged rather than divided by zero.
        var length = MathF.Sqrt(normal.X * normal.X + normal.Y * normal.Y + normal.Z * normal.Z);
        Normal = length > 0f ? new Vector3f(normal.X / length, normal.Y / length, normal.Z / length) : normal;
        Distance = distance;
        // Position, normal and distance are always written together with the valid flag, so a
        // valid placement never mixes values from two frames.
        IsPositionValid = true;
    }

    /// <summary>No floor block answered this frame (<c>SDecal::IsPositionValid</c> cleared in the
    /// retail code); the placement is cleared.</summary>
    public void Lose()
    {
        // Resets Position to the origin, so readers must check IsPositionValid before using it.
        Position = default;
        IsPositionValid = false;
    }

    /// <summary>Advances the sprite by one tick: the blood pool grows toward <see cref="Radius"/>
    /// by <see cref="Growth"/>; the shared shadow's size is fixed at <see cref="Radius"/>.</summary>
    public void Run()
    {
        // Growth is 0 until BecomePool with spread, so for the plain shadow this is a no-op. From
        // 0, 150 steps of 12.288 reach 1843.2. Float rounding can leave the last step slightly
        // over Radius, since the check only runs before adding.
        if (Size < Radius)
        {
            Size += Growth;
        }
    }

    /// <summary>The decal's own growth: 0 while the shadow follows its body, the blood pool's factor once converted.</summary>
    public float Growth { get; private set; }

    /// <summary>
    /// Swaps to the blood-pool sprite on landing, with the light the kill path sets.
    /// </summary>
    /// <remarks>
    /// Retail equivalent: after the corpse hits the ground, <c>SCharacterHuman::Execution6</c>
    /// (70c010) / <c>::BeingExecuted</c> (70c1c0) call <c>SDecal::SetTextureDef("bloodpool.tex")</c>
    /// on the dying character's shadow, which makes the decal's overlay tag resolve to the
    /// atlas entry for <c>bloodpool.tex</c> instead of <c>shadow1.tex</c>.
    /// </remarks>
    /// <param name="light">The decal's own light byte — 0.2 from the kill paths.</param>
    /// <param name="spread">Restart the pool's size from zero and let it grow by
    /// <see cref="PoolGrowth"/> each tick.</param>
    public void BecomePool(float light, bool spread)
    {
        Texture = PoolTexture;
        // Light stays non-null once set. A second call replaces it and keeps the texture swap.
        Light = light;
        IsEnabled = true;
        // Without spread, the pool keeps its current Size (normally full Radius) and Growth is
        // unchanged, so it does not animate.
        if (spread)
        {
            Size = 0f;
            Growth = PoolGrowth;
        }
    }
}
