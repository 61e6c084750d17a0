using System.Collections.Generic;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Vfs;
using FentaTec.Game.Ai;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation;

/// <summary>Bundled ownership roots for presentation-side world objects.</summary>
public readonly record struct WorldObjectsRequest(
    PresenterRegistry Presenters,
    ViewModelPresentationRequest Models,
    EffectsPresentationRequest Effects,
    LoadedMission Mission,
    MaterialLibrary Materials);

/// <summary>The world view's render-handle family: lying weapons, marks, camera lamps,
/// glows and projectiles, plus their loads and draw passes.</summary>
public interface IMissionWorldView
{
    /// <summary>Load the loose-object models and place the level's dropped weapons.
    /// Does nothing by default.</summary>
    public void LoadLooseObjects(in WorldObjectsRequest request, IReadOnlyList<GunPickup> lying)
    {
    }

    /// <summary>Load the mark models. Does nothing by default.</summary>
    public void LoadMarks(in WorldObjectsRequest request)
    {
    }

    /// <summary>Load the camera-lamp meshes from the level's own files. Does nothing by
    /// default.</summary>
    public void LoadLamps(in WorldObjectsRequest request, VirtualFileSystem fileSystem)
    {
    }

    /// <summary>Release the lying-weapon model handles and the dropped weapons, and the mark
    /// handles and their placements. Does nothing by default.</summary>
    public void ReleaseLyingWeaponsAndMarks()
    {
    }

    /// <summary>Release the level's built models. Does nothing by default.</summary>
    public void ReleaseLevel()
    {
    }

    /// <summary>Apply the mission's directional light; null clears it. Does nothing by
    /// default.</summary>
    public void Light(FixedFunctionSun? sun)
    {
    }

    /// <summary>Apply the mission's per-frame world animations and stage this frame's
    /// draws. Does nothing by default.</summary>
    public void BeginFrame(float tickFraction, bool smooth)
    {
    }

    /// <summary>A weapon was dropped: stage it as lying where it fell. Does nothing by
    /// default.</summary>
    public void WeaponDropped(LoadedMission mission, GunPickup pickup)
    {
    }

    /// <summary>A weapon was picked up: its model leaves the world. Does nothing by
    /// default.</summary>
    public void WeaponRemoved(GunPickup pickup)
    {
    }

    /// <summary>Draw the remaining lying (dropped) weapons. Does nothing by default.</summary>
    public void DrawLyingWeapons(in Camera3D eye, in Matrix4f projection)
    {
    }

    /// <summary>Draw this frame's glows. Does nothing by default.</summary>
    public void DrawGlows(IReadOnlyList<WorldGlow> glows, in Camera3D eye, in Matrix4f projection)
    {
    }

    /// <summary>Draw each security camera's lamp. Does nothing by default.</summary>
    public void DrawCameraLamps(IReadOnlyList<SecurityCamera> cameras, in Camera3D eye, in Matrix4f projection, float tickFraction, bool smooth)
    {
    }

    /// <summary>
    /// Unlike the members above, these three have no body, so each implementer must supply them
    /// even if it keeps every default. Projectiles take tickBlend, but not the smooth flag the lamp
    /// pass takes.
    /// </summary>
    public void DrawProjectiles(in Camera3D eye, in Matrix4f projection, float tickBlend);
    /// <summary>
    /// The poses are supplied by the caller for each draw rather than held by the view.
    /// </summary>
    public void DrawMarks(in Camera3D eye, in Matrix4f projection, PlacementPose poses);
    /// <summary>
    /// Out parameter: C# requires shotSequence to be assigned even when this returns false, so read
    /// it only after a true result.
    /// </summary>
    public bool TryHeldWeapon(out int shotSequence);
}
