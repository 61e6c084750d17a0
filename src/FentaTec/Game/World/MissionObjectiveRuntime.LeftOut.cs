using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Input;
using FentaTec.Net;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.World;

/// <summary>
/// Runtime owner for one parsed mission objective string: always six fixed objective
/// slots, each independently text/link/completion/failure. Its engine Tasks, variables,
/// and live trigger evaluation stay in the level Task tree; this class just projects
/// the published state into <see cref="Objectives"/> for the compass HUD.
/// </summary>
public sealed class MissionObjectiveRuntime : IComputerObjectives, ILevelReset
{
    public const int ObjectiveSlotCount = 6;
    public const int MessageSlotCount = 24;

    private readonly List<Definition> _definitions = [];
    private readonly GameTask _levelRoot;
    private readonly ScriptVarRegistry _variables;
    private readonly LevelExpressionRuntime _expressions;
    private readonly Func<string, string> _resolveText;
    private readonly MissionAreaActivation _areas;
    private readonly MissionStatusMessages _messages;
    private readonly Func<KeyCode, bool>? _isKeyDown;
    private readonly List<EditVariable> _editVariables = [];
    private readonly List<LevelFlow> _levelFlows = [];
    private readonly sbyte[] _digitKeys = new sbyte[10];
    private IReadOnlyList<MissionObjective> _objectives = Array.Empty<MissionObjective>();
    private bool _attached;
    private int _tick;
    private bool _released;
    private readonly LevelFlow? _levelFlow;
    private Definition? _current;
    private (int[] Variables, (sbyte Complete, sbyte Failed, int Tick)[] LevelFlows, int Tick) _start =
        ([], [], 0);

    public MissionObjectiveRuntime(GameTask levelRoot, ScriptVarRegistry variables,
        Func<string, string>? resolveText = null,
        Func<string, ScriptArguments, QvmValue?>? native = null, int difficulty = 1,
        Func<KeyCode, bool>? isKeyDown = null)
    {
        ArgumentNullException.ThrowIfNull(levelRoot);
        ArgumentNullException.ThrowIfNull(variables);
        _levelRoot = levelRoot;
        _variables = variables;
        _expressions = new LevelExpressionRuntime(variables, native);
        _resolveText = resolveText ?? (key => key);
        _isKeyDown = isKeyDown;
        _areas = new MissionAreaActivation(levelRoot);
        _messages = new MissionStatusMessages(_expressions, _resolveText, () => _tick);

        // The descendants are copied with ToList before walking, so declaring areas and bindings
        // while the loop runs cannot upset the enumeration.
        foreach (GameTask task in levelRoot.Descendants().ToList())
        {
            if (task is not DeclaredTask declared) continue;

            if (task.Type.Name == "DefineComputerObjective")
                _definitions.Add(ReadDefinition(declared));
            else if (task.Type.Name == "AreaActivate")
            {
                AreaActivation area = new(declared,
                    DeclaredTaskValues.Vector(declared, "Position", new Vector3d()),
                    Orientation(declared),
                    DeclaredTaskValues.Vector32(declared, "Dimensions"),
                    DeclaredTaskValues.TextTrimmed(declared, "Criteria"));
                _areas.Declare(declared, area, variables);
            }
            else if (task.Type.Name == "EditVariable")
            {
                EditVariable edit = new(declared,
                    initialValue: DeclaredTaskValues.IntStrict(declared, "Initial value"),
                    addExpression: DeclaredTaskValues.TextTrimmed(declared, "Add"),
                    subExpression: DeclaredTaskValues.TextTrimmed(declared, "Sub"));
                _editVariables.Add(edit);
                variables.BindInt(declared, "nValue", () => edit.Value, value => edit.Value = value, width: 4);
            }
            else if (task.Type.Name == "LevelFlow")
            {
                LevelFlow flow = new(declared,
                    completeExpression: DeclaredTaskValues.TextTrimmed(declared, "Complete"),
                    failedExpression: DeclaredTaskValues.TextTrimmed(declared, "Failed"),
                    interfaceTimerEnabled: DeclaredTaskValues.BoolLenient(declared, "Interface timer enabled"),
                    maximumLevelPlayTimeSeconds: Math.Max(0f,
                        DeclaredTaskValues.RealFromFloatOrDouble(declared, "Max level play time")),
                    difficulty: difficulty);
                // Each flow binds the same global Key symbols over the one shared _digitKeys
                // array.
                flow.Export(variables, _digitKeys);
                _levelFlows.Add(flow);
                // If a level declares several LevelFlow tasks, all of them are updated, but only
                // the last declared one feeds the timer, completion and tick properties.
                _levelFlow = flow;
            }
            else if (task.Type.Name == "StatusMessage")
            {
                StatusMessage message = new(declared,
                    sendExpression: DeclaredTaskValues.TextTrimmed(declared, "Send"),
                    text: DeclaredTaskValues.TextTrimmed(declared, "Text"),
                    sendOnce: DeclaredTaskValues.BoolLenient(declared, "Is send once"),
                    isCutsceneMessage: DeclaredTaskValues.BoolLenient(declared, "Cutscene message"),
                    durationSeconds: DeclaredTaskValues.RealFromFloatOrDouble(
                        declared, "Duration", fallback: 2f))
                {
                    Sound = DeclaredTaskValues.TextTrimmed(declared, "Sound"),
                };
                _messages.Declare(declared, message, variables);
            }
        }

        // Published once on construction so Objectives already reflects the valid definition
        // before the first tick.
        Objectives = Array.Empty<MissionObjective>();
        PublishObjectives();
    }

    public IReadOnlyList<MissionObjective> Objectives
    {
        get => Silenced ? Array.Empty<MissionObjective>() : _objectives;
        private set => _objectives = value;
    }

    /// <summary>
    /// Replay mirror mode: evaluation and <c>var:</c> export stay loaded, but retail
    /// missions use silent trigger regions and suppress computer objective output.
    /// </summary>
    public bool Silenced { get; set; }

    public float ExtraMessageHoldSeconds { get; set; }

    public Action<string>? MessageSound
    {
        get => _messages.MessageSound;
        set => _messages.MessageSound = value;
    }

    public bool Mirrored
    {
        get => _messages.Mirrored;
        set => _messages.Mirrored = value;
    }

    /// <summary>
    /// Snapshot/restore level state for <c>player kill</c> retries: objective
    /// trigger regions return to idle, <c>EditVariable</c> to its Initial value,
    /// <c>LevelFlow</c> to incomplete/not-failed/tick 0. Compiled bindings and
    /// parsed definitions stay as loaded; objective <i>completion</i> counters
    /// live on the player (inventory) and run elsewhere.
    /// </summary>
    public void MarkLevelStart()
    {
        // Captured in declaration order; ResetToLevelStart matches values back by index, so the
        // task lists must not be reordered between mark and reset.
        _start = (
            _editVariables.Select(e => e.Value).ToArray(),
            _levelFlows.Select(f => (f.Complete, f.Failed, f.Tick)).ToArray(),
            _tick);
        _messages.MarkLevelStart();
        _areas.MarkLevelStart();
    }

    public void ResetToLevelStart(ObjectCollisionIndex? solids)
    {
        // Mirrored clients do not roll back on their own; their state follows the host.
        if (Mirrored) return;
        // Both bounds are checked so a reset before any MarkLevelStart, whose snapshot is empty,
        // changes no variables.
        for (int i = 0; i < _editVariables.Count && i < _start.Variables.Length; i++)
            _editVariables[i].Value = _start.Variables[i];
        for (int i = 0; i < _levelFlows.Count && i < _start.LevelFlows.Length; i++)
        {
            (LevelFlow flow, (sbyte c, sbyte f, int t)) pair = (_levelFlows[i], _start.LevelFlows[i]);
            pair.flow.Complete = pair.Item2.c;
            pair.flow.Failed = pair.Item2.f;
            pair.flow.Tick = pair.Item2.t;
        }
        _tick = _start.Tick;
        _messages.ResetToLevelStart();
        _areas.ResetToLevelStart();
    }

    /// <summary>
    /// Serialises host-owned mission variables and queued status messages for a
    /// client that joins mid-level. Handler-owned triggers remain parked on their
    /// level-start state: a mid-play join must not re-fire mission events that
    /// the rest of the world has already observed.
    /// </summary>
    public void WriteState(BitWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        // The wire order is: edit count and values, then status sends, then flow count and latch
        // bytes. ReadState must read in exactly this order.
        writer.WriteVarUInt((uint)_editVariables.Count);
        foreach (EditVariable edit in _editVariables)
            writer.WriteVarInt(edit.Value);
        _messages.WriteSends(writer);
        writer.WriteVarUInt((uint)_levelFlows.Count);
        foreach (LevelFlow flow in _levelFlows)
        {
            // Each latch goes out as its raw byte and ReadState casts it back to sbyte, so a value
            // such as -1 round-trips. The flow tick is not sent.
            writer.WriteBits((byte)flow.Complete, 8);
            writer.WriteBits((byte)flow.Failed, 8);
        }
    }

    public void ReadState(ref BitReader reader, bool catchingUp)
    {
        int editCount = (int)reader.ReadVarUInt();
        // Values beyond the local count are still read, so the stream stays aligned for the fields
        // after them; reading stops once the reader overflows.
        for (int i = 0; i < editCount && !reader.IsOverflowed; i++)
        {
            int value = reader.ReadVarInt();
            if (i < _editVariables.Count)
                _editVariables[i].Value = value;
        }
        _messages.ReadSends(ref reader, catchingUp);
        int levelFlowCount = (int)reader.ReadVarUInt();
        // Like the edit loop, extra entries are consumed but dropped when the local level declares
        // fewer flows.
        for (int i = 0; i < levelFlowCount && !reader.IsOverflowed; i++)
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

    /// <summary>
    /// Pieces of this player's party for objective regions: every mission replica
    /// (each is a real part with its own identity → separate occupancy flags), or
    /// nothing solo. The builder rewires this on mission <i>join</i>.
    /// </summary>
    public Func<IEnumerable<AreaPlayer>>? PartnerPlayers
    {
        get => _areas.Partners;
        set => _areas.Partners = value;
    }

    /// <summary>Computer-log lines every <c>StatusMessage</c> has produced, oldest first.</summary>
    public IReadOnlyList<MissionComputerLogEntry> Log => _messages.Log;

    /// <summary>
    /// Declared <c>StatusMessage</c> rules in definition order, including one-shot sends after
    /// they have already produced a log line. Structured scripting consumers use the count as
    /// their exact discovery snapshot and <see cref="Log"/> as the ordered event stream.
    /// </summary>
    public int StatusMessageCount => _messages.Count;

    /// <summary>
    /// Shows text through the same retail top-center display used by mission status
    /// messages. Producers own their language text and hold times; missing durations
    /// retain the engine <c>ShowCutSceneMessage</c> two-second default.
    /// </summary>
    public bool ShowTransientMessage(string text, float durationSeconds = 2f,
        string portrait = "")
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        // NaN, infinity and negative holds are rejected; zero is allowed.
        if (!float.IsFinite(durationSeconds) || durationSeconds < 0f)
            throw new ArgumentOutOfRangeException(nameof(durationSeconds));
        return _messages.ShowTransient(text, durationSeconds, portrait);
    }

    /// <summary>Cutscene-owned lines currently inside their hold window, oldest first.</summary>
    public IEnumerable<StatusMessageDisplay> DisplayedMessages =>
        Silenced ? _messages.EventMessages : _messages.DisplayedMessages;

    /// <summary>
    /// Drops every queued and active status-message line (cutscene-owned and
    /// gameplay-owned alike) at once. Used on level transitions,
    /// where stale text must not linger across the level boundary any more than
    /// per-cutscene messages survive theirs.
    /// </summary>
    public void ClearMessages() => _messages.ClearMessages();

    /// <summary>
    /// Releases cutscene-hosted <c>StatusMessage</c> bubbles without touching
    /// gameplay-hosted rules or their computer-log voices.
    /// </summary>
    public void ClearCutsceneMessages() => _messages.ClearCutsceneMessages();

    public int DefinitionCount => _definitions.Count;

    /// <summary>True when the level declared a <c>LevelFlow</c> task (L_0000.*.* release/capture).</summary>
    public bool HasLevelFlow => _levelFlow is not null;
    public bool InterfaceTimerEnabled => _levelFlow?.InterfaceTimerEnabled ?? false;
    /// <summary>Retail <c>maxLevelPlayTime</c>, in seconds; zero when no level-flow task exists.</summary>
    public float MaximumLevelPlayTimeSeconds => _levelFlow?.MaximumLevelPlayTimeSeconds ?? 0f;

    /// <summary>
    /// Remaining fixed-tick budget for the optional retail time-limit readout, or
    /// <see langword="null"/> when no such HUD timer exists. <see langword="int.MaxValue"/> is
    /// the retail sentinel ending at <c>7.158279e+07</c> seconds; never compute it as
    /// seconds-times-30, which overflows before presentation.
    /// </summary>
    public int? InterfaceTimerRemainingTicks
    {
        get
        {
            LevelFlow? flow = _levelFlow;
            if (flow is null || !flow.InterfaceTimerEnabled) return null;
            // At or above this many seconds, seconds times 30 no longer fits an int, so
            // int.MaxValue stands in; below it, the product is rounded half to even, e.g. 90.5 s
            // gives 2715 ticks.
            int total = flow.MaximumLevelPlayTimeSeconds >= 7.158279e+07f
                ? int.MaxValue
                : (int)MathF.Round(flow.MaximumLevelPlayTimeSeconds * 30f,
                    MidpointRounding.ToEven);
            // Clamped at zero so an overrun level shows an empty timer rather than a negative
            // count.
            return Math.Max(0, total - flow.Tick);
        }
    }
    /// <summary>The level's retail <c>isComplete</c> latch (<c>sbyte</c>; nonzero = complete), for the scoreboard line.</summary>
    public bool IsComplete => _levelFlow is { Complete: not 0 };
    /// <summary>The retail 30 Hz level-play timer behind <c>proc compGetLevelTick</c>.</summary>
    public int? LevelTick => _levelFlow?.Tick;
    /// <summary>The level's retail <c>isFailed</c> latch (mirror of <see cref="IsComplete"/>).</summary>
    public bool IsFailed => _levelFlow is { Failed: not 0 };

    /// <summary>
    /// Unpublishes <c>var:</c> contributions at level exit, while the runtime still
    /// owns the task tree. Restart reuses a level session, so unrestorable bindings
    /// must not survive into the next interpreter; only the one-shot load restore
    /// can rebind, and only after this clean unpublish.
    /// </summary>
    public void Release()
    {
        // Guarded so a second Release does not unbind names that may since have been rebound by
        // another owner.
        if (_released) return;
        foreach (LevelFlow flow in _levelFlows) flow.Unexport(_variables);
        _released = true;
    }

    /// <summary>
    /// Walks the declared objectives once and republishes <see cref="Objectives"/>. Call
    /// once per tick before handing the result to the HUD. Once <see cref="AttachTo"/> has
    /// wired a walker, area and variable updates are left to the declared live walk.
    /// </summary>
    public void Tick(Vector3d? playerPosition = default)
    {
        TickLevelState(playerPosition, 0);
        TickAfterLevelState();
    }

    /// <summary>
    /// Runs only the script tasks whose bind order precedes debris/projectiles in
    /// the retail level update. Mission-flow variables and status messages are
    /// ordered later by <c>ComputerInterface::level_update</c>.
    /// </summary>
    public void TickLevelState(Vector3d? playerPosition = default, int playerTeam = 0) =>
        TickLevelState(playerPosition, playerTeam, null, true);

    public void TickLevelState(
        Vector3d? playerPosition, int playerTeam, Vector3d? extraPlayerPosition,
        bool playerAlive = true)
    {
        SetLevelStateInputs(playerPosition, playerTeam, extraPlayerPosition, playerAlive);
        // Once attached, the level walker drives areas and EditVariable updates in task order, so
        // running them here too would apply each Add and Sub twice per tick.
        if (_attached) return;
        _areas.UpdateAll();
        foreach (EditVariable edit in _editVariables) UpdateEdit(edit);
    }

    /// <summary>
    /// Hands area triggers, <c>EditVariable</c> updates and status messages to the
    /// level update walk, which then drives them in task order.
    /// </summary>
    public void AttachTo(LevelUpdateWalker walker,
        Func<IEnumerable<VehicleOccupant>>? vehicles = null,
        Func<IEnumerable<HumanOccupant>>? soldiers = null,
        Func<AreaPlayer>? player = null)
    {
        ArgumentNullException.ThrowIfNull(walker);
        // The flag is set before the walker bindings, so from here on TickLevelState only forwards
        // inputs.
        _attached = true;
        _areas.AttachTo(walker, vehicles, soldiers, player);
        foreach (EditVariable edit in _editVariables)
        {
            walker.Bind(edit.Task, task =>
            {
                UpdateEdit(edit);
                // Children run after the update, so they see this tick's new value.
                walker.RunChildren(task);
            });
        }
        _messages.AttachTo(walker);
    }

    public void SetLevelStateInputs(Vector3d? playerPosition, int playerTeam,
        Vector3d? extraPlayerPosition, bool playerAlive) =>
        _areas.SetLevelStateInputs(playerPosition, playerTeam, extraPlayerPosition, playerAlive);

    private void UpdateEdit(EditVariable edit)
    {
        // Mirrored clients take EditVariable values from the host, so local Add and Sub
        // expressions must not change them.
        if (Mirrored) return;
        // Add is applied before Sub, and each sees the value as left by the step before.
        if (!string.IsNullOrEmpty(edit.AddExpression))
            edit.Value += _expressions.EvaluateInt32(edit.AddExpression, 0, edit.Task);
        if (!string.IsNullOrEmpty(edit.SubExpression))
            edit.Value -= _expressions.EvaluateInt32(edit.SubExpression, 0, edit.Task);
    }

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
    /// Runs after the combat/assault subsystem has refreshed <c>var:</c> exports.
    /// It evaluates <c>LevelFlow</c> and consumes mission status-message sends.
    /// </summary>
    public void TickAfterLevelState()
    {
        // Objectives are published before flows update, so the HUD sees expressions as they stood
        // before this tick's latch changes.
        PublishObjectives();
        _messages.Tick(ExtraMessageHoldSeconds);
        foreach (LevelFlow flow in _levelFlows)
        {
            // When mirrored, flows only advance their timer; the completion and failure latches
            // come from the host through ReadState.
            if (Mirrored) flow.Tick++;
            else flow.Update(_expressions);
            // This runs once per LevelFlow, so with several flows the digit keys are resampled
            // each time; they are shared by all flows through _digitKeys.
            SampleDigitKeys();
        }
        // The runtime tick advances after messages are ticked, so message timing reads the count
        // from the start of this tick.
        _tick++;
    }

    private void SampleDigitKeys()
    {
        for (int digit = 0; digit < _digitKeys.Length; digit++)
        {
            // D0 is mapped on its own; digits 1 to 9 are offsets from D1, so this relies on D1
            // through D9 being consecutive in KeyCode.
            KeyCode key = digit == 0 ? KeyCode.D0 : KeyCode.D1 + (byte)(digit - 1);
            // Pressed keys publish -128 and released keys 0, matching the one-byte width each Key
            // binding is exported with.
            _digitKeys[digit] = _isKeyDown?.Invoke(key) == true ? unchecked((sbyte)-128) : (sbyte)0;
        }
    }

    private void PublishObjectives()
    {
        foreach (Definition definition in _definitions)
        {
            // An invalid definition is skipped but does not clear _current, so the last valid
            // definition keeps being shown. When several are valid, the last one in declaration
            // order wins.
            if (!_expressions.EvaluateCondition(definition.ValidExpression, true, definition.Task))
                continue;
            _current = definition;
            foreach (Slot slot in definition.Slots)
            {
                // Slot flags are only refreshed on the definition that is valid this tick; others
                // keep their last evaluated values.
                slot.IsComplete = _expressions.EvaluateCondition(slot.CompleteExpression, false, definition.Task);
                slot.IsFailed = _expressions.EvaluateCondition(slot.FailedExpression, false, definition.Task);
            }
        }

        var published = new List<MissionObjective>();
        Definition? current = _current;
        if (current is not null)
            for (int index = 0; index < current.Slots.Count; index++)
            {
                Slot slot = current.Slots[index];
                // Slots without a text resource are skipped, but the published Slot keeps its
                // index, so gaps among the six slots stay visible to the HUD.
                if (string.IsNullOrEmpty(slot.TextResource)) continue;
                // Failed takes priority over Complete when both expressions hold.
                MissionObjectiveState state = slot.IsFailed ? MissionObjectiveState.Failed
                    : slot.IsComplete ? MissionObjectiveState.Complete : MissionObjectiveState.Active;
                // A negative link id, or one that no task in the tree matches, leaves the compass
                // with no position.
                Vector3d? linkPosition = slot.LinkTaskId >= 0 && _levelRoot.Tree.FromId(slot.LinkTaskId) is not null
                    ? FindPosition(_levelRoot.Tree.FromId(slot.LinkTaskId)!) : null;
                published.Add(new MissionObjective(slot.TextResource, slot.LinkTaskId, linkPosition, state)
                {
                    Text = _resolveText(slot.TextResource),
                    Slot = index,
                });
            }
        Objectives = published;
    }

    private static Definition ReadDefinition(DeclaredTask task)
    {
        var slots = new List<Slot>();
        // Property names are one-based, from Objective 1 to Objective 6; a missing link falls back
        // to -1, which means no link.
        for (int index = 1; index <= ObjectiveSlotCount; index++)
            slots.Add(new Slot(
                DeclaredTaskValues.TextTrimmed(task, $"Objective {index} Text Resource"),
                DeclaredTaskValues.IntStrict(task, $"Objective {index} Link To Position", fallback: -1),
                DeclaredTaskValues.TextTrimmed(task, $"Objective {index} Complete Expression"),
                DeclaredTaskValues.TextTrimmed(task, $"Objective {index} Failed Expression")));

        return new Definition(task,
            DeclaredTaskValues.TextTrimmed(task, "Objectives Valid"),
            slots);
    }

    private static Matrix3f Orientation(DeclaredTask task)
    {
        if (!task.TryGetValue("Orientation", out object? value) || value is not Vector3f euler)
            return Matrix3f.Identity;
        return Matrix3f.FromEngineEulerAngles(euler.X, euler.Y, euler.Z);
    }

    private static Vector3d FindPosition(GameTask task)
    {
        // Graph position is preferred over Position; a task with neither gives the default vector.
        if (task is DeclaredTask declared &&
            declared.TryGetValue("Graph position", out object? graph) &&
            graph is Vector3d graphPosition) return graphPosition;
        if (task is DeclaredTask objectDeclared &&
            objectDeclared.TryGetValue("Position", out object? value) &&
            value is Vector3d position) return position;
        return default;
    }

    private sealed record Definition(
        DeclaredTask Task,
        string ValidExpression,
        IReadOnlyList<Slot> Slots);

    private sealed record Slot(
        string TextResource,
        int LinkTaskId,
        string CompleteExpression,
        string FailedExpression)
    {
        public bool IsComplete { get; set; }
        public bool IsFailed { get; set; }
    }

    /// <summary>One <c>LevelFlow</c> instance: retail mission-flow FBO with static latching.</summary>
    private sealed class LevelFlow(
        DeclaredTask task, string completeExpression, string failedExpression,
        bool interfaceTimerEnabled, float maximumLevelPlayTimeSeconds, int difficulty)
    {
        public DeclaredTask Task { get; } = task;
        public string CompleteExpression { get; } = completeExpression;
        public string FailedExpression { get; } = failedExpression;
        public bool InterfaceTimerEnabled { get; } = interfaceTimerEnabled;
        public float MaximumLevelPlayTimeSeconds { get; } = maximumLevelPlayTimeSeconds;
        public sbyte Complete { get; set; }
        public sbyte Failed { get; set; }
        public int Difficulty { get; set; } = difficulty;
        public int Tick { get; set; }

        /// <summary>Installs the engine's exact <c>proc levelflow_*</c> variables.</summary>
        public void Export(ScriptVarRegistry variables, sbyte[] digitKeys)
        {
            variables.BindInt(Task, "isComplete", () => Complete, value => Complete = (sbyte)value, width: 1);
            variables.BindInt(Task, "isFailed", () => Failed, value => Failed = (sbyte)value, width: 1);
            variables.BindInt(Task, "nTick", () => Tick, value => Tick = value, width: 4);
            variables.BindInt(Task, "eDifficulty", () => Difficulty, value => Difficulty = value,
                width: 4);
            for (int digit = 0; digit < digitKeys.Length; digit++)
            {
                int index = digit;
                variables.BindGlobal(Task, DigitKeySymbol(index), new QvmIntegerVariable(
                    () => digitKeys[index],
                    value => digitKeys[index] = (sbyte)value, 1));
            }
        }

        /// <summary>
        /// Releases every <c>LevelFlow</c> binding this instance published. Scoped
        /// unbinds, so a foreign binding can't be clobbered. Called on session exit
        /// before the occupancy-flag leases detach underneath <c>isOccupied</c>.
        /// </summary>
        public void Unexport(ScriptVarRegistry variables)
        {
            variables.Unbind(Task, "isComplete");
            variables.Unbind(Task, "isFailed");
            variables.Unbind(Task, "nTick");
            variables.Unbind(Task, "eDifficulty");
            // Ten matches the _digitKeys length that Export binds from.
            for (int digit = 0; digit < 10; digit++) variables.UnbindGlobal(Task, DigitKeySymbol(digit));
        }

        /// <summary>Evaluates retail progression expressions once at the 30 Hz level tick.</summary>
        public void Update(LevelExpressionRuntime expressions)
        {
            // A failed evaluation leaves the previous latch as is, so once set, a flag holds until
            // an expression yields a new value.
            if (expressions.TryEvaluateReal(CompleteExpression, Task, out double completed))
                Complete = (sbyte)(long)completed;
            if (expressions.TryEvaluateReal(FailedExpression, Task, out double failed))
                Failed = (sbyte)(long)failed;
            // Failure wins: if both expressions hold on the same tick, the level reads failed and
            // not complete.
            if (Failed != 0) Complete = 0;
            Tick++;
        }

        private static string DigitKeySymbol(int digit) => $"Key{digit}.isPressed";
    }

    private sealed class EditVariable(
        DeclaredTask task, int initialValue, string addExpression, string subExpression)
    {
        public DeclaredTask Task { get; } = task;
        public int Value { get; set; } = initialValue;
        public string AddExpression { get; } = addExpression;
        public string SubExpression { get; } = subExpression;
    }
}
