using System;
using System.Collections.Generic;
using FentaTec.Core.Configuration;
using FentaTec.Core.Configuration.Presets;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Rendering;
using static FentaTec.Rendering.FrustumCulling;
using FentaTec.Presentation;
using FentaTec.Presentation.Rendering;

namespace FentaTec.Presentation.Igi1;

/// <summary>
/// Draws the soldiers' bodies and weapons: each active member at its drawn position and
/// orientation, at the level of detail the policy selects, gated by sector visibility, along
/// with stationary guns, vehicle guns and muzzle flashes.
/// </summary>
internal sealed class SoldierWeaponDrawer
{
    /// <summary>The factor a model's render sphere radius is scaled by for the view bounds test.</summary>
    private const float ViewBoundsScale = 2f;

    private readonly List<SoldierGroup> _groups;
    private readonly IGraphicsDevice _device;
    private readonly SoldierArmoury _armoury;
    private readonly SoldierFrameInterpolator _frames;
    private readonly Func<TexTextureCache> _textures;
    private readonly SubsetTextureMemo _subsetTextures;
    private readonly IFentaTecLogger _logger;

    public SoldierWeaponDrawer(List<SoldierGroup> groups, IGraphicsDevice device, SoldierArmoury armoury,
                               SoldierFrameInterpolator frames, Func<TexTextureCache> textures,
                               IFentaTecLogger logger)
    {
        _groups = groups;
        _device = device;
        _armoury = armoury;
        _frames = frames;
        _textures = textures;
        _subsetTextures = new();
        _logger = logger;
    }

    /// <summary>The eye's sun, read per draw.</summary>
    public Func<FixedFunctionSun?>? Sun { get; set; }

    /// <summary>
    /// Sets the vertex sun to the sun's direction carried through the given orientation, or to
    /// zero when there is no sun.
    /// </summary>
    private void LightModel(Matrix3f orientation)
    {
        _device.SetVertexSun(Sun?.Invoke() is { } sun ? orientation.Transform(sun.Direction) : Vector3f.Zero);
    }

    /// <summary>
    /// The sector visibility members are gated by. Null draws every member without a sector test.
    /// </summary>
    public Igi1SectorVisibility? Visibility { get; set; }

    /// <summary>
    /// The detail policy, re-read every frame. Null, or a policy without bone settings, draws
    /// every member at its full mesh.
    /// </summary>
    public Func<ModelLodPolicy?>? Lod { get; set; }

    /// <summary>
    /// The camera of the last draw made from the visibility's eye, or of any draw when there is
    /// no visibility.
    /// </summary>
    public Camera3D? LastEye { get; private set; }

    /// <summary>
    /// The authored tangent of the projection recorded alongside <see cref="LastEye"/>.
    /// </summary>
    public float LastFieldOfView { get; private set; } = 1f;

    public void Draw(in Camera3D camera, in Matrix4f projection)
    {
        // With no bodies and no guns of either kind nothing is drawn and device state is left
        // untouched.
        if (_groups.Count == 0 && _armoury.StationaryWeaponVisuals.Count == 0
            && _armoury.VehicleGuns is null)
        {
            return;
        }

        _device.SetProjection(projection);
        // Culling and depth are set once for the whole pass; every body and weapon below draws
        // under them.
        _device.SetCullMode(CullMode.None);
        _device.SetDepthState(DepthState.TestAndWrite);

        DrawStationaryGuns(in camera, in projection);
        DrawVehicleGuns(in camera, in projection);

        // Sector clips apply only when the visibility's eye is this camera.
        var cull = Visibility?.IsEye(camera) == true ? Visibility : null;
        // A policy lacking bone settings is treated as no policy, so every body draws at full
        // mesh.
        ModelLodPolicy? model = Lod?.Invoke() is { HasBoneSettings: true } lod ? lod : null;
        float fieldOfView = WidescreenLens.AuthoredTangent(projection);
        // The eye is recorded only for the visibility's own camera, so draws from other cameras do
        // not overwrite it.
        if (Visibility is null || Visibility.IsEye(camera))
        {
            LastEye = camera;
            LastFieldOfView = fieldOfView;
        }

        var frustum = Frustum.FromProjection(projection);
        // The clip last set on the device, so runs of equal clips set it once.
        ViewClip? clipOnDevice = null;
        foreach (SoldierGroup group in _groups)
        {
            foreach (SoldierMember member in group.Soldiers)
            {
                // Members whose task is inactive are skipped before any frame state is resolved
                // for them.
                if (!ConditionalContainerGate.IsTaskActive(member.Agent.View.Soldier))
                {
                    continue;
                }

                // A member that has no frame state yet is resolved before it is drawn.
                if (!member.HasFrameState)
                {
                    // Resolving here means a newly added member is drawn in its first frame rather
                    // than skipped.
                    _frames.ResolveFrameState(member, 1f, false);
                }

                if (Visibility is { } visibility && !IsDrawn(visibility, group, member))
                {
                    continue;
                }

                // Step 0 is the full mesh; with no policy every member stays at step 0.
                int step = model is null ? 0 : SoldierLevelOfDetail.Select(model, group, member, in camera, fieldOfView);
                if (step < 0)
                {
                    // The detail policy has culled this body.
                    continue;
                }

                // The model-view is built before the frustum test, since the test takes the sphere
                // in model space through it.
                Matrix4f modelView = camera.CreateModelView(member.DrawnWhere, member.DrawnOrientation);

                BoundingSphere bounds = ViewBounds(group);
                if (!frustum.SphereWithinSides(modelView, bounds))
                {
                    continue;
                }

                // Without a culling eye the curtain is null, so bodies draw unclipped from other
                // cameras.
                ViewClip? curtain = cull?.ClipOfObject(WorldScene.ToUnits(member.DrawnWhere));

                // Clips are compared with the last one set, so consecutive members in the same
                // sector cost one device call.
                if (curtain != clipOnDevice)
                {
                    _device.SetDrawClip(curtain);
                    clipOnDevice = curtain;
                }

                // Pose blending is set before the weapon is drawn, so the held weapon shares the
                // body's interpolation state.
                _device.SetPoseInterpolation(member.PoseBlend, member.PreviousPoseBlend);
                DrawWeapon(member, in camera, in projection);
                _device.SetMaterialOverride(SurfaceMaterial.Body with { NoHistory = member.NoHistoryThisFrame });
                // Each body shades by the sun carried through its own orientation.
                LightModel(member.DrawnOrientation);
                // On the high preset the fog range spans the body's render sphere around its
                // camera-plane depth.
                if (FentaTec.Core.Configuration.Presets.GraphicsPresetRegistry.Default.Current == GraphicsPreset.High
                    && group.Body.Model is { } bodyModel)
                {
                    // The depth is the pivot's offset projected onto the camera's third row, its
                    // distance along the view axis.
                    Vector3d toPivot = member.DrawnWhere - camera.Position;
                    Matrix3f orientation = camera.Orientation;
                    float depth = (float)(orientation.M31 * toPivot.X + orientation.M32 * toPivot.Y
                                          + orientation.M33 * toPivot.Z);
                    // The render sphere radius is in model units, 4096 per unit; a radius of 8192
                    // gives a fog range from depth - 2 to depth + 2.
                    float halfExtent = (float)(bodyModel.RenderSphereRadius / 4096d);
                    _device.SetObjectFogRange(depth - halfExtent, depth + halfExtent);
                }
                // A styled body draws itself instead of the member's meshes.
                ISoldierBody? styled = member.Styled;
                if (styled is not null)
                {
                    // A styled body's draw runs through the renderer's guarded call with the
                    // member and a label, so a faulting mod body is reported against that member.
                    SoldierRenderer.RunStyled(_logger, member, "A mod's soldier body's Draw",
                        (styled, camera, Visibility is null || Visibility.IsEye(camera), modelView),
                        static draw => draw.styled.Draw(draw.camera, draw.Item3, draw.Item4));
                }
                else
                {
                    // A lower rung draws its own mesh when the member holds it; otherwise the
                    // member's own mesh is drawn.
                    if (step > 0 && step == member.Level && member.LevelMesh.IsValid)
                    {
                        // Rung steps start at 1, so step 1 reads the first entry of the group's
                        // lower ladder.
                        SoldierLevel ladder = group.Lower[step - 1];
                        // Held level poses are written before the level mesh is drawn so it shows
                        // this frame's pose.
                        SoldierLevelOfDetail.Flush(_device, group, member);
                        DrawSubsets(ladder.Geometry, ladder.Instance, ladder.Pack, member.LevelMesh, in modelView);
                    }
                    else
                    {
                        DrawSubsets(group, member, modelView);
                    }
                }

                // Reset the per-body state before the next member.
                _device.SetVertexSun(Vector3f.Zero);
                _device.SetMaterialOverride(SurfaceMaterial.Default);
                _device.ClearPoseInterpolation();
                _device.SetObjectFogRange(0f, 0f);
            }
        }

        // A clip left on the device would clip later draws, so it is cleared once after the last
        // member.
        if (clipOnDevice is not null)
        {
            _device.SetDrawClip(null);
        }
    }

    /// <summary>
    /// Whether the sector gate admits this member; true when there is no visibility.
    /// </summary>
    public bool IsSectorVisible(SoldierGroup group, SoldierMember member) =>
        Visibility is not { } cull || IsDrawn(cull, group, member);

    /// <summary>
    /// The sphere the body is tested against the view with: the model's render sphere offset by
    /// the root bone's translation, in units, with its radius scaled by
    /// <see cref="ViewBoundsScale"/>.
    /// </summary>
    private static BoundingSphere ViewBounds(SoldierGroup group)
    {
        if (group.Body.Model is not { } model)
        {
            // A body without a model is tested against a fixed sphere of radius 8 around its
            // origin.
            return new BoundingSphere(Vector3f.Zero, 8f);
        }

        // The root bone's translation moves the sphere with the skeleton's offset; a model with no
        // bones uses none.
        Vector3f pivotTranslation = model.BoneHierarchy is { BoneCount: > 0 } bones
            ? bones.Translations[0] : Vector3f.Zero;
        const float unitsPerModel = 1f / 4096f;
        return new BoundingSphere(
            (model.RenderSphereCentre + pivotTranslation) * unitsPerModel,
            model.RenderSphereRadius * unitsPerModel * ViewBoundsScale);
    }

    /// <summary>True when the sector gate admits the body, tested from its pivot to its render
    /// sphere's centre with the sphere's radius.</summary>
    private static bool IsDrawn(Igi1SectorVisibility cull, SoldierGroup group, SoldierMember member)
    {
        // The sector test takes its positions in units, so the drawn position is converted first.
        Vector3d pivot = WorldScene.ToUnits(member.DrawnWhere);
        if (group.Body.Model is not { } model)
        {
            // Without a model the body is tested as a point at its pivot with zero radius.
            return cull.IsObjectVisible(pivot, pivot, 0f);
        }

        // The render sphere's centre, offset by the root bone's translation and carried through
        // the transposed drawn orientation.
        Vector3f centre = model.BoneHierarchy is { BoneCount: > 0 } bones
            ? bones.Translations[0] : Vector3f.Zero;
        Matrix3f toIfp = member.DrawnOrientation;
        // The transpose inverts the orthonormal drawn orientation, carrying the model-space centre
        // into world axes.
        toIfp = toIfp.Transposed();
        Vector3f offset = toIfp.Transform(model.RenderSphereCentre + centre);
        Vector3d far = new(
            pivot.X + offset.X,
            pivot.Y + offset.Y,
            pivot.Z + offset.Z);

        // The radius is passed in model units, unlike the positions, which are in units.
        return cull.IsObjectVisible(pivot, far, model.RenderSphereRadius);
    }

    /// <summary>
    /// Draws each stationary gun's weapon at its gun position and orientation, unless it has been
    /// handed over.
    /// </summary>
    private void DrawStationaryGuns(in Camera3D camera, in Matrix4f projection)
    {
        foreach ((AiStationaryGun gun, SoldierHeldWeapon? loaded) in _armoury.StationaryWeaponVisuals)
        {
            if (loaded is null || gun.IsHandedOver)
            {
                continue;
            }

            // Each gun's first draw is logged once, keyed by its task id.
            if (_armoury.FirstDrawOf(gun.TaskId))
            {
                _logger.Information("Soldier.Gunner",
                    $"static visual task={gun.TaskId} weapon={gun.WeaponId} " +
                    $"position=({gun.Position.X:0.##},{gun.Position.Y:0.##},{gun.Position.Z:0.##}) drawn");
            }

            if (loaded.Presentation is { } presentation)
            {
                // Presenters take the gun position as stored, while the rigid fallback divides it
                // by 4096 to get metres.
                presentation.Draw(new BoneAttachment(gun.GunPosition, gun.GunOrientation), in camera,
                    in projection, firedThisTick: false, shotSequence: 0, parts: WeaponDrawParts.BodyOnly);
            }
            else
            {
                DrawRigidWeapon(loaded, gun.GunPosition / 4096d,
                    gun.GunOrientation, in camera);
            }
        }
    }

    /// <summary>
    /// Draws each vehicle gun the armoury's provider lists, at its position and orientation.
    /// Nothing is drawn without a provider.
    /// </summary>
    private void DrawVehicleGuns(in Camera3D camera, in Matrix4f projection)
    {
        var provider = _armoury.VehicleGuns;
        if (provider is null)
        {
            return;
        }

        foreach (VehicleGunVisual visual in provider())
        {
            // A model the armoury cannot resolve, or resolves to null, is skipped rather than
            // drawn.
            if (!_armoury.TryGetVehicleWeapon(visual.WeaponModel, out SoldierHeldWeapon? loaded)
                || loaded is null)
            {
                continue;
            }

            if (loaded.Presentation is { } presentation)
            {
                presentation.Draw(new BoneAttachment(visual.PositionUnits, visual.Orientation), in camera,
                    in projection, firedThisTick: false, shotSequence: 0, parts: WeaponDrawParts.BodyOnly);
            }
            else
            {
                DrawRigidWeapon(loaded, visual.PositionUnits / 4096d,
                    visual.Orientation, in camera);
            }
        }
    }

    /// <summary>
    /// Draws the muzzle flashes of the members, stationary guns and vehicle guns that fired this
    /// tick, at the same attachment their weapons are drawn at.
    /// </summary>
    public void DrawMuzzleFlashes(in Camera3D camera, in Matrix4f projection)
    {
        foreach (SoldierGroup group in _groups)
        {
            foreach (SoldierMember member in group.Soldiers)
            {
                // Members without weapon frame state have no drawn weapon origin, so no flash can
                // be placed.
                if (!member.Agent.FiredThisTick || !member.HasWeaponFrameState)
                {
                    continue;
                }

                if (member.Weapon is not { Presentation: { } presentation })
                {
                    continue;
                }

                // Gated by the same sector test as the body.
                if (Visibility is not { } cull || IsDrawn(cull, group, member))
                {
                    // The drawn weapon origin is in metres; scaling by 4096 gives the units the
                    // presenter's attachment takes.
                    presentation.Draw(new BoneAttachment(
                            member.DrawnWeaponOrigin * 4096d,
                            member.DrawnWeaponRotation), in camera, in projection,
                        firedThisTick: true, member.Agent.ShotSequence, WeaponDrawParts.FlameOnly);
                }
            }
        }

        foreach ((AiStationaryGun gun, SoldierHeldWeapon? loaded) in _armoury.StationaryWeaponVisuals)
        {
            if (gun.IsHandedOver || !gun.FiredThisTick)
            {
                continue;
            }

            if (loaded?.Presentation is { } presentation)
            {
                presentation.Draw(new BoneAttachment(gun.GunPosition, gun.GunOrientation), in camera,
                    in projection, firedThisTick: true, gun.ShotSequence,
                    WeaponDrawParts.FlameOnly);
            }
        }

        if (_armoury.VehicleGuns is { } provider)
        {
            foreach (VehicleGunVisual visual in provider())
            {
                // A gun that fired but whose model is unknown draws no flash.
                if (!visual.FiredThisTick || !_armoury.TryGetVehicleWeapon(visual.WeaponModel, out SoldierHeldWeapon? loaded))
                {
                    continue;
                }

                if (loaded?.Presentation is { } presentation)
                {
                    presentation.Draw(new BoneAttachment(visual.PositionUnits, visual.Orientation), in camera,
                        in projection, firedThisTick: true, visual.ShotSequence, WeaponDrawParts.FlameOnly);
                }
            }
        }
    }

    /// <summary>
    /// Draws the member's weapon at its drawn weapon origin and rotation, unless the member has no
    /// weapon or weapon frame state, or a styled body hides it.
    /// </summary>
    internal void DrawWeapon(SoldierMember member, in Camera3D camera, in Matrix4f projection)
    {
        if (member.Weapon is not { } weapon || !member.HasWeaponFrameState)
        {
            return;
        }

        if (member.Styled is { HidesHeldWeapon: true })
        {
            return;
        }

        if (weapon.Presentation is { } presentation)
        {
            // The sun is refreshed before each presenter draw, since the presenter is shared
            // between weapons.
            presentation.Sun = Sun?.Invoke();
            presentation.Draw(new BoneAttachment(
                    member.DrawnWeaponOrigin * 4096d,
                    member.DrawnWeaponRotation), in camera, in projection,
                firedThisTick: false, member.Agent.ShotSequence, WeaponDrawParts.BodyOnly);
            return;
        }

        // The rigid fallback takes the drawn origin directly, as it is already in metres.
        DrawRigidWeapon(weapon, member.DrawnWeaponOrigin, member.DrawnWeaponRotation, in camera);
    }

    /// <summary>
    /// Draws a held weapon at the given hand attachment.
    /// </summary>
    /// <param name="hand">Where the grip sits and faces, in units.</param>
    /// <param name="shotSequence">The shot sequence passed to the presenter.</param>
    internal void DrawHeld(SoldierHeldWeapon weapon, BoneAttachment hand, in Camera3D camera,
        in Matrix4f projection, int shotSequence)
    {
        if (weapon.Presentation is { } presentation)
        {
            presentation.Sun = Sun?.Invoke();
            presentation.Draw(hand, in camera, in projection, firedThisTick: false, shotSequence,
                WeaponDrawParts.BodyOnly);
            return;
        }

        // The hand attachment is in units and the rigid fallback wants metres, so 4096 units
        // become 1 metre.
        DrawRigidWeapon(weapon, hand.Position / 4096d, hand.Rotation, in camera);
    }

    /// <summary>
    /// The fallback for a weapon without a presenter: its mesh drawn rigidly at the given origin,
    /// in metres, and rotation.
    /// </summary>
    private void DrawRigidWeapon(SoldierHeldWeapon weapon, Vector3d originMetres, Matrix3f rotation,
        in Camera3D camera)
    {
        Matrix4f modelView = camera.CreateModelView(originMetres, rotation);
        LightModel(rotation);
        // Textures are resolved per subset index, so the array lines up with the geometry's
        // subsets.
        TextureHandle[] subsets = _subsetTextures.For(weapon.Geometry, weapon.Instance, weapon.Pack, _textures());
        for (int index = 0; index < weapon.Geometry.Subsets.Length; index++)
        {
            MeshSubset subset = weapon.Geometry.Subsets[index];
            // Empty subsets are skipped so no zero-length draw is issued.
            if (subset.IndexCount == 0)
            {
                continue;
            }

            TextureHandle texture = subsets[index];
            _device.DrawMesh(weapon.Mesh, subset.IndexOffset, subset.IndexCount, in modelView, texture, TextureHandle.None, BlendMode.Opaque);
        }
        // The vertex sun is cleared so later draws do not inherit this weapon's lighting.
        _device.SetVertexSun(Vector3f.Zero);
    }

    /// <summary>Flushes the member's held poses and draws its own mesh with a resolved model-view.</summary>
    public void DrawSubsets(SoldierGroup group, SoldierMember member, in Matrix4f modelView)
    {
        // Held poses are written to the member's mesh before it is drawn, so it shows the latest
        // pose.
        SoldierSkinning.Flush(_device, member, group.Geometry, group.Body.Model);
        DrawSubsets(group.Geometry, group.Instance, group.Pack, member.Mesh, in modelView);
    }

    /// <summary>
    /// Draws a mesh's non-empty subsets, each with the texture resolved for it from the instance
    /// and pack.
    /// </summary>
    private void DrawSubsets(MeshGeometry geometry, FentaTec.Formats.World.MtpInstance? named,
        FentaTec.Game.World.LoadedPack from, MeshHandle mesh, in Matrix4f modelView)
    {
        TextureHandle[] subsets = _subsetTextures.For(geometry, named, from, _textures());
        for (int index = 0; index < geometry.Subsets.Length; index++)
        {
            MeshSubset subset = geometry.Subsets[index];
            if (subset.IndexCount == 0)
            {
                continue;
            }

            TextureHandle texture = subsets[index];
            _device.DrawMesh(mesh, subset.IndexOffset, subset.IndexCount, in modelView, texture, TextureHandle.None, BlendMode.Opaque);
        }
    }
}
