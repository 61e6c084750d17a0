using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Audio;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Net;
using FentaTec.Formats.World;
using FentaTec.Game.Level;
using FentaTec.Game.Ai;
using FentaTec.Scripting.Runtime;
using Math = System.Math;

namespace FentaTec.Game.World;

/// <summary>
/// Holds every interaction item, generator and radio of one level, and serves selection, AI use,
/// level reset, save data and mirrored server state from those lists.
/// </summary>
public sealed class WorldInteractionRegistry : IPlacementVariant, ILevelReset, FentaTec.Game.Saves.ISavedStateSource
{
    public const double ActivateRadius = 8192;
    private readonly List<WorldInteraction> _items = [];
    private readonly List<GeneratorPowerState> _generators = [];
    private readonly List<RadioRuntime> _radios = [];
    private int _updates;
    private Dictionary<GameTask, WorldInteraction>? _byTask;
    private bool[] _startPressed = [];
    private bool _inWalk;
    private readonly HashSet<RadioRuntime> _walkedRadios = new(ReferenceEqualityComparer.Instance);

    public IReadOnlyList<WorldInteraction> Items => _items;
    public IReadOnlyList<RadioRuntime> Radios => _radios;
    // The game's clock, for hack/cabinet durations: service world time while a level runs
    // (the updates counter ticks only in the Level screen whose scripted GUI can open a parallel
    // modal, which would freeze a hack under Encyclopedia), the update counter when running a
    // bare registry in a test.
    public Func<int?>? Clock { get; set; }
    public Action<InteractionSoundEvent>? Sounds { get; set; }
    public IRadioSoundPlayer? RadioSounds { get; set; }
    internal int Now => Clock?.Invoke() ?? _updates;

    /// <summary>
    /// Generators and radios are collected before the other items. The radio random source falls
    /// back to a fixed seed of 1, so a build without one gives repeatable radio behaviour.
    /// </summary>
    public static WorldInteractionRegistry Build(
        GameTask root,
        LoadedMission mission,
        DoorRegistry doors,
        ScriptVarRegistry variables,
        ElevatorRegistry? elevators = null,
        FentaTec.Core.Numerics.IgiRandom? random = null,
        LevelExpressionRuntime? expressions = null)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(mission);
        ArgumentNullException.ThrowIfNull(doors);
        ArgumentNullException.ThrowIfNull(variables);
        var models = WorldInteractionCollector.ModelsByName(mission);
        expressions ??= new LevelExpressionRuntime(variables);
        var registry = new WorldInteractionRegistry();
        WorldInteractionCollector.CollectGenerators(root, registry, variables, expressions);
        WorldInteractionCollector.CollectRadios(root, registry, variables, expressions, random ?? new FentaTec.Core.Numerics.IgiRandom(1));
        WorldInteractionCollector.Collect(root, registry, models, doors, variables, expressions, elevators);
        return registry;
    }

    internal void Add(WorldInteraction item)
    {
        _items.Add(item);
        // Once set, this flag is never cleared. It lets ClaimsPlaced and TryGetPlacedPose skip the
        // item scan when no item names a placed task.
        _hasPlacedTasks |= item.PlacedTaskId >= 0;
        item.Task.PlacementsChanged();
    }

    internal void AddGenerator(GeneratorPowerState generator) => _generators.Add(generator);

    public void MarkLevelStart()
    {
        foreach (var item in _items)
        {
            item.MarkLevelStart();
        }
        foreach (var generator in _generators)
        {
            generator.MarkLevelStart();
        }
        foreach (var radio in _radios)
        {
            radio.MarkLevelStart();
        }

        // The server press flags are copied here and restored on reset. Without this, a restart
        // would compare new presses against stale flags and could miss or repeat a press edge.
        _startPressed = _serverPressed.ToArray();
    }

    public void ResetToLevelStart(ObjectCollisionIndex solids)
    {
        foreach (var item in _items)
        {
            item.ResetToLevelStart();
        }
        foreach (var generator in _generators)
        {
            generator.ResetToLevelStart();
        }
        foreach (var radio in _radios)
        {
            radio.ResetToLevelStart();
        }

        // A copy is assigned so that later ApplyState writes cannot change the level-start
        // snapshot.
        _serverPressed = _startPressed.ToArray();
    }

    public IEnumerable<KeyValuePair<GameTask, FentaTec.Game.Saves.ISavedState>> SavedStates(ObjectCollisionIndex solids) =>
        _items.Select(i => new KeyValuePair<GameTask, FentaTec.Game.Saves.ISavedState>(i.Task, i))
            .Concat(_generators.Select(g => new KeyValuePair<GameTask, FentaTec.Game.Saves.ISavedState>(g.Task, g)))
            .Concat(_radios.Select(r => new KeyValuePair<GameTask, FentaTec.Game.Saves.ISavedState>(r.Task, r)));

    internal void AddRadio(RadioRuntime radio) => _radios.Add(radio);

    // generator outputs (power relays) settle power-tagged doors before any walk, so a lift powered
    // by a lever that is already ON is ready the moment a human boards it (the engine settles reactor
    // and power-station doors before playback)
    public void SettleGenerators()
    {
        // Inside a walk the walk's own tick settles generators. Settling here as well would fire
        // their edges twice.
        if (_inWalk)
        {
            return;
        }
        foreach (var generator in _generators)
        {
            if (generator.IsInWorld())
            {
                generator.Settle();
            }
        }
    }

    // radios run through here both outside a walk (the main loop) and inside it (a level script does
    // not run during a walk); a walked radio belongs to its own RadioTask and is skipped here
    public void TickRadios(IRadioSoundPlayer sounds)
    {
        // The player is stored so radios run later by a RadioTask can use the same sound output.
        RadioSounds = sounds;
        foreach (var radio in _radios)
        {
            if (!_walkedRadios.Contains(radio))
            {
                radio.Tick(sounds);
            }
        }
    }

    // give a walked level the world interactions level scripts wait on: ObjectIsActive mirrors
    // task runtime flags onto the level's own tasks per tick, so a lever/switch task must live in that
    // level's tree. A switch is its level's own task; a lever (and anything else acted on from outside
    // the script) is bound to the level by path and mirrors its state forward each tick.
    public void AttachTo(LevelRun walker)
    {
        ArgumentNullException.ThrowIfNull(walker);
        foreach (var generator in _generators)
        {
            Adopt(generator.Task, walker, null, generator);
        }
        foreach (var item in _items)
        {
            // Openable doors are never adopted into the walked level, so their tasks keep running
            // through this registry.
            if (item.Type != InteractionActivateType.Door)
            {
                Adopt(item.Task, walker, item, null);
            }
        }
        foreach (var radio in _radios)
        {
            if (LevelTaskClass.TryAs<RadioTask>(radio.Task, walker, out var radioTask))
            {
                radioTask.Radio = radio;
                radioTask.Interactions = this;
                _walkedRadios.Add(radio);
            }
        }

        // During a walk the update counter advances only at the walk's tick end, because Tick
        // returns early from here on.
        walker.AddTickEnd(() => _updates++);
        _inWalk = true;
    }

    // true while a walked level drives these items: the walk's own tick settles them in its scripted
    // order (level start run each walk; a boarded lift's paused-level update ticks on the next tick
    // end), so the main loop's run and the generator settle skip rather than double-firing edges.
    internal bool RunsInWalk => _inWalk;

    private void Adopt(GameTask task, LevelRun level, WorldInteraction? item, GeneratorPowerState? power)
    {
        if (!LevelTaskClass.TryAs<WorldInteractionTask>(task, level, out var own))
        {
            return;
        }
        // rebind across walks: a second walk (a loaded save) carries the items on level-instance
        // tasks, mirroring only above their level-start snapshot; a repeat walk of the same tree
        // keeps the task's live mirror
        if (!ReferenceEquals(own.Interactions, this))
        {
            own.Interactions = this;
            own.Item = null;
        }
        own.Item ??= item;
        if (power != null && own is GeneratorTask genTask)
        {
            genTask.Power = power;
        }
    }

    // the engine's scripting updates t times per game tick; at least one update per tick
    public void Tick()
    {
        // A walked level drives adopted items through WorldInteractionTask.Run, so running them here
        // too would double their edges. Openable doors are not adopted and still run here.
        if (_inWalk)
        {
            var walkNow = Now;
            foreach (var door in _items)
            {
                if (door.IsInWorld && door.Type == InteractionActivateType.Door)
                {
                    door.Run(walkNow);
                }
            }
            return;
        }
        _updates++;
        // The clock is read once so every item in this pass sees the same time.
        var now = Now;
        foreach (var generator in _generators)
        {
            if (generator.IsInWorld())
            {
                generator.Tick();
            }
        }
        foreach (var item in _items)
        {
            if (!item.IsInWorld)
            {
                continue;
            }
            item.Run(now);
            if (item.StationaryGun is { IsOccupied: false } gun)
            {
                gun.TickEmpty();
            }
        }
    }

    // the part an AI sees: lever press, button press or terminal/cabinet completion. A door the AI
    // drives "By party directly" needs no script, so it opens without the key card its GUI asks for.
    public bool ActivateFromAi(int taskId)
    {
        // This is a linear search by task id that returns the first match. An unknown id returns
        // false and changes nothing.
        var item = _items.FirstOrDefault(candidate => candidate.Task.Id == taskId);
        if (item == null)
        {
            return false;
        }
        switch (item.Type)
        {
            case InteractionActivateType.Switch:
                item.Press();
                break;
            case InteractionActivateType.Door:
                item.Door?.Toggle();
                break;
            case InteractionActivateType.StationaryGun:
                // An AI acting on a stationary gun changes nothing here, but the call still
                // reports success.
                break;
            default:
                item.Use();
                break;
        }
        return true;
    }
    public AiStationaryGun? FindStationaryGun(int taskId) => _items.FirstOrDefault(item => item.Task.Id == taskId)?.StationaryGun;
    public bool IsPlayerOnStationaryGun(int taskId) => _items.FirstOrDefault(item => item.Task.Id == taskId)?.IsPlayerUsingStationaryGun == true;
    public bool TryGet(GameTask task, out WorldInteraction interaction)
    {
        ArgumentNullException.ThrowIfNull(task);
        // The lookup is built lazily on first use and is never rebuilt. Items added after the
        // first lookup are missing from it. TryAdd keeps the first item when several share a task.
        if (_byTask == null)
        {
            _byTask = new Dictionary<GameTask, WorldInteraction>(ReferenceEqualityComparer.Instance);
            foreach (var item in _items)
            {
                _byTask.TryAdd(item.Task, item);
            }
        }
        // Tasks are compared by reference, not by value equality.
        return _byTask.TryGetValue(task, out interaction!);
    }

    public int VariantOf(WorldPlacement placement)
    {
        ArgumentNullException.ThrowIfNull(placement);
        // Only Press items with placement variants pick a model slot. Any other case returns -1.
        return placement.Variants != null && placement.Owner is { } task
            && TryGet(task, out var item) && item.Type == InteractionActivateType.Switch ? item.ModelSlot : -1;
    }

    // IGI-1.exe 0x004D5A50 LAB_004d5b37 poses the matched World-script actor from the placed-task
    // transform before attached markers move on the fresh model.
    private bool _hasPlacedTasks;

    public bool WeaponHit(GameTask? task) => task != null && TryGet(task, out var item) && item.WeaponHit();

    public bool ClaimsPlaced(GameTask task)
    {
        if (_hasPlacedTasks)
        {
            foreach (var item in _items)
            {
                if (item.PlacedTaskId == task.Id)
                {
                    return true;
                }
            }
        }
        return false;
    }

    public bool TryGetPlacedPose(GameTask task, out Vector3d position, out Matrix3f orientation)
    {
        if (task != null && _hasPlacedTasks)
        {
            foreach (var item in _items)
            {
                if (item.PlacedTaskId == task.Id && item.PlacedPosition is { } itemPosition)
                {
                    position = itemPosition;
                    orientation = item.PlacedOrientation;
                    return true;
                }
            }
        }
        position = default;
        orientation = Matrix3f.Identity;
        return false;
    }

    // IGI-1.exe 0x0040feb0/0x004ea340 (electric fence): human walk input is blocked by the fence's
    // edge-collider contact and applies 100 damage when the segment touches the fence; AI routing uses
    // the same geometry instead of passing damage to human weapons.
    public WorldInteraction? FindElectrifiedFenceContact(Vector3d from, Vector3d to) =>
        _items.FirstOrDefault(item => item.IsInWorld && item.SegmentTouchesFence(from, to));

    public WorldInteraction? FindElectrifiedFenceNear(Vector3d point) =>
        _items.FirstOrDefault(item => item.IsInWorld && item.PointTouchesFence(point));

    public WorldInteraction? Resolve(Vector3d eye, float yaw, float pitch = 0) =>
        Resolve(eye, yaw, pitch, out _);

    public WorldInteraction? Resolve(Vector3d eye, float yaw, float pitch, out double resolvedAngle)
    {
        // Yaw 0 looks along +Y and positive yaw turns toward +X. Pitch raises Z. For example, yaw
        // = π/2 and pitch = 0 gives a look vector of (1, 0, 0).
        var look = new Vector3d(Math.Sin(yaw) * Math.Cos(pitch), Math.Cos(yaw) * Math.Cos(pitch), Math.Sin(pitch));
        WorldInteraction? best = null;
        var bestAngle = double.MaxValue;
        // LAB_004d1fa9 -> FUN_004caf90 -> FUN_0055d160 -> FUN_00552980 execute the selected
        // script context.CameraCollidables lookup before FUN_004ca510 makes the candidate offerable.
        foreach (var item in _items)
        {
            // Items that are out of the world, unavailable, or not offerable from this eye are
            // never candidates, whatever their angle.
            if (!item.IsInWorld || !item.IsAvailable || !item.CanOfferFrom(eye))
            {
                continue;
            }

            // ActionTBA.cs range = radius(meters) * ONE_METER, so visibility and the chosen
            // ActionConstObject follow the current repaired candidate point while x86_H still loads
            // the one-meter default.  Explosive placement candidates use the uncollided anchor
            // while their pointer is actor 10154: FUN_004cf7e0 wins the nearest distance and
            // FUN_004cf1b0 compares the direct line slopes.
            if (item.Type == InteractionActivateType.PlaceExplosive)
            {
                var candidate = item.CandidatePoint(eye);
                // An explosive spot must lie within ±45° of the view both horizontally and
                // vertically before its distance is tested.
                if (Offers(candidate - eye))
                {
                    // The radius converts metres to units at 4096 per metre, so the 0.75 m default
                    // is 3072 units. ActivateRadius of 8192 is 2 m.
                    var radius = (item.Task is PlaceExplosiveTbaTask task ? task.ActivateRadiusMetres : 0.75f) * 4096d;
                    ConsiderCandidate(item, candidate, radius);
                }
                continue;
            }

            // ActionTBA.cs VIEW_DISTANCE uses ONE_METER and the camera-relative candidate while
            // LAB_004caf6e/FUN_00551d60 keep owned actors in the overlap phase before any ray filter.
            ConsiderCandidate(item, item.CandidatePoint(eye), ActivateRadius);

            // A door overlaps its own door-frame object, camera to that frame is not blocked, and
            // FUN_00552980 selects the door-ID context before FUN_00551790 centers the gadget on
            // the movable frame at LAB_004cb155.
            if (item.Type == InteractionActivateType.Door)
            {
                // A door is tested a second time at its anchor. Either point can win it with the
                // smaller angle.
                ConsiderCandidate(item, item.Anchor, ActivateRadius);
            }
        }
        resolvedAngle = bestAngle;
        return best;

        bool Offers(Vector3d delta)
        {
            var yawUnit = new Vector3d(Math.Cos(yaw), -Math.Sin(yaw), 0);
            var pitchUnit = new Vector3d(-Math.Sin(yaw) * Math.Sin(pitch), -Math.Cos(yaw) * Math.Sin(pitch), Math.Cos(pitch));
            var forward = Vector3d.Dot(delta, look);
            return forward > 0 && Math.Abs(Math.Atan2(Vector3d.Dot(delta, pitchUnit), forward)) < MathF.PI / 4
                && Math.Abs(Math.Atan2(Vector3d.Dot(delta, yawUnit), forward)) < MathF.PI / 4;
        }

        void ConsiderCandidate(WorldInteraction item, Vector3d point, double radius)
        {
            var delta = point - eye;
            var distance = delta.Length;
            // A point exactly at the eye has no direction, so it is rejected before the division.
            if (distance <= 0 || distance >= radius)
            {
                return;
            }
            var alignment = Vector3d.Dot(delta / distance, look);
            if (alignment <= 0)
            {
                return;
            }
            // The clamp guards Acos against rounding just past ±1. The item chosen is the one with
            // the smallest angle to the view, not the nearest one.
            var angle = Math.Acos(Math.Clamp(alignment, -1, 1));
            if (angle < bestAngle)
            {
                bestAngle = angle;
                best = item;
            }
        }
    }

    // a mirrored region opens in timestamp order: a remote client runs only its own human walks,
    // so door, elevator and generator state follow the server's changes when state datagrams arrive
    public bool Mirrored { get; set; }
    public int MirroredChanges { get; private set; }
    private readonly BitWriter _state = new(256);
    private bool[] _serverPressed = [];
    private const int OwnPressEchoTicks = 30;

    // The server's side of ApplyState, in the order it reads: the item count, per item its on,
    // electrified, completed, searched, picked and pressed flags and its moved placement, then the
    // generators' powered flags and the radios' on flags, each list after its count.
    public byte[] CaptureState()
    {
        _state.Reset();
        _state.WriteVarUInt((uint)_items.Count);
        foreach (var item in _items)
        {
            _state.WriteBool(item.IsOn);
            _state.WriteBool(item.IsElectrified);
            _state.WriteBool(item.IsCompleted);
            _state.WriteBool(item.IsSearched);
            _state.WriteBool(item.IsPicked);
            _state.WriteBool(item.Pressed.Value);
            _state.WriteBool(item.PlacedPosition is not null);
            if (item.PlacedPosition is { } placed)
            {
                var at = FentaTec.Game.Multiplayer.Int3.From(placed);
                _state.WriteVarInt(at.X);
                _state.WriteVarInt(at.Y);
                _state.WriteVarInt(at.Z);
                _state.WriteBits(Quantize.AngleToBits(item.PlacedFacing), 16);
            }
        }
        _state.WriteVarUInt((uint)_generators.Count);
        foreach (var generator in _generators)
        {
            _state.WriteBool(generator.IsOn);
        }
        _state.WriteVarUInt((uint)_radios.Count);
        foreach (var radio in _radios)
        {
            _state.WriteBool(radio.IsOn);
        }
        return _state.ToArray();
    }

    // per item its flags and placement, then every generator's powered flag and every radio's
    // on/off flag: everything a level script waits on through ObjectIsActive, across regions and levels
    public void ApplyState(byte[]? state)
    {
        if (!Mirrored || state == null)
        {
            return;
        }
        var reader = new BitReader(state);
        // The item count is sent first. A datagram whose count does not match this level is
        // ignored completely.
        if ((int)reader.ReadVarUInt() != _items.Count)
        {
            return;
        }
        // The press flags are sized to match the items. Resizing clears them, so the next press
        // counts as a new rise.
        if (_serverPressed.Length != _items.Count) _serverPressed = new bool[_items.Count];
        for (var i = 0; i < _items.Count && !reader.IsOverflowed; i++)
        {
            var item = _items[i];
            var on = reader.ReadBool();
            var electrified = reader.ReadBool();
            var completed = reader.ReadBool();
            var searched = reader.ReadBool();
            var picked = reader.ReadBool();
            var pressed = reader.ReadBool();
            Vector3d? position = null;
            var yaw = 0f;
            if (reader.ReadBool())
            {
                position = new Vector3d(reader.ReadVarInt(), reader.ReadVarInt(), reader.ReadVarInt());
                yaw = Quantize.AngleFromBits((ushort)reader.ReadBits(16));
            }
            // An item whose fields ran past the buffer is not applied. Items before it were
            // already applied.
            if (reader.IsOverflowed)
            {
                return;
            }
            item.MirroredOn = on;
            if (item.Type == InteractionActivateType.Fence)
            {
                item.MirroredElectrified = electrified;
            }
            // a press rises exactly once across one datagram: an item pressed on both server ticks
            // between two sends replays its toggle here in order
            if (pressed && !_serverPressed[i] && !item.Pressed.Value
                && item.Type == InteractionActivateType.Switch && !item.PressedHereWithin(OwnPressEchoTicks))
            {
                item.PressAsServerDid();
                MirroredChanges++;
            }
            _serverPressed[i] = pressed;
            // Completion only ever moves forward. A server flag that turns false never undoes a
            // local finish.
            var newlyComplete = item.Type switch
            {
                InteractionActivateType.Terminal or InteractionActivateType.Generic or InteractionActivateType.PlaceExplosive => completed && !item.IsCompleted,
                InteractionActivateType.Cabinet => searched && !item.IsSearched,
                InteractionActivateType.Door => picked && !item.IsPicked,
                _ => false
            };
            if (newlyComplete)
            {
                item.FinishAsServerDid();
                MirroredChanges++;
            }
            // A placement is moved only when it is new or has shifted by more than 1 unit. This
            // avoids replaying quantisation jitter.
            if (position is { } placed && (item.PlacedPosition is not { } current || Vector3d.Distance(current, placed) > 1.0))
            {
                item.PlaceTask(placed, yaw);
                MirroredChanges++;
            }
        }
        // The radio section is read only when the generator count matched, because the bits after
        // a mismatch would be misaligned.
        if ((int)reader.ReadVarUInt() == _generators.Count)
        {
            foreach (var generator in _generators)
            {
                generator.MirroredOn = reader.ReadBool();
            }
            if ((int)reader.ReadVarUInt() == _radios.Count)
            {
                foreach (var radio in _radios)
                {
                    radio.MirroredOn = reader.ReadBool();
                }
            }
        }
    }
}
