/*
 * Builds an I.G.I. 2 level's world from a build request. The mission's packs, in load order, feed
 * a model table; lightmaps are read when the mission has a lightmap archive; the drawable scene is
 * built from the level root with both. Terrain becomes the ground. The result bundles the scene
 * and its counts with the ground, spins, collision solids and callbacks for animators,
 * animation-file previews and model binding. One lazily loaded animation library is shared by both
 * animation callbacks.
 */
using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Titles;
using FentaTec.Formats;
using FentaTec.Formats.Ilff;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.Animation;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// Assembles an I.G.I. 2 level scene behind the title-neutral world surface:
/// the catalogue's render meshes at each placement, the terrain ground,
/// object collision and the animation hooks.
/// </summary>
public sealed class Igi2WorldBuilder : ITitleWorldBuilder
{
    public WorldBuildResult Build(in WorldBuildRequest request)
    {
        // Mission, level root and resources are required; Services is checked before use, so it
        // may be null.
        ArgumentNullException.ThrowIfNull(request.Mission);
        ArgumentNullException.ThrowIfNull(request.LevelRoot);
        ArgumentNullException.ThrowIfNull(request.Resources);

        var packs = request.Mission.PacksInLoadOrder;
        // Catalogues are listed in the same order as the packs.
        var catalogues = new List<MtpPack>(packs.Count);
        foreach (var pack in packs)
        {
            catalogues.Add(pack.Pack);
        }

        var table = Igi2ModelTable.Create(catalogues);
        // Lightmaps stay null when no archive is read or the tree comes back null.
        var lightmaps = request.Mission.TryReadLightmapArchive(request.Resources, out IresArchive? tree) && tree is not null
            ? Igi2LightmapIndex.Read(tree)
            : null;

        // Passed on only when the request's services supply one; otherwise the scene gets null.
        var supplied = request.Services is not null && request.Services.TryGet(out Igi2MagicObjTypes? injected) ? injected : null;
        var scene = Igi2DrawableScene.Build(
            request.Mission,
            request.LevelRoot,
            table,
            lightmaps,
            packs,
            request.Logger,
            supplied);

        // Copied to locals because the lambdas below cannot capture the `in` parameter `request`.
        var mission = request.Mission;
        var resources = request.Resources;

        // Evaluated once, at the first animated placement.
        var clips = new Lazy<Igi2AnimationLibrary>(
            () => Igi2AnimationLibrary.Load(mission.PacksInLoadOrder, resources));

        var surface = Igi2TerrainSurface.Build(request.LevelRoot, request.Resources);
        var ground = new Igi2Ground(surface);

        // An empty ground is reported as null. Model binding reuses the scene's table and packs,
        // so names resolve the same way.
        return new WorldBuildResult(
            scene.Scene,
            scene.UnresolvedCount,
            scene.LightmappedCount,
            ground.IsEmpty ? null : ground,
            Spins: Igi2RotateAttachments.Build(request.LevelRoot, scene.Attachments),
            Solids: ObjectCollisionIndex.Build(
                scene.Scene.Placements,
                AssetFormatProfile.Igi2.Collision,
                name => mission.TryGetModel(name, out MefModel? collisionModel) ? collisionModel : null),
            Animators: (model, _) => Igi2ModelAnimator.For(model, clips.Value),
            AnimationFiles: file => Igi2ModelAnimator.PreviewFile(file, mission.PacksInLoadOrder, clips.Value),
            Models: name => Igi2DrawableScene.Bind(table, packs, name));
    }

    public override string ToString() => "I.G.I. 2 scene walk";
}
