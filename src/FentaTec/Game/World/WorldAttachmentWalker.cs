using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

/// <summary>
/// Recursively places the attached children that hang off a parent
/// object, together with their own nested attachments, and collects
/// any ladders found among them.
/// </summary>
internal static class WorldAttachmentWalker
{
    private const string LadderTaskType = "TASKTYPE_LADDER";

    /// <summary>
    /// Returns the number of children it placed, including those placed
    /// further down the attachment tree. Each placement is logged here.
    /// </summary>
    internal static int AddAttached(
        LoadedMission mission,
        IFentaTecLogger log,
        WorldObject node,
        Vector3d position,
        Matrix3f drawOrientation,
        Matrix3f taskOrientation,
        string set,
        string taskName,
        GameTask owner,
        Dictionary<string, (MtpInstance Mtp, LoadedPack Pack, MefModel Model)> byName,
        MagicObjectRegistry? magic,
        List<WorldPlacement> placements,
        List<LadderPlacement> ladders)
    {
        int added = 0;
        // Children are visited depth first; each one's attachments are placed before the next
        // sibling.
        foreach (var child in node.Children)
        {
            // Resolve task type, rotor flag and explosion properties from the
            // magic object catalogue.
            string tti = string.Empty;
            bool isRotor = false;
            float magicExplosionFireballs = 0f;
            int magicExplosionFragments = 0;
            string magicExplosionSound = string.Empty;
            string magicDestroyedModel = string.Empty;
            int magicExplosionDelayTicks = 0;
            float magicExplosionDamageFactor = 0f;
            float magicExplosionFalloffMetres = 0f;
            float magicExplosionRadiusMetres = 0f;
            float magicExplosionDamageThreshold = 0f;
            // Stays null when the catalogue has no entry, names no destroyed model, or that model
            // was not loaded into byName.
            var destroyedReplacementBinding = (WorldModelBinding?)null;
            if (magic is not null && magic.TryGet(child.Name, out var childDef))
            {
                tti = magic.TaskTypeName(childDef.TaskType);
                // Only an exact, case-sensitive task type name marks a rotor.
                isRotor = string.Equals(tti, "TASKTYPE_ROTOR", StringComparison.Ordinal);
                magicExplosionFireballs       = childDef.ExplosionFireballs;
                magicExplosionFragments       = childDef.ExplosionFragments;
                magicExplosionSound           = childDef.ExplosionSound;
                magicDestroyedModel = childDef.DestroyedModel;
                magicExplosionDelayTicks = childDef.ExplosionDelayTicks;
                magicExplosionDamageFactor = childDef.ExplosionDamageFactor;
                magicExplosionFalloffMetres = childDef.ExplosionFalloffMetres;
                magicExplosionRadiusMetres = childDef.ExplosionRadiusMetres;
                magicExplosionDamageThreshold = childDef.ExplosionDamageThreshold;
                // An empty destroyed-model name is skipped so no lookup is made for it.
                if (childDef.DestroyedModel.Length > 0
                    && byName.TryGetValue(childDef.DestroyedModel, out var replacement))
                {
                    destroyedReplacementBinding = new WorldModelBinding(
                        replacement.Mtp, replacement.Pack, replacement.Model);
                }
            }

            // Fall back to the model-name heuristic for children of a
            // helicopter task that the catalogue did not mark as rotors.
            if (!isRotor && owner is DeclaredTask ownerTask
                && ownerTask.Type is { Name: "Heli" }
                && HelicopterRotorCatalog.IsKnownRotorModel(child.Name))
            {
                isRotor = true;
            }

            // Place the child relative to its parent.
            var draw = drawOrientation.Transposed().Transform(child.Position);
            var childPosition = new Vector3d(position.X + draw.X / 4096.0, position.Y + draw.Y / 4096.0, position.Z + draw.Z / 4096.0);
            // Draw and task orientations compose in opposite conventions: the draw frame
            // multiplies by the child's orientation, the task frame by its transpose.
            var childDraw = drawOrientation * child.Orientation;
            var childTask = taskOrientation * child.Orientation.Transposed();
            // Record a ladder's span before the exclusions below apply.
            TryCollectLadder(child, childPosition, childDraw, childTask, magic, ladders);
            // Afterburner attachments are not placed as solid geometry; their
            // own children are still walked.
            if (!string.Equals(tti, "TASKTYPE_AFTERBURNER", StringComparison.Ordinal)
                && byName.TryGetValue(child.Name, out var cm))
            {
                // A lightmap index is passed only when a set name is given; otherwise -1.
                placements.Add(new WorldPlacement(childPosition, childTask,
                    cm.Mtp, cm.Pack, cm.Model, taskName, owner, @set, @set.Length > 0 ? child.LightmapIndex : -1) { IsRotor = isRotor, IsAttached = true,
                        MagicTaskTypeName              = tti,
                        MagicExplosionFireballs        = magicExplosionFireballs,
                        MagicExplosionFragments        = magicExplosionFragments,
                        MagicExplosionSound            = magicExplosionSound,
                        MagicDestroyedModel            = magicDestroyedModel,
                        MagicExplosionDelayTicks       = magicExplosionDelayTicks,
                        MagicExplosionDamageFactor     = magicExplosionDamageFactor,
                        MagicExplosionFalloffMetres    = magicExplosionFalloffMetres,
                        MagicExplosionRadiusMetres     = magicExplosionRadiusMetres,
                        MagicExplosionDamageThreshold  = magicExplosionDamageThreshold,
                        DestroyedReplacement           = destroyedReplacementBinding });
                WorldSceneDiagnostics.LogDerivedPlacement(log, mission, owner as DeclaredTask, child.Name, childPosition, childTask, "ATTA");
                added++;
            }
            // The child's own attachments rotate with it. The count
            // of anything placed anywhere below this point is rolled
            // up and returned.
            added += AddAttached(mission, log, child, childPosition, childDraw, childTask, @set, taskName, owner, byName, magic, placements, ladders);
        }
        return added;
    }
    /// <summary>
    /// Records a ladder child: its catalogue task type must be the ladder type
    /// and its model must carry magic vertices 1, 2 and 3 (top, hoist, bottom).
    /// </summary>
    private static void TryCollectLadder(
        WorldObject child,
        Vector3d positionMetres,
        Matrix3f drawOrientation,
        Matrix3f taskOrientation,
        MagicObjectRegistry? magic,
        List<LadderPlacement> ladders)
    {
        // A missing catalogue, an unlisted child or any other task type leaves the ladder list
        // unchanged.
        if (magic is null || !magic.TryGet(child.Name, out var definition)
            || !string.Equals(magic.TaskTypeName(definition.TaskType), LadderTaskType, StringComparison.Ordinal))
            return;
        // Only the highest-detail model is used, so lower-detail models do
        // not produce duplicate ladders.
        var model = child.Models.Highest;
        // All three magic vertices must exist; if any is missing no partial ladder is recorded.
        if (!model.TryGetMagicVertex(1, out var top)
            || !model.TryGetMagicVertex(2, out var hoist)
            || !model.TryGetMagicVertex(3, out var bottom))
            return;
        // Ladder points are kept in world units, so the metre position is scaled back by 4096.
        var originUnits = new Vector3d(
            positionMetres.X * 4096.0,
            positionMetres.Y * 4096.0,
            positionMetres.Z * 4096.0);
        ladders.Add(new LadderPlacement(originUnits,
            ToWorldUnits(originUnits, drawOrientation, top),
            ToWorldUnits(originUnits, drawOrientation, hoist),
            ToWorldUnits(originUnits, drawOrientation, bottom),
            taskOrientation));
    }
    /// <summary>Rotates a model-local offset by the orientation and adds it to the origin.</summary>
    private static Vector3d ToWorldUnits(Vector3d originUnits, Matrix3f orientation, Vector3f local)
    {
        // Uses the transpose of the draw orientation, as in the placement step above.
        var rotated = orientation.Transposed().Transform(local);
        return new(originUnits.X + rotated.X, originUnits.Y + rotated.Y, originUnits.Z + rotated.Z);
    }
}
