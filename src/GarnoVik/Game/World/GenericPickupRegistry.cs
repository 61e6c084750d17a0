namespace GarnoVik.Game.World;

using System;
using System.Collections.Generic;
using GarnoVik.Core.Numerics;
using GarnoVik.Formats.World;
using GarnoVik.Engine.Tasks;

/// <summary>
/// <c>GenericPickup</c> and <c>AmmoPickup</c> tasks with the state behind reach pickup: the active-gated reach test,
/// the persistent <c>isPickedUp</c> flag, and the collect side - reports which pickups were collected, so each
/// pickup is collected once no matter how often the reach test runs.
/// </summary>
public sealed class GenericPickupRegistry
{
    private readonly List<GenericPickup> _items = new();
    /// <summary>
    /// Keyed by task so placements and IsCollected lookups find a pickup without scanning the list;
    /// a task appearing twice in the tree would make Add throw.
    /// </summary>
    private readonly Dictionary<GameTask, GenericPickup> _byTask = new();

    private GenericPickupRegistry()
    {
    }

    public IReadOnlyList<GenericPickup> Items => _items;

    /// <summary>
    /// Walks the declared task tree, collecting each pickup task's position,
    /// orientation and model, and binds its <c>isPickedUp</c> variable.
    /// </summary>
    public static GenericPickupRegistry Build(GameTask root, ScriptVarRegistry variables, IEnumerable<WorldPlacement> placements = null)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(variables);

        var registry = new GenericPickupRegistry();
        registry.Collect(root, variables);

        // A pickup's own placed model widens the reach marker: its native bound is the
        // model bounding sphere computed at import.
        foreach (var row in placements ?? Array.Empty<WorldPlacement>())
        {
            if (row.Owner != null && registry._byTask.TryGetValue(row.Owner, out var pickup)
                && row.Model is MefModel mef && mef.NativeMarkerBound > 0f && float.IsFinite(mef.NativeMarkerBound))
            {
                pickup.ReachRadius = Math.Max(pickup.ReachRadius, mef.NativeMarkerBound);
            }
        }

        return registry;
    }

    /// <summary>
    /// Reach pickup for one actor: every uncollected task whose <c>isActive()</c> holds and whose
    /// distance lies within the pickup's own reach radius is marked collected and returned.
    /// </summary>
    public IReadOnlyList<GenericPickup> CollectAt(Vector3d origin)
    {
        List<GenericPickup> collected = null;
        foreach (var item in _items)
        {
            // Collected items are skipped first, which is what makes collection happen once
            // however often this runs.
            if (item.IsCollected || !ConditionalContainerGate.IsTaskActive(item.Task) || !PickupReach.IsWithinRange(origin, item.Position, item.ReachRadius))
            {
                continue;
            }

            item.IsCollected = true;
            (collected ??= new()).Add(item);
        }

        // Returns a fresh empty list when nothing was reached; the list is only allocated on the
        // first hit.
        return collected ?? new List<GenericPickup>();
    }

    public bool IsCollected(GameTask owner) => owner != null && _byTask.TryGetValue(owner, out var item) && item.IsCollected;

    private void Collect(GameTask task, ScriptVarRegistry variables)
    {
        if (task is DeclaredTask declared
            && (string.Equals(declared.Type.Name, "GenericPickup", StringComparison.Ordinal)
                || string.Equals(declared.Type.Name, "AmmoPickup", StringComparison.Ordinal)))
        {
            // Pickup tasks without a Position are not registered at all, and get no isPickedUp
            // binding.
            if (declared.TryGet<Vector3d>("Position", out var position))
            {
                var model = declared.TryGetValue("Model", out var rawModel) ? rawModel as string : null;
                // A Model value is preferred; otherwise the ID is mapped through the ammo catalog;
                // with neither the name is empty.
                var modelName = model != null ? ResolveModelName(model) : declared.TryGetValue("ID", out var rawId) && rawId is string id ? AmmoPickupCatalog.ModelNameForScriptId(id) : string.Empty;
                var orientation = declared.TryGetValue("Orientation", out var rawOrientation) && rawOrientation is Vector3f euler
                    ? Matrix3f.FromEngineEulerAngles(euler.X, euler.Y, euler.Z)
                    : Matrix3f.Identity;
                var pickup = new GenericPickup(declared, position, orientation, modelName);
                _items.Add(pickup);
                _byTask.Add(declared, pickup);

                // The isPickedUp variable carries the collected flag in both directions.
                variables.BindBool(declared, "isPickedUp", () => pickup.IsCollected, value => pickup.IsCollected = value);
            }
        }

        // Children are walked even under a pickup task, so nested pickups are also found.
        foreach (var child in task.Children)
        {
            Collect(child, variables);
        }
    }

    private static string ResolveModelName(string model)
    {
        var canonical = AmmoPickupCatalog.ModelNameForScriptId(model);
        // A script ID with a catalog entry maps to its canonical model; any other string is used
        // as the model name itself.
        return canonical is { Length: > 0 } ? canonical : model;
    }
}
