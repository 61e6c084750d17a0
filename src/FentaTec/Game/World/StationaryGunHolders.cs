using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;

namespace FentaTec.Game.World;

/// <summary>
/// AIStationaryGunHolder — AI sight → gun pose → aim → engage → reloads.
/// Per tick the holder's eye is tested against every visible human, the holder's
/// children run, and its guns are driven toward the first seen enemy.
/// </summary>
internal sealed class StationaryGunHolders
{
    /// <summary>
    /// Pi over 180, to turn MAGIC view-cone angles in degrees into radians.
    /// </summary>
    private const double DegreesToRadians = 0.017453292;

    /// <summary>MAGIC pair = <c>AIStationaryGunHolder</c>.</summary>
    public const string TypeName = "AIStationaryGunHolder";

    private readonly LevelMotionContext _context;
    private readonly VehicleArmaments _armament;
    private readonly Dictionary<GameTask, HolderState> _holders;

    public StationaryGunHolders(LevelMotionContext context, VehicleArmaments armament)
    {
        _context = context;
        _armament = armament;
        _holders = new Dictionary<GameTask, HolderState>(ReferenceEqualityComparer.Instance);
    }

    /// <summary>Visible tagged humans, freshly queried each holder tick.</summary>
    public Func<IReadOnlyList<AiDetectable>>? Subjects { get; set; }

    /// <summary>Every registered holder (main-display readout sweep).</summary>
    public IEnumerable<GameTask> Holders => _holders.Keys;

    /// <summary>Registers a holder with its vision cadence phase.</summary>
    public void Register(GameTask holder, int phase)
    {
        // Vision is sampled every 4 ticks, offset by phase so holders spread their checks across
        // ticks.
        _holders[holder] = new HolderState(new AiDetectionRecord(
            flags: 4, phase, coneTicks: 4, rayTicks: 8));
    }

    /// <summary>TEAM/ON of a holder for the main-display readout.</summary>
    public (int Team, bool On)? StateOf(GameTask holder) =>
        _holders.TryGetValue(holder, out HolderState? state) ? (state.Team, state.On) : null;

    /// <summary>The per-human detection record a holder keeps.</summary>
    public AiDetectionRecord? RecordOf(GameTask holder) =>
        _holders.TryGetValue(holder, out HolderState? state) ? state.Record : null;

    /// <summary>Records vision, runs the children, then drives the holder's guns
    /// toward the first seen enemy.</summary>
    public void Tick(GameTask holder, Action runChildren)
    {
        ArgumentNullException.ThrowIfNull(runChildren);
        if (holder is not StationaryGunHolderTask definition || !_holders.TryGetValue(holder, out HolderState? state))
        {
            runChildren();
            return;
        }

        // On is captured before re-evaluation so an ON to OFF change can be detected below.
        bool turnedOn = state.On;
        if (_context.Expressions.TryEvaluateReal(definition.TeamExpression, holder, out double team))
            state.Team = (int)team;
        if (_context.Expressions.TryEvaluateReal(definition.OnExpression, holder, out double on))
            state.On = (byte)(int)on != 0;

        IReadOnlyList<AiDetectable> subjects = Subjects?.Invoke() ?? Array.Empty<AiDetectable>();
        if (state.On && _context.TaskTransforms.TryGetValue(holder, out TaskTransformState? transform))
        {
            var snapshot = new AiEyeSnapshot(transform.Position, transform.Orientation,
                new AiSnapshotCone(definition.ViewconeAlpha * DegreesToRadians,
                    definition.ViewconeGamma * DegreesToRadians,
                    definition.ViewconeLength * 4096d), default, false);
            Vector3d from = snapshot.Position;
            // Uses the previous tick number, and line of sight is tested from the eye position to
            // each human's mark.
            state.Record.Update(_context.SimulationTick - 1, snapshot, state.Team, subjects,
                human => _armament.PartSees(holder, from, human.Mark));
        }
        else if (turnedOn)
        {
            // ON→OFF: withdrawn from every opponent.
            state.Record.Reset(_armament.NextVisionPhase());
        }

        // Children run after vision is recorded and before the guns are driven, so they see this
        // tick's detections.
        runChildren();

        _armament.TickGunHolderGuns(holder,
            state.Record.FirstSeenEnemy(subjects) is { } target ? target.Origin : null);
    }

    private sealed class HolderState
    {
        public HolderState(AiDetectionRecord record)
        {
            Record = record;
            // New holders default to team 1 and off until their expressions evaluate.
            Team = 1;
        }

        public AiDetectionRecord Record { get; }
        public int Team { get; set; }
        public bool On { get; set; }
    }
}
