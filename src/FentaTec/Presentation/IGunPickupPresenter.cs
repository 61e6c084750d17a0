using FentaTec.Core.Graphics;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation;

/// <summary>Draws a mission's dropped gun pickups.</summary>
public interface IGunPickupPresenter : IDisposable
{
    /// <summary>The scene lighting used when <see cref="System.Nullable{FixedFunctionSun}.HasValue" />.</summary>
    FixedFunctionSun? Sun { get; set; }

    /// <summary>Textures the weapon models reference.</summary>
    MaterialLibrary? Materials { get; set; }

    /// <summary>
    /// Replaces the drawn set for the mission; Add and Remove then adjust it one pickup at a time.
    /// </summary>
    void Load(LoadedMission mission, IReadOnlyList<GunPickup> pickups);

    /// <summary>Adds one pickup to the draw.</summary>
    void Add(LoadedMission mission, GunPickup pickup);

    /// <summary>Removes one pickup from the draw.</summary>
    void Remove(GunPickup pickup);

    /// <summary>Feeds the render-tick fraction and this frame's smoothing policy.</summary>
    void BeginFrame(float tickFraction, bool smooth);

    /// <summary>Draws the pickups.</summary>
    void Draw(in Camera3D camera, in Core.Numerics.Matrix4f projection);
}
