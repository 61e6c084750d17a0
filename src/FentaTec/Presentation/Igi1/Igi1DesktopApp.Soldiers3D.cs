/*
 * Builds the GPU meshes for soldier groups, each soldier and the soldiers' weapons, and lets one
 * soldier be hit-tested as a shootable body. BuildGroup uploads one static mesh per group.
 * NewMember gives each soldier its own copy of the vertices, skinned to the agent's unrotated
 * pose, as an animated mesh. BuildWeapon keeps every weapon it returns so that ReleaseWeapons can
 * dispose its presenter and destroy its mesh. Upload failures are logged as warnings and give null
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.Player;
using FentaTec.Formats.World;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi1;

/// <summary>
/// Lets shot tests reach one soldier by passing each ray cast to the shared hit tester along with
/// that soldier's group and member.
/// </summary>
internal sealed class SoldierMemberBody : IShootableBody
{
    private SoldierHitTesting hits;
    private SoldierGroup group;
    private SoldierMember member;
    public SoldierMemberBody(SoldierHitTesting hits, SoldierGroup group, SoldierMember member)
    {
        this.hits = hits;
        this.group = group;
        this.member = member;
    }
    public FentaTec.Engine.Tasks.GameTask? Task => member.Agent.View.Soldier;
    public bool TryMeet(Vector3d origin, Vector3d target, out HumanHit hit)
    {
        // The result and hit are whatever TryCastMember reports for the segment from origin to
        // target.
        return hits.TryCastMember(group, member, origin, target, out hit);
    }
}

internal sealed class SoldierMeshBuilder
{
    private readonly IGraphicsDevice _device;
    private readonly FentaTec.Core.Diagnostics.IFentaTecLogger _logger;
    private readonly MagicObjectRegistry _magic;
    private readonly Func<IHeldWeaponPresenter?> _heldWeapons;
    /// <summary>
    /// Holds every weapon BuildWeapon has returned until ReleaseWeapons clears it.
    /// </summary>
    private readonly List<SoldierHeldWeapon> _weapons = new();
    public SoldierMeshBuilder(
        IGraphicsDevice device,
        FentaTec.Core.Diagnostics.IFentaTecLogger logger,
        MagicObjectRegistry magic,
        Func<IHeldWeaponPresenter?> heldWeapons)
    {
        _device = device;
        _logger = logger;
        _magic = magic;
        _heldWeapons = heldWeapons;
    }
    public SoldierGroup? BuildGroup(LoadedMission mission, SoldierLoadedGroup loaded)
    {
        MeshHandle mesh;
        try
        {
            // Built from the standing skin once per group; every member of the group shares this
            // one mesh.
            mesh = _device.CreateMesh(loaded.StandSkin, loaded.Geometry.Indices);
        }
        catch (Exception e) when (e is ArgumentException || e is GraphicsDeviceException)
        {
            _logger.Warning("Soldier", $"'{loaded.Model}' did not upload: {e.Message}");
            return null;
        }
        (LoadedPack? pack, MtpInstance? instance) = FindInstance(mission, loaded.Model);
        SoldierGroup group = new(loaded.Roster, loaded.Geometry, mesh, instance, pack);
        MefModel? body = loaded.Roster.Body.Model;
        // The lower level of detail is looked up only when the roster body has a model; otherwise
        // Lower and Triangles are left unset.
        if (body is not null)
        {
            group.Lower = SoldierLevelOfDetail.FindLower(mission, loaded.Model, body, out int[]? triangles);
            group.Triangles = triangles;
        }
        return group;
    }
    public SoldierMember NewMember(SoldierGroup group, SoldierAgent agent)
    {
        BonePose pose = agent.View.UnrotatedPose();
        // Skinning writes into this copy rather than into the group's shared vertices, and the
        // copy is kept as the member's SkinScratch.
        Vertex3D[] skin = new Vertex3D[group.Geometry.Vertices.Length];
        group.Geometry.Vertices.CopyTo(skin, 0);
        bool bound = false;
        MefModel? model = group.Body.Model;
        if (model is not null)
        {
            try
            {
                // 0.00024414062 equals 1/4096, the same scale BuildWeapon uses to turn model units
                // into metres.
                MefSkinner.Skin(model, pose, 0.00024414062f, skin);
                bound = true;
            }
            catch (ArgumentException)
            {
                // When the skinner rejects the pose, the unskinned copy is uploaded and both
                // SkinnedPose and PreviousSkinnedPose stay null.
                bound = false;
            }
        }
        MeshHandle mesh = _device.CreateAnimatedMesh(skin, group.Geometry.Indices);
        return new SoldierMember(
            agent,
            mesh
        )
        {
            DrawnPose = pose,
            SkinScratch = skin,
            SkinnedPose = bound ? pose : null,
            PreviousSkinnedPose = bound ? pose : null
        };
    }
    public static (LoadedPack? Pack, MtpInstance? Instance) FindInstance(LoadedMission mission, string name)
    {
        // The search is made with modelled and commonFirst both false; a miss returns (null,
        // null).
        if (!mission.TryFindInstance(
                name,
                out LoadedPack? pack,
                out MtpInstance instance,
                modelled: false,
                commonFirst: false))
        {
            return (null, null);
        }
        return (pack, instance);
    }
    /// <summary>
    /// A soldier's weapon model, <paramref name="gunModel"/>: its mesh in metres, for the rigid
    /// draw, and a held-weapon presenter loaded with it for the draw on the hand. Null when the
    /// mission's packs hold no such model or it does not upload; a presenter that cannot load
    /// the model is dropped, so the weapon draws rigidly.
    /// </summary>
    public SoldierHeldWeapon? BuildWeapon(LoadedMission mission, string gunModel)
    {
        ArgumentNullException.ThrowIfNull(mission);
        if (string.IsNullOrEmpty(gunModel))
        {
            return null;
        }

        (LoadedPack? pack, MtpInstance? instance) = FindInstance(mission, gunModel);
        if (pack is null || instance is not { } placed
            || !pack.TryGetModel(placed, out MefModel? model) || model is null)
        {
            _logger.Warning("Soldier", $"The mission's packs do not hold the weapon model '{gunModel}'.");
            return null;
        }

        // The 1/4096 scale turns the model's units into metres, the rigid draw's units.
        MeshGeometry? geometry = MefMeshBuilder.Build(model, 1f / 4096f);
        if (geometry is null)
        {
            return null;
        }

        MeshHandle mesh;
        try
        {
            mesh = _device.CreateMesh(geometry.Vertices, geometry.Indices);
        }
        catch (Exception e) when (e is ArgumentException || e is GraphicsDeviceException)
        {
            _logger.Warning("Soldier", $"Weapon '{gunModel}' did not upload: {e.Message}");
            return null;
        }

        // The factory may return null, and a presenter that fails to load is disposed here, so the
        // weapon is left with no presenter.
        IHeldWeaponPresenter? presentation = _heldWeapons();
        if (presentation is not null && !presentation.Load(mission, gunModel))
        {
            presentation.Dispose();
            presentation = null;
        }

        SoldierHeldWeapon held = new(geometry, mesh, instance, pack, presentation!);
        _weapons.Add(held);
        return held;
    }

    public void ReleaseWeapons()
    {
        // Presenters are disposed only if they implement IDisposable, and a mesh is destroyed only
        // while it is valid; group and member meshes are not released here.
        foreach (SoldierHeldWeapon held in _weapons)
        {
            (held.Presentation as IDisposable)?.Dispose();
            if (held.Mesh.IsValid)
            {
                _device.DestroyMesh(held.Mesh);
            }
        }
        // Once cleared, a second call to ReleaseWeapons finds nothing to release.
        _weapons.Clear();
    }

}
