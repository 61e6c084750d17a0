using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>
/// Executes AIStationaryGunHolder bodies: the task owns its current script-controlled
/// ControlledState Team/On values, an AIEye/AIHuman sensor view cone, and a
/// Between(Restart ...)-guarded nested body that names est/fus mounted guns.
/// </summary>
internal sealed class CutsceneGunHolders
{
    public const string TypeName = "AIStationaryGunHolder";
    private const double DegreesToRadians = 0.017453292;

    private readonly CutsceneContext _context;
    private readonly CutsceneVehicleArmament _armament;
    /// <summary>
    /// Keyed by reference so two tasks that compare equal still keep separate state.
    /// </summary>
    private readonly Dictionary<GameTask, HolderState> _holders = new(
        ReferenceEqualityComparer.Instance);

    public CutsceneGunHolders(CutsceneContext context, CutsceneVehicleArmament armament)
    {
        _context = context;
        _armament = armament;
    }

    /// <summary>The lazy AIHuman mark list, supplied by the clones owner.</summary>
    public Func<IReadOnlyList<AiDetectable>>? Subjects { get; set; }

    /// <summary>Registered holders, in undetermined order (accumulation is commutative).</summary>
    public IEnumerable<GameTask> Holders => _holders.Keys;

    public void Register(GameTask holder, int phase)
    {
        // The phase is supplied by the caller; the other three numbers are fixed per holder.
        _holders[holder] = new HolderState(new AiDetectionRecord(
            4,
            phase,
            4,
            8));
    }

    /// <summary>Current Team/On of a registered holder, for diagnostics and tests.</summary>
    public (int Team, bool On)? StateOf(GameTask holder) =>
        _holders.TryGetValue(holder, out HolderState? state) ? (state.Team, state.On) : null;

    // Guns and trigger-drive callers consume the holder's detection stream.

    public AiDetectionRecord? RecordOf(GameTask holder) =>
        _holders.TryGetValue(holder, out HolderState? state) ? state.Record : null;

    public void Tick(GameTask holder, Action runChildren)
    {
        ArgumentNullException.ThrowIfNull(runChildren);
        // Both a declared task and a registered state are needed to evaluate the Team and On
        // expressions.
        if (holder is not DeclaredTask declared || !_holders.TryGetValue(holder, out HolderState? state))
        {
            // Unregistered holder (nothing collected a live Team/On cell): the sensor
            // cannot run, and — matching RECO/CutsceneTaskSkinCollection — there is no
            // live value to derive, so run the body exactly as before.
            runChildren();
            return;
        }

        // Captured before the expressions run, so a holder switched off this tick resets its
        // record once.
        bool wasOn = state.On;
        if (_context.Expressions.TryEvaluateReal(declared.TextOrEmpty("Team expression"), holder, out double team))
        {
            // A failed evaluation keeps the previous Team (1 from construction); the value is
            // truncated toward zero.
            state.Team = (int)team;
        }

        if (_context.Expressions.TryEvaluateReal(declared.TextOrEmpty("On expression"), holder, out double on))
        {
            // Only the low byte counts: 256 reads as off, 257 as on.
            state.On = (byte)(int)on != 0;
        }

        // With no subject source the list is empty, so nothing can be seen.
        IReadOnlyList<AiDetectable> subjects = Subjects?.Invoke() ?? [];
        if (state.On && _context.TaskTransforms.TryGetValue(holder, out CutsceneTransformState? transform))
        {
            // Off holders contribute no sightings at all (no seen bits, no detector
            // state) — exactly the skipped Lazy<AIHuman> resolution of the real task.
            AiEyeSnapshot eye = new(
                transform.Position,
                transform.Orientation,
                new AiSnapshotCone(
                    declared.RealConverted("Viewcone Alpha", 360.0f) * DegreesToRadians,
                    declared.RealConverted("Viewcone Gamma", 360.0f) * DegreesToRadians,
                    declared.RealConverted("Viewcone Length", 10.0f) * 4096.0));
            Vector3d from = eye.Position;
            state.Record.Update(
                _context.SimulationTick - 1,
                eye,
                state.Team,
                subjects,
                human => _armament.PartSees(holder, from, human.Mark));
        }
        else if (wasOn)
        {
            // Leaving the on state gives the record a fresh vision phase from the armament.
            state.Record.Reset(_armament.NextVisionPhase());
        }

        // Children run after sensing so guns nested in the body see this tick's sightings.
        runChildren();

        _armament.TickGunHolderGuns(
            holder,
            state.Record.FirstSeenEnemy(subjects) is { } enemy ? enemy.Origin : null);
    }

    private sealed class HolderState
    {
        public HolderState(AiDetectionRecord record)
        {
            Record = record;
            // Team starts at 1 and On at false until the expressions set them.
            Team = 1;
        }

        public AiDetectionRecord Record { get; }
        public int Team { get; set; }
        public bool On { get; set; }
    }
}
