/*
 * Builds and holds a guard's world body: a skinned model, the lowest height its vertices reach
 * once posed, and a collision mesh that is read lazily. TryPose is the only place a body is made.
 * It finds the model in the mission, builds draw geometry from it, skins a copy of that geometry's
 * vertices into the soldier's unrotated pose, and keeps the minimum Z of the posed vertices. The
 * collision mesh is read on first access and cached, together with the fact that the read was
 * tried, so a model without a mesh is never read twice.
 */
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using GameWorld = FentaTec.Game.World;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Igi1.World;
using FormatsWorld = FentaTec.Formats.World;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>A guard's body, as far as the world is concerned — exactly as far as the player is
/// concerned, because the two have to agree about where a man is.</summary>
public sealed class SoldierBodyModel
{
    /// <summary>
    /// The cached mesh; null both before the first read and when the model carries none.
    /// </summary>
    private FormatsWorld.MefCollisionMesh? _collisionMesh;
    /// <summary>
    /// Kept apart from the mesh itself so that "read, found nothing" can be told from "not read
    /// yet"; CollisionMeshPrepared exposes it.
    /// </summary>
    private bool _collisionMeshRead;

    public SoldierBodyModel(FormatsWorld.MefModel model, float lowestVertexZ)
    {
        Model = model;
        LowestVertexZ = lowestVertexZ;
    }

    /// <summary>The radius other humans keep from this figure: the model's native marker bound, or a
    /// default when the model has none.</summary>
    public float HumanRadius => Model is { NativeMarkerBound: > 0 and var radius } && float.IsFinite(radius)
        ? radius
        : 2252.8f;

    /// <summary>The uvmapped skinned figure this group is drawn from.</summary>
    public FormatsWorld.MefModel Model { get; }

    /// <summary>The lowest point over the rest pose. This is what decides whether the feet rest at all.</summary>
    public float LowestVertexZ { get; }

    /// <summary>The collision mesh stored with the model, read on first use. <see langword="null"/> when the
    /// model carries none.</summary>
    public FormatsWorld.MefCollisionMesh? CollisionMesh
    {
        get
        {
            if (!_collisionMeshRead)
            {
                // Set before the read is tried, so an absent or unreadable mesh is remembered and
                // TryRead is not called again on later accesses.
                _collisionMeshRead = true;
                if (Model is not null
                    && FormatsWorld.MefCollisionMesh.TryRead(Model.Container, out FormatsWorld.MefCollisionMesh mesh, null))
                {
                    _collisionMesh = mesh;
                }
            }
            // Null when the model has no mesh; otherwise the same instance on every call.
            return _collisionMesh;
        }
    }

    /// <summary>Whether <see cref="CollisionMesh"/> has been read — for callers that must stay cheap.</summary>
    public bool CollisionMeshPrepared => _collisionMeshRead;

    /// <summary>
    /// Builds a guard's body: exactly the mesh, skin and stance <see cref="SoldierView"/> poses, so a bullet
    /// contests the same hull the pictures show.
    /// </summary>
    /// <param name="mission">The level whose mesh library holds the model.</param>
    /// <param name="modelName">The <c>.mef</c> the task names.</param>
    /// <param name="posed">The soldier that is being posed.</param>
    /// <param name="logger">Where the facts it could not state land.</param>
    /// <param name="body">The body, when the model could be posed.</param>
    /// <param name="geometry">What was skinned and uploaded, reused from then on.</param>
    /// <param name="standSkin">The world-space skin in the stand, which the native body test reads.</param>
    /// <returns><see langword="false"/> when the model could not be found, read, skinned or uploaded; each has
    /// already been logged, and there is then no body at all — a missing model is a hole in the world, and a
    /// hole is what it looks like.</returns>
    public static bool TryPose(
        GameWorld.LoadedMission mission,
        string modelName,
        SoldierView posed,
        IFentaTecLogger logger,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out SoldierBodyModel? body,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out GameWorld.MeshGeometry? geometry,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out Vertex3D[]? standSkin)
    {
        ArgumentNullException.ThrowIfNull(mission);
        ArgumentNullException.ThrowIfNull(posed);
        ArgumentNullException.ThrowIfNull(logger);

        // Every false return leaves all three outputs null, which is what the NotNullWhen(true)
        // attributes promise callers.
        body = null;
        geometry = null;
        standSkin = null;

        // A null model is treated the same as a name that no pack holds.
        if (!mission.TryGetModel(modelName, out FormatsWorld.MefModel? model) || model is null)
        {
            logger.Warning("Soldier", $"'{posed.Soldier.Name}' names model '{modelName}', which no pack holds.");
            return false;
        }

        // Unskinned formats are rejected before any geometry is built, because the skinner below
        // cannot pose them.
        if (!MefSkinner.IsSkinned(model))
        {
            logger.Warning("Soldier", $"'{modelName}' is {model.Format}, not a skinned model.");
            return false;
        }

        GameWorld.MeshGeometry? mesh = GameWorld.MefMeshBuilder.Build(model, 1f);
        if (mesh is null)
        {
            logger.Warning("Soldier", $"'{modelName}' has nothing to draw.");
            return false;
        }

        // Skinning writes into this array rather than into mesh.Vertices, so the uploaded geometry
        // keeps its bind vertices; the posed copy is returned as standSkin.
        Vertex3D[] skin = mesh.Vertices.ToArray();
        int posedVertices;
        try
        {
            // Skin returns how many vertices it posed, and only that prefix is scanned for the
            // lowest point.
            posedVertices = MefSkinner.Skin(model, posed.UnrotatedPose(), 1f / 4096f, skin);
        }
        catch (ArgumentException poseIsForAnotherModel)
        {
            logger.Warning("Soldier", $"'{modelName}' could not be posed: {poseIsForAnotherModel.Message}");
            return false;
        }

        // Starting at 0 means the result is never above 0. Posed Z values of -12, 5 and 30 give
        // -12; values that are all positive give 0.
        float lowest = 0f;
        for (int v = 0; v < posedVertices; v++)
        {
            lowest = Math.Min(lowest, skin[v].Position.Z);
        }

        body = new SoldierBodyModel(model, lowest);
        geometry = mesh;
        standSkin = skin;
        return true;
    }
}
