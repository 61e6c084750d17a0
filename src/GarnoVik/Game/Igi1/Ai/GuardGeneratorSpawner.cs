using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Tasks;
using GarnoVik.Game.Ai;
using GarnoVik.Game.Igi1.Player;
using GarnoVik.Game.Player;
using GarnoVik.Game.World;

namespace GarnoVik.Game.Igi1.Ai;

/// <summary>
/// Clones an authored Human soldier tree from a destroyed body and maintains generated guards.
/// </summary>
/// <param name="context">Shared live sets for the current loaded world.</param>
/// <param name="sight">Rendered-view sight bindings.</param>
/// <param name="enlist">Adds the cloned soldier to every gameplay system that must see him.</param>
internal sealed class GuardGeneratorSpawner(
    SoldierContext context,
    SoldierSightQueries sight,
    Action<SoldierView> enlist)
{
    /// <summary>Generator tasks mapped to the rendered soldier currently representing each bounded spawn.</summary>
    public Dictionary<GuardGeneratorTask, SoldierView> GuardGenerators { get; } = [];

    private readonly List<GuardGeneratorTask> _drivenGenerators = [];

    private readonly HashSet<SoldierView> _generatedViews = [];

    /// <summary>Every discovered generator, including scripted one-life instances.</summary>
    public IEnumerable<GuardGeneratorTask> AllGenerators => GuardGenerators.Keys.Concat(_drivenGenerators);

    /// <summary>Evaluates the generators' spawn conditions for this level.</summary>
    public LevelExpressionRuntime? GuardExpressions { get; set; }

    /// <summary>Lets the level's scripted spawn/respawn host accept or veto bounded generator spawns.</summary>
    public Func<GuardGeneratorTask, SoldierModelGroup, SoldierAgent, SoldierAgent, bool>? SpawnedBody { get; set; }

    /// <summary>
    /// Collects every level generator and binds each to the rendered soldier of its authored template.
    /// </summary>
    public void PrepareGuardGenerators(GameTask? levelRoot)
    {
        GuardGenerators.Clear();
        _drivenGenerators.Clear();
        _generatedViews.Clear();
        if (levelRoot is null)
        {
            return;
        }

        foreach (var generator in FindGuardGenerators(levelRoot))
        {
            // Only the first HumanSoldier child is used as the template.
            var authored = generator.Children.OfType<HumanSoldierTask>().FirstOrDefault();
            var view = authored is null
                ? null
                : context.Brains.Keys.FirstOrDefault(candidate => candidate.Soldier == authored);
            // A template with a driver but no rendered view is kept as a scripted generator; one
            // with neither is dropped with a warning.
            if (view is null && authored?.Driver is not null)
            {
                _drivenGenerators.Add(generator);
                continue;
            }

            if (view is null)
            {
                context.Logger.Warning("Soldier", $"{generator.Name} has no resolved HumanSoldier child; its authored spawn cannot run.");
                continue;
            }

            GuardGenerators[generator] = view;
        }

        if (GuardGenerators.Count > 0)
        {
            context.Logger.Information("Soldier", $"{GuardGenerators.Count} GuardGenerator(s) own bounded authored soldier templates.");
        }
    }

    /// <summary>
    /// Respawns a dead generator's soldier tree at its fixed authored placement when that template's
    /// target expression currently holds.
    /// </summary>
    public void TickGuardGenerator(GuardGeneratorTask generator)
    {
        // Without a level expression runtime, only "1", "TRUE" or "true" (after trimming) count as
        // a request; any other text means no spawn.
        var requested = GuardExpressions?.EvaluateCondition(generator.GenerateGuards, false, generator)
            ?? (generator.GenerateGuards.Trim() is "1" or "TRUE" or "true");
        var driven = generator.DrivenLives;
        // A generator with scripted lives gets its decision from Advance on that life's death
        // state and never goes through the rendered clone path.
        if (driven is not null)
        {
            var spawn = generator.Advance(requested, driven.IsDead);
            if (spawn is GuardSpawnDecision.Spawn or GuardSpawnDecision.Respawn)
            {
                driven.Spawn();
            }

            return;
        }

        if (!GuardGenerators.TryGetValue(generator, out var deadView))
        {
            return;
        }

        // Advance runs on every tick, even while the guard is alive, so the generator state moves
        // forward before the death checks below.
        var spawnDecision = generator.Advance(requested, false);
        // A clone needs a dead soldier whose body is still recorded in GoneBodies; a plain Spawn
        // decision never clones, because the authored guard already stands in the world.
        if (spawnDecision == GuardSpawnDecision.Spawn
            || !deadView.IsDead
            || !context.GoneBodies.TryGetValue(deadView, out var deadBody))
        {
            return;
        }

        // SpawnCount below MaxSpawns bounds the clones; with MaxSpawns 3, no fourth clone is made
        // once SpawnCount reaches 3.
        if (requested && generator.SpawnCount < generator.MaxSpawns)
        {
            var spawned = SpawnGeneratedGuard(generator, deadView, deadBody.Agent, deadBody.Group);
            if (spawned is not null)
            {
                // The count only moves forward for a clone that was actually created; a veto or a
                // missing brain leaves the generator ready to try again next tick.
                generator.Advance(true, true);
                GuardGenerators[generator] = spawned;
                _generatedViews.Add(spawned);
            }
        }
    }

    /// <summary>Reports whether the soldier was created by an authored generator rather than parsed from the level.</summary>
    public bool IsGenerated(SoldierView view) => _generatedViews.Contains(view);

    /// <summary>
    /// A depth-first walk, so generators nested inside generators are found too, parents before
    /// their children.
    /// </summary>
    private static IEnumerable<GuardGeneratorTask> FindGuardGenerators(GameTask task)
    {
        foreach (var child in task.Children)
        {
            if (child is GuardGeneratorTask generator)
            {
                yield return generator;
            }

            foreach (var nested in FindGuardGenerators(child))
            {
                yield return nested;
            }
        }
    }

    private SoldierView? SpawnGeneratedGuard(
        GuardGeneratorTask generator,
        SoldierView deadView,
        SoldierAgent deadAgent,
        SoldierModelGroup group)
    {
        if (!context.Brains.TryGetValue(deadView, out var predecessor))
        {
            context.Logger.Warning("Soldier", $"{generator.Name} could not clone its missing rendered Human subtree.");
            return null;
        }

        var fresh = new SoldierView(deadView.Soldier, deadView.Bones.Set);
        fresh.PlaceAt(
            new Vector3d(deadAgent.Position.X * 4096.0, deadAgent.Position.Y * 4096.0, deadAgent.Position.Z * 4096.0),
            Matrix3f.FromEngineEulerAngles(0, 0, deadView.Soldier.Gamma));
        var freshAgent = new SoldierAgent(fresh, deadAgent.Position)
        {
            IsCutsceneActor = false,
            WeaponType = deadAgent.WeaponType,
            AmmoInClip = deadAgent.WeaponType?.RoundsPerClip ?? 0
        };
        // A veto comes before any shared state is touched, so a refused spawn leaves the dead
        // soldier's entries in place.
        if (SpawnedBody is not null && !SpawnedBody(generator, group, freshAgent, deadAgent))
        {
            return null;
        }

        group.Add(freshAgent);
        // The authored soldier is a live body again.
        deadView.Soldier.IsOutOfWorld = false;
        if (context.DetectorMarkerScaleMetres.TryGetValue(deadView, out var markerScale))
        {
            context.DetectorMarkerScaleMetres[fresh] = markerScale;
        }

        if (context.Combat.TryGetValue(deadView, out var combat))
        {
            context.Combat[fresh] = combat;
        }

        context.Health[fresh] = context.NewHealth(fresh);
        var brain = predecessor.Respawned(fresh.Position, fresh.Soldier.Gamma,
            brain => SoldierWeaponFire.CombatWeaponState(brain, freshAgent));
        // The new id is one past the largest in use, or 1 when none exist; checked makes an int
        // overflow throw rather than wrap.
        brain.RuntimeId = checked(context.BrainsByRuntimeId.Keys.DefaultIfEmpty(0).Max() + 1);
        sight.BindViewTracking(brain, fresh);
        brain.SetDefaultTarget(context.PlayerTarget);
        // The fresh view is fully registered before the dead view's entries are removed, so the
        // dead body's marker scale and combat state are still there to copy.
        context.Brains[fresh] = brain;
        context.BrainsByRuntimeId[brain.RuntimeId] = brain;
        enlist(fresh);

        context.Brains.Remove(deadView);
        context.GoneBodies.Remove(deadView);
        context.Health.Remove(deadView);
        context.Combat.Remove(deadView);
        context.DetectorMarkerScaleMetres.Remove(deadView);
        context.Logger.Information(
            "Soldier",
            $"{generator.Name} spawned {generator.SpawnCount}/{generator.MaxSpawns}: {fresh.Soldier.Name} cloned at its authored position.");
        return fresh;
    }
}
