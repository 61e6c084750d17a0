/*
 * Coordinates a group of human AI members as one squad: it holds up to two teams, a
 * priority-ordered event queue, a shared list of detected enemies and a small stack of squad
 * actions whose top entry drives the squad. Run is the per-tick entry point: it prunes dead
 * members, ages timers and targets, hands fire orders and combat events to members, feeds queued
 * events one by one to the squad's QVM script, and finally runs the top action. Events raised
 * while the script runs are parked in a second list and become the next tick's queue. WriteState
 * and ReadState save and rebuild the flags, timers and action stack in a fixed field order.
 */
using FentaTec.Core.Numerics;
using FentaTec.Game;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Saves;
using FentaTec.Scripting.Qvm;

namespace FentaTec.Game.Igi2.Ai.Runtime;

/// <summary>The squad below the IGI2 task layer.</summary>
public sealed class Igi2AiSquad
{
    /// <summary>
    /// Events beyond this many are dropped by ReceiveEvent; the cap applies separately to the
    /// parked script-event list.
    /// </summary>
    public const int EventCapacity = 32;
    /// <summary>
    /// Distinct enemies tracked at once; NoteTarget ignores new enemies once this is reached,
    /// though known ones are still refreshed.
    /// </summary>
    public const int TargetCapacity = 5;
    /// <summary>
    /// Depth of the action stack; Push silently ignores actions past this count.
    /// </summary>
    public const int ActionCapacity = 4;

    private readonly List<Igi2AiSquadEvent> _events = new();
    /// <summary>
    /// Holds events raised while this squad's own script runs, so the list being drained is not
    /// changed under it; moved into _events at the end of RunScriptOnEvents.
    /// </summary>
    private readonly List<Igi2AiSquadEvent> _scriptEvents = new();
    private readonly List<Igi2AiSquadTarget> _targets = new();
    private readonly List<Igi2AiSquadAction> _actions = new();
    /// <summary>
    /// Voice lines still playing, each paired with its speaker so the line can be cut when that
    /// member dies; capped at five by AddSoundToPlayingList.
    /// </summary>
    private readonly List<(IIgi2SoundInstance Sound, Igi2HumanAi Member)> _sounds = new();

    public Igi2AiSquad(Igi2AiWorld world, Igi2AiSquadTask task)
    {
        World = world ?? throw new ArgumentNullException(nameof(world));
        Task = task ?? throw new ArgumentNullException(nameof(task));
        // Exactly two teams always exist; TeamCount says how many are in use.
        Teams = new Igi2AiSquadTeam[2] { new(), new() };
        // Spreads squads over the formation countdown by task id, taken unsigned so negative ids
        // stay in range: id 125 starts at 5, id -1 becomes 4294967295 and starts at 15.
        FormationTimer = unchecked((int)((uint)task.Id % 60u));
    }

    public Igi2AiWorld World { get; }
    public Igi2AiSquadTask Task { get; }
    public int Index { get; set; }
    public Igi2AiSquadTeam[] Teams { get; }
    public int TeamCount { get; set; }
    public IReadOnlyList<Igi2AiSquadTarget> Targets => _targets;
    public IReadOnlyList<Igi2AiSquadEvent> Events => _events;
    public IReadOnlyList<Igi2AiSquadAction> Actions => _actions;
    public QvmProgram? Script { get; private set; }
    public int Flags { get; set; }
    public float InquireTimeout { get; set; } = 5f;
    public float DangerTimeout { get; set; } = 10f;
    public int TenseTimer { get; set; }
    public int FormationTimer { get; set; }
    public int FireIndex { get; set; }
    public int DisallowIncreaseSuspicionTimer { get; set; }
    public int SuspicionLevel { get; set; }
    public int RushTimer { get; set; }
    public int PlaySoundTimer { get; set; }
    public bool IsDead { get; set; }
    public int SquadType => Task.SquadType;
    public Igi2HumanAi? FirstMember => Teams[0].Leader;
    public int State => _actions.Count <= 0 ? 0 : (int)_actions[^1].Kind;
    public int SharedTargets => _targets.Count;
    /// <summary>
    /// Last reported position of whichever target sits at index 0; removals swap the last entry
    /// into the freed slot, so this can switch to another enemy.
    /// </summary>
    public Vector3d SharedTargetPosition => _targets.Count <= 0 ? default : _targets[0].LastPosition;
    /// <summary>
    /// The last entry holds the highest priority because ReceiveEvent keeps the list sorted
    /// ascending; it is the event the script handles next.
    /// </summary>
    public Igi2AiSquadEvent? CurrentEvent => _events.Count <= 0 ? null : _events[^1];
    public int MemberCount { get { int count = 0; for (int i = 0; i < TeamCount; ++i) count += Teams[i].Members.Count; return count; } }
    /// <summary>
    /// Copies each team list before yielding, so callers may add or remove team members during the
    /// loop without breaking enumeration.
    /// </summary>
    public IEnumerable<Igi2HumanAi> Members { get { for (int team = 0; team < TeamCount; ++team) foreach (Igi2HumanAi member in Teams[team].Members.ToArray()) yield return member; } }

    /// <summary>
    /// The script stays null when the task id is -1 or the world has no resources, and
    /// RunScriptOnEvents then just discards events.
    /// </summary>
    public void UpdateInternalData()
    {
        Script = null;
        if (Task.Id != -1 && World.Resources is { } resources)
        {
            Script = Igi2AiWorld.Load(resources, Task.ScriptName);
        }
    }

    /// <summary>
    /// Puts at most eight members into team 0 and points each at this squad; extra minds are
    /// ignored and keep their previous squad, and team 1 ends up empty.
    /// </summary>
    public void BuildTeam(IEnumerable<Igi2HumanAi> minds)
    {
        ArgumentNullException.ThrowIfNull(minds);
        Teams[0].Members.Clear();
        Teams[1].Members.Clear();
        foreach (Igi2HumanAi member in minds)
        {
            if (Teams[0].Members.Count >= 8)
                break;
            Teams[0].Members.Add(member);
            member.Squad = this;
        }

        TeamCount = Teams[0].Members.Count > 0 ? 1 : 0;
    }

    /// <summary>
    /// Sound upkeep and pruning run even for a dead squad; the first idle push keeps the stack
    /// non-empty for the timers, the second covers event handling that emptied it.
    /// </summary>
    public void Run()
    {
        UpdateMemberCount();
        MaintainPlayingSounds();
        if (IsDead)
            return;
        if (_actions.Count == 0)
            PushIdle();
        MaintainMisc();
        SendFireOrder();
        MaintainTargetList();
        if (_targets.Count > 0)
            SendCombatIdleEvent();
        if (_events.Count > 0)
            RunScriptOnEvents();
        if (_actions.Count == 0)
            PushIdle();
        RunActionStack();
    }

    /// <summary>
    /// Queues an event sorted by priority, merging single-receiver events into a queued event of
    /// the same kind; events are dropped when the list is full or, while RushTimer runs, when their
    /// kind is 9 to 11 or 15.
    /// </summary>
    public void ReceiveEvent(Igi2AiSquadEvent squadEvent)
    {
        ArgumentNullException.ThrowIfNull(squadEvent);
        List<Igi2AiSquadEvent> events = ReferenceEquals(World.CurrentSquad, this) ? _scriptEvents : _events;
        if (events.Count >= EventCapacity)
            return;
        int kind = squadEvent.Kind;
        // Kinds 14, 21 and 22 re-arm TenseTimer at 30 ticks per unit of the task's timeout, e.g.
        // TenseTimeout 4 gives 120, even if the event is then merged away.
        if (kind is 14 or 21 or 22)
            TenseTimer = 30 * Task.TenseTimeout;
        if (RushTimer != 0 && kind is >= 9 and <= 11 or 15)
            return;
        // Kind 21 with a detectable reference records or refreshes that enemy as a squad target
        // before any merging.
        if (kind == 21 && squadEvent.Reference is IAiDetectable detectable)
            NoteTarget(detectable, squadEvent.Position);
        // A single-receiver event joins the first queued event of the same kind, adding its
        // receiver while that list has fewer than eight; the new event's priority, position and
        // other data are discarded either way.
        if (squadEvent.Receivers.Count == 1)
        {
            foreach (Igi2AiSquadEvent queued in events)
            {
                if (queued.Kind == kind)
                {
                    if (queued.Receivers.Count < 8)
                        queued.Receivers.Add(squadEvent.Receivers[0]);
                    return;
                }
            }
        }

        Igi2AiSquadEvent inserted = new()
        {
            Kind = kind,
            Priority = squadEvent.Priority,
            Reference = squadEvent.Reference,
            Position = squadEvent.Position,
            Direction = squadEvent.Direction,
            SpecificInt = squadEvent.SpecificInt,
        };
        // Receivers carry over only for single-receiver events; an event with zero or several
        // receivers is queued with an empty receiver list.
        if (squadEvent.Receivers.Count == 1)
            inserted.Receivers.Add(squadEvent.Receivers[0]);
        int index = events.Count;
        events.Add(inserted);
        // Insertion sort keeps ascending priority, placing a newcomer after equal priorities:
        // priorities 1,3,5 plus 4 become 1,3,4,5, and the 5 is still handled first.
        while (index > 0 && inserted.Priority < events[index - 1].Priority)
        {
            events[index] = events[index - 1];
            events[index - 1] = inserted;
            index--;
        }
    }

    public void ReceiveEvent(int kind, Vector3d position)
        => ReceiveEvent(new Igi2AiSquadEvent { Kind = kind, Position = position });

    /// <summary>
    /// Refreshes a known enemy's timer and position, otherwise adds it if room remains. The first
    /// target of an empty list pops member action stacks and, for a player not seen by another
    /// squad, reports detection once while flag bit 4 is unset.
    /// </summary>
    private void NoteTarget(IAiDetectable enemy, Vector3d position)
    {
        foreach (Igi2AiSquadTarget target in _targets)
        {
            if (ReferenceEquals(target.Enemy, enemy))
            {
                target.Timer = 0;
                target.LastPosition = position;
                return;
            }
        }

        if (_targets.Count >= TargetCapacity)
            return;
        if (_targets.Count == 0)
        {
            PopMembersActionStacks();
            if (enemy is IAiPlayer player && !World.IsTargetSeenByOtherSquads(this, enemy) && (Flags & 4) == 0)
            {
                Flags |= 4;
                player.NoteDetected();
            }
        }
        _targets.Add(new Igi2AiSquadTarget(enemy, position));
    }

    public bool IsTargetSeen(IAiDetectable enemy)
        => _targets.Exists(target => ReferenceEquals(target.Enemy, enemy));

    /// <summary>
    /// Each accepted call adds 300 and blocks further increases for 90 ticks; only a result above
    /// 630 clamps to 930 and raises event 46. From 0: 300, 600, then 900 with the event, then 930
    /// with the event again.
    /// </summary>
    public void IncreaseSuspicion(Vector3d position)
    {
        if (DisallowIncreaseSuspicionTimer != 0)
            return;
        int next = SuspicionLevel + 300;
        DisallowIncreaseSuspicionTimer = 90;
        SuspicionLevel = next;
        if (next > 630)
        {
            SuspicionLevel = next >= 930 ? 930 : next;
            ReceiveEvent(46, position);
        }
    }

    /// <summary>
    /// Removes dead members and, if any team in use has become empty, merges everything into team
    /// 0; an empty squad is marked dead and forgets its targets.
    /// </summary>
    private void UpdateMemberCount()
    {
        int count = 0;
        for (int i = 0; i < TeamCount; ++i)
        {
            Teams[i].Members.RemoveAll(member => member.Soldier.IsDead);
            count += Teams[i].Members.Count;
        }
        for (int i = 0; i < TeamCount; ++i)
        {
            if (Teams[i].Members.Count == 0)
            {
                MakeOneTeam();
                break;
            }
        }
        IsDead = count == 0;
        if (count == 0)
            ClearTargetLists();
    }

    /// <summary>
    /// FireIndex cycles over member positions (3 members: 0,1,2,0) and stays 0 for zero or one
    /// member. FormationTimer counts down and reloads 60 after reaching 0. Suspicion decays by one
    /// per tick only once the increase cooldown has expired.
    /// </summary>
    private void MaintainMisc()
    {
        if (PlaySoundTimer > 0)
            --PlaySoundTimer;
        FireIndex = FireIndex >= MemberCount - 1 ? 0 : FireIndex + 1;
        if (TenseTimer != 0)
            --TenseTimer;
        FormationTimer = FormationTimer != 0 ? FormationTimer - 1 : 60;
        if (DisallowIncreaseSuspicionTimer != 0)
            --DisallowIncreaseSuspicionTimer;
        else if (SuspicionLevel != 0)
            --SuspicionLevel;
        if (RushTimer != 0)
            --RushTimer;
    }

    /// <summary>
    /// Swap-removal puts the last entry into the freed slot, so the index advances only when
    /// nothing was removed.
    /// </summary>
    private void MaintainTargetList()
    {
        int beforeCount = _targets.Count;
        Vector3d lastPosition = default;
        for (int index = 0; index < _targets.Count;)
        {
            Igi2AiSquadTarget target = _targets[index];
            // Post-increment: with TargetTimeout 5 the limit is 150, so a target is dropped on the
            // check that finds its timer at 150, the 151st check after its last refresh.
            if (target.Timer++ >= 30 * Task.TargetTimeout)
            {
                lastPosition = target.Enemy.DetectablePosition;
                _targets[index] = _targets[^1];
                _targets.RemoveAt(_targets.Count - 1);
            }
            else
            {
                ++index;
            }
        }
        // Losing the last target pops member action stacks unless the squad type is 2, and queues
        // event 27 at the current position of the last enemy removed this tick.
        if (beforeCount != 0 && _targets.Count == 0)
        {
            if (SquadType != 2)
                PopMembersActionStacks();
            ReceiveEvent(27, lastPosition);
        }
    }

    /// <summary>
    /// Walks member slots team by team up to FireIndex; if any earlier member is already ready to
    /// fire, no order goes out this tick. Otherwise the member at slot FireIndex gets a fire order
    /// with a new collection of the current targets, only if its team's firing mode is One.
    /// FireIndex 2 over team 0 [A,B,C] checks A and B, then orders C.
    /// </summary>
    private void SendFireOrder()
    {
        if (_targets.Count == 0)
            return;
        int fireIndex = FireIndex;
        int count = 0;
        int teamIndex = 0;
        int memberIndex = 0;
        for (; count < fireIndex; ++count)
        {
            if (memberIndex < Teams[teamIndex].Members.Count && Teams[teamIndex].Members[memberIndex] is { IsReadyToFire: true })
                return;
            if (++memberIndex >= Teams[teamIndex].Members.Count)
            {
                ++teamIndex;
                memberIndex = 0;
            }
        }
        if (teamIndex < 2 && Teams[teamIndex].FiringMode == Igi2FiringMode.One && memberIndex < Teams[teamIndex].Members.Count)
            Teams[teamIndex].Members[memberIndex].ReceiveSquadOrder(new Igi2AiSquadOrder { Kind = Igi2AiSquadOrderKind.Fire, Targets = [.. _targets] });
    }

    /// <summary>
    /// Sent every tick while targets exist; members whose top action is already CombatIdleInit are
    /// skipped.
    /// </summary>
    private void SendCombatIdleEvent()
    {
        foreach (Igi2HumanAi member in Members)
            if (!member.IsTop(Igi2AiContent.CombatIdleInit))
                member.Receive(new Igi2AiEvent(30, 0, 0, 0.0f, null, default, null, null, null));
    }

    /// <summary>
    /// Random delay in [15,30) when State is not 1 and [6,18) when it is: the low 16 bits of a raw
    /// random value become a fraction in [0,1) scaled by the range width, e.g. 32768 gives 7.5 of
    /// 15 before X87Single.ToInt32 converts it.
    /// </summary>
    public int OrderDelay()
    {
        int minimum;
        int maximum;
        if (State != 1)
        {
            minimum = 15;
            maximum = 30;
        }
        else
        {
            minimum = 6;
            maximum = 18;
        }
        return minimum + X87Single.ToInt32((X87Single)((ushort)World.Random.NextRaw() * (1.0 / 65536.0) * (maximum - minimum)));
    }

    /// <summary>
    /// Orders every member after index 0 into a formation slot relative to the team leader, which
    /// must be non-null; members already running MoveInFormationInit are skipped. Each gets its own
    /// OrderDelay, and a positive OverrideFormationDistance replaces FormationDistance. Offsets are
    /// multiplied by distance and 4096, so slot X 1 at distance 2 becomes 8192.
    /// </summary>
    public void SetFormation(int team, int formation)
    {
        Igi2AiSquadTeam squadTeam = Teams[team];
        Igi2HumanAi leader = squadTeam.Leader!;
        for (int memberIndex = 1; memberIndex < squadTeam.Members.Count; ++memberIndex)
        {
            Igi2HumanAi member = squadTeam.Members[memberIndex];
            if (member.IsTop(Igi2AiContent.MoveInFormationInit))
                continue;
            int delay = OrderDelay();
            var (position, direction) = Igi2AiFormations.Of(formation, memberIndex);
            float distance = Task.OverrideFormationDistance > 0.0f ? Task.OverrideFormationDistance : Task.FormationDistance;
            member.ReceiveSquadOrder(new Igi2AiSquadOrder
            {
                Kind = Igi2AiSquadOrderKind.Formation,
                Delay = delay,
                Leader = leader,
                RelativePosition = new Vector3f(
                    ((X87Single)position.X * (X87Single)distance * (X87Single)4096.0).F,
                    ((X87Single)position.Y * (X87Single)distance * (X87Single)4096.0).F,
                    ((X87Single)position.Z * (X87Single)distance * (X87Single)4096.0).F),
                RelativeDirection = direction,
            });
        }
    }

    /// <summary>
    /// ORs the bits into every current member; no bits are cleared.
    /// </summary>
    public void SetMemberFlags(int flags)
    {
        foreach (Igi2HumanAi member in Members)
            member.Flags |= flags;
    }

    public bool IsTeamLeader(Igi2HumanAi member)
    {
        for (int index = 0; index < TeamCount; ++index)
            if (ReferenceEquals(Teams[index].Leader, member))
                return true;
        return false;
    }

    public void SendOrderToSquad(Igi2AiSquadOrder order)
    {
        foreach (Igi2HumanAi member in Members)
            member.ReceiveSquadOrder(order);
    }

    public void MakeOneTeam()
    {
        // Appends team 1 after team 0 so no member is lost; TeamCount becomes 1 even when team 0
        // was the empty one.
        Teams[0].Members.AddRange(Teams[1].Members);
        Teams[1].Members.Clear();
        TeamCount = 1;
    }

    /// <summary>
    /// Moves the rear half, rounded down, into team 1 in reverse order: [a,b,c,d,e] becomes [a,b,c]
    /// and [e,d]. With one member team 1 stays empty, and the next UpdateMemberCount merges the
    /// teams again.
    /// </summary>
    public void MakeTwoTeams()
    {
        MakeOneTeam();
        int moveCount = Teams[0].Members.Count / 2;
        for (int i = 0; i < moveCount; ++i)
        {
            Igi2HumanAi member = Teams[0].Members[^1];
            Teams[0].Members.RemoveAt(Teams[0].Members.Count - 1);
            Teams[1].Members.Add(member);
        }
        TeamCount = 2;
    }

    public void PopMembersActionStacks()
    {
        foreach (Igi2HumanAi member in Members)
            member.Actions.PopUntilPushable(member);
    }

    public void ClearMembersActionStacks()
    {
        foreach (Igi2HumanAi member in Members)
            member.Actions.Clear(member);
    }

    public void ClearMembersPaths()
    {
        foreach (Igi2HumanAi member in Members)
        {
            member.PathSearch.Clear();
            member.DestinationNode = member.CurrentNode;
            member.ClearMovementQueue();
        }
    }

    public void RemoveEventFromMembersLists(int kind)
    {
        foreach (Igi2HumanAi member in Members)
            member.Events.RemoveKind(kind);
    }

    public void ClearTargetLists()
    {
        _targets.Clear();
        foreach (Igi2HumanAi member in Members)
            member.Detection.Clear();
    }

    public void ClearTeamsMemberTimers(int team)
    {
        foreach (Igi2HumanAi member in Teams[team].Members)
            member.MemberTimer = 0;
    }

    /// <summary>
    /// Returns -1 without a leader or targets; otherwise the leader's straight-line distance to the
    /// current position of the target at index 0, not its last reported one.
    /// </summary>
    public float DistanceToTarget(int team)
    {
        Igi2HumanAi? leader = Teams[team].Leader;
        if (leader is null || _targets.Count == 0)
            return -1.0f;
        Vector3d target = _targets[0].Enemy.DetectablePosition;
        Vector3d position = leader.Soldier.Position;
        float deltaX = ((X87Single)position.X - (X87Single)target.X).F;
        float deltaY = ((X87Single)position.Y - (X87Single)target.Y).F;
        X87Single deltaZ = (X87Single)position.Z - (X87Single)target.Z;
        return X87Single.Sqrt((X87Single)deltaX * (X87Single)deltaX + (X87Single)deltaY * (X87Single)deltaY + deltaZ * deltaZ).F;
    }

    /// <summary>
    /// Largest member distance from center, so every member lies within the returned radius; 0 for
    /// a squad with no members.
    /// </summary>
    public float AreaRadius(Vector3d center)
    {
        float maximum = 0.0f;
        foreach (Igi2HumanAi member in Members)
        {
            Vector3d position = member.Soldier.Position;
            float deltaX = ((X87Single)center.X - (X87Single)position.X).F;
            float deltaY = ((X87Single)center.Y - (X87Single)position.Y).F;
            X87Single deltaZ = (X87Single)center.Z - (X87Single)position.Z;
            X87Single distance = X87Single.Sqrt((X87Single)deltaX * (X87Single)deltaX + (X87Single)deltaY * (X87Single)deltaY + deltaZ * deltaZ);
            if (distance.Value > maximum)
                maximum = distance.F;
        }
        return maximum;
    }

    /// <summary>
    /// Both return -1 when no member of the team matches.
    /// </summary>
    public int FirstMemberWithVisibleTarget(int team) => Teams[team].Members.FindIndex(member => member.VisibleTargetCount() > 0);

    public int FirstMemberWithoutVisibleTarget(int team) => Teams[team].Members.FindIndex(member => member.VisibleTargetCount() == 0);

    /// <summary>
    /// Picks one of four variants of a voice sample. The 150-tick per-sample cooldown lives in the
    /// world, so it is shared by all squads; some samples are refused for a one-member squad, and
    /// speakers whose life state is not Live are skipped.
    /// </summary>
    public IIgi2SoundInstance? SelectAndPlaySound(int sample, Igi2HumanAi? member)
    {
        if (member is null)
            return null;
        int tick = World.LevelTick();
        if (tick - World.VoiceLastPlayed[sample] < 150 || Igi2AiSquadVoices.NotForLoneSoldier(sample) && MemberCount == 1)
            return null;
        if (member.Soldier.LifeState != SoldierLifeState.Live)
            return null;
        // The cooldown is stamped before Say, so it starts even if no sound instance comes back.
        World.VoiceLastPlayed[sample] = tick;
        string prefix = Igi2AiSquadVoices.Take(sample, (int)World.Random.NextBounded(4u));
        // The voice index is padded to two digits, so index 7 appends _07 to the variant prefix.
        string script = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{prefix}_{member.VoiceIndex:00}");
        IIgi2SoundInstance? sound = member.Say(member.Soldier, script, queueable: true);
        // A sound that cannot be tracked because five are already playing is deleted at once.
        if (sound is not null && !AddSoundToPlayingList(sound, member))
        {
            sound.Delete();
            return null;
        }
        return sound;
    }

    public bool AddSoundToPlayingList(IIgi2SoundInstance sound, Igi2HumanAi member)
    {
        if (_sounds.Count >= 5)
            return false;
        _sounds.Add((sound, member));
        return true;
    }

    /// <summary>
    /// Walks backwards so a swap-remove only pulls in an entry already checked. Sounds of a dead
    /// speaker are stopped and dropped, finished sounds are dropped, live sounds of living speakers
    /// are kept.
    /// </summary>
    private void MaintainPlayingSounds()
    {
        for (int index = _sounds.Count - 1; index >= 0; --index)
        {
            (IIgi2SoundInstance sound, Igi2HumanAi member) = _sounds[index];
            if (member.Soldier.IsDead)
            {
                if (sound.IsAlive)
                    sound.Delete();
            }
            else if (sound.IsAlive)
            {
                continue;
            }
            _sounds[index] = _sounds[^1];
            _sounds.RemoveAt(_sounds.Count - 1);
        }
    }

    public void ClearPlayingSounds()
    {
        foreach ((IIgi2SoundInstance sound, _) in _sounds)
            sound.Delete();
        _sounds.Clear();
    }

    /// <summary>
    /// Marking this squad current makes ReceiveEvent park script-raised events. Each pass runs the
    /// script once for the top event, then removes it; if the script set flag bit 1, all remaining
    /// events are discarded and the bit cleared. Parked events, already sorted, become the next
    /// tick's queue.
    /// </summary>
    internal void RunScriptOnEvents()
    {
        World.CurrentSquad = this;
        while (_events.Count > 0)
        {
            QvmProgram? script = Script;
            if (script is not null)
                World.Execute(script);
            RemoveLastEvent();
            if ((Flags & 1) != 0)
            {
                while (_events.Count > 0)
                {
                    RemoveLastEvent();
                }
                Flags &= ~1;
            }
        }
        World.CurrentSquad = null;
        _events.Clear();
        _events.AddRange(_scriptEvents);
        _scriptEvents.Clear();
    }

    public void RemoveLastEvent()
    {
        if (_events.Count > 0)
            _events.RemoveAt(_events.Count - 1);
    }

    private void PushIdle()
        => Push(new Igi2AiSquadIdle(), new Igi2AiSquadChange { NextAction = 0, PopMembers = true });

    /// <summary>
    /// The action is added before Init, so State already reports its kind during Init; pushes past
    /// ActionCapacity skip Init entirely.
    /// </summary>
    public void Push(Igi2AiSquadAction action, Igi2AiSquadChange change)
    {
        ArgumentNullException.ThrowIfNull(action);
        if (_actions.Count >= ActionCapacity)
            return;
        _actions.Add(action);
        action.Init(this, change);
    }

    public void Pop(Igi2AiSquadChange change)
    {
        if (_actions.Count == 0)
            return;
        // DeInit runs while the action is still on top; the pending switch sound is then dropped
        // along with it.
        Igi2AiSquadAction action = _actions[^1];
        action.DeInit(this, change);
        action.SwitchStateSound = null;
        _actions.RemoveAt(_actions.Count - 1);
    }

    /// <summary>
    /// Pops only the top action, passing NextAction 0 and popping members.
    /// </summary>
    public void PopToIdle() => Pop(new Igi2AiSquadChange { NextAction = 0, PopMembers = true });

    public void ClearActionStack(bool popMembers)
    {
        while (_actions.Count > 0)
            Pop(new Igi2AiSquadChange { NextAction = 0, PopMembers = popMembers });
    }

    /// <summary>
    /// While the top action's SwitchStateSound plays the action is not run; the tick that finds it
    /// finished only clears it, and the action runs again from the next tick.
    /// </summary>
    private void RunActionStack()
    {
        if (_actions.Count == 0)
            return;
        Igi2AiSquadAction action = _actions[^1];
        if (action.SwitchStateSound is { } sound)
        {
            if (!sound.IsAlive)
                action.SwitchStateSound = null;
        }
        else
        {
            action.Run(this);
        }
    }

    /// <summary>
    /// Field order must match ReadState exactly. Actions go bottom to top as a kind word followed
    /// by that action's own words, all packed into one int array after the count.
    /// </summary>
    public void WriteState(StateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        writer.Bool(IsDead);
        writer.Int(Flags);
        writer.Int(TenseTimer);
        writer.Int(RushTimer);
        writer.Int(DisallowIncreaseSuspicionTimer);
        writer.Int(SuspicionLevel);
        writer.Int(_actions.Count);
        Igi2AiSquadWords words = new();
        foreach (Igi2AiSquadAction action in _actions)
        {
            words.Add((int)action.Kind);
            action.SaveState(words, this);
        }
        writer.Array(System.Linq.Enumerable.ToArray<int>(words.Words));
    }

    /// <summary>
    /// Existing actions are popped with Deserializing set and members left alone, the world's voice
    /// cooldowns for every squad are reset, and queued events dropped. Actions are recreated
    /// without Init, LoadState restoring them; targets, sounds and other timers keep their current
    /// values.
    /// </summary>
    public void ReadState(StateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        while (_actions.Count > 0)
            Pop(new Igi2AiSquadChange { NextAction = 0, PopMembers = false, Deserializing = true });
        Array.Clear(World.VoiceLastPlayed);
        _events.Clear();
        IsDead = reader.Bool();
        Flags = reader.Int();
        TenseTimer = reader.Int();
        RushTimer = reader.Int();
        DisallowIncreaseSuspicionTimer = reader.Int();
        SuspicionLevel = reader.Int();
        int actionCount = reader.Int();
        Igi2AiSquadWords words = new(reader.IntArray());
        // Stops early when the words run out, so a short array yields fewer actions than the saved
        // count.
        for (int index = 0; index < actionCount && !words.IsAtEnd; ++index)
        {
            Igi2AiSquadAction action = NewAction((Igi2AiSquadActionKind)words.Int());
            action.LoadState(words, this);
            _actions.Add(action);
        }
    }

    /// <summary>
    /// Any kind not listed, Idle included, becomes an idle action.
    /// </summary>
    private static Igi2AiSquadAction NewAction(Igi2AiSquadActionKind kind) => kind switch
    {
        Igi2AiSquadActionKind.HoldArea => new Igi2AiSquadHoldArea(),
        Igi2AiSquadActionKind.Inquire => new Igi2AiSquadInquire(),
        Igi2AiSquadActionKind.SearchArea => new Igi2AiSquadSearchArea(),
        Igi2AiSquadActionKind.Move => new Igi2AiSquadMove(),
        Igi2AiSquadActionKind.Leapfrog => new Igi2AiSquadLeapfrog(),
        Igi2AiSquadActionKind.Patrol => new Igi2AiSquadPatrol(),
        Igi2AiSquadActionKind.MoveSearchInDirection => new Igi2AiSquadMoveSearchInDirection(),
        Igi2AiSquadActionKind.LookSearchInDirection => new Igi2AiSquadLookSearchInDirection(),
        Igi2AiSquadActionKind.Danger => new Igi2AiSquadDanger(),
        _ => new Igi2AiSquadIdle(),
    };
}
