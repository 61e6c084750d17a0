namespace FentaTec.Game.World;

using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;
using FentaTec.Game.Level;
using FentaTec.Game.Saves;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Builds the GenericPickup registry from a level's task tree. Walks the tree once after construction,
/// allocates one <see cref="GenericPickup"/> per DeclaredTask whose Type is <c>GenericPickup</c> or
/// <c>AmmoPickup</c>, and indexes the pickups by task. Collected state is exported into the
/// <see cref="ScriptVarRegistry"/> so level scripts can read it.
/// </summary>
public sealed class GenericPickupRegistry : ILevelReset, ISavedStateSource
{
    private readonly ScriptVarRegistry _variables;
    private bool _levelCleared;
    private readonly List<GenericPickup> _items = new List<GenericPickup>();
    private readonly Dictionary<GameTask, GenericPickup> _byTask = new Dictionary<GameTask, GenericPickup>();
    /// <summary>
    /// Parallel to _items by index; it stays empty until MarkLevelStart is called.
    /// </summary>
    private bool[] _startCollected = Array.Empty<bool>();

    /// <summary>Builds the registry around the level's script variables.</summary>
    private GenericPickupRegistry(ScriptVarRegistry variables)
    {
        _variables = variables;
    }

    /// <summary>Collectable pickups found in the level tree.</summary>
    public IReadOnlyList<GenericPickup> Items => _items;

    /// <summary>
    /// Construct a registry by walking the scene tree.
    /// </summary>
    /// <param name="root">Root GameTask whose children were populated by LevelRun.BuildSceneTree.</param>
    /// <param name="variables">Level-permanent ScriptVar registry; collected pickups are exported here.</param>
    /// <param name="placements">The .blv placements parallel to the scene-tree children; each GenericPickup takes its .mef reach from its owner's placement.</param>
    public static GenericPickupRegistry Build(GameTask root, ScriptVarRegistry variables, IEnumerable<WorldPlacement>? placements = null)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(variables);
        var registry = new GenericPickupRegistry(variables);
        // The tree is walked before the placements are applied, because only pickups already in
        // _byTask can have their reach widened.
        registry.Collect(root, variables);
        // A model with a positive, finite native marker bound widens the pickup's reach to that bound.
        foreach (WorldPlacement placement in placements ?? Array.Empty<WorldPlacement>())
        {
            GameTask? owner = placement.Owner;
            if (owner is null || !registry._byTask.TryGetValue(owner, out GenericPickup? pickup))
                continue;
            MefModel? model = placement.Model;
            // NaN, infinite, zero or negative bounds are ignored, and the reach only ever grows.
            // For example, a reach of 1 with a bound of 2.5 becomes 2.5.
            if (model is not null && model.NativeMarkerBound > 0f && float.IsFinite(model.NativeMarkerBound))
                pickup.ReachRadius = Math.Max(pickup.ReachRadius, model.NativeMarkerBound);
        }

        return registry;
    }

    /// <summary>
    /// Collects every pickup that is not yet collected, whose task is active and which lies within its reach
    /// of <paramref name="origin"/>. Returns the pickups collected by this call.
    /// </summary>
    public IReadOnlyList<GenericPickup> CollectAt(Vector3d origin)
    {
        // A mirrored registry never collects locally.
        if (Mirrored)
            return Array.Empty<GenericPickup>();

        // The list is created lazily, so a frame that collects nothing allocates only the empty
        // result.
        List<GenericPickup>? fresh = null;
        foreach (GenericPickup pickup in _items)
            if (!pickup.IsCollected
                // A task that has not been activated is not in its collectable state.
                && ConditionalContainerGate.IsTaskActive(pickup.Task)
                && PickupReach.IsWithinRange(origin, pickup.Position, pickup.ReachRadius))
            {
                pickup.IsCollected = true;
                fresh ??= new List<GenericPickup>();
                fresh.Add(pickup);
            }

        return fresh ?? new List<GenericPickup>();
    }

    /// <summary>When set, local pickup collection is suppressed.</summary>
    public bool Mirrored { get; set; }

    /// <summary>When set, a taken pickup does not report its bound task as taken.</summary>
    public bool KeepsTakenTasks { get; set; }

    /// <summary>When set and no save is in progress, bound pickup tasks report themselves impossible.</summary>
    public bool WithdrawsTakenTasks { get; set; }

    /// <summary>Setting this marks every pickup collected; a cleared level keeps them collected on reset.</summary>
    public bool LevelCleared
    {
        get => _levelCleared;
        set
        {
            // Only a false-to-true transition marks every pickup collected; setting it to true
            // again, or clearing it, changes no pickup.
            bool cleared = value && !_levelCleared;
            _levelCleared = value;
            if (!cleared)
                return;
            foreach (GenericPickup pickup in _items)
                pickup.IsCollected = true;
        }
    }

    public void MarkLevelStart() =>
        _startCollected = _items.Select(p => p.IsCollected).ToArray();

    public void ResetToLevelStart(ObjectCollisionIndex? solids)
    {
        // A cleared level forces every pickup collected. A pickup beyond the baseline length, as
        // with no MarkLevelStart call, resets to not collected.
        for (int i = 0; i < _items.Count; i++)
            _items[i].IsCollected = _levelCleared || (i < _startCollected.Length && _startCollected[i]);
    }

    public IEnumerable<KeyValuePair<GameTask, ISavedState>> SavedStates(ObjectCollisionIndex? solids)
    {
        return _items.Select(pickup => new KeyValuePair<GameTask, ISavedState>(pickup.Task, pickup));
    }

    /// <summary>Marks a registered pickup collected; false when it was already collected or is not registered.</summary>
    public bool Take(GenericPickup pickup)
    {
        ArgumentNullException.ThrowIfNull(pickup);
        // List.Contains compares references, so a pickup from another registry is refused.
        if (pickup.IsCollected || !_items.Contains(pickup))
            return false;

        pickup.IsCollected = true;
        return true;
    }

    /// <summary>
    /// Bind a taken-pickup update onto every <c>AmmoPickup</c> task, gated on the pickup's own taken state.
    /// </summary>
    public void AttachTo(LevelRun walker)
    {
        ArgumentNullException.ThrowIfNull(walker);

        foreach (GenericPickup pickup in _items)
        {
            // Only ammo pickups take the taken-pickup update.
            if (!string.Equals(pickup.Task.Type.Name, "AmmoPickup", StringComparison.Ordinal))
                continue;
            // variables comes from the readonly field, so the null check below guards only against
            // a null registry.
            ScriptVarRegistry variables = _variables;
            TakenPickupTask.BindUpdate(
                walker,
                pickup.Task,
                () => pickup.IsCollected && !KeepsTakenTasks,
                () => WithdrawsTakenTasks && !SaveGameLock.IsHeld,
                _variables,
                variables is null ? null : () => Export(variables, pickup));
        }
    }

    /// <summary>
    /// Whether the pickup bound to <paramref name="owner"/> was collected, by the same walk <see cref="CollectAt"/>
    /// drives; false for a task that is not one of this level's pickups.
    /// </summary>
    public bool IsCollected(GameTask? owner)
    {
        return owner is not null && _byTask.TryGetValue(owner, out GenericPickup? pickup) && pickup.IsCollected;
    }

    /// <summary>
    /// Export one pickup's Collected value to the level-permanent variable registry.
    /// </summary>
    static void Export(ScriptVarRegistry variables, GenericPickup pickup)
    {
        TakenPickupTask.Export(variables, pickup.Task, () => pickup.IsCollected, value => pickup.IsCollected = value);
    }

    /// <summary>
    /// Recursive collection. Any DeclaredTask whose Type.Name is "GenericPickup" or "AmmoPickup" and which has a
    /// position is registered as a pickup and its collected state exported.
    /// </summary>
    void Collect(GameTask task, ScriptVarRegistry? variables)
    {
        if (task is DeclaredTask dt)
        {
            var typeName = dt.Type.Name;
            if (string.Equals(typeName, "GenericPickup", StringComparison.Ordinal)
                || string.Equals(typeName, "AmmoPickup", StringComparison.Ordinal))
            {
                // A pickup task without a Vector3d Position is skipped silently, although its
                // children are still walked.
                if (dt.TryGet<Vector3d>("Position", out Vector3d pos))
                {
                    // The model name comes from the Model attribute, otherwise from the ID through the catalog.
                    string modelName;
                    string resolvedModel;
                    // A Model attribute wins over ID; when neither is a string, the model name is
                    // empty.
                    if (dt.TryGetValue("Model", out object? modelValue) && modelValue is string s)
                        resolvedModel = ResolveModelName(s);
                    else if (dt.TryGetValue("ID", out object? idValue) && idValue is string id)
                        resolvedModel = AmmoPickupCatalog.ModelNameForScriptId(id);
                    else
                        resolvedModel = string.Empty;
                    modelName = resolvedModel;

                    Matrix3f orientation;
                    if (dt.TryGetValue("Orientation", out object? orientationValue) && orientationValue is Vector3f orientationVec)
                        orientation = Matrix3f.FromEngineEulerAngles(orientationVec.X, orientationVec.Y, orientationVec.Z);
                    else
                        orientation = Matrix3f.Identity;

                    var pickup = new GenericPickup(dt, pos, orientation, modelName);
                    if (dt is GenericPickupTask generic)
                        generic.Pickup = pickup;
                    _items.Add(pickup);
                    // Dictionary.Add throws if the same task is reached twice in the tree.
                    _byTask.Add(dt, pickup);

                    if (variables is not null)
                        Export(variables, pickup);
                }
            }
        }

        // The walk recurses into every task, pickups included, so nested pickups are registered in
        // depth-first order; that order fixes the _startCollected indices.
        foreach (GameTask child in task.Children)
            Collect(child, variables);
    }

    /// <summary>
    /// Resolves a model name through the pickup catalog, falling back to the name itself.
    /// </summary>
    private static string ResolveModelName(string model) =>
        AmmoPickupCatalog.ModelNameForScriptId(model) is { Length: > 0 } catalogued ? catalogued : model;
}
