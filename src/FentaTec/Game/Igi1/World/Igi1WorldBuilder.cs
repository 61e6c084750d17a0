using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats;
using FentaTec.Formats.World;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.World;

/// <summary>
/// The mission world's builder for Project I.G.I. - it builds the scene, the collision index, the
/// sector cull and the animators of a mission.
/// </summary>
/// <remarks>
/// Stateless: every decision below is a pure read of its request and its LoadedMission's packs, and the
/// result (<see cref="WorldScene"/>, <see cref="ObjectCollisionIndex"/>, the closed cull) is immutable and
/// shared by the whole mission, so one instance serves every mission the flow builds. Returning
/// everything from <see cref="Build"/> is the 'builder owns the build' move.
/// </remarks>
public sealed class Igi1WorldBuilder : ITitleWorldBuilder
{
    /// <param name="request">What the flow hands the builder - the runtime, the mission and the level.</param>
    public WorldBuildResult Build(in WorldBuildRequest request)
    {
        ArgumentNullException.ThrowIfNull(request.Mission);
        ArgumentNullException.ThrowIfNull(request.LevelRoot);
        var mission = request.Mission;

        // A missing service registry or an unregistered Igi1Quirks both fall back to default
        // quirks.
        Igi1Quirks quirks = (request.Services?.TryGet<Igi1Quirks>(out Igi1Quirks? found) ?? false) ? found! : new Igi1Quirks();

        // Scene first: the returned collision index is read off the same placements as its solids.
        WorldScene scene = WorldScene.Build(
            mission, request.LevelRoot, request.Magic, request.Logger, request.VehiclePhysics,
            quirks.DestroyedModelArchiveName);

        // The mission's whole placement graph layered together.
        ObjectCollisionIndex collision = ObjectCollisionIndex.Build(
            scene.Placements,
            AssetFormatProfile.Igi1.Collision,
            name => mission.TryGetModel(name, out MefModel? model) ? model : null);

        // The world's one closed cull, derived from the same placements as the collision index - the
        // cull must speak for exactly the instances that show. Built only when a magic-object registry
        // is given.
        Igi1SectorVisibility? visibility = request.Magic is { } magic
            ? Igi1SectorVisibility.Build(scene, new ModelResolver(mission.TryGetModel), magic, collision)
            : null;

        // The level root is copied to a local so the lazy closure captures it rather than the
        // in-parameter.
        var levelRoot = request.LevelRoot;
        // Rigs are walked only when the first animator or preview asks, then shared by every later
        // call.
        Lazy<IReadOnlyDictionary<string, Igi1BodyRig>> rigs = new(() => Igi1ModelAnimator.Rigs(levelRoot));

        // Animated placements and clip counts are zero, and there is no height field or spin.
        return new WorldBuildResult(
            scene, UnresolvedCount: 0, LightmappedCount: 0, Ground: null, Spins: null,
            Solids: collision, Visibility: visibility,
            Models: mission.BindModel,
            Animators: (model, name) => Igi1ModelAnimator.For(model, mission, name, rigs.Value),
            AnimationFiles: file => Igi1ModelAnimator.PreviewFile(file, mission, rigs.Value));
    }

    /// <inheritdoc />
    WorldBuildResult ITitleWorldBuilder.Build(in WorldBuildRequest request) => Build(in request);

    /// <inheritdoc />
    public override string? ToString() => @"Project I.G.I. scene walk";
}
