using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Detection;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Soldiers;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Physics;
using FentaTec.Scripting.Qvm;
using FentaTec.Game.Igi2;
using FentaTec.Game.Saves;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Ai.Runtime;

/// <summary>
/// One soldier's artificial brain. Each tick it builds its sense organs (the sight view, the
/// detection cone, the enemy list), feeds them to the event list, lets the script answer with its
/// moves, and turns those into channel writes for the body. A node to walk to is answered by the
/// graph with a route, and that route is what the legs follow, node by node, until it runs out.
/// </summary>
public sealed class Igi2HumanAi : IIgi2SoldierMind, IIgi2GraphFooting
{
    /// <summary>The width of the per-task control buffer.</summary>
    public const int ChannelCount = 63;

    /// <summary>The standing turn limit, radians.</summary>
    public const float DefaultTurnLimit = 0.081448734f;

    /// <summary>The longest cone reach indoors.</summary>
    private const double IndoorReach = 204800.0;

    private Igi2AiDetection? _detection;

    /// <summary>
    /// The throw angles <see cref="TryAimGrenade"/> steps through, in this order, taking the first
    /// whose flight is not cut short by a wall.
    /// </summary>
    public static readonly float[] GrenadeThrowAngles = [60f * (MathF.PI / 180), 45f * (MathF.PI / 180), 30f * (MathF.PI / 180)];

    /// <summary>
    /// How far a grenade carries, in metres: see <see cref="TryAimGrenade"/>.
    /// </summary>
    public const float GrenadeReachMetres = 50f;

    /// <summary>
    /// The factor from the throw's speed in metres per second to the simulation's speed unit.
    /// </summary>
    public const double GrenadeSpeedScale = 136.0;

    /// <summary>
    /// What gravity takes off the falling speed each simulation tick, in engine units.
    /// </summary>
    public const float GrenadeGravityPerTick = 44.600887f;

    /// <summary>
    /// The throw arrives when it is within this distance of its target on every axis.
    /// </summary>
    public const float GrenadeArrivalReach = 6144f;

    /// <summary>
    /// The most simulation ticks a throw is followed for.
    /// </summary>
    private const int GrenadeFlightLimit = 900;

    /// <summary>
    /// The turn limit while patrolling.
    /// </summary>
    public const float PatrolTurn = 0.20943952f;

    /// <summary>
    /// The turn limit while attacking.
    /// </summary>
    public const float AttackTurn = 0.31415927f;

    /// <summary>
    /// How far across, in engine units, a destination may be before the soldier counts as having
    /// reached it.
    /// </summary>
    private const double ArrivedAcross = 1228.8;

    /// <summary>
    /// How far up from a destination a target may stand and still count as arrived at it.
    /// </summary>
    private const double ArrivedUp = 8192.0;

    private readonly float[] _channels = new float[ChannelCount];

    /// <summary>
    /// The miss, in radians, inside which a facing counts as ahead.
    /// </summary>
    private const double FacingAhead = 0.1745329350233078;

    /// <summary>
    /// The band, in radians, in which the rolls may fire.
    /// </summary>
    private const double RollWindow = 0.03490658476948738;

    private const float InverseOfPi = 0.31830987f;

    /// <summary>
    /// Each soldier saves at most eight patrols.
    /// </summary>
    private const int SavedPatrols = 8;

    /// <summary>
    /// The step, in radians, the view cone's tilt and pan move by.
    /// </summary>
    private const float OneDegree = 0.017453292f;

    /// <summary>
    /// The tilt stop of the idle sweep, in radians.
    /// </summary>
    private const float SweepTilt = 0.17453294f;

    /// <summary>
    /// The yaw stop of the idle sweep, in radians.
    /// </summary>
    private const float SweepTurn = 0.7853982f;

    public Igi2AiView View { get; } = new();
    public Igi2AiEventList Events { get; } = new();
    public Igi2AiActionList Actions { get; } = new();
    public Igi2AiViewSweep ViewConeRotation { get; } = new();

    /// <summary>
    /// The script's tweak page.
    /// </summary>
    public float[] Tweaks { get; } = new float[54];

    /// <summary>
    /// The action the stand callback plays while the body sits idle.
    /// </summary>
    public string StandActionAnimation { get; set; } = "stand";

    /// <summary>
    /// The animation type of this mind.
    /// </summary>
    public int AnimType { get; set; } = 2;

    /// <summary>
    /// The delay, in ticks, before the body of a dead soldier may be removed.
    /// </summary>
    public int DeadRemoveTimeOut { get; set; } = 300;

    /// <summary>
    /// The id of the gunner task; <c>-1</c> for none.
    /// </summary>
    public int GunnerId { get; set; } = -1;

    /// <summary>
    /// The death animation; <c>-1</c> for none.
    /// </summary>
    public int DeathAnimation { get; set; } = -1;

    /// <summary>The four integer registers the script talks to itself with.</summary>
    public int[] ScriptIntegers { get; } = new int[4];

    /// <summary>The four real-valued registers.</summary>
    public double[] ScriptReals { get; } = new double[4];

    /// <summary>Animation entries keyed by an index plus an end time.</summary>
    public List<(int Index, double EndTime)> AnimationEntries { get; } = new();

    /// <summary>The hearing range factor.</summary>
    public float HearingRangeFactor { get; set; } = 1f;

    /// <summary>
    /// The most the head tilts towards its aim in one tick, radians.
    /// </summary>
    public float MaxAimDelta { get; set; } = DefaultTurnLimit;

    /// <summary>The most the body turns in one tick, radians.</summary>
    public float MaxRotationDelta { get; set; } = DefaultTurnLimit;

    /// <summary>The cone the detection runs through.</summary>
    public Igi2DetectionView DetectionView { get; } = new();

    public int PreviousNode { get; set; } = -1;
    public int CurrentNode { get; set; } = -1;
    public int DestinationNode { get; set; } = -1;
    public int CurrentStartNode { get; set; } = -1;
    public int OriginalNode { get; set; } = -1;
    public int GrenadeWeaponTypeId { get; set; } = -1;

    /// <summary>
    /// The pair of nodes whose crossing the soldier is on, and whether that pair is set.
    /// </summary>
    public (int First, int Second, bool Created) LegalNodes { get; set; } = (-1, -1, false);

    public Igi2AiCoverSearch CoverSearch { get; } = new();
    public Igi2PatrolList Patrols { get; } = new();

    public Igi2HumanAi(Igi2AiWorld world, Igi2HumanAiTask task, Igi2HumanSoldier soldier)
    {
        World = world ?? throw new ArgumentNullException(nameof(world));
        Task = task ?? throw new ArgumentNullException(nameof(task));
        Soldier = soldier ?? throw new ArgumentNullException(nameof(soldier));
        PathSearch = new Igi2AiPathSearch(world.SearchPool);
        soldier.Mind = this;
        task.Mind = this;
    }

    public Igi2AiWorld World { get; }
    public Igi2HumanAiTask Task { get; }
    public Igi2HumanSoldier Soldier { get; }
    public Igi2AiSquad? Squad { get; set; }
    public Igi2AiPathSearch PathSearch { get; }
    public QvmProgram? Script { get; private set; }
    public Igi2AiGraph? Graph { get; private set; }

    /// <summary>
    /// This soldier's own control buffer, the channels the body reads.
    /// </summary>
    public float[] Channels => _channels;

    /// <summary>
    /// The AI flags.
    /// </summary>
    public int Flags { get; set; }

    /// <summary>
    /// The directive kind.
    /// </summary>
    public int AiType { get; set; }

    public int AlarmAccessMode { get; set; }

    /// <summary>
    /// The minimum delay between two idle animations.
    /// </summary>
    public int AnimationMinimumDelay { get; set; }

    /// <summary>
    /// The random extra the next idle animation may be pushed back by.
    /// </summary>
    public int AnimationRandomDelay { get; set; }

    /// <summary>
    /// The delay before the next idle animation.
    /// </summary>
    public int AnimationDelay { get; set; }

    /// <summary>
    /// Whether a target was in full view at the start of this tick.
    /// </summary>
    public bool IsDetection { get; set; }

    /// <summary>
    /// Whether the mind has handled its soldier's death.
    /// </summary>
    public bool IsDead { get; set; }

    public bool IsInvulnerable { get; set; }

    public bool IsInstantDeathDisabled { get; set; }

    /// <summary>
    /// Whether the script has been entered.
    /// </summary>
    public bool HasStarted { get; private set; }

    /// <summary>Re-reads the type, animation type and script written against the task.</summary>
    public void UpdateInternalData()
    {
        World.Current = this;
        AiType = Task.AiType;
        AnimType = Task.AnimType;

        Script = null;
        if (Task.Id != -1 && World.Resources is { } resources)
        {
            Script = Igi2AiWorld.Load(resources, Igi2HumanAiTask.ScriptNameFor(Task.Id));
            Events.ClearPriorities();
        }

        InitDetection();
    }

    /// <summary>
    /// After the level has loaded: takes the task's graph and snaps to the closest node, records
    /// the original view direction, fills the tweak page and starts the sweep timer.
    /// </summary>
    public void AfterLoad(Igi2AiTweaks? tweaks)
    {
        if (Task.GraphId != -1 && World.Graphs?.Graph(Task.GraphId) is { } graph)
        {
            Graph = graph;
            graph.ClosestNode(Soldier.Position, true, out Igi2AiGraphNode? closest);
            if (closest is not null)
            {
                SetCurrentNode(closest.Id);
                OriginalNode = closest.Id;
            }
        }

        Matrix3f objectMatrix = Soldier.Orientation;
        OriginalViewDirection = new Vector3f(objectMatrix.M12, objectMatrix.M22, objectMatrix.M32);

        if (tweaks is not null)
        {
            Igi2AiTweakIndex.Fill(Tweaks, tweaks);
        }

        ViewConeRotation.Timer = (int)(World.Random.NextRaw() % 150);

        // The squad settles its own alert tuning once, from its first member's page.
        if (Squad is { } squad && ReferenceEquals(squad.FirstMember, this))
        {
            squad.DangerTimeout = Tweaks[0];
            squad.InquireTimeout = Tweaks[1];
        }
    }

    /// <summary>
    /// Moves the node weight from the old current node to the new one.
    /// </summary>
    public void SetCurrentNode(int node)
    {
        Igi2AiGraph? graph = Graph;
        // A repeat of the current node returns early, so the weight is never credited twice to the
        // same node.
        if (graph is null || node == CurrentNode)
        {
            return;
        }

        // Each node carries 5 × 4096 = 20480 of weight per soldier standing on it; the old node
        // gives it back before the new one takes it, so the graph's total stays balanced.
        graph.AddWeight(CurrentNode, -(float)(5.0 * 4096.0));
        CurrentNode = node;
        graph.AddWeight(node, (float)(5.0 * 4096.0));
    }

    /// <summary>
    /// The per-tick run: timers, view, script, action stack and detection, then the channels go to
    /// the body.
    /// </summary>
    public void Run(Igi2HumanSoldier soldier)
    {
        ArgumentNullException.ThrowIfNull(soldier);

        // The tick must be stamped first, since identification delays below compare against it.
        soldier.Ticks = World.LevelTick();

        UpdateIdleViewConeRotation();
        FindCurrentSectorFromNodes();

        // Tweak 35 scales the animation step: 1.0 gives a step of 160.
        soldier.Animation.MainTimeStep = X87Single.ToInt32((X87Single)Tweaks[35] * (X87Single)160.0);

        if (EvasiveActionTimer != 0)
        {
            EvasiveActionTimer--;
        }

        if (RollDisallowedTimer != 0)
        {
            RollDisallowedTimer--;
        }

        if (SoundTimer != 0)
        {
            SoundTimer--;
        }

        if (DirectionChangeTimer != 0)
        {
            DirectionChangeTimer--;
        }

        // IsDetection is read before this tick's detection runs, so it reflects last tick's
        // sighting.
        IsDetection = GetTarget(true) is not null;
        MemberTimer++;

        _channels[22] = 0f;
        MaintainSoundQueue();
        // Flag 4 (the combat state) is set afresh each tick from the squad's tense timer.
        Flags &= ~4;

        if (Squad?.TenseTimer > 0)
        {
            Flags |= 4;
        }

        // The combat view is used either in the tense state or while an enemy being identified has
        // a bone inside the cone.
        if ((Flags & 4) != 0
            || Detection.Enemies.Any(static enemy => enemy.IsIdentifying) && IsAnyIdentifyingBoneInView())
        {
            UseCombatView();
            _channels[29] = 1f;
        }
        else
        {
            UseIdleView();
        }

        PlaceView();

        // Without a script or a graph the soldier only keeps his view and timers; no script, stack
        // or detection runs.
        if (Script is null || Graph is null)
        {
            return;
        }

        if (HasStarted)
        {
            RunDeathChecks();

            if (Actions.IsEmpty)
            {
                // An empty stack is given an idle event: 30 when the squad is in any state above
                // 0, else 4.
                int squadState = Squad?.State ?? 0;
                var empty = new Igi2AiEvent(
                    squadState > 0 ? 30 : 4,
                    -1,
                    0,
                    0f,
                    null,
                    default,
                    null,
                    null,
                    null);
                Receive(in empty);
            }
        }
        else
        {
            // On the first tick the body takes one update, weapons are found, and event 0 runs
            // through a transient record, before the regular run.
            soldier.Update(_channels);
            FindWeapons();
            HasStarted = true;

            var first = new Igi2AiEventRecord { Event = 0 };
            Events.PushTransient(first);
            RunScriptEvent(0, -1);
            Events.PopTransient(first);
        }

        RunScript();
        RunActionStack();
        RunDetection();

        IsAlarmed = false;

        // Channels are written to an active body and then cleared, so each tick's writes start
        // from zero.
        if (soldier.IsActive)
        {
            soldier.Update(_channels);
            Array.Clear(_channels);
        }
    }

    /// <summary>
    /// Files a sensed event with this mind's event list and stamps the event's receipt facts. A
    /// dead or inactive soldier, or one with no script or squad, files nothing.
    /// </summary>
    public void Receive(in Igi2AiEvent aiEvent)
    {
        if (IsDead || !Soldier.IsActive || Script is null || Squad is null)
        {
            return;
        }

        int kind = aiEvent.Event;
        // Before the script has started, only event 0 is filed; after that, only kinds the event
        // list has a priority for.
        if (HasStarted ? !Events.IsPrioritized(kind) : kind != 0)
        {
            return;
        }

        // A soldier who has already reported to this squad is not heard again, so one sighting is
        // not filed twice.
        if (aiEvent.Originator is Igi2HumanSoldier origin && origin.HasReportedTo(Squad))
        {
            return;
        }

        // Kinds 14 and 19 start a 300-tick evasive timer; kinds 24 and 34 from the soldier himself
        // are dropped.
        if (kind == 14 || kind == 19)
        {
            EvasiveActionTimer = 300;
        }
        else if (kind is 24 or 34 && ReferenceEquals(aiEvent.Originator, Soldier))
        {
            return;
        }

        if (aiEvent.Flags != 0 && !PassesFlags(in aiEvent))
        {
            return;
        }

        Igi2AiEventRecord? record = Events.Create();
        if (record is null)
        {
            return;
        }

        record.Event = kind;
        record.Team = aiEvent.Team;
        record.Position = aiEvent.Position ?? default;
        record.Originator = aiEvent.Originator;
        record.Reference = aiEvent.Reference;
        record.Specific = aiEvent.Specific;
        // Some kinds keep the direction they were sent with, 15 and 19 reverse it, and the rest
        // point from the soldier to the event's position or are zero without one.
        record.Direction = kind switch
        {
            14 or 23 or 24 or 31 or 34 or 42 => aiEvent.Direction,
            15 or 19 => new Vector3f(-aiEvent.Direction.X, -aiEvent.Direction.Y, -aiEvent.Direction.Z),
            _ => aiEvent.Position is { } at
                ? new Vector3f(
                    ((X87Single)at.X - (X87Single)Soldier.Position.X).F,
                    ((X87Single)at.Y - (X87Single)Soldier.Position.Y).F,
                    ((X87Single)at.Z - (X87Single)Soldier.Position.Z).F)
                : default,
        };

        // Kinds 22 and 34 mark the reporter as having reported to this squad, so the next copy is
        // filtered out above.
        if (aiEvent.Originator is Igi2HumanSoldier reporter && kind is 22 or 34)
        {
            reporter.ReportTo(Squad);
        }

        if (kind == 39)
        {
            OnVisualGunshot(in aiEvent, record);
        }

        // Only these kinds raise the squad's suspicion at the event position.
        if (kind is 9 or 10 or 11 or 12 or 13 or 19 or 23 or 26 or 31 or 41 or 42 or 44)
        {
            Squad.IncreaseSuspicion(record.Position);
        }

        Events.Add(record);
    }

    /// <summary>
    /// Filters a reception against the event's flag bits: origin, ranges, sight, dead state, team
    /// match and line of sight.
    /// </summary>
    private bool PassesFlags(in Igi2AiEvent aiEvent)
    {
        int flags = aiEvent.Flags;

        if ((flags & 0x100) != 0 && ReferenceEquals(aiEvent.Originator, Soldier))
        {
            return false;
        }

        Vector3d position = aiEvent.Position ?? default;

        if ((flags & 0x2) != 0)
        {
            double distance = Igi2AiMath.Distance(position, View.Position);
            // Flag 2 limits the reach to the event's radius, measured from the view position.
            if (aiEvent.Radius < distance)
            {
                return false;
            }

            if ((flags & 0x400) != 0)
            {
                // With flag 0x400, the louder of the two noise levels shrinks the hearing range:
                // noise 0.5 with factor 1 and radius 40960 leaves 20480.
                float noise = Math.Max(World.NoiseAt(position), World.NoiseAt(Soldier.Position));
                noise = noise >= 1f ? 1f : noise;
                if ((((X87Single)1.0 - (X87Single)noise) * (X87Single)HearingRangeFactor * (X87Single)aiEvent.Radius).Value < distance)
                {
                    return false;
                }
            }
        }

        if ((flags & 0x1) != 0 && !View.Contains(position, false))
        {
            return false;
        }

        if ((flags & 0x200) != 0 && !View.Contains(position, true))
        {
            return false;
        }

        IAiHuman? origin = aiEvent.Originator as IAiHuman;
        if ((flags & 0x4) != 0 && origin is null)
        {
            return false;
        }

        if ((flags & 0x8) != 0 && origin is not null && origin.IsDead)
        {
            return false;
        }

        if ((flags & 0x10) != 0 && origin is not null && !origin.IsDead)
        {
            return false;
        }

        if ((flags & 0x20) != 0 && aiEvent.Team != Soldier.Team)
        {
            return false;
        }

        if ((flags & 0x40) != 0 && aiEvent.Team == Soldier.Team)
        {
            return false;
        }

        if ((flags & 0x80) != 0 && World.Detection is { } detection)
        {
            // Flag 0x80 makes line of sight from the head the last test; without a detection world
            // that test is skipped.
            return detection.LineOfSight(Soldier.CheapHeadBonePosition(), position, 2550136834u, out _, null);
        }

        return true;
    }

    /// <summary>
    /// Runs the first pending script event ranked above the current move, flushing every rank.
    /// </summary>
    public void RunScript()
    {
        if (Script is null)
        {
            return;
        }

        // With no move on the stack, the cutoff is 47, the lowest rank an event may take.
        int cutoff = Actions.Top?.Priority ?? 47;
        bool ran = false;

        for (int rank = 0; rank < Events.PriorityCount; rank++)
        {
            int kind = Events.KindAt(rank);
            // Only one event runs a script per tick, and only if it ranks above the current move;
            // every kind is flushed either way, so old events never pile up.
            if (rank < cutoff && Events.Of(kind).Count != 0 && !ran)
            {
                ran = RunScriptEvent(kind, rank);
            }

            Events.Flush(kind);
        }
    }

    /// <summary>
    /// Runs the script for one event and pushes the actions it queued. Returns whether any were
    /// queued.
    /// </summary>
    public bool RunScriptEvent(int kind, int rank)
    {
        World.Enter(this, kind, rank);

        QvmProgram? script = Script;
        if (script is not null)
        {
            World.Execute(script);
        }

        // The queued moves are copied and the world's list cleared before pushing, since the push
        // callbacks may queue more.
        List<Igi2AiActionItem> queued = World.LocalActions.ToList();
        World.LocalActions.Clear();

        if (queued.Count == 0)
        {
            return false;
        }

        if (queued.Count == 1)
        {
            Push(queued[0]);
        }
        else
        {
            PushList(queued);
        }

        return true;
    }

    /// <summary>
    /// Pushes a move on the stack: the top item is either told it is pushed over or popped until
    /// the stack accepts the push; the cached path is dropped and the destination reset to here.
    /// </summary>
    public void Push(Igi2AiActionItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        Igi2AiActionItem? top = Actions.Top;
        // A top item with flag 1 and a pushed-over callback stays and is told; otherwise items are
        // popped until the stack accepts a push.
        if (top is not null && (top.Flags & 1) != 0 && top.PushedFromTop is { } pushedFromTop)
        {
            pushedFromTop(this, top);
        }
        else
        {
            Actions.PopUntilPushable(this);
        }

        Actions.AddTop(item);

        PathSearch.Clear();
        DestinationNode = CurrentNode;
        ClearMovementQueue();

        item.Init?.Invoke(this, item);
    }

    /// <summary>
    /// The list sibling of <see cref="Push"/>: pushes a queue onto the stack in one block, each item
    /// stamped with the flags the last of the queue carries.
    /// </summary>
    public void PushList(IReadOnlyList<Igi2AiActionItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        Actions.PopUntilPushable(this);

        // The whole block takes the last item's flags, and is pushed from last to first so the
        // first item ends on top.
        int flags = items[^1].Flags;
        for (int index = items.Count - 1; index >= 0; index--)
        {
            Igi2AiActionItem item = items[index];
            item.Flags = flags;

            Actions.AddTop(item);
            item.Init?.Invoke(this, item);
        }
    }

    /// <summary>Adds a move on top when it outranks the standing one, else pushes it.</summary>
    public void AddAction(Igi2AiActionItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        Igi2AiActionItem? top = Actions.Top;
        // An outranked top gets the new move on top only for its init; if the move is still on top
        // after that, it is popped at once.
        if (top is not null && top.Priority < item.Priority)
        {
            Actions.AddTop(item);
            item.Init?.Invoke(this, item);

            if (ReferenceEquals(Actions.Top, item))
            {
                Actions.Pop(this, item);
            }
        }
        else
        {
            DestinationNode = CurrentNode;
            Push(item);
        }
    }

    /// <summary>
    /// Ages the first delaying item, then runs the first ready item (at most one item body per tick).
    /// </summary>
    public void RunActionStack()
    {
        bool aged = false;
        // The stack is copied first because a run may push or pop items.
        Igi2AiActionItem[] items = Actions.Items.ToArray();

        foreach (Igi2AiActionItem item in items)
        {
            // Only the first waiting item ages each tick; the first ready one runs and ends the
            // walk, so at most one item body runs per tick.
            if (item.Delay != 0)
            {
                if (!aged)
                {
                    item.Delay--;
                    aged = true;
                }
            }
            else if (item.Run is { } run)
            {
                run(this, item);
                return;
            }
        }
    }

    /// <summary>
    /// When the body has died: unwinds the stack, runs the script's death event, clears the
    /// detection, frees the cover and drops the events; once the death animation is done and the
    /// body at rest, releases the movement, the door and the activation entries.
    /// </summary>
    public void RunDeathChecks()
    {
        // The death is handled once: the stack unwinds, then the death event runs, and only then
        // is IsDead set, so Receive still files during the death script.
        if (Soldier.IsDead && !IsDead)
        {
            Actions.Clear(this);

            var death = new Igi2AiEventRecord { Event = 2 };
            Events.PushTransient(death);
            RunScriptEvent(2, Events.RankOf(2));
            Events.PopTransient(death);

            IsDead = true;
            Detection.Clear();
            // The cover record on the current node loses its taken flag so another soldier may use
            // it.
            Graph?.CoverOf(CurrentNode)?.Let(static item => item.Flags &= ~1);
            Events.Clear();
        }

        // Movement, door and activations are released only once the death animation is over and
        // the body has settled, and again on every later tick.
        if (Soldier.IsDead && Soldier.IsDeathAnimationDone && Soldier.IsDeathPositionStabilized)
        {
            ClearMovementQueue();
            ReleaseDoor();
            ClearActivationEntries();
        }
    }

    public float Tweak(int index) => Tweaks[index];

    /// <summary>
    /// The mind's detection state. Throws if asked before <see cref="UpdateInternalData"/> has
    /// built it.
    /// </summary>
    public Igi2AiDetection Detection =>
        _detection ?? throw new InvalidOperationException("The mind's detection is not readied.");

    /// <summary>
    /// Whether the detection has been built.
    /// </summary>
    public bool HasDetection => _detection is not null;

    /// <summary>
    /// Builds the soldier's own detection.
    /// </summary>
    private void InitDetection()
    {
        if (World.Detection is { } detection)
        {
            _detection = new Igi2AiDetection(detection, Soldier.Team, 6,
                AiDetectableKind.Human, 4, 8);
        }
    }

    /// <summary>
    /// The combat cone from the tweak page, capped indoors.
    /// </summary>
    public void UseCombatView() => UseView(21, true);

    /// <summary>
    /// The investigation cone from the tweak page, capped indoors.
    /// </summary>
    public void UseInvestigateView() => UseView(30, true);

    /// <summary>
    /// The idle cone from the tweak page, capped indoors unless flag 32 is set.
    /// </summary>
    public void UseIdleView() => UseView(25, (Flags & 32) == 0);

    private void UseView(int first, bool limitIndoors)
    {
        // Each cone takes four tweak slots: alpha, length, secondary alpha, secondary length;
        // alpha and gamma share a value.
        double coneLength = Tweaks[first + 1];
        double coneGammaLength = Tweaks[first + 3];

        View.ConeAlpha = Tweaks[first];
        View.ConeGamma = Tweaks[first];
        View.ConeLength = coneLength;
        View.SecondaryConeAlpha = Tweaks[first + 2];
        View.SecondaryConeGamma = Tweaks[first + 2];
        View.SecondaryConeLength = coneGammaLength;

        // Indoors both cone lengths are capped at 204800.
        if (limitIndoors && World.IsIndoors(CurrentSector))
        {
            View.ConeLength = coneLength >= IndoorReach ? IndoorReach : coneLength;
            View.SecondaryConeLength = coneGammaLength >= IndoorReach ? IndoorReach : coneGammaLength;
        }
    }

    /// <summary>
    /// Places the view at the head bone, oriented to the body, or at the seat when mounted.
    /// </summary>
    private void PlaceView()
    {
        if (Soldier.SeatView is { } seat)
        {
            View.Position = seat.Position;
            View.Orientation = seat.Orientation.ToArray();
            View.ViewPosition = seat.Position;
            View.ViewOrientation = seat.Orientation.ToArray();
        }
        else
        {
            float[] orientation = Soldier.OrientationRows;
            View.Position = Soldier.CheapHeadBonePosition();
            View.Orientation = orientation.ToArray();
            View.ViewPosition = Soldier.CheapHeadBonePosition();
            View.ViewOrientation = orientation.ToArray();
        }
    }

    /// <summary>
    /// The closest live enemy on the detection list: visible-only takes the closest one in full
    /// sight, otherwise that one, falling back to the closest one listed.
    /// </summary>
    public IAiDetectable? GetTarget(bool visibleOnly)
    {
        Igi2AiDetection? detection = _detection;
        if (detection is null)
        {
            return null;
        }

        if (!visibleOnly)
        {
            // Non-visible lookup prefers a fully visible enemy; only without one does it fall back
            // to any listed live enemy.
            IAiDetectable? target = GetTarget(true);
            if (target is not null)
            {
                return target;
            }
        }

        IAiDetectable? closest = null;
        float distance = 0f;

        foreach (Igi2DetectionItem enemy in detection.Enemies)
        {
            if (visibleOnly && !enemy.IsFullVisible)
            {
                continue;
            }

            if (enemy.Target is IAiHuman { IsDead: true })
            {
                continue;
            }

            Vector3d position = enemy.Target.DetectablePosition;
            float across = ((X87Single)Soldier.Position.X - (X87Single)position.X).F;
            float down = ((X87Single)Soldier.Position.Y - (X87Single)position.Y).F;
            X87Single up = (X87Single)Soldier.Position.Z - (X87Single)position.Z;

            X87Single reach = X87Single.Sqrt((X87Single)across * (X87Single)across + (X87Single)down * (X87Single)down + up * up);
            // The first candidate is always taken, then replaced by any nearer one; ties keep the
            // earlier.
            if (closest is null || reach.Value < distance)
            {
                distance = reach.F;
                closest = enemy.Target;
            }
        }

        return closest;
    }

    /// <summary>
    /// The target position when there is a target, else the last target position.
    /// </summary>
    public Vector3d GetTargetPosition(out IAiDetectable? target)
    {
        target = GetTarget(true) ?? GetTarget(false);
        return target is null ? LastTargetPosition : TargetPosition;
    }

    /// <summary>
    /// Whether any listed enemy has a bone both fully visible and inside the detection view.
    /// </summary>
    private bool IsAnyIdentifyingBoneInView()
    {
        DetectionView.IsSecondaryViewUsed = true;

        foreach (Igi2DetectionItem enemy in Detection.Enemies)
        {
            AiDetectionInfo info = enemy.Target.DetectionInfo();
            for (int bone = 0; bone < 3; bone++)
            {
                if (DetectionView.IsInside(info.Point(bone)) && enemy.FullVisible[bone])
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// A visual gunshot: the shooter is tracked as fully visible, the record points at his view
    /// position, and the visibility factor is ignored for 150 ticks.
    /// </summary>
    private void OnVisualGunshot(in Igi2AiEvent aiEvent, Igi2AiEventRecord record)
    {
        if (aiEvent.Originator is IAiDetectable detectable
            && World.Detection is { } world
            && world.Detectables.Contains(detectable))
        {
            bool wasNew = Detection.Find(detectable) is null;
            Igi2DetectionItem item = Detection.Track(detectable);

            for (int bone = 0; bone < 3; bone++)
            {
                item.ConeVisible[bone] = true;
                item.FullVisible[bone] = true;
            }

            item.HasBeenFullVisible = true;
            item.IsCreatedByGunShot = true;

            if (wasNew)
            {
                item.TicksToConeUpdate = 52;
                item.TicksToFullUpdate = 52;
            }

            if (detectable is IAiHuman human)
            {
                item.LastVisiblePosition = human.OriginalViewPosition;
                record.Position = item.LastVisiblePosition;
            }
        }

        IgnoreVisibilityFactorTimer = 150;
    }

    /// <summary>
    /// The per-tick detection step: rebuild the cone, run the detection, review the enemies and
    /// friends, then refresh the target.
    /// </summary>
    public void RunDetection()
    {
        if (!Soldier.IsDead)
        {
            BuildDetectionView();

            DetectionView.ConeAlpha = View.ConeAlpha;
            DetectionView.ConeGamma = View.ConeGamma;
            DetectionView.ConeLength = View.ConeLength;
            DetectionView.SecondaryConeAlpha = View.SecondaryConeAlpha;
            DetectionView.SecondaryConeGamma = View.SecondaryConeGamma;
            DetectionView.SecondaryConeLength = View.SecondaryConeLength;
            DetectionView.IsSecondaryViewUsed = true;

            if (IgnoreVisibilityFactorTimer <= 0)
            {
                Detection.Flags &= ~1;
            }
            else
            {
                Detection.Flags |= 1;
                IgnoreVisibilityFactorTimer--;
            }

            Detection.Run(DetectionView, Soldier, Soldier.Team);
            ReviewEnemies();
            ReviewFriends();
        }

        RefreshTarget();
    }

    /// <summary>
    /// Places the detection cone at the head, oriented to the body turned by the sweep, and swung
    /// towards the target while aiming; a mounted gunner's cone follows the seat.
    /// </summary>
    private void BuildDetectionView()
    {
        if (Soldier.SeatView is { } seat)
        {
            DetectionView.Position = seat.Position;
            DetectionView.Orientation = seat.Orientation.ToArray();
            return;
        }

        DetectionView.Position = Soldier.CheapHeadBonePosition();

        float[] orientation = Soldier.OrientationRows;
        float[] headTurn = EngineEuler.Rotation(ViewConeRotation.Alpha, 0f, ViewConeRotation.Gamma);

        var firing = new float[9];
        for (int row = 0; row < 3; row++)
        {
            for (int column = 0; column < 3; column++)
            {
                firing[3 * row + column] = ((X87Single)headTurn[column] * (X87Single)orientation[3 * row]
                    + (X87Single)headTurn[6 + column] * (X87Single)orientation[3 * row + 2]
                    + (X87Single)headTurn[3 + column] * (X87Single)orientation[3 * row + 1]).F;
            }
        }

        if (Soldier.Channels.Current[30] != 0f
            || (Soldier.Signal & Igi2SoldierSignal.Aim) != 0)
        {
            firing = AimAtTarget(firing);
        }

        DetectionView.Orientation = firing;
    }

    /// <summary>
    /// The firing matrix turned towards the target: first by the elevation, then by the turn.
    /// </summary>
    private float[] AimAtTarget(float[] n)
    {
        static X87Single X(float value) => (X87Single)value;

        Vector3d destination = GetTargetPosition(out _);

        Vector3f hand = Soldier.HeadBoneLocalPosition();
        float[] m = Soldier.OrientationRows;

        float gunX = ((X87Single)destination.X - (X87Single)Soldier.Position.X - (X87Single)hand.X).F;
        X87Single gunY = (X87Single)destination.Y - (X87Single)Soldier.Position.Y - (X87Single)hand.Y;
        float gunZ = ((X87Single)destination.Z - (X87Single)Soldier.Position.Z - (X87Single)hand.Z).F;

        // The destination in the body's own frame.
        X87Single gunAlongX = X(gunZ) * X(m[6]) + gunY * X(m[3]) + X(gunX) * X(m[0]);
        X87Single gunAlongY = X(gunZ) * X(m[7]) + gunY * X(m[4]) + X(gunX) * X(m[1]);
        float gunAlongZ = (X(gunZ) * X(m[8]) + gunY * X(m[5]) + X(gunX) * X(m[2])).F;

        double alpha = Igi2Pose.CalcAlpha(gunAlongY.Value, gunAlongZ);
        double sinAlpha = Math.Sin(alpha);
        float cosAlpha = (float)Math.Cos(alpha);
        float minusSinAlpha = (float)-sinAlpha;
        X87Single plusSinAlpha = (X87Single)sinAlpha;
        X87Single zero = (X87Single)0.0;

        var aim = new float[]
        {
            ((X(n[2]) + X(n[1])) * zero + X(n[0])).F,
            (X(cosAlpha) * X(n[1]) + plusSinAlpha * X(n[2]) + X(n[0]) * zero).F,
            (X(cosAlpha) * X(n[2]) + X(minusSinAlpha) * X(n[1]) + X(n[0]) * zero).F,
            ((X(n[5]) + X(n[4])) * zero + X(n[3])).F,
            (X(cosAlpha) * X(n[4]) + plusSinAlpha * X(n[5]) + X(n[3]) * zero).F,
            (X(cosAlpha) * X(n[5]) + X(minusSinAlpha) * X(n[4]) + X(n[3]) * zero).F,
            ((X(n[8]) + X(n[7])) * zero + X(n[6])).F,
            (X(cosAlpha) * X(n[7]) + plusSinAlpha * X(n[8]) + X(n[6]) * zero).F,
            (X(minusSinAlpha) * X(n[7]) + X(cosAlpha) * X(n[8]) + X(n[6]) * zero).F,
        };

        double gamma = Igi2Pose.CalcGamma(gunAlongX.Value, gunAlongY.Value);
        double sinGamma = Math.Sin(gamma);
        float cosGamma = (float)Math.Cos(gamma);
        float minusSinGamma = (float)-sinGamma;
        X87Single plusSinGamma = (X87Single)sinGamma;

        var result = new float[]
        {
            (plusSinGamma * X(aim[1]) + X(cosGamma) * X(aim[0]) + X(aim[2]) * zero).F,
            (X(cosGamma) * X(aim[1]) + X(minusSinGamma) * X(aim[0]) + X(aim[2]) * zero).F,
            ((X(aim[0]) + X(aim[1])) * zero + X(aim[2])).F,
            (plusSinGamma * X(aim[4]) + X(cosGamma) * X(aim[3]) + X(aim[5]) * zero).F,
            (X(cosGamma) * X(aim[4]) + X(minusSinGamma) * X(aim[3]) + X(aim[5]) * zero).F,
            ((X(aim[3]) + X(aim[4])) * zero + X(aim[5])).F,
            (X(cosGamma) * X(aim[6]) + plusSinGamma * X(aim[7]) + X(aim[8]) * zero).F,
            (X(minusSinGamma) * X(aim[6]) + X(cosGamma) * X(aim[7]) + X(aim[8]) * zero).F,
            ((X(aim[6]) + X(aim[7])) * zero + X(aim[8])).F,
        };

        return result;
    }

    /// <summary>
    /// Reviews the listed enemies: new sightings run the identification delay and steer the
    /// target position, identified ones are reported to the script with their unshootable bones
    /// cleared.
    /// </summary>
    private void ReviewEnemies()
    {
        foreach (Igi2DetectionItem item in Detection.Enemies.ToArray())
        {
            AiDetectionInfo info = item.Target.DetectionInfo();
            IAiHuman? target = item.Target as IAiHuman;
            bool civilians = Squad?.SquadType == 2;

            if (civilians && !item.IsFullVisible)
            {
                item.LastVisiblePosition = info.Point(0);
            }

            float across = ((X87Single)Soldier.Position.X - (X87Single)item.LastVisiblePosition.X).F;
            float down = ((X87Single)Soldier.Position.Y - (X87Single)item.LastVisiblePosition.Y).F;
            X87Single up = (X87Single)Soldier.Position.Z - (X87Single)item.LastVisiblePosition.Z;
            float distance = X87Single.Sqrt((X87Single)across * (X87Single)across + (X87Single)down * (X87Single)down + up * up).F;

            int identification = 0;
            // Past 40960 units an identification delay runs, unless in the tense state and the
            // sighting is not from a gunshot.
            if (distance > 40960f && ((Flags & 4) == 0 || item.IsCreatedByGunShot))
            {
                identification = IdentificationDelay(distance, item.Target);
            }

            // Within 10240 units every bone counts as seen, and materials are dropped, so nothing
            // blocks identification up close.
            if (distance < 10240f)
            {
                for (int bone = 0; bone < 3; bone++)
                {
                    item.ConeVisible[bone] = true;
                    item.FullVisible[bone] = true;
                    item.Materials[bone] = null;
                }
            }

            int now = World.LevelTick();
            // While the delay runs, the item is marked identifying and the target position is
            // steered to its first visible bone.
            if (item.HasBeenFullVisible && now < identification + item.BecameVisibleTick)
            {
                item.IsIdentifying = true;

                Vector3d? point = item.IsCreatedByGunShot ? item.LastVisiblePosition : FirstFullVisiblePoint(item, info);
                if (point is { } steerTo)
                {
                    TargetPosition = steerTo;
                    LastTargetPosition = steerTo;
                }
            }

            if (!item.IsFullVisible)
            {
                continue;
            }

            if (target is not null && target.IsDead)
            {
                continue;
            }

            bool callback = false;
            bool identified;
            int rank;
            if (distance < 10240f)
            {
                identified = now >= identification + item.BecameVisibleTick;
            }
            else
            {
                bool inView = false;
                for (int bone = 0; bone < 3 && !inView; bone++)
                {
                    inView = DetectionView.IsInside(info.Point(bone)) && item.FullVisible[bone];
                }

                identified = (inView || item.IsCreatedByGunShot) && now >= identification + item.BecameVisibleTick;
            }

            // Civilians report at once; an identified enemy reports rank 21 while fully visible,
            // else 33.
            if (identified || civilians)
            {
                item.IsIdentifying = false;
                ClearUnshootableBones(item);
                rank = 33;

                if (item.IsFullVisible)
                {
                    rank = 21;
                    IgnoreVisibilityFactorTimer = 150;
                }
            }
            else
            {
                // A player keeping low beyond 10240 units is not reported while still
                // unidentified.
                if (item.Target is IAiPlayer { IsKeepingLow: true } && distance > 10240f)
                {
                    callback = true;
                }

                rank = 26;
                if (!item.IsCreatedByGunShot)
                {
                    // An unidentified sighting forgets its bones, so it must be seen again next
                    // tick; a gunshot sighting keeps them.
                    Array.Clear(item.FullVisible);
                }

                if (callback)
                {
                    continue;
                }
            }

            if (civilians && item.Target is IAiPlayer)
            {
                item.IsKeepInListAfterLostSight = true;
            }

            var detected = new Igi2AiEvent(
                rank,
                target?.Team ?? 0,
                0,
                0f,
                item.LastVisiblePosition,
                default,
                item.Target,
                item.Target,
                item.Materials.ToArray());
            Receive(in detected);
        }
    }

    /// <summary>
    /// The identification delay in ticks: the distance times the detection speed, plus the
    /// target's visibility factor and a difficulty factor for humans, at most 60.
    /// </summary>
    private int IdentificationDelay(float distance, IAiDetectable target)
    {
        // The delay is distance/40960 × tweak 2 × 30 ticks: 81920 units with tweak 2 at 1 gives
        // 60.
        int delay = X87Single.ToInt32((X87Single)distance * (X87Single)2.441406286379788e-05 * (X87Single)Tweaks[2] * (X87Single)30.0);

        if (target is IAiHuman && target.VisibilityFactor is { } factor)
        {
            // A human adds (1 − visibility) × 30; difficulty 0 then scales by 1.3 and difficulty 1
            // by 1.15, before the cap of 60.
            delay += X87Single.ToInt32(((X87Single)1.0 - (X87Single)factor) * (X87Single)30.0);
            if (World.Difficulty == 0)
            {
                delay = X87Single.ToInt32((X87Single)(double)delay * (X87Single)1.2999999523162842);
            }
            else if (World.Difficulty == 1)
            {
                delay = X87Single.ToInt32((X87Single)(double)delay * (X87Single)1.149999976158142);
            }
        }

        return delay < 60 ? delay : 60;
    }

    private static Vector3d? FirstFullVisiblePoint(Igi2DetectionItem item, AiDetectionInfo info)
    {
        for (int bone = 0; bone < 3; bone++)
        {
            if (item.FullVisible[bone])
            {
                return info.Point(bone);
            }
        }

        return null;
    }

    /// <summary>
    /// Each visible bone behind a material the active weapon cannot shoot through falls out of the
    /// report set.
    /// </summary>
    private void ClearUnshootableBones(Igi2DetectionItem item)
    {
        for (int bone = 0; bone < 3; bone++)
        {
            if (item.FullVisible[bone] && item.Materials[bone] is { } material && !CanShootThrough(material))
            {
                item.FullVisible[bone] = false;
            }
        }
    }

    /// <summary>
    /// Reports every fully visible dead friend as a found body.
    /// </summary>
    private void ReviewFriends()
    {
        foreach (Igi2DetectionItem item in Detection.Friends.ToArray())
        {
            if (item.IsFullVisible && item.Target is IAiHuman body && body.IsDead)
            {
                var found = new Igi2AiEvent(22, body.Team, 0x100, 0f, body.Position, default, body, body, null);
                Receive(in found);
            }
        }
    }

    /// <summary>
    /// An enemy in view settles the target position; with nobody in view the soldier reloads
    /// below ninety percent, and the target position is either taken from the squad or, after 300
    /// ticks without a target, reset.
    /// </summary>
    private void RefreshTarget()
    {
        IAiDetectable? target = GetTarget(true);
        if (target is not null)
        {
            if (target is IAiHuman)
            {
                Igi2DetectionItem? item = Detection.Find(target);
                if (item is not null)
                {
                    Vector3d? point = item.IsCreatedByGunShot ? item.LastVisiblePosition : FirstFullVisiblePoint(item, target.DetectionInfo());
                    if (point is { } aim)
                    {
                        TargetPosition = aim;
                    }
                }
            }
            else
            {
                TargetPosition = target.DetectablePosition;
            }

            LastTargetPosition = TargetPosition;
            TargetPosUpdateTimer = 0;
        }
        else
        {
            // With no target the weapon is reloaded when under 90 percent.
            Soldier.ReloadIfBelow(0.8999999761581421);
            // During a throw (state 12) or while channel 32 is set, the last target position is
            // kept.
            if (Soldier.Locomotion.CurrentState == 12 || _channels[32] != 0f)
            {
                return;
            }

            if (Squad is { SharedTargets: <= 0 })
            {
                TargetPosUpdateTimer++;
                // Without shared targets, the target position is forgotten after 300 ticks, unless
                // channel 30 is set.
                if (TargetPosUpdateTimer > 300 && _channels[30] == 0f)
                {
                    TargetPosition = default;
                    LastTargetPosition = default;
                }
            }
            else if (Squad is { } shared)
            {
                TargetPosition = shared.SharedTargetPosition;
                LastTargetPosition = shared.SharedTargetPosition;
                TargetPosUpdateTimer = 0;
            }
        }
    }

    // ---------------------------------------------------------------------
    // IIgi2GraphFooting
    // ---------------------------------------------------------------------

    /// <summary>
    /// Grounds a step against the node the soldier stands on: the ground height and the light are
    /// interpolated along the edge between this node and the one the walk is aiming for.
    /// </summary>
    public bool TryGetFooting(Vector3d from, WorldIntersection ground, out float light)
    {
        light = 0f;
        if (Graph is not { } graph || graph.NodeAt(CurrentNode) is not { } node)
        {
            return false;
        }

        Vector3d nodePosition = node.Position;

        ground.Position = from;
        ground.EnterMaterial = node.Material >= 0 ? node.Material : null;
        ground.IsHit = true;
        ground.Normal = new Vector3f(0f, 0f, 1f);

        // The other end of the edge: the head of the movement queue, or the other node of the
        // crossing when one is set.
        Igi2AiGraphNode? other = null;
        Vector3d destination = nodePosition;
        // Without a crossing, the far end of the edge is the head of the movement queue; with one,
        // the crossing's other node wins.
        if (MovementQueue.Count > 0 && graph.NodeAt(MovementQueue[0].NodeId) is { } head)
        {
            other = head;
            destination = head.Position;
        }

        if (LegalNodes.Created)
        {
            int id = LegalNodes.First == node.Id ? LegalNodes.Second : LegalNodes.First;
            other = graph.NodeAt(id);
            destination = other?.Position ?? nodePosition;
        }
        else if (graph.NodeAt(PreviousNode == -1 ? CurrentNode : PreviousNode) is { } entered)
        {
            // When the soldier is closer to the previous node than this node is, the edge is
            // measured from the previous node instead.
            Vector3d previous = entered.Position;
            X87Single nodeX = (X87Single)nodePosition.X - (X87Single)previous.X;
            X87Single nodeY = (X87Single)nodePosition.Y - (X87Single)previous.Y;
            X87Single nodeZ = (X87Single)nodePosition.Z - (X87Single)previous.Z;
            X87Single fromX = (X87Single)from.X - (X87Single)previous.X;
            X87Single fromY = (X87Single)from.Y - (X87Single)previous.Y;
            X87Single fromZ = (X87Single)from.Z - (X87Single)previous.Z;
            X87Single thisSide = X87Single.Sqrt(nodeX * nodeX + nodeY * nodeY + nodeZ * nodeZ);
            X87Single heldSide = X87Single.Sqrt(fromY * fromY + fromZ * fromZ + fromX * fromX);
            // When the soldier is nearer the previous node than this node is, the edge runs from
            // the previous node to this one and the measure counts from there.
            if (thisSide.Value > heldSide.Value)
            {
                destination = nodePosition;
                nodePosition = previous;
            }
        }

        X87Single spanX = (X87Single)destination.X - (X87Single)nodePosition.X;
        X87Single spanY = (X87Single)destination.Y - (X87Single)nodePosition.Y;
        X87Single spanZ = (X87Single)destination.Z - (X87Single)nodePosition.Z;
        X87Single offsetX = (X87Single)from.X - (X87Single)nodePosition.X;
        X87Single offsetY = (X87Single)from.Y - (X87Single)nodePosition.Y;
        X87Single offsetZ = (X87Single)from.Z - (X87Single)nodePosition.Z;
        X87Single span = X87Single.Sqrt(spanX * spanX + spanY * spanY + spanZ * spanZ);

        X87Single measure = (X87Single)0f;
        // A zero-length edge gives measure 0, so the ground and the light are those of the node
        // itself.
        if (span.Value > 0)
        {
            // The measure is the distance along the edge as a fraction, clamped to 0..1. For
            // example, a soldier 3000 units from the node on a 12000-unit edge gets 0.25 of the
            // way in height and light.
            measure = X87Single.Sqrt(offsetX * offsetX + offsetY * offsetY + offsetZ * offsetZ) / span;
            if (measure.Value < 0)
            {
                measure = (X87Single)0f;
            }
            else if (measure.Value > 1)
            {
                measure = (X87Single)1f;
            }
        }

        light = other is not null
            ? (((X87Single)other.LightValue - (X87Single)node.LightValue) * measure + (X87Single)node.LightValue).F
            : node.LightValue;

        // Only the height follows the edge; X and Y stay those of the step.
        ground.Position = new Vector3d(from.X, from.Y, (measure * spanZ + (X87Single)nodePosition.Z).Value);
        ground.HitObject = graph.Ground;

        return true;
    }

    /// <summary>
    /// Tries the throw angles in turn and takes the first whose simulated flight reaches the
    /// target without hitting a wall, returning the release speed and the ticks the flight took.
    /// </summary>
    public bool TryAimGrenade(Igi2HumanSoldier soldier, Vector3d hand, out Vector3f speed, out float[] orientation, out int flyTime)
    {
        ArgumentNullException.ThrowIfNull(soldier);

        orientation = [1f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f];
        speed = default;
        flyTime = 0;

        if (GrenadeTargetPosition is not { } target)
        {
            return false;
        }

        foreach (float angle in GrenadeThrowAngles)
        {
            float tangent = (float)Math.Tan(angle);

            // World units are turned into metres by 1/4096: an offset of 40960 units is 10 metres.
            float dx = (float)((target.X - hand.X) * 0.000244140625);
            float dy = (float)((target.Y - hand.Y) * 0.000244140625);
            float flight = (float)Math.Sqrt((double)dx * dx + (double)dy * dy);

            // A zero or over-long throw is skipped at every angle, so a target straight overhead
            // or 50 metres away is never aimed at.
            if (flight <= 0f || flight >= GrenadeReachMetres)
            {
                continue;
            }

            // Rise is the height still to make up once the straight line at this angle has carried
            // the full horizontal distance; it is negative when the line rises above the target.
            double rise = target.Z * 0.000244140625 - hand.Z * 0.000244140625 - (double)flight * tangent;
            // From the flight path y = x·tanθ − g·x²/(2v²), the horizontal speed squared is
            // g·x²/(2·(x·tanθ − Δz)); a negative value means this angle cannot reach the target.
            double dispatch = (double)flight * flight * -9.800000190734863 / (rise + rise);

            if (dispatch < 0)
            {
                continue;
            }

            // The square root is the horizontal speed in m/s; scaled by 136 it becomes the
            // engine's unit. The vertical part is that speed times the tangent.
            float vertical = (float)(Math.Sqrt(dispatch) * GrenadeSpeedScale);

            if (dx != 0f || dy != 0f)
            {
                // The horizontal direction is normalised so the horizontal speed comes out as the
                // magnitude just computed.
                double direction = 1.0 / Math.Sqrt((double)dx * dx + (double)dy * dy);
                dx = (float)(dx * direction);
                dy = (float)(dy * direction);
            }

            speed = new Vector3f(vertical * dx, vertical * dy, vertical * tangent);

            // The first angle whose simulated flight is clear is taken; later, flatter angles are
            // tried only when a steeper one hits something.
            if (TryFlyGrenade(soldier.Surroundings.Collision, hand, speed, target, out flyTime))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Simulates a throw one tick at a time, gravity first, until it arrives near the target or
    /// passes it, or a line trace hits something; at most nine hundred ticks.
    /// </summary>
    public static bool TryFlyGrenade(IIgi2CollisionQuery world, Vector3d from, Vector3f speed, Vector3d target, out int flyTime)
    {
        ArgumentNullException.ThrowIfNull(world);

        flyTime = 0;

        float falling = speed.Z;
        float toward0X = (float)(target.X - from.X);
        float toward0Y = (float)(target.Y - from.Y);
        float toward0Z = (float)(target.Z - from.Z);

        var position = from;
        var line = new WorldLineTrace(1);

        for (int tick = 0; tick < GrenadeFlightLimit; tick++)
        {
            // Gravity is taken off before the step, so even the first tick already falls.
            falling -= GrenadeGravityPerTick;

            var advanced = new Vector3d(speed.X + position.X, speed.Y + position.Y, falling + position.Z);

            float toX = (float)(target.X - advanced.X);
            float toY = (float)(target.Y - advanced.Y);
            double toZ = target.Z - advanced.Z;

            // Alignment is the dot product of what is still to fly with the line from start to
            // target; a negative value means the throw has passed the target.
            double alignment = toZ * toward0Z + (double)toY * toward0Y + (double)toX * toward0X;

            // An arrival within 6144 units on every axis counts as a hit before the wall test, so
            // the final step is never traced.
            if (Math.Abs(toX) < GrenadeArrivalReach && Math.Abs(toY) < GrenadeArrivalReach && Math.Abs(toZ) < GrenadeArrivalReach)
            {
                return true;
            }

            // A throw that has passed the target counts as landed, since the grenade then lies
            // beyond it.
            if (alignment < 0)
            {
                return true;
            }

            line.Starts[0] = position;
            line.Ends[0] = advanced;
            line.Count = 1;
            // Each tick's step is traced as a line; any hit ends the flight as failed.
            world.TraceLines(line, 402653186u);

            if (line.Intersections[0].IsHit)
            {
                return false;
            }

            flyTime++;
            position = advanced;
        }

        // A throw still flying after 900 ticks is taken as never reaching.
        return false;
    }

    // -- The movement queue and the action bodies that ride on it ----------------------------------

    /// <summary>
    /// The nodes the walk still owes, in walking order. Every entry carries one node weight
    /// reference on the graph.
    /// </summary>
    public List<Igi2AiMovementItem> MovementQueue => _movementQueue;

    /// <summary>Whether the walk has nothing left to walk.</summary>
    public bool IsEmptyMovementQueue => _movementQueue.Count == 0;

    /// <summary>
    /// The last movement direction: 1 forward, 2 left, 3 right, 4 backwards.
    /// </summary>
    public int LastMovementDirection { get; set; }

    /// <summary>
    /// Releases each entry's node weight, then clears the queue.
    /// </summary>
    public void ClearMovementQueue()
    {
        foreach (Igi2AiMovementItem item in _movementQueue)
        {
            // Each queued step was credited 20480 when it was added, so clearing must give that
            // weight back or the node stays heavier for every later search.
            Graph?.AddWeight(item.NodeId, -20480f);
        }

        _movementQueue.Clear();
    }

    /// <summary>
    /// Clears the walk and hands the door back.
    /// </summary>
    public void CleanUpMovement()
    {
        ClearMovementQueue();
        ReleaseDoor();
    }

    /// <summary>
    /// Whether the soldier is close enough to a destination to count as having reached it.
    /// </summary>
    public bool IsDestinationReached(Vector3d destination)
    {
        Vector3d position = Soldier.Position;
        double across = destination.X - position.X;
        float down = (float)(destination.Y - position.Y);
        float up = (float)(destination.Z - position.Z);
        // Arrival is a box: 1228.8 units across on X and Y and 8192 up and down.
        return Math.Abs(across) <= ArrivedAcross
            && Math.Abs(down) <= ArrivedAcross
            && Math.Abs(up) <= ArrivedUp;
    }

    /// <summary>
    /// The signed angle, in radians, between the body's forward axis and the gaze.
    /// </summary>
    public float LevelSightDelta()
    {
        float[] body = View.Orientation;
        float[] gaze = View.ViewOrientation;

        X87Single upX = ((X87Single)body[2] + (X87Single)body[0]) * (X87Single)0.0 + (X87Single)body[1];
        X87Single upY = ((X87Single)body[5] + (X87Single)body[3]) * (X87Single)0.0 + (X87Single)body[4];
        X87Single upZ = ((X87Single)body[8] + (X87Single)body[6]) * (X87Single)0.0 + (X87Single)body[7];

        X87Single lookX = (X87Single)gaze[7] * upZ + (X87Single)gaze[4] * upY + (X87Single)gaze[1] * upX;
        X87Single lookY = (X87Single)gaze[8] * upZ + (X87Single)gaze[5] * upY + (X87Single)gaze[2] * upX;
        X87Single x = lookX;
        X87Single y = lookY;

        if (lookX.Value != 0 || lookY.Value != 0)
        {
            X87Single rootSquare = (X87Single)1.0 / X87Single.Sqrt(lookX * lookX + lookY * lookY);
            x = lookX * rootSquare;
            y = rootSquare * lookY;
        }

        float delta = Igi2Pose.Acos(x.F);
        return y.Value < 0 ? -delta : delta;
    }

    /// <summary>Turns the head to level the gaze, within the aim limit.</summary>
    public void LevelSight()
    {
        double tilt = LevelSightDelta();
        float limit = MaxAimDelta;

        _channels[1] = tilt >= -limit
            ? ((X87Single)(tilt > limit ? limit : tilt) * (X87Single)InverseOfPi).F
            : ((X87Single)(-limit) * (X87Single)InverseOfPi).F;
    }

    /// <summary>
    /// Sets the aim and rotation limits.
    /// </summary>
    public void SetTurnLimits(float aim, float rotation)
    {
        MaxAimDelta = aim;
        MaxRotationDelta = rotation;
    }

    /// <summary>
    /// Faster turn limits while flag 4 is set, slower ones otherwise.
    /// </summary>
    public void SelectTurnSpeed()
    {
        if ((Flags & 4) != 0)
        {
            SetTurnLimits(0.41887903f, PatrolTurn);
        }
        else
        {
            SetTurnLimits(PatrolTurn, 0.10471976f);
        }
    }

    /// <summary>
    /// Makes the soldier walk.
    /// </summary>
    public void MakeWalk() => SetChannel(0, Soldier.IsWalk ? 0f : 1f);

    /// <summary>
    /// Makes the soldier run.
    /// </summary>
    public void MakeRun() => SetChannel(0, Soldier.IsWalk ? 1f : 0f);

    /// <summary>
    /// Steps towards a destination. While facing a target, the step is forward, sideways or
    /// backwards depending on where the destination lies against the target direction; a change
    /// between the two axes waits for the direction timer.
    /// </summary>
    public void PointTowards(Vector3d destination)
    {
        Vector3d here = Soldier.Position;

        // Outside the tense state, with flag 8, or without a last target, the soldier always walks
        // forward.
        if ((Flags & 4) == 0 || (Flags & 8) != 0 || LastTargetPosition == default)
        {
            PointForward(destination);
            return;
        }

        double fromX = LastTargetPosition.X - here.X;
        double fromY = LastTargetPosition.Y - here.Y;

        float towardX = (float)(destination.X - here.X);
        float towardY = (float)(destination.Y - here.Y);

        double gazeLength = Math.Sqrt(fromX * fromX + fromY * fromY);
        if (gazeLength == 0)
        {
            PointForward(destination);
            return;
        }

        float gazeX = (float)(1.0 / gazeLength * fromX);
        float gazeY = (float)((float)fromY * (1.0 / gazeLength));
        double gazeZ = 1.0 / gazeLength * 0.0;

        double toTarget = Math.Sqrt((double)(towardX * towardX + towardY * towardY));
        if (toTarget == 0)
        {
            PointForward(destination);
            return;
        }

        float pathX = (float)(towardX * (1.0 / toTarget));
        float pathY = (float)(towardY * (1.0 / toTarget));

        double correlation = gazeZ * (1.0 / toTarget * 0.0) + pathY * gazeY + pathX * gazeX;

        // A correlation above 0.7 walks forward, below −0.7 walks backwards while a target is in
        // view; between them the cross product picks left or right.
        int direction = correlation > 0.699999988079071
            ? 1
            : correlation >= -0.699999988079071
                ? pathX * gazeY - pathY * gazeX <= 0 ? 2 : 3
                : GetTarget(true) is not null ? 4 : 1;

        int current = LastMovementDirection;
        // A change of axis, between forward/backwards and sideways, waits for the 30-tick
        // direction timer.
        bool sameAxis = direction is 1 or 4 ? current is 1 or 4 : current is 2 or 3;
        if (sameAxis || DirectionChangeTimer == 0)
        {
            current = direction;
        }

        switch (current)
        {
            case 2:
                PointLeft(destination);
                break;
            case 3:
                PointRight(destination);
                break;
            case 4:
                PointBackward(destination);
                break;
            default:
                PointForward(destination);
                break;
        }

        if (DirectionChangeTimer == 0)
        {
            DirectionChangeTimer = 30;
        }
    }

    private void PointForward(Vector3d destination)
    {
        if (Soldier.Locomotion.CurrentState is >= 4 and <= 7)
        {
            _channels[4] = 1f;
        }

        if (IsDestinationReached(destination))
        {
            return;
        }

        (float towardX, float towardY) = LocalOffset(destination);

        double gamma = SignedTurn(towardX, towardY);
        float tilt = LevelSightDelta();

        // Outside 10 degrees the step is held back and the animation slowed to a fifth while the
        // body turns.
        if (Math.Abs(gamma) <= FacingAhead)
        {
            _channels[4] = 1f;
        }
        else
        {
            Soldier.ScaleAnimationTimeStep(2 / 10f);
        }

        Steer(gamma, tilt, 1);
    }

    private void PointLeft(Vector3d destination)
    {
        _channels[2] = 1f;

        if (IsDestinationReached(destination))
        {
            return;
        }

        (float across, float down) = LocalOffset(destination);
        double gamma = SignedTurn(down, -(double)across);
        float tilt = LevelSightDelta();

        if (Math.Abs(gamma) <= FacingAhead)
        {
            // A roll fires once the destination lies within 2 degrees and 10240 to 12288 units to
            // the side, with a target in view; it then blocks further rolls for 300 ticks.
            if (Math.Abs(gamma) < RollWindow && GetTarget(true) is not null && across > -12288f && across < -10240f
                && RollDisallowedTimer == 0)
            {
                RollDisallowedTimer = 300;
                _channels[36] = 1f;
            }
        }
        else
        {
            _channels[2] = 0f;
        }

        Steer(gamma, tilt, 2);
    }

    private void PointRight(Vector3d destination)
    {
        _channels[3] = 1f;

        if (IsDestinationReached(destination))
        {
            return;
        }

        (float across, float down) = LocalOffset(destination);
        double gamma = SignedTurn(-(double)down, across);
        float tilt = LevelSightDelta();

        if (Math.Abs(gamma) <= FacingAhead)
        {
            if (Math.Abs(gamma) < RollWindow && GetTarget(true) is not null && across > 10240f && across < 12288f
                && RollDisallowedTimer == 0)
            {
                RollDisallowedTimer = 300;
                _channels[37] = 1f;
            }
        }
        else
        {
            _channels[3] = 0f;
        }

        Steer(gamma, tilt, 3);
    }

    private void PointBackward(Vector3d destination)
    {
        _channels[5] = 1f;

        if (IsDestinationReached(destination))
        {
            return;
        }

        (float across, float down) = LocalOffset(destination);
        double gamma = SignedTurn(-(double)across, -(double)down);
        float tilt = LevelSightDelta();

        if (Math.Abs(gamma) > FacingAhead)
        {
            _channels[5] = 0f;
        }

        Steer(gamma, tilt, 4);
    }

    /// <summary>
    /// The destination in the body's frame: the run along the body's first axis and the run along
    /// its second.
    /// </summary>
    private (float Across, float Forward) LocalOffset(Vector3d destination)
    {
        Vector3d position = Soldier.Position;
        float[] orientation = Soldier.OrientationRows;

        X87Single x = (X87Single)destination.X - (X87Single)position.X;
        X87Single y = (X87Single)destination.Y - (X87Single)position.Y;
        X87Single z = (X87Single)destination.Z - (X87Single)position.Z;

        float across = (z * (X87Single)orientation[6] + y * (X87Single)orientation[3] + x * (X87Single)orientation[0]).F;
        float forward = (z * (X87Single)orientation[7] + y * (X87Single)orientation[4] + x * (X87Single)orientation[1]).F;

        return (across, forward);
    }

    /// <summary>
    /// How far a direction turns from straight ahead, signed. A zero denominator gives no turn.
    /// </summary>
    private static double SignedTurn(double numerator, double denominator)
    {
        if (denominator == 0)
        {
            return 0;
        }

        // The arctangent of the ratio only covers ±π/2; a negative denominator moves the result to
        // the far half-turn.
        float turn = (float)Math.Atan2(numerator / denominator, 1.0);

        if (denominator < 0)
        {
            turn = numerator <= 0 ? turn - (float)Math.PI : turn + (float)Math.PI;
        }

        return turn;
    }

    /// <summary>
    /// Writes the body and head turns, clamped to the two limits.
    /// </summary>
    private void Steer(double gamma, double tilt, int direction)
    {
        float aim = MaxAimDelta;
        float rotation = MaxRotationDelta;

        double pitch = tilt >= -aim ? (tilt > aim ? aim : tilt) : -aim;
        float yaw = gamma >= -rotation ? (gamma > rotation ? rotation : (float)gamma) : -rotation;

        LastMovementDirection = direction;
        // Turns go to the channels as fractions of π: 0.2094 rad writes 0.0667.
        _channels[0] = ((X87Single)yaw * (X87Single)InverseOfPi).F;
        _channels[1] = ((X87Single)pitch * (X87Single)InverseOfPi).F;
    }

    /// <summary>
    /// Turns body and head towards a point, from the view position or, on a stationary gun, the
    /// seat. Returns whether the turn is within the tolerance; otherwise channel 9 is set.
    /// </summary>
    public bool FacePosition(Vector3d target, float tolerance, bool level)
    {
        Vector3d position;
        if (IsTop(Igi2AiContent.CombatStationaryGunInit) && Soldier.SeatView is { } seat)
        {
            position = seat.Position;
        }
        else
        {
            position = View.ViewPosition;
        }

        if (level)
        {
            target = new Vector3d(target.X, target.Y, position.Z);
        }

        float[] matrix = View.ViewOrientation;

        double x = target.X - position.X;
        double y = target.Y - position.Y;
        double z = target.Z - position.Z;

        double alongRow0 = matrix[3] * y + matrix[0] * x + matrix[6] * z;
        double alongRow1 = matrix[4] * y + matrix[7] * z + matrix[1] * x;
        double alongRow2 = matrix[5] * y + matrix[8] * z + matrix[2] * x;

        float turn = (float)-Igi2Pose.CalcGamma(alongRow0, alongRow1);
        float yaw = turn;

        double pitch;
        // Past a quarter turn, the pitch is taken from the view's own axis and folded back into
        // ±π/2.
        if (Math.Abs(turn) <= 1.5707963705062866)
        {
            pitch = Igi2Pose.CalcAlpha(alongRow1, alongRow2);
        }
        else
        {
            _ = matrix[0];
            _ = matrix[2];
            _ = matrix[1];
            double sideways = (matrix[5] + matrix[3]) * 0 + matrix[4];
            double up = (matrix[8] + matrix[6]) * 0 + matrix[7];

            pitch = -Igi2Pose.CalcAlpha(sideways, up);
            if (Math.Abs(pitch) > 1.5707963705062866)
            {
                pitch = pitch >= 0 ? 3.1415927410125732 - pitch : -3.1415927410125732 - pitch;
            }
        }

        float aim = MaxAimDelta;
        float rotation = MaxRotationDelta;

        pitch = pitch >= -aim ? (pitch > aim ? aim : pitch) : -aim;
        yaw = yaw >= -rotation ? (yaw > rotation ? rotation : yaw) : -rotation;

        _channels[0] = ((X87Single)yaw * (X87Single)InverseOfPi).F;
        _channels[1] = ((X87Single)pitch * (X87Single)InverseOfPi).F;

        // The tolerance tests the unclamped turn, so a wide turn fails even though only the
        // clamped part is written.
        if (Math.Abs(turn) <= tolerance)
        {
            return true;
        }

        SetChannel(9, 1f);
        return false;
    }

    /// <summary>
    /// Selects the turn speed, then faces the point.
    /// </summary>
    public bool FacePositionSelectSpeed(Vector3d target, float tolerance, bool level)
    {
        SelectTurnSpeed();
        return FacePosition(target, tolerance, level);
    }

    /// <summary>
    /// Faces the last target position, when there is one.
    /// </summary>
    public void FaceTarget()
    {
        if (LastTargetPosition != default)
        {
            SelectTurnSpeed();
            FacePosition(LastTargetPosition, 0.08726647f, true);
        }
    }

    /// <summary>Moves to a node at the patrol turn speed.</summary>
    public bool PatrolMoveToNode(int node)
    {
        SetTurnLimits(PatrolTurn, PatrolTurn);
        return MoveToNode(node);
    }

    /// <summary>Moves to a node at the attack turn speed.</summary>
    public bool AttackMoveToNode(int node)
    {
        SetTurnLimits(AttackTurn, AttackTurn);
        return MoveToNode(node);
    }

    /// <summary>
    /// Walks towards a node: follows the cached path while it still matches, else searches a new
    /// route from the nearer node of the current crossing and builds the movement queue. Returns
    /// whether the node is reached.
    /// </summary>
    public bool MoveToNode(int node)
    {
        if (Graph is not { } graph)
        {
            return true;
        }

        if (node == CurrentNode)
        {
            // Standing on the target node only counts once the body is also within the arrival box
            // of its position.
            if (graph.NodeAt(node) is { } atIt && IsDestinationReached(atIt.Position))
            {
                return Arrive();
            }

            // Squad type 2 (civilians, as ReviewEnemies reads it) counts as arrived at its current
            // node without standing on its position.
            if (Squad?.SquadType == 2)
            {
                return true;
            }
        }

        if (PathSearch.GraphId == graph.Id && PathSearch.SourceNodeId == CurrentStartNode
            && PathSearch.DestNodeId == node && PathSearch.CurrentPath.Count > 0)
        {
            // A cached route is kept only when graph, start node and destination all still match;
            // it counts as reached only once MoveAlong reports an empty queue (2).
            return MoveAlong() == 2 && Arrive();
        }

        int source = CurrentNode;
        if (LegalNodes.Created)
        {
            Vector3d first = graph.NodeAt(LegalNodes.First)?.Position ?? default;
            Vector3d second = graph.NodeAt(LegalNodes.Second)?.Position ?? default;
            Vector3d to = graph.NodeAt(node)?.Position ?? default;

            float firstX = (float)(first.X - to.X);
            float firstY = (float)(first.Y - to.Y);
            float secondX = (float)(second.X - to.X);
            float secondY = (float)(second.Y - to.Y);
            float secondZ = (float)(second.Z - to.Z);

            double secondReach = Math.Sqrt((double)secondX * secondX + (double)secondY * secondY + (double)secondZ * secondZ);
            double firstReach = Math.Sqrt((double)firstX * firstX + (double)firstY * firstY + (first.Z - to.Z) * (first.Z - to.Z));

            // On a crossing, the route starts from whichever crossing node is nearer the
            // destination, so the soldier does not turn back to the node behind him.
            source = secondReach <= firstReach ? LegalNodes.Second : LegalNodes.First;
        }

        // When no crossing is set, or the nearer end already is the destination, the search falls
        // back to the current node.
        if (!LegalNodes.Created || source == node)
        {
            source = CurrentNode;

            if (node == CurrentNode)
            {
                return Arrive();
            }
        }

        PathSearch.Clear();
        // A route search that fails kills the soldier outright rather than leaving him stuck off
        // the graph.
        if (!PathSearch.CreatePath(graph, source, node, uint.MaxValue))
        {
            Soldier.KillOutright();
            return false;
        }

        // The cover held on the node being left is unlocked before walking away.
        graph.UnlockCover(CurrentNode);

        CurrentStartNode = source;
        DestinationNode = node;

        BuildMovementQueue(graph);

        // When the second step is already the far end of the current crossing, the first step
        // would send the soldier back over ground he is crossing, so it is dropped.
        if (LegalNodes.Created && _movementQueue.Count > 1 && (_movementQueue[1].NodeId == LegalNodes.First ||
                                                             _movementQueue[1].NodeId == LegalNodes.Second))
        {
            // The route runs through the crossing the soldier is already on: skip its first node.
            Graph.AddWeight(_movementQueue[0].NodeId, -20480f);
            _movementQueue.RemoveAt(0);
        }

        if (_movementQueue.Count > 0)
        {
            PointTowards(_movementQueue[0].Position);
        }

        return false;
    }

    /// <summary>
    /// The path is released and the destination reset to where the soldier stands.
    /// </summary>
    private bool Arrive()
    {
        PathSearch.Clear();
        DestinationNode = CurrentNode;
        ClearMovementQueue();
        return true;
    }

    /// <summary>
    /// Turns the searched path into the movement queue, each entry taking a node weight. At a
    /// door edge the step before it becomes a door walk, and the leader of team A, in a squad in
    /// state 3, 7 or 8, first throws a flashbang through the door.
    /// </summary>
    private void BuildMovementQueue(Igi2AiGraph graph)
    {
        Igi2AiSquad? squad = default;
        ClearMovementQueue();
        ReleaseDoor();

        List<int> nodes = [..PathSearch.CurrentPath.Select(static node => node.NodeId)];

        if (nodes.Count == 0)
        {
            return;
        }

        Igi2AiGraphNode? previousNode = graph.NodeAt(nodes[0]);
        // The first node of the path is the node the route starts from; it still gets a step so
        // the walk lines up on it first.
        Igi2AiMovementItem previousItem = AddStep(graph, nodes[0], previousNode);

        for (int index = 1; index < nodes.Count; index++)
        {
            Igi2AiGraphNode? node = graph.NodeAt(nodes[index]);

            // Criteria bit 2 on both ends of an edge marks a door; the step before it becomes a
            // door walk (action 1) that opens the door before passing.
            if (previousNode is not null && node is not null &&
                (previousNode.Criteria & node.Criteria & 2) != 0)
            {
                previousItem.Action = 1;

                // Only AI types 1, 3 and 5, in a squad in state 3, 7 or 8, can lead a flashbang
                // entry; the squad is looked up only then.
                bool leads = AiType is 1 or 3 or 5;
                if (leads)
                {
                    squad = Squad;
                    leads = squad is { State: 3 or 7 or 8 };
                }

                // Only team A's leader throws, and only when the node behind the door belongs to a
                // sector.
                if (leads && ReferenceEquals(squad!.Teams[0].Leader, this) && node.Sector is not null)
                {
                    Vector3d at = previousItem.Position;

                    var flashbang = new Igi2AiMovementItem
                    {
                        NodeId = nodes[index - 1], Action = 4, Position = node.Position,
                    };
                    // The flashbang item and the door entry item each take their own 20480 on the
                    // door's near node, and each gives it back when it leaves the queue.
                    graph.AddWeight(flashbang.NodeId, 20480f);
                    _movementQueue.Add(flashbang);

                    float bearingX = (float)(flashbang.Position.X - at.X);
                    double bearingY = flashbang.Position.Y - at.Y;
                    double bearingZ = flashbang.Position.Z - at.Z;
                    double reach = Math.Sqrt((double)bearingX * bearingX + bearingY * bearingY + bearingZ * bearingZ);

                    // A zero distance would divide by zero, so the throw point then stays on the
                    // far node.
                    if (reach != 0)
                    {
                        // The throw point is pushed 6144 units past the far node along the line
                        // from the near step, and lifted 2048 units. For example, a far node 12288
                        // units straight ahead gets a throw point at 18432 units out and 2048 up.
                        float offsetY = (float)(6144.0 / reach * bearingY);
                        float offsetZ = (float)(6144.0 / reach * (float)bearingZ);

                        flashbang.Position = new Vector3d(
                            bearingX * (6144.0 / reach) + flashbang.Position.X,
                            offsetY + flashbang.Position.Y,
                            offsetZ + flashbang.Position.Z + 2048.0);
                    }

                    // After the throw, a second door walk is queued on the same near node so the
                    // door is opened again before the soldier passes.
                    var entry = new Igi2AiMovementItem
                    {
                        Action = 1, NodeId = nodes[index - 1], Position = node.Position,
                    };
                    graph.AddWeight(entry.NodeId, 20480f);
                    _movementQueue.Add(entry);
                }
            }

            previousItem = AddStep(graph, nodes[index], node);
            previousNode = node;
        }
    }

    /// <summary>Appends one plain walk item, crediting its node a weight reference.</summary>
    private Igi2AiMovementItem AddStep(Igi2AiGraph graph, int node, Igi2AiGraphNode? at)
    {
        Vector3d position = at?.Position ?? default;
        var item = new Igi2AiMovementItem { NodeId = node, Position = position };

        // Every plain step takes one weight reference here; ClearMovementQueue and MoveAlong give
        // it back.
        graph.AddWeight(node, 20480f);
        _movementQueue.Add(item);
        return item;
    }

    /// <summary>
    /// Walks the head of the movement queue: 2 when the queue is empty, 1 while on the way, 0 when
    /// the head is reached and taken off.
    /// </summary>
    private int MoveAlong()
    {
        if (_movementQueue.Count == 0)
        {
            return 2;
        }

        // Nothing is walked until the body's blend is finished, so steps never start mid-blend.
        if (!Soldier.IsBlendFinished)
        {
            return 1;
        }

        Igi2AiMovementItem head = _movementQueue[0];

        switch (head.Action)
        {
            case 1:
                {
                if (!IsDestinationReached(head.Position))
                {
                    PointTowards(head.Position);
                    return 1;
                }

                // A door walk first goes to the step, then waits on the door; a null from
                // OpenDoorOnWay falls through to the plain arrival below.
                if (OpenDoorOnWay(head) is { } message)
                {
                    return message;
                }

                break;
                }
            case 2:
            case 3:
                {
                // Kinds 2 and 3 hold channel 26 until the body enters locomotion state 84, then
                // wait for it to leave that state before popping to the next step's position.
                if (!head.IsStarted)
                {
                    _channels[26] = 1f;
                    if (Soldier.Locomotion.CurrentState == 84)
                    {
                        head.IsStarted = true;
                    }

                    return 1;
                }

                if (Soldier.Locomotion.CurrentState == 84)
                {
                    _channels[26] = 1f;
                    return 1;
                }

                // With no next step, the pop goes to the default position.
                Vector3d next = _movementQueue.Count > 1 ? _movementQueue[1].Position : default;
                Soldier.PopPosition(next);
                head.Position = next;
                break;
                }
            case 4:
                {
                // Without a flashbang the throw step acts as a plain step.
                if (Soldier.Weapon.Inventory?.FindWeapon("WEAPON_ID_FLASHBANG") is not { } flashbang)
                {
                    break;
                }

                // The throw waits until the body faces the throw point within 5 degrees.
                if (!FacePosition(head.Position, 0.08726647f, true))
                {
                    return 1;
                }

                _channels[32] = 1f;
                GrenadeWeaponTypeId = flashbang.WeaponType.Id;
                LastTargetPosition = head.Position;

                // State 12 is read as the throw under way; the step then switches to kind 5 to
                // wait it out.
                if (Soldier.Locomotion.CurrentState == 12)
                {
                    head.Action = 5;
                }

                return 1;
                }
            case 5:
                {
                LastTargetPosition = head.Position;

                // Once state 12 is left, the step turns into a plain step at the soldier's feet,
                // and the grenade type is set back from the flashbang.
                if (Soldier.Locomotion.CurrentState != 12)
                {
                    head.Position = Soldier.Position;
                    if (Soldier.Weapon.Inventory?.FindWeapon("WEAPON_ID_GRENADE") is { } grenade)
                    {
                        GrenadeWeaponTypeId = grenade.WeaponType.Id;
                    }

                    break;
                }

                // While the throw runs, the nearest door is held open for 300 ticks and the
                // squad's rush timer set to 150.
                if (World.DoorNearest(head.Position) is Igi2DoorTask door)
                {
                    door.HoldOpen(300);
                }

                if (Squad is { } rushSquad)
                {
                    rushSquad.RushTimer = 150;
                }

                return 1;
                }
        }

        PointTowards(head.Position);
        if (!IsDestinationReached(head.Position))
        {
            return 1;
        }

        // PreviousNode changes only on a real move, so reaching a step on the node already stood
        // on keeps the last distinct node.
        if (CurrentNode != head.NodeId)
        {
            PreviousNode = CurrentNode;
        }

        SetCurrentNode(head.NodeId);
        // The reached step gives back the weight it took on entry; the current node's own weight
        // comes from SetCurrentNode just above.
        Graph?.AddWeight(head.NodeId, -20480f);
        _movementQueue.RemoveAt(0);

        (int first, int second, _) = LegalNodes;
        // Reaching a step ends the crossing; SetLegalNodes then opens the next one, from the new
        // node to the new head of the queue.
        LegalNodes = (first, second, false);

        SetLegalNodes();

        // The door belongs to the step just finished, so it is forgotten and the next door step
        // looks up its own.
        ReleaseDoor();
        return 0;
    }

    /// <summary>
    /// Opens the door nearest the walk's next step according to its use state; returns 1 while the
    /// soldier waits on the door, null to walk on.
    /// </summary>
    private int? OpenDoorOnWay(Igi2AiMovementItem head)
    {
        // The door is looked up once per step and kept until ReleaseDoor, so the soldier keeps
        // waiting on the same door.
        if (!IsDoorTriggered)
        {
            Door = World.DoorNearest(head.Position);
            IsDoorTriggered = true;
        }

        if (Door is not IAiDoor aiDoor)
        {
            return null;
        }

        Igi2DoorTask? door = aiDoor as Igi2DoorTask;
        int useState = aiDoor.UseState;

        // A door that stops on collision and is held open but not in use state 0 reports the
        // nearest player within 12288 units as a gunshot-like event at the next step.
        if (door is not null && door.StopOnCollision && door.HoldTimer != 0 && useState != 0)
        {
            if (_movementQueue.Count > 1
                && World.Players.Nearest(p =>
                {
                    float d = Igi2AiMath.Distance(p.Position, Soldier.Position);
                    return d < 12288f ? d : null;
                }) is { } player)
            {
                var walking = new Igi2AiEvent(
                    39,
                    player.Team,
                    0,
                    614400f,
                    _movementQueue[1].Position,
                    default,
                    player,
                    null,
                    null);
                Receive(in walking);
            }
        }
        else if (Detection.Enemies.FirstOrDefault() is { IsCreatedByGunShot: true })
        {
            Detection.Clear();
        }

        // Use state 0 lets the soldier walk on and holds the door for 300 ticks; states 1 and 3
        // ask the door to open; state 2 only waits; both wait facing the step within 2 degrees.
        switch (useState)
        {
            case 0:
                door?.HoldOpen(300);
                return null;
            case 1:
            case 3:
                aiDoor.OpenForSoldier();
                FacePositionSelectSpeed(head.Position, 0.034906585f, true);
                return 1;
            case 2:
                FacePositionSelectSpeed(head.Position, 0.034906585f, true);
                return 1;
            default:
                return null;
        }
    }

    /// <summary>
    /// Sets the crossing between the current node and the head of the queue, unless one is set.
    /// </summary>
    public void SetLegalNodes()
    {
        if (LegalNodes.Created)
        {
            return;
        }

        // A crossing needs two different nodes; without a distinct queue head, the pair is kept
        // but marked unset.
        if (_movementQueue.Count > 0 && _movementQueue[0].NodeId != CurrentNode)
        {
            LegalNodes = (CurrentNode, _movementQueue[0].NodeId, true);
        }
        else
        {
            LegalNodes = (CurrentNode, LegalNodes.Second, false);
        }
    }

    /// <summary>
    /// Settles the agent on the node nearest the given position as its current, start and
    /// destination node.
    /// </summary>
    public void UpdateNodeFromPosition(Vector3d position)
    {
        if (Graph?.Nearest(position, true) is { } node)
        {
            SetCurrentNode(node.Id);
            CurrentStartNode = node.Id;
            DestinationNode = node.Id;
        }
    }

    /// <summary>
    /// Drops the path, resets the destination to where the soldier stands and clears the queue.
    /// </summary>
    public void ClearMovementData()
    {
        PathSearch.Clear();
        DestinationNode = CurrentNode;
        ClearMovementQueue();
    }

    /// <summary>
    /// Which roll directions stay on the current node: 12288 units out to either side. 3 when
    /// both clear, 2 or 1 when one does, 0 when none.
    /// </summary>
    public int ValidateRollDirection()
    {
        if (Graph?.NodeAt(CurrentNode) is not { } node)
        {
            return 0;
        }

        float[] matrix = Soldier.OrientationRows;
        Vector3d position = Soldier.Position;

        // The roll points lie 12288 units along the body's first axis, out to either side.
        double offsetX = (matrix[1] + matrix[2]) * 0.0 - matrix[0] * 12288.0;
        double offsetY = (matrix[4] + matrix[5]) * 0.0 - matrix[3] * 12288.0;
        double offsetZ = (matrix[7] + matrix[8]) * 0.0 - matrix[6] * 12288.0;

        var left = new Vector3d(offsetX + position.X, offsetY + position.Y, offsetZ + position.Z);
        var right = new Vector3d(position.X - offsetX, position.Y - offsetY, offsetZ + position.Z);

        int directions = 3;
        if (!Igi2AiGraph.IsPositionOnNode(left, node, 0, false))
        {
            // A failing left point leaves 2; a failing right clears bit 2, so 1 or 0 remain.
            directions = 2;
        }

        if (!Igi2AiGraph.IsPositionOnNode(right, node, 0, false))
        {
            directions &= ~2;
        }

        return directions;
    }

    public void WriteState(StateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);

        writer.Int(Flags);
        // The inverted started flag is written but never used on reading.
        writer.Bool(!HasStarted);
        writer.Int(IgnoreVisibilityFactorTimer);

        writer.Int(CurrentNode);
        writer.Int(CurrentStartNode);
        writer.Int(DestinationNode);
        writer.Int(LegalNodes.First);
        writer.Int(LegalNodes.Second);
        writer.Int(LegalNodes.Created ? 1 : 0);

        writer.Int(Patrols.Count);
        // Eight patrol slots are always written, with −1 ids in empty ones, so the record length
        // is fixed.
        for (int patrol = 0; patrol < SavedPatrols; patrol++)
        {
            Igi2PatrolControl? control = patrol < Patrols.Count ? Patrols.Items[patrol] : null;
            writer.Int(control?.Current?.Id ?? -1);
            writer.Int(control?.LastEnd?.Id ?? -1);
            writer.Int(control?.Path?.Id ?? -1);
        }
    }

    public void ReadState(StateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        if (IsDetection)
        {
            Detection.Clear();
        }

        Events.Clear();
        Actions.Clear(this);

        Flags = reader.Int();
        reader.Bool();
        IgnoreVisibilityFactorTimer = reader.Int();

        int currentNode = reader.Int();
        CurrentStartNode = reader.Int();

        int destination = reader.Int();
        int firstNode = reader.Int();
        int secondNode = reader.Int();

        LegalNodes = (firstNode, secondNode, reader.Int() != 0);

        int savedPatrols = reader.Int();
        var patrolIds = new (int Current, int End, int Path)[SavedPatrols];
        for (int slot = 0; slot < SavedPatrols; slot++)
        {
            patrolIds[slot] = (reader.Int(), reader.Int(), reader.Int());
        }

        // The current node goes through SetCurrentNode so the graph weight moves with it.
        SetCurrentNode(currentNode);
        HasStarted = true;

        // The first eleven content channels are cleared so no move from before the load carries
        // over.
        for (int channel = 0; channel < 11; channel++)
        {
            SetChannel(channel, 0);
        }

        UseIdleView();

        PathSearch.Clear();
        DestinationNode = CurrentNode;
        ClearMovementQueue();

        Patrols.Clear();
        // Up to seven patrols are restored even though eight slots are saved.
        for (int saved = 0; saved < Math.Min(savedPatrols, 7); saved++)
        {
            var control = new Igi2PatrolControl();
            if (World.PatrolPath(patrolIds[saved].Path) is { } path)
            {
                control.Restore(path, patrolIds[saved].Current, patrolIds[saved].End);
            }

            Patrols.Push(control);
        }

        // A walk is resumed only with a patrol, a node and a saved destination.
        if (savedPatrols > 0 && CurrentNode != -1 && destination != -1)
        {
            Resume(destination);
        }
    }

    /// <summary>
    /// Puts the top patrol back on the stack and walks on towards the restored destination.
    /// </summary>
    private void Resume(int destination)
    {
        Igi2PatrolControl? control = Patrols.Top;
        if (control?.Path is not { } path)
        {
            return;
        }

        var context = new Igi2AiContent.PatrolContext
        {
            PatrolPathId = path.Id,
            StartIndex = Math.Max(0, path.IndexOfCommand(control.Current)),
        };

        Igi2AiActionItem item = Actions.Take();
        if (Actions.TakeContext())
        {
            item.Context = context;
        }

        item.Flags = 0;
        item.Delay = 0;
        // The resumed patrol takes event 28's rank.
        item.Priority = Events.RankOf(28);
        item.Init = Igi2AiContent.PatrolInit;
        item.Run = Igi2AiContent.PatrolRun;
        item.Delete = Igi2AiContent.PatrolDelete;
        item.SquadOrder = 0;

        AddAction(item);

        if (Graph is { } graph && PathSearch.CreatePath(graph, CurrentNode, destination, uint.MaxValue))
        {
            DestinationNode = destination;
            CurrentStartNode = CurrentNode;

            BuildMovementQueue(graph);

            if (_movementQueue.Count > 0)
            {
                // As on a fresh route, the head of the queue is the node already stood on, so it
                // is dropped with its weight returned.
                graph.AddWeight(_movementQueue[0].NodeId, -20480f);
                _movementQueue.RemoveAt(0);
            }
        }
    }

    /// <summary>
    /// The direction the soldier faced when the level loaded.
    /// </summary>
    public Vector3f OriginalViewDirection { get; set; }

    /// <summary>
    /// While above zero, the detection ignores the visibility factor.
    /// </summary>
    public int IgnoreVisibilityFactorTimer { get; set; }

    public int EvasiveActionTimer { get; set; }
    public int SoundTimer { get; set; }
    public int TargetPosUpdateTimer { get; set; }
    public int MemberTimer { get; set; }

    /// <summary>
    /// The delay before the movement direction may change axis, 30 ticks once set.
    /// </summary>
    public int DirectionChangeTimer { get; set; }

    public int RollDisallowedTimer { get; set; }

    public bool IsDetectionSoundPlayed { get; set; }

    public bool IsAlarmed { get; set; }

    public bool IsStandActionStarted { get; set; }

    /// <summary>Whether the door on the walk has been looked up.</summary>
    public bool IsDoorTriggered { get; set; }

    /// <summary>The door the walk is waiting on.</summary>
    public object? Door { get; set; }

    public Vector3d AimPosition { get; set; }

    /// <summary>The current target position.</summary>
    public Vector3d TargetPosition { get; set; }

    /// <summary>The last known target position.</summary>
    public Vector3d LastTargetPosition { get; set; }

    /// <summary>
    /// Whether the soldier has a grenade to throw at his target.
    /// </summary>
    public bool HasGrenade { get; set; }

    /// <summary>
    /// Whether the soldier may fire.
    /// </summary>
    public bool IsAllowedToFire { get; set; }

    /// <summary>
    /// The delay before the next shot.
    /// </summary>
    public int FireDelayTimer { get; set; }

    public int ShotsBeforeDelay { get; set; }

    /// <summary>The sector the body is standing in, read off its nodes each tick.</summary>
    public object? CurrentSector { get; set; }

    /// <summary>
    /// Whether the soldier's crossing joins two different sectors.
    /// </summary>
    public bool IsBetweenSectors { get; set; }

    /// <summary>The lines still waiting for the sound timer to run out.</summary>
    public IReadOnlyList<string> SoundQueue => _soundQueue;

    /// <summary>
    /// The idle sweep of the view cone. While the timer runs or the sweep is off, tilt and pan
    /// return to straight ahead by a degree per tick; otherwise they follow the sweep's factors
    /// through four steps, and after the last the timer restarts.
    /// </summary>
    public void UpdateIdleViewConeRotation()
    {
        static X87Single StepOneDegreeTowards(X87Single toward)
        {
            // A step of at most one degree towards zero: anything closer is taken at once, so
            // values settle exactly.
            if (!(toward.Value >= -0.01745329238474369))
            {
                return (X87Single)(-OneDegree);
            }

            if (!(toward.Value > 0.01745329238474369))
            {
                return toward;
            }

            return (X87Single)OneDegree;
        }

        Igi2AiViewSweep sweep = ViewConeRotation;
        bool bypass = false;
        if (sweep.Timer != 0)
        {
            bypass = true;
            sweep.Timer--;
        }

        // While the timer runs or the sweep is off, tilt and pan return to straight ahead.
        if (!IsUseIdleViewConeRotation() || bypass)
        {
            sweep.Alpha = (StepOneDegreeTowards(-(X87Single)sweep.Alpha) + (X87Single)sweep.Alpha).F;

            X87Single invert = -(X87Single)sweep.Gamma;
            sweep.Gamma = invert.Value >= -0.01745329238474369
                ? (StepOneDegreeTowards(invert) + (X87Single)sweep.Gamma).F
                : ((X87Single)sweep.Gamma + (X87Single)(-OneDegree)).F;

            return;
        }

        int alpha = sweep.Index;
        bool rest = false;

        sweep.Alpha = (StepOneDegreeTowards((X87Single)sweep.AlphaFactor - (X87Single)sweep.Alpha) + (X87Single)sweep.Alpha).F;
        // The sweep's four steps move the factors by the sign tables: pan right, tilt down, pan
        // left, tilt up, a degree a tick.
        X87Single alphaFactor = (X87Single)SweepAlphaSign[alpha] * (X87Single)OneDegree + (X87Single)sweep.AlphaFactor;
        sweep.AlphaFactor = alphaFactor.F;

        // The tilt stops at ±10 degrees and the pan at ±45; a step ends only when its axis reaches
        // its stop.
        if (alphaFactor.Value > FacingAhead)
        {
            sweep.AlphaFactor = SweepTilt;
            rest = true;
        }
        else if (alphaFactor.Value < -FacingAhead)
        {
            sweep.AlphaFactor = -SweepTilt;
            rest = true;
        }

        sweep.Gamma = (StepOneDegreeTowards((X87Single)sweep.GammaFactor - (X87Single)sweep.Gamma) + (X87Single)sweep.Gamma).F;
        X87Single gammaFactor = (X87Single)SweepGammaSign[alpha] * (X87Single)OneDegree + (X87Single)sweep.GammaFactor;
        sweep.GammaFactor = gammaFactor.F;

        if (gammaFactor.Value > 0.7853981852531433)
        {
            sweep.GammaFactor = SweepTurn;
        }
        else if (gammaFactor.Value < -0.7853981852531433)
        {
            sweep.GammaFactor = -SweepTurn;
        }
        else if (!rest)
        {
            return;
        }

        // After the fourth step the sweep rests 150 ticks before starting over.
        if (alpha >= 3)
        {
            sweep.Timer = 150;
            sweep.Index = 0;
        }
        else
        {
            sweep.Index = alpha + 1;
        }
    }

    /// <summary>
    /// Whether the idle sweep runs: no move, a patrol or idle move, or a squad in state 6 - and
    /// nobody in sight and no aiming.
    /// </summary>
    public bool IsUseIdleViewConeRotation()
    {
        bool standing = Actions.Top is not { } top
            || top.Init == (Igi2AiActionCallback)Igi2AiContent.PatrolInit
            || top.Init == (Igi2AiActionCallback)Igi2AiContent.IdleInit
            || Squad?.State == 6;

        return standing && GetTarget(true) is null && (Soldier.Signal & Igi2SoldierSignal.Aim) == 0;
    }

    /// <summary>
    /// The sector the soldier stands in: that of both nodes of the crossing when one is set,
    /// none when they differ, else that of the current node.
    /// </summary>
    public void FindCurrentSectorFromNodes()
    {
        Igi2AiGraph? graph = Graph;
        if (graph is null)
        {
            return;
        }

        if (LegalNodes.Created)
        {
            object? first = graph.NodeAt(LegalNodes.First)?.Sector;
            object? second = graph.NodeAt(LegalNodes.Second)?.Sector;

            // A crossing within one sector keeps it; across two it leaves no sector and marks the
            // soldier as between sectors.
            if (ReferenceEquals(first, second))
            {
                CurrentSector = first;
            }
            else
            {
                CurrentSector = null;
                IsBetweenSectors = true;
                return;
            }
        }
        else
        {
            CurrentSector = graph.NodeAt(CurrentNode)?.Sector;
        }

        IsBetweenSectors = false;
    }

    void IIgi2SoldierMind.Say(Igi2HumanSoldier soldier, string sound) => Say(soldier, sound, false);

    /// <summary>
    /// Plays a line at the soldier's view position. While another line is playing, a queueable
    /// line waits in the sound queue (at most five); a dead soldier says nothing.
    /// </summary>
    public IIgi2SoundInstance? Say(Igi2HumanSoldier soldier, string sound, bool queueable)
    {
        ArgumentNullException.ThrowIfNull(soldier);

        // Any life state but 0 silences the soldier.
        if (soldier.LifeState != 0)
        {
            return null;
        }

        if (SoundTimer != 0)
        {
            // A queued line is kept only while there are fewer than five; others are dropped.
            if (queueable && _soundQueue.Count < 5)
            {
                _soundQueue.Add(sound);
            }

            return null;
        }

        IIgi2SoundInstance? instance = soldier.Surroundings.PlaySoundAt(sound, View.Position);
        if (instance is not null)
        {
            // A played line blocks the next for 60 ticks.
            SoundTimer = 60;
            return instance;
        }

        return null;
    }

    /// <summary>
    /// Plays the head of the sound queue once the sound timer has run out.
    /// </summary>
    public void MaintainSoundQueue()
    {
        if (_soundQueue.Count == 0 || SoundTimer != 0)
        {
            return;
        }

        string sound = _soundQueue[0];
        _soundQueue.RemoveAt(0);
        Say(Soldier, sound, false);
    }

    /// <summary>
    /// An active "WEAPON_ID_GRENADE" in the inventory becomes the grenade throw's weapon type.
    /// </summary>
    public void FindWeapons()
    {
        if (Soldier.Weapon.Inventory?.FindWeapon("WEAPON_ID_GRENADE") is { IsActive: true } grenade)
        {
            HasGrenade = true;
            GrenadeWeaponTypeId = grenade.WeaponType.Id;
        }
    }

    /// <summary>
    /// The grenade weapon id, when the soldier has a grenade.
    /// </summary>
    public string? GrenadeWeaponId => HasGrenade ? "WEAPON_ID_GRENADE" : null;

    /// <summary>The throw's end point: the last target position.</summary>
    public Vector3d? GrenadeTargetPosition => HasGrenade ? LastTargetPosition : null;

    Vector3d? IIgi2SoldierMind.TargetPosition => GetTargetPosition(out _);
    public Vector3d FirePosition => View.ViewPosition;
    public IReadOnlyList<float> FireOrientation => View.ViewOrientation;
    public Vector3d AimTarget => TargetPosition;
    public float HeadTurn => ViewConeRotation.Gamma;

    /// <summary>Forgets the door the walk was waiting on.</summary>
    public void ReleaseDoor()
    {
        if (IsDoorTriggered)
        {
            Door = null;
            IsDoorTriggered = false;
        }
    }

    /// <summary>
    /// Releases the soldier's activation entries.
    /// </summary>
    public void ClearActivationEntries() => World.Activations.Release(this);

    public object? ActivationEntry { get; set; }
    public object? ControlActivationEntry { get; set; }

    /// <summary>The soldier's parity: the digit sum of the task id, mod 2.</summary>
    public int SoldierParity => DigitSum(Task.Id) % 2;

    /// <summary>The soldier's voice index: parity plus one.</summary>
    public int VoiceIndex => SoldierParity + 1;

    public Igi2WeaponTypeTask? ActiveWeaponType => Soldier.Weapon.Inventory?.Current?.WeaponType;
    public bool IsReadyToFire => Actions.Top is { } top
        && top.ChildRun == (Igi2AiChildCallback)Igi2AiContent.FireAtTargetPosition && FireDelayTimer == 0 && IsAllowedToFire;

    private static int DigitSum(int value)
    {
        int sum = 0;
        // Negative and zero ids have digit sum 0, so parity 0.
        for (int rest = value; rest > 0; rest /= 10)
        {
            sum += rest % 10;
        }

        return sum;
    }

    // -- Helpers the action callbacks share -------------------------------------------------------

    /// <summary>Whether the body is in a content state, by index.</summary>
    public bool IsState(int contentState)
        => Soldier.Locomotion.CurrentState == Igi2AiContent.SoldierState(contentState);

    /// <summary>Drives one content channel by its index.</summary>
    public void SetChannel(int contentChannel, float value)
        => _channels[Igi2AiContent.HumanChannel(contentChannel)] = value;

    /// <summary>Whether the top of the stack is the move with this init.</summary>
    public bool IsTop(Igi2AiActionCallback init)
    {
        Igi2AiActionItem? top = Actions.Top;
        return top is not null && top.Init == init;
    }

    public void ReceiveSquadOrder(Igi2AiSquadOrder order) => Igi2AiContent.ReceiveSquadOrder(this, order);

    /// <summary>The live enemies the detection list has in full view.</summary>
    public int VisibleTargetCount()
    {
        int count = 0;

        foreach (Igi2DetectionItem enemy in Detection.Enemies)
        {
            if (enemy.IsFullVisible && !(enemy.Target is IAiHuman { IsDead: true }))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// The nearest live enemy the detection list carries, full visibility or not.
    /// </summary>
    public IAiDetectable? NearestLiveEnemyListed()
    {
        Vector3d here = Soldier.Position;
        IAiDetectable? nearest = null;
        float found = 0f;

        foreach (Igi2DetectionItem enemy in Detection.Enemies)
        {
            if (enemy.Target is IAiHuman { IsDead: true })
            {
                continue;
            }

            Vector3d at = enemy.Target.DetectablePosition;
            double dx = here.X - at.X, dy = here.Y - at.Y, dz = here.Z - at.Z;
            double distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);

            if (nearest is null || distance < found)
            {
                found = (float)distance;
                nearest = enemy.Target;
            }
        }

        return nearest;
    }

    /// <summary>Whether any enemy on the list is still being identified.</summary>
    public bool IsIdentifyingTarget() => Detection.Enemies.Exists(static e => e.IsIdentifying);

    /// <summary>Whether the soldier stands on the cover node found.</summary>
    public bool IsOnCoverNode() => CoverSearch.State == Igi2AiCoverSearchState.NodeFound && CoverSearch.CoverNode == CurrentNode;

    /// <summary>Whether the soldier is walking to the cover node found.</summary>
    public bool IsOnTheWayToCoverNode() => CoverSearch.State == Igi2AiCoverSearchState.NodeFound && CoverSearch.CoverNode == DestinationNode;

    /// <summary>
    /// Whether the active weapon is of type 2.
    /// </summary>
    public bool IsShotgunSoldier() => ActiveWeaponType is { WeaponType: 2 };

    /// <summary>
    /// Whether the active weapon is a missile launcher.
    /// </summary>
    public bool IsRpgSoldier() => Soldier.Weapon.ActiveIsMissileLauncher;

    /// <summary>
    /// Whether the active weapon is of category 3 with sight display type 8.
    /// </summary>
    public bool HasSniperScope() => ActiveWeaponType is { WeaponCategory: 3, SightDisplayType: 8 };

    /// <summary>
    /// The loaded count of the active weapon. Zero without one.
    /// </summary>
    public int AmmoInWeapon() => Soldier.Weapon.Inventory?.Current?.Loaded(0) ?? 0;

    /// <summary>
    /// The active weapon's rounds per clip. Zero without one.
    /// </summary>
    public int RoundsPerClip()
        => Soldier.Weapon.Inventory is { Current: { } weapon } inventory
            ? weapon.WeaponType.AmmoInfo(0, inventory.Tables).RoundsPerClip
            : 0;

    /// <summary>
    /// Whether the loaded count is below the given percentage of a clip.
    /// </summary>
    public bool IsLessThanPercentageAmmoLeftInWeapon(float percentage)
        => AmmoInWeapon() < X87Single.ToInt32((X87Single)(double)RoundsPerClip() * (X87Single)percentage * (X87Single)0.009999999776482582);

    /// <summary>
    /// A delay from the distance to a position times the detection speed.
    /// </summary>
    public int DelayFromDetectionTimeDistanceFactor(Vector3d position)
        => X87Single.ToInt32((X87Single)Igi2AiMath.Distance(Soldier.Position, position) * (X87Single)2.441406286379788e-05 * (X87Single)Tweaks[2] * (X87Single)30.0);

    /// <summary>
    /// Walks the graph's links outward from a node in discovery order, queuing at most
    /// <paramref name="maxChecks"/> nodes, and stops at the first node the predicate accepts.
    /// </summary>
    public bool RecurseNodesFromNode(Igi2AiGraphNode start, int maxChecks, Func<Igi2AiGraphNode, bool> test)
    {
        ArgumentNullException.ThrowIfNull(start);
        ArgumentNullException.ThrowIfNull(test);

        Igi2AiGraph? graph = Graph;
        if (graph is null)
        {
            return false;
        }

        // Node ids beyond the visited set end the walk.
        bool[] visited = new bool[2048];
        var queue = new List<int>(1) { start.Id };
        visited[start.Id] = true;
        int checks = 0;

        for (int index = 0; index < queue.Count; index++)
        {
            Igi2AiGraphNode? node = graph.NodeAt(queue[index]);
            if (node is null)
            {
                return false;
            }

            if (test(node))
            {
                return true;
            }

            foreach (Igi2AiGraphLink link in node.Links)
            {
                // At most maxChecks nodes are queued; nodes already queued are still tested.
                if (checks >= maxChecks)
                {
                    break;
                }

                int other = link.Other(queue[index]);
                if (other >= visited.Length)
                {
                    return false;
                }

                if (!visited[other])
                {
                    queue.Add(other);
                    visited[other] = true;
                    checks++;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// One step of the cover search over the graph's cover list, two entries at most: a free
    /// cover node near enough that shields from the danger, or from the target, is taken.
    /// Returns true once a node is found or the search is not running.
    /// </summary>
    public bool HandleCoverSearch(Vector3d? danger)
    {
        IAiDetectable? target = GetTarget(true);
        Igi2AiCoverSearch search = CoverSearch;

        // The first call only starts the search; entries are checked from the next call on.
        if (search.State == 0)
        {
            search.CoverNode = -1;
            search.NodeToCheck = 0;
            search.State = Igi2AiCoverSearchState.FindNode;
            search.Distance = 0f;
            return false;
        }

        if (search.State != Igi2AiCoverSearchState.FindNode || Graph is not { } graph)
        {
            return true;
        }

        for (int attempt = 0; ; attempt++)
        {
            Igi2AiCoverItem? cover = search.NodeToCheck < graph.Cover.Count ? graph.Cover[search.NodeToCheck] : null;
            search.NodeToCheck++;

            if (cover is null)
            {
                search.State = Igi2AiCoverSearchState.Idle;
                return false;
            }

            // A taken cover ends this step without moving on, but the index has already gone past
            // it.
            if ((cover.Flags & 1) != 0)
            {
                return false;
            }

            if (graph.NodeAt(cover.NodeId) is not { } node)
            {
                search.State = Igi2AiCoverSearchState.Idle;
                return false;
            }

            Vector3d nodePosition = node.Position;
            Vector3d soldierPosition = Soldier.Position;

            float across = (float)(nodePosition.X - soldierPosition.X);
            float down = (float)(nodePosition.Y - soldierPosition.Y);
            double up = nodePosition.Z - soldierPosition.Z;

            float distance = (float)Math.Sqrt((double)across * across + (double)down * down + up * up);

            if (danger is { } dangerAt)
            {
                // Against a danger point, cover must lie within 20480 units and 8192 in height.
                if (distance < 20480f && Math.Abs(up) < ArrivedUp && graph.ProvidesCover(cover, dangerAt))
                {
                    return Take(search, cover, distance);
                }
            }
            else if (target is not null && distance < 81920f && Math.Abs(up) < ArrivedUp)
            {
                AiDetectionInfo info = target.DetectionInfo();
                Vector3d targetPosition = target.DetectablePosition;

                // The node must be nearer the target than the soldier is, and nearer the soldier
                // than the target is.
                float towardsTargetX = (float)(targetPosition.X - soldierPosition.X);
                float towardsTargetY = (float)(targetPosition.Y - soldierPosition.Y);
                float reach = (float)Math.Sqrt(
                    (double)towardsTargetX * towardsTargetX + (double)towardsTargetY * towardsTargetY
                    + (targetPosition.Z - soldierPosition.Z) * (targetPosition.Z - soldierPosition.Z));

                float fromNodeX = (float)(targetPosition.X - nodePosition.X);
                float fromNodeY = (float)(targetPosition.Y - nodePosition.Y);
                double fromNodeZ = targetPosition.Z - nodePosition.Z;
                double fromNodeReach = Math.Sqrt((double)fromNodeX * fromNodeX + (double)fromNodeY * fromNodeY + fromNodeZ * fromNodeZ);

                // Against a target, the node must lie between the soldier and a target more than
                // 20480 units away, at the target's height.
                if (Math.Abs(targetPosition.Z - nodePosition.Z) < ArrivedUp
                    && fromNodeReach < reach && distance < reach && reach > 20480f
                    && graph.ProvidesCover(cover, info.Head))
                {
                    return Take(search, cover, distance);
                }
            }

            if (search.NodeToCheck >= graph.Cover.Count)
            {
                search.State = Igi2AiCoverSearchState.Idle;
            }

            // At most two entries are checked per call, so the search spreads over ticks.
            if (attempt + 1 >= 2)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Grants the search its node: the cover circle, the distance and the node, with the cover
    /// record marked taken.
    /// </summary>
    private static bool Take(Igi2AiCoverSearch search, Igi2AiCoverItem cover, float distance)
    {
        // The cover circle is 32 entries.
        Array.Copy(cover.CoverCircle, search.Circle, 32);
        search.Distance = distance;
        search.CoverNode = cover.NodeId;
        search.State = Igi2AiCoverSearchState.NodeFound;
        cover.Flags |= 1;
        return true;
    }

    /// <summary>
    /// When a squad member who is not the team leader stands at his destination and another
    /// soldier at his own destination stands within 4096 units, he looks for another node.
    /// </summary>
    public bool HandleDispersal()
    {
        int node = CurrentNode;
        if (node != DestinationNode || Squad is not { } squad || squad.IsTeamLeader(this))
        {
            return false;
        }

        // The destination is pinned to the current node before the search.
        DestinationNode = node;

        foreach (Igi2Human human in World.Humans)
        {
            if (ReferenceEquals(human, Soldier))
            {
                continue;
            }

            if (human is not Igi2HumanSoldier other || other.Mind is not Igi2HumanAi otherMind || other.IsDead
                || otherMind.CurrentNode != otherMind.DestinationNode)
            {
                continue;
            }

            Vector3d here = Soldier.Position;
            Vector3d there = other.Position;
            float dx = (float)(here.X - there.X), dy = (float)(here.Y - there.Y);
            double dz = here.Z - there.Z;

            if (Math.Sqrt((double)dx * dx + (double)dy * dy + dz * dz) >= 4096)
            {
                continue;
            }

            // The destination is cleared so a new one shows whether the search found a node.
            DestinationNode = -1;
            FindAlternativeNode();
            if (DestinationNode != -1)
            {
                return true;
            }

            DestinationNode = CurrentNode;
            return false;
        }

        return false;
    }

    /// <summary>
    /// Searches up to a hundred nodes out from the current one for a node, taken at a one-in-two
    /// chance, that keeps away from the enemy and that no other soldier stands on or walks to.
    /// </summary>
    private void FindAlternativeNode()
    {
        Igi2AiGraphNode? start = Graph?.NodeAt(CurrentNode);
        if (start is null)
        {
            return;
        }

        int found = -1;

        RecurseNodesFromNode(start, 100, node =>
        {
            // Half the nodes are skipped at random, so soldiers scatter differently.
            if (node.Id == CurrentNode || World.Random.NextRaw() % 100 < 50)
            {
                return false;
            }

            if ((GetTarget(true) ?? NearestLiveEnemyListed()) is IAiHuman enemy)
            {
                Vector3d threat = enemy.Position;
                Vector3d at = node.Position;
                float dx = (float)(threat.X - at.X);
                float dy = (float)(threat.Y - at.Y);
                double distance = Math.Sqrt((double)dx * dx + (double)dy * dy + (threat.Z - at.Z) * (threat.Z - at.Z));

                // Nodes within 4096 units of the enemy are refused, as are nodes nearer the enemy
                // than the current one.
                if (distance < 4096)
                {
                    return false;
                }

                Vector3d current = Graph!.NodeAt(CurrentNode)?.Position ?? default;

                float toAcross = (float)(threat.X - current.X);
                float toDown = (float)(threat.Y - current.Y);

                if (Math.Sqrt((double)toAcross * toAcross + (double)toDown * toDown + (threat.Z - current.Z) * (threat.Z - current.Z)) < (float)distance)
                {
                    return false;
                }
            }

            foreach (Igi2Human human in World.Humans)
            {
                if (ReferenceEquals(human, Soldier) || human.IsDead)
                {
                    continue;
                }

                if (human is not Igi2HumanSoldier { Mind: Igi2HumanAi mind } || mind.DestinationNode != node.Id && mind.CurrentNode != node.Id)
                {
                    continue;
                }

                return false;
            }

            found = node.Id;
            return true;
        });

        if (found != -1)
        {
            DestinationNode = found;
        }
    }

    /// <summary>
    /// Pops every other soldier's activate move that waits on the given task.
    /// </summary>
    public void NotifyTaskHasBeenActivated(int taskId)
    {
        foreach (Igi2Human human in World.Humans)
        {
            if (human is not Igi2HumanSoldier { Mind: Igi2HumanAi other } || ReferenceEquals(other, this))
            {
                continue;
            }

            if (other.Actions.Top is { } top
                && top.Init == (Igi2AiActionCallback)Igi2AiContent.ActivateInit
                && top.Context is Igi2AiContent.ActivateContext { TaskId: var watched } && watched == taskId)
            {
                other.Actions.Pop(other, top);
            }
        }
    }

    /// <summary>
    /// Whether the active weapon's shot penetrates a material. Without a weapon, or with one of
    /// type above 2, everything counts as shootable; a weapon whose fire type is not a gun shot
    /// shoots through nothing.
    /// </summary>
    public bool CanShootThrough(int material)
    {
        // Weapon types above 2 and no weapon count as shooting through everything.
        if (ActiveWeaponType is not { WeaponType: <= 2 } weapon)
        {
            return true;
        }

        return weapon.FireType(0) is Igi2GunTask { ProjectileTaskType: var projectile } gun
            && projectile == World.FireTaskTypes?.GunShot
            && World.Detection is { } detection
            && Igi2GunShotParameters.Of(gun).PenetrationPower >= (detection.Materials[material]?.PenetrationPower ?? 0f);
    }

    private static readonly float[] SweepAlphaSign = [0.0f, -1.0f, 0.0f, 1.0f];
    private static readonly float[] SweepGammaSign = [1.0f, 0.0f, -1.0f, 0.0f];
    private readonly List<Igi2AiMovementItem> _movementQueue = [];

    private readonly List<string> _soundQueue = [];
}
