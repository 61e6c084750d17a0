/*
 * Collects every declared Smoke task under a level root as a plume and drives them. Build must
 * come first, then Bind supplies the particle module; until Bind runs, Tick and Prepare do
 * nothing. Plumes claimed by an Igi1SmokeTask through AttachTo are emitted only by that task, and
 * Tick runs the rest whenever their task is active.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Level;
using FentaTec.Game.World;
using FentaTec.Game.World.Particles;

namespace FentaTec.Game.Igi1.World;

public sealed class Igi1SmokePlumes
{
    private readonly List<Igi1SmokePlume> _plumes = [];
    public IgiRandom Random { get; } = IgiRandom.Seeded();
    private Particle2DModule? _module;
    /// <summary>
    /// Holds the plumes driven by an Igi1SmokeTask, compared by reference; Tick skips them so they
    /// are not also emitted from there.
    /// </summary>
    private readonly HashSet<Igi1SmokePlume> _walked =
        new(ReferenceEqualityComparer.Instance);
    public IReadOnlyList<Igi1SmokePlume> Plumes => _plumes;
    public LevelExpressionRuntime? Expressions { get; set; }

    public static Igi1SmokePlumes Build(GameTask root, ScriptVarRegistry? variables)
    {
        ArgumentNullException.ThrowIfNull(root);
        var result = new Igi1SmokePlumes();
        foreach (GameTask task in root.Descendants())
            if (task is DeclaredTask {
                Type.Name: "Smoke",
            } declared)
            {
                var plume = new Igi1SmokePlume(declared);
                result._plumes.Add(plume);
                // Exposes GenerateFactor to scripts as vGenerateFactor on this task, reading and
                // writing the plume directly; with no registry, nothing is bound.
                variables?.BindReal(declared, "vGenerateFactor",
                    () => plume.GenerateFactor, value => plume.GenerateFactor = value);
            }
        return result;
    }

    public void Bind(Particle2DModule module)
    {
        ArgumentNullException.ThrowIfNull(module);
        _module = module;
        Random.Seed(3371899399u, 971667286u, 2146516173u);
    }

    public Func<GameTask, (Vector3d Position, Matrix3f Pose)?>? CarrierPose { get; set; }
    public void Tick()
    {
        Particle2DModule? module = _module;
        if (module is null) return;
        foreach (Igi1SmokePlume plume in _plumes)
            if (!_walked.Contains(plume))
            {
                Ready(plume, module);
                if (ConditionalContainerGate.IsTaskActive(plume.Task))
                    plume.Run(Random, Expressions);
            }
    }
    public void AttachTo(LevelRun walker)
    {
        ArgumentNullException.ThrowIfNull(walker);
        // Clearing first means a plume whose task no longer resolves in this walker goes back to
        // being run by Tick.
        _walked.Clear();
        foreach (Igi1SmokePlume plume in _plumes)
            if (LevelTaskClass.TryAs<Igi1SmokeTask>(plume.Task, walker, out
                Igi1SmokeTask? task))
            {
                task.Plume = plume;
                task.Plumes = this;
                _walked.Add(plume);
            }
    }

    internal bool Prepare(Igi1SmokePlume plume)
    {
        Particle2DModule? module = _module;
        if (module is null) return false;
        Ready(plume, module);
        return true;
    }

    internal void Emit(Igi1SmokePlume plume) => plume.Run(Random, Expressions);

    private void Ready(Igi1SmokePlume plume, Particle2DModule module)
    {
        Particle2DSystem? system = plume.System;
        // A plume is rebound when it has no system yet or when its system is no longer among the
        // module's systems, such as after a different module is bound.
        if (system is null || !module.Systems.Contains(system)) plume.Bind(module);
        Func<GameTask, (Vector3d Position, Matrix3f Pose)?>? pose = CarrierPose;
        if (pose is not null) plume.Follow(pose);
    }
}
