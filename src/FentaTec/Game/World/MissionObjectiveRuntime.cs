using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Flow;
using FentaTec.Game.Hosting;
using FentaTec.Game.Level;
using FentaTec.Game.Saves;
using FentaTec.Input;
using FentaTec.Net;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.World;

/// <summary>
/// Runs a mission's computer objectives and the level state around them. On construction it
/// collects the level tree's levelVar edits, area activations, objective definitions, level-flow
/// tasks and status messages. It binds the digit-key variables for each level-flow task.
/// <para/>
/// The objectives ride the level walk they are attached to, or a walk of their own when
/// detached. Each step publishes the current objectives, ticks the status messages, samples
/// the digit keys and advances the mission clock. The state can be saved, reset to level start
/// and replicated over the network.
/// </para>
/// </summary>
public sealed class MissionObjectiveRuntime : IComputerObjectives, ILevelReset, ISavedStateSource, IMissionObjectives, IMissionProgress
{
    public const int ObjectiveSlotCount = 6;

    /// <summary>Level status-message slots rendered by the fixed-function mission interface.</summary>
    public const int MessageSlotCount = 24;

    private readonly GameTask _levelRoot;
    private readonly ScriptVarRegistry _variables;
    private readonly LevelExpressionRuntime _expressions;
    private readonly Func<string, string> _resolveText;
    private readonly MissionAreaActivation _areas;
    private LevelUpdateWalker? _walker;
    private readonly List<DefineComputerObjectiveTask> _definitions = new();
    private readonly List<EditVariableTask> _editVariables = new();
    private readonly List<LevelFlowTask> _levelFlows = new();
    private readonly MissionStatusMessages _messages;
    private readonly sbyte[] _digitKeys = new sbyte[10]; // global Key0..Key9.isPressed
    private readonly Func<KeyCode, bool>? _isKeyDown;
    private readonly LevelFlowTask? _levelFlow; // the mission's qCompleteLevel/qAbortMission task
    /// <summary>On a server (not the interface's mirror) the objectives ride the walk the detection and movement share, so they are not stepped on their own.</summary>
    private bool _attached;
    private LevelUpdateWalker? _ownWalk;
    private int _tick;
    private IReadOnlyList<MissionObjective> _objectives = Array.Empty<MissionObjective>();
    private (int[] Edits, (sbyte Complete, sbyte Failed, int Tick)[] Flows, int Tick) _start = (Array.Empty<int>(), Array.Empty<(sbyte, sbyte, int)>(), 0);
    private bool _released;

    /// <summary>Called with a message's sound when a status message is delivered.</summary>
    public Action<string> MessageSound
    {
        get => _messages.MessageSound;
        set => _messages.MessageSound = value;
    }

    public MissionObjectiveRuntime(
        GameTask levelRoot,
        ScriptVarRegistry variables,
        Func<string, string>? resolveText = null,
        Func<string, ScriptArguments, QvmValue?>? native = null,
        int difficulty = 1,
        Func<KeyCode, bool>? isKeyDown = null,
        LevelExpressionRuntime? expressions = null)
    {
        ArgumentNullException.ThrowIfNull(levelRoot);
        ArgumentNullException.ThrowIfNull(variables);
        _levelRoot = levelRoot;
        _variables = variables;
        _expressions = expressions ?? new LevelExpressionRuntime(variables, native);
        _resolveText = resolveText ?? (key => key);
        _isKeyDown = isKeyDown;
        _areas = new MissionAreaActivation(levelRoot);
        _messages = new MissionStatusMessages(_expressions, _resolveText, () => _tick);

        // The descendants are copied to a list before the switch. Each task falls into at most one
        // case, so a task is collected once, by its most specific matching pattern order.
        foreach (GameTask task in levelRoot.Descendants().ToList())
        {
            switch (task)
            {
                case EditVariableTask edit:
                    _editVariables.Add(edit);
                    break;
                case AreaActivateTask area:
                    _areas.Add(area);
                    break;
                case DefineComputerObjectiveTask definition:
                    _definitions.Add(definition);
                    break;
                case LevelFlowTask flow:
                    flow.Difficulty = difficulty;
                    ExportDigitKeys(flow);
                    _levelFlows.Add(flow);
                    // When the tree holds several levelFlow tasks, the last one visited decides
                    // win, failure and the timer, but all of them get digit keys and saved state.
                    _levelFlow = flow;
                    break;
                case Igi1StatusMessageTask status:
                    _messages.Add(status);
                    break;
            }
        }

        Objectives = Array.Empty<MissionObjective>();
        // Publishes once so Objectives is valid before the first tick. With no walk attached yet,
        // it comes out empty.
        PublishObjectives();
    }

    /// <summary>Published computer objectives in mission slot order; slots without text are left out.</summary>
    public IReadOnlyList<MissionObjective> Objectives
    {
        // Silencing only hides the list; the objectives keep being rebuilt underneath.
        get => Silenced ? Array.Empty<MissionObjective>() : _objectives;
        private set => _objectives = value;
    }

    /// <summary>While set — a cutscene covers the level — the runtime shows no objectives and only event messages.</summary>
    public bool Silenced { get; set; }

    /// <summary>Extra hold time, in seconds, handed to the status messages' tick.</summary>
    public float ExtraMessageHoldSeconds { get; set; }

    /// <summary>
    /// A mirror of a walk another run owns (the interface's restored replica). The flag is
    /// carried to the attached walk.
    /// </summary>
    public bool Mirrored
    {
        get => _messages.Mirrored;
        set
        {
            _messages.Mirrored = value;
            if (_walker is not null)
            {
                // The replica flag follows onto the attached walk. A walk attached later picks it
                // up in AttachTo.
                _walker.IsReplica = value;
            }
        }
    }

    /// <summary>
    /// Enumerates the run's saved state: the levelVar variables, the levelFlow tasks, the area
    /// activations and the status messages.
    /// </summary>
    public IEnumerable<KeyValuePair<GameTask, ISavedState>> SavedStates(ObjectCollisionIndex solids) =>
        _editVariables.Select(e => new KeyValuePair<GameTask, ISavedState>(e, e))
            .Concat(_levelFlows.Select(f => new KeyValuePair<GameTask, ISavedState>(f, f)))
            .Concat(_areas.SavedStates)
            .Concat(_messages.SavedStates);

    public ISaveSection SaveSection => new ExchangedSection("Igi1Objectives",
        exchange =>
        {
            // The same exchange delegate both writes and reads. Tick goes first, followed by areas
            // and then messages, and this order must stay the same for both save and load.
            _tick = exchange.Int(_tick);
            _areas.Exchange(exchange);
            _messages.Exchange(exchange);
        }, null);

    /// <summary>
    /// The loaded levelVar values and completion state are the mission's initial state — capture
    /// them once the task tree has loaded (qInitScript).
    /// </summary>
    public void MarkLevelStart()
    {
        // Snapshots edit values and flow state in list order, which ResetToLevelStart relies on
        // when restoring by index.
        _start = (
            _editVariables.Select(e => e.Value).ToArray(),
            _levelFlows.Select(f => (f.Complete, f.Failed, f.Tick)).ToArray(),
            _tick);
        _messages.MarkLevelStart();
        _areas.MarkLevelStart();
    }

    /// <summary>
    /// Returns mission state to the level-start image: levelVar variables, levelFlow completion
    /// and the mission level time. Other game systems restore their own state.
    /// </summary>
    public void ResetToLevelStart(ObjectCollisionIndex solids)
    {
        // A mirror takes its state from replication, so it never rewinds to its own level-start
        // image.
        if (Mirrored)
        {
            return;
        }

        // Restores by index over the shorter of the two lists, so a start image captured before
        // the lists grew leaves the extra entries untouched.
        for (int i = 0; i < _editVariables.Count && i < _start.Edits.Length; i++)
        {
            _editVariables[i].Value = _start.Edits[i];
        }

        for (int i = 0; i < _levelFlows.Count && i < _start.Flows.Length; i++)
        {
            (_levelFlows[i].Complete, _levelFlows[i].Failed, _levelFlows[i].Tick) = _start.Flows[i];
        }

        _tick = _start.Tick;
        _messages.ResetToLevelStart();
        _areas.ResetToLevelStart();
    }

    public void WriteState(BitWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        // The wire order is edit values, message sends, then flow Complete/Failed bytes. ReadState
        // must consume the same order, and Tick isn't sent.
        writer.WriteVarUInt((uint)_editVariables.Count);
        foreach (var edit in _editVariables)
        {
            writer.WriteVarInt(edit.Value);
        }

        _messages.WriteSends(writer);
        writer.WriteVarUInt((uint)_levelFlows.Count);
        foreach (var flow in _levelFlows)
        {
            // The sbyte is cast through byte to send its 8 raw bits. ReadState casts it back to
            // sbyte, so -128 and other negatives round-trip.
            writer.WriteBits((uint)(byte)flow.Complete, 8);
            writer.WriteBits((uint)(byte)flow.Failed, 8);
        }
    }

    public void ReadState(ref BitReader reader, bool catchingUp)
    {
        int editCount = (int)reader.ReadVarUInt();
        // Values are read even beyond the local list so the stream stays aligned with the writer.
        // Surplus values are discarded, and the loop stops once the reader overflows.
        for (int i = 0; i < editCount && !reader.IsOverflowed; i++)
        {
            int value = reader.ReadVarInt();
            if (i < _editVariables.Count)
            {
                _editVariables[i].Value = value;
            }
        }

        _messages.ReadSends(ref reader, catchingUp);
        int flowCount = (int)reader.ReadVarUInt();
        for (int i = 0; i < flowCount && !reader.IsOverflowed; i++)
        {
            sbyte complete = (sbyte)reader.ReadBits(8);
            sbyte failed = (sbyte)reader.ReadBits(8);
            if (i < _levelFlows.Count)
            {
                _levelFlows[i].Complete = complete;
                _levelFlows[i].Failed = failed;
            }
        }
    }

    /// <summary>Partner players in the world mission's current area tests.</summary>
    public Func<IEnumerable<AreaPlayer>>? PartnerPlayers { get => _areas.Partners; set => _areas.Partners = value; }

    /// <summary>Computer-log entries triggered so far.</summary>
    public IReadOnlyList<MissionComputerLogEntry> Log => _messages.Log;

    /// <summary>Level status messages (<c>Igi1StatusMessageTask</c>) in declaration order.</summary>
    public int StatusMessageCount => _messages.Count;

    /// <summary>Shows one fixed event message in the original two-line briefing slot.</summary>
    public bool ShowTransientMessage(string text, float durationSeconds = 2f, string portrait = "")
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        // NaN, infinities and negative durations are rejected before reaching the message queue.
        if (!float.IsFinite(durationSeconds) || durationSeconds < 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(durationSeconds));
        }

        return _messages.ShowTransient(text, durationSeconds, portrait);
    }

    public IEnumerable<StatusMessageDisplay> DisplayedMessages =>
        Silenced ? _messages.EventMessages : _messages.DisplayedMessages;

    public void ClearMessages() =>
        _messages.ClearMessages();

    /// <summary>Removes only cutscene-owned rows, including a rejected generic portrait notice.</summary>
    public void ClearCutsceneMessages() =>
        _messages.ClearCutsceneMessages();

    public int DefinitionCount => _definitions.Count;

    /// <summary>Whether this mission has a <c>qCompleteLevel</c>/<c>qAbortMission</c> task to decide its end.</summary>
    public bool HasLevelFlow => _levelFlow is not null;

    /// <summary>Whether the mission interface shows its on-screen elapsed timer.</summary>
    public bool InterfaceTimerEnabled => _levelFlow?.InterfaceTimerEnabled ?? false;

    /// <summary>Mission-designed on-screen play limit in seconds, never negative.</summary>
    public float MaximumLevelPlayTimeSeconds => Math.Max(0f, _levelFlow?.MaxPlayTime ?? 0f);

    /// <summary>
    /// On-screen play time remaining when the interface timer is enabled, using the original
    /// 30 Hz tick and single-precision comparison. Null means no interface timer.
    /// </summary>
    public int? InterfaceTimerRemainingTicks
    {
        get
        {
            LevelFlowTask? flow = _levelFlow;
            if (flow is null || !flow.InterfaceTimerEnabled)
            {
                return null;
            }

            float maximumPlayTime = Math.Max(0f, flow.MaxPlayTime);
            // Limits too large for int ticks saturate at int.MaxValue instead of overflowing the
            // cast. For example, a 120 s limit gives 3600 ticks, so at flow tick 1000 the
            // remaining value is 2600; once the tick passes the limit, the result is clamped to 0.
            int expireTick = maximumPlayTime >= int.MaxValue / 30f
                ? int.MaxValue // the limit's ticks would not fit an int
                : (int)MathF.Round(maximumPlayTime * 30f, MidpointRounding.ToEven);
            return Math.Max(0, expireTick - flow.Tick);
        }
    }

    /// <summary>Whether the mission computed <c>qCompleteLevel</c> — the level is won.</summary>
    public bool IsComplete => _levelFlow is { Complete: not 0 };

    /// <summary>
    /// Mission time in original ticks. Null means the mission has no levelFlow task.
    /// </summary>
    public int? LevelTick => _levelFlow?.Tick;

    /// <summary>Whether the mission computed <c>qAbortMission</c> — the player lost.</summary>
    public bool IsFailed => _levelFlow is { Failed: not 0 };

    /// <summary>
    /// Unbinds the variables this host bound for each levelFlow task: its state variables and
    /// the digit-key globals. Runs once.
    /// </summary>
    public void Release()
    {
        // Unbinding is idempotent; a second call does nothing.
        if (_released)
        {
            return;
        }

        foreach (LevelFlowTask flow in _levelFlows)
        {
            _variables.Unbind(flow, "isComplete");
            _variables.Unbind(flow, "isFailed");
            _variables.Unbind(flow, "nTick");
            _variables.Unbind(flow, "eDifficulty");
            // Unbinds exactly the ten digit globals ExportDigitKeys bound for this flow.
            for (int digit = 0; digit < _digitKeys.Length; digit++)
            {
                _variables.UnbindGlobal(flow, DigitKeySymbol(digit));
            }
        }

        _released = true;
    }

    /// <summary>
    /// Walks one simulation step. <paramref name="playerPosition"/> is the focused player's
    /// position for the area tests.
    /// </summary>
    public void Tick(Vector3d? playerPosition = null)
    {
        TickLevelState(playerPosition);
        TickAfterLevelState();
    }

    /// <summary>
    /// Walks the objective subtree, until <see cref="TickAfterLevelState"/>. A host whose walk
    /// setup places game-state readers before the objective registrations calls this on its own
    /// (<paramref name="playerTeam"/> feeds the level's player-team queries).
    /// </summary>
    public void TickLevelState(Vector3d? playerPosition = null, int playerTeam = 0) =>
        TickLevelState(playerPosition, playerTeam, null, true);

    /// <summary>Level-state tick with a second player's position for the area tests and the player's alive flag.</summary>
    public void TickLevelState(Vector3d? playerPosition, int playerTeam, Vector3d? extraPlayerPosition, bool playerAlive = true)
    {
        SetLevelStateInputs(playerPosition, playerTeam, extraPlayerPosition, playerAlive);
        // A detached run lazily creates its own walk here. An attached run skips this, and
        // _ownWalk stays null unless the own walk is the attached one.
        if (!_attached)
        {
            _ = OwnWalk;
        }

        _ownWalk?.Tick();
    }

    /// <summary>
    /// The run's own walk, created on first use for a detached tick (tests, binary judging). On a
    /// server the mission's one walk is attached and this property refuses: a tick it never sees
    /// would step its objectives twice.
    /// </summary>
    public LevelUpdateWalker OwnWalk
    {
        get
        {
            if (_ownWalk is null)
            {
                // Once attached, no own walk is ever created, because stepping it as well would
                // advance the objectives twice per step.
                if (_attached)
                {
                    throw new InvalidOperationException("The objectives ride the walk they were attached to; they have none of their own.");
                }

                _ownWalk = new LevelUpdateWalker(_levelRoot);
                AttachTo(_ownWalk, null, null, null);
            }

            return _ownWalk;
        }
    }

    /// <summary>
    /// Binds the objectives to the walk the mission runs all of its level code in — the server's
    /// one clock for levelFlow ticks, objective commands and area activations. The sources pose
    /// the per-step inputs from game state; omitted ones leave the inputs they last set.
    /// </summary>
    public void AttachTo(
        LevelUpdateWalker walker,
        Func<IEnumerable<VehicleOccupant>>? vehicles = null,
        Func<IEnumerable<HumanOccupant>>? soldiers = null,
        Func<AreaPlayer?>? player = null)
    {
        ArgumentNullException.ThrowIfNull(walker);
        // Attaching to any walk other than the one this run created drops that own walk, so a
        // later detached tick can't step the objectives a second time.
        if (!ReferenceEquals(walker, _ownWalk))
        {
            _ownWalk = null; // a detached walk of its own is dropped
        }

        _attached = true;
        // Carries the current objective definition over from the previous walk, so publishing
        // doesn't go blank after switching walks.
        walker.CurrentObjectives = _walker?.CurrentObjectives;
        _walker = walker;
        walker.Expressions = _expressions;
        walker.IsReplica = Mirrored;
        _areas.SetSources(vehicles, soldiers, player);
        _areas.Register(walker.Areas);
        _messages.AttachToWalk();
    }

    public void SetLevelStateInputs(Vector3d? playerPosition, int playerTeam, Vector3d? extraPlayerPosition, bool playerAlive) =>
        _areas.SetLevelStateInputs(playerPosition, playerTeam, extraPlayerPosition, playerAlive);

    public void SetSoldierOccupants(IEnumerable<HumanOccupant> occupants)
    {
        ArgumentNullException.ThrowIfNull(occupants);
        _areas.SetSoldierOccupants(occupants);
    }

    public void SetVehicleOccupants(IEnumerable<VehicleOccupant> occupants)
    {
        ArgumentNullException.ThrowIfNull(occupants);
        _areas.SetVehicleOccupants(occupants);
    }

    /// <summary>
    /// Publishes what the tick just computed and advances the mission clock. A host whose walk
    /// setup places game-state readers, state writers and their commands at this point enumerates
    /// and runs the walk itself between this and <see cref="TickLevelState(Vector3d?, int)"/>, in that order.
    /// </summary>
    public void TickAfterLevelState()
    {
        PublishObjectives();
        _messages.Tick(ExtraMessageHoldSeconds);
        // Keys are only sampled when some levelFlow task has bound the digit globals.
        if (_levelFlows.Count > 0)
        {
            SampleDigitKeys();
        }

        // The clock advances after publishing, so messages in this step read the pre-increment
        // tick.
        _tick++;
    }

    private static string DigitKeySymbol(int digit) => $"Key{digit}.isPressed";

    /// <summary>
    /// Binds the global <c>Key0</c>..<c>Key9.isPressed</c> variables of a levelFlow task to the
    /// sampled digit-key states.
    /// </summary>
    private void ExportDigitKeys(LevelFlowTask flow)
    {
        for (int digit = 0; digit < _digitKeys.Length; digit++)
        {
            // Copies the loop variable so that each closure keeps its own digit index.
            int index = digit;
            _variables.BindGlobal(flow, DigitKeySymbol(index), new QvmIntegerVariable(
                () => _digitKeys[index],
                value => _digitKeys[index] = (sbyte)value, 1));
        }
    }

    /// <summary>
    /// Samples the ten digit keys once per tick: `Key*.isPressed` is non-zero while the key is
    /// down and 0 when up.
    /// </summary>
    private void SampleDigitKeys()
    {
        for (int digit = 0; digit < _digitKeys.Length; digit++)
        {
            // Digit 0 maps to D0 and digits 1..9 map to D1 onward, which assumes D1..D9 are
            // consecutive in KeyCode.
            KeyCode code = digit == 0 ? KeyCode.D0 : (KeyCode)((int)KeyCode.D1 + digit - 1);
            // A held key reads -128 rather than 1, so scripts see it as non-zero; 0 means up. With
            // no key source, every key always reads 0.
            _digitKeys[digit] = _isKeyDown?.Invoke(code) == true ? (sbyte)-128 : (sbyte)0;
        }
    }

    /// <summary>Rebuilds <see cref="Objectives"/> from the walk's current objective definition.</summary>
    private void PublishObjectives()
    {
        var published = new List<MissionObjective>();
        DefineComputerObjectiveTask? current = _walker?.CurrentObjectives;
        if (current is not null)
        {
            for (int slot = 0; slot < current.Objectives.Count; slot++)
            {
                ComputerObjective objective = current.Objectives[slot];
                // A blank or whitespace-only text key leaves its slot unpublished. Slot still
                // records the original index, so published slots may skip numbers.
                string textKey = objective.TextResource.Trim();
                if (textKey.Length == 0)
                {
                    continue;
                }

                // Failed takes precedence over Completed when an objective has both flags set.
                MissionObjectiveState state = objective.IsFailed
                    ? MissionObjectiveState.Failed
                    : objective.IsComplete ? MissionObjectiveState.Complete : MissionObjectiveState.Incomplete;
                // A negative link means no linked task, and then the position is null.
                GameTask? linked = objective.LinkToPosition >= 0 ? _levelRoot.Tree.FromId(objective.LinkToPosition) : null;
                Vector3d? position = linked is null ? null : FindPosition(linked);
                published.Add(new MissionObjective(textKey, objective.LinkToPosition, position, state)
                {
                    Text = _resolveText(textKey),
                    Slot = slot,
                });
            }
        }

        Objectives = published;
    }

    private static Vector3d FindPosition(GameTask task)
    {
        if (task.TryGetScriptValue("Graph position", out Vector3d graphPosition))
        {
            return graphPosition;
        }

        // The graph position is preferred. A task with neither value yields the default vector
        // rather than null.
        return task.TryGetScriptValue("Position", out Vector3d position) ? position : default;
    }
}
