using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Game.Physics;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Net;

namespace FentaTec.Game.Igi1.Multiplayer;

/// <summary>
/// Applies a server's reply to the game on this machine: the level's state, this fighter's place,
/// held weapons and health, and each other fighter's place as shown. While one is here the level's
/// own rules are mirrored from the server rather than run locally.
/// </summary>
public sealed class Igi1ClientWorld : IReplicatedClientWorld
{
    private readonly Igi1Gameplay _game;
    private readonly Dictionary<int, Igi1NetworkPlayer> _others = new();

    /// <summary>
    /// This buffer is filled in place by Igi1Command.Pack on each read of LocalFrame.
    /// </summary>
    private readonly float[] _channels = new float[49];

    /// <summary>Each replicated human as it came last.</summary>
    private readonly Dictionary<int, ReplicatedHuman> _shown = new();
    private int _ownEntity = -1;
    private readonly Dictionary<int, string> _names = new();

    /// <summary>What each fighter wears, by the name the level knows it by.</summary>
    private readonly Dictionary<int, string> _skins = new();
    private readonly Dictionary<int, byte> _shotsDrawn = new();

    // The newest snapshot whose impacts were played, so one that comes twice is played once.
    private long _impactsShown = long.MinValue;
    private readonly Dictionary<int, object> _bloodOwners = new();
    private byte[]? _serverDoors;
    private int[] _doorDisagreement = Array.Empty<int>();
    private const int DoorPatience = 30;
    private const double LiftTolerance = 512;
    private long _liftsChecked = long.MinValue;
    private int _offLadderThere;
    private const int LadderPatience = 45;

    /// <summary>How far a round may have come between two samples and still be drawn as the same
    /// one moving on.</summary>
    private const double ProjectileJumpUnits = 16384;

    /// <summary>The newest snapshot whose projectiles were taken, so one that comes twice is taken once.</summary>
    private long _projectilesTaken = long.MinValue;

    private readonly List<ShownProjectile> _previousProjectiles = new();
    private readonly List<int> _previousOwners = new();
    private readonly List<int> _shownOwners = new();

    /// <summary>How many wrecks the server reported and this machine applied.</summary>
    public int WrecksTaken { get; private set; }

    /// <summary>How many times a lift was moved to where the server reported it.</summary>
    public int LiftsTaken { get; private set; }

    /// <summary>The newest snapshot whose wrecks and tasks were applied, so a late packet is never
    /// applied over the state it carries.</summary>
    private long _wrecksChecked = long.MinValue;
    private string _mode = "coop";
    private Func<int, int?> _teamOf = _ => null;
    private int? _ownTeam;

    /// <summary>
    /// The bodies of the other fighters as this world's soldiers and renderer see them.
    /// </summary>
    private List<PartnerBody> PartnerBodies()
    {
        var bodies = new List<PartnerBody>();
        foreach (var human in _shown.Values)
        {
            var dead = (human.Flags & ReplicatedHumanCondition.Alive) != 0;
            // A shot counts as fresh only when the count differs from the one last drawn. A
            // fighter seen for the first time never shows a fresh shot.
            var shot = _shotsDrawn.TryGetValue(human.Id, out var drawn) && drawn != human.Shots;
            _shotsDrawn[human.Id] = human.Shots;
            // Weapons are sent as id + 1, with 0 meaning none. Id 200 is the bomb, which is not
            // looked up in the weapon table.
            WeaponType? weapon = human.Weapon - 1 == 200
                ? Igi1BombWeapon.Type
                : human.Weapon > 0 && _game.PlayerSetup?.Weapons is { } all && all.TryGet(human.Weapon - 1, out var type)
                    ? type
                    : null;
            bodies.Add(new PartnerBody(
                human.Id,
                human.Position.ToVector(),
                -Quantize.AngleFromBits(human.Yaw),
                human.State - 1,
                Loops: true,
                Pose: new PlayerBodyPose(
                    human.Action - 1,
                    (human.Flags & ReplicatedHumanCondition.UpperOneShot) == 0,
                    0,
                    human.ActionSequence,
                    Quantize.AngleFromBits(human.Pitch)),
                Weapon: weapon,
                ShotSequence: human.Shots,
                Fired: shot,
                ClipTime: (human.Flags & ReplicatedHumanCondition.BodyClip) == 0 ? null : Igi1ReplicatedWorld.UnpackClipTime(human.ClipTime),
                Name: PlayerSides.ShowsName(_mode, _ownTeam, _teamOf(human.Id)) ? _names.GetValueOrDefault(human.Id) : null,
                Dead: !dead,
                Revive: !dead && PlayerSides.Revivable(_mode) ? human.Health / 255f : null,
                Model: PlayerSkins.Of(_skins.GetValueOrDefault(human.Id)).Model,
                CarriesBomb: (human.Flags & ReplicatedHumanCondition.Bomb) != 0));
        }
        return bodies;
    }

    public Igi1ClientWorld(Igi1Gameplay game)
    {
        _game = game ?? throw new ArgumentNullException(nameof(game));
        // Hooking the world to this instance's bodies means the renderer and soldiers read
        // replicated fighters through PartnerBodies.
        _game.World.PartnerBodies = PartnerBodies;

        // On this side the world's rules come from the server, so the ones that would decide them
        // here are mirrored rather than run.
        _game.World.CoopClient = true;
        if (_game.World.Objectives is { } objectives) objectives.Mirrored = true;
        if (_game.World.Cutscenes is { } runs) runs.Mirrored = true;
        if (_game.World.GunPickups is { } guns) guns.Mirrored = true;
        if (_game.World.GenericPickups is { } objects) objects.Mirrored = true;
        if (_game.World.Interactions is { } touched) touched.Mirrored = true;
        if (_game.World.Elevators is { } lifts) lifts.Mirrored = true;
        if (_game.World.SecurityCameras is { } cameras)
        {
            cameras.Mirrored = true;
            cameras.MirroredDestruction = camera => _game.Blasts.ShootOut(camera.Task);
        }

        // Soldiers are driven only by puppeting from snapshots, never by local AI.
        if (_game.World.Soldiers is { } soldiers) soldiers.PuppetsOnly = true;
    }

    /// <summary>
    /// Whether this machine's own fighter carries the weapon with the given script id.
    /// </summary>
    public bool CarriesOwn(string weapon) =>
        _game.World.Player?.Weapons is { } weapons &&
        _game.PlayerSetup?.Weapons is { } all &&
        all.TryGetByScriptId(weapon, out var type) &&
        weapons.HasWeapon(type.WeaponId);

    public void GiveOwn(string weapon, int rounds, bool equip)
    {
        if (_game.World.Player is { } player &&
            _game.PlayerSetup is { } setup &&
            setup.Give(player, weapon, rounds) &&
            equip)
        {
            Igi1PlayerSetup.TakeInHand(player, setup, weapon);
        }
    }

    public void ResetToLevelStart()
    {
        _game.ResetToLevelStart();
        _game.World.Player?.ReleaseLadder();
        _offLadderThere = 0;
    }

    public void MarkLevelStart() => _game.MarkLevelStart();

    public void ArmOwn(IReadOnlyList<(string WeaponId, int Rounds)> kit, bool fresh)
    {
        if (_game.World.Player is { } player && _game.PlayerSetup is { } setup)
            setup.Arm(player, kit, fresh);
    }

    /// <summary>
    /// Another fighter's, by the entity the server numbers them on. <see langword="null"/> before
    /// they have been shown to this machine.
    /// </summary>
    public Igi1NetworkPlayer? OtherOf(int id) => _others.GetValueOrDefault(id);

    public IReadOnlyCollection<int> Shown => _others.Keys;

    /// <summary>This fighter's own sample for this click: the input frame, the view it came from
    /// and the weapon it holds, packed into the same buffer every time.</summary>
    public ReadOnlySpan<float> LocalFrame
    {
        get
        {
            // With no player, the buffer keeps whatever the last pack wrote.
            if (_game.World.Player is { } player)
                Igi1Command.Pack(player.LastFrame, player.FrameYaw, player.FramePitch, _channels, player.FrameAim,
                    player.Weapons?.ChosenWeaponId ?? -1);
            return _channels;
        }
    }

    /// <summary>Where this machine's own fighter is.</summary>
    public Vector3d LocalPosition => _game.World.Player?.Body.Position ?? default;

    public void ApplyOwn(in ReplicatedHuman self)
    {
        _ownEntity = self.Id;
        if (_game.World.Player is { } canDrop) canDrop.CanDropWeapons = true;
        var alive = (self.Flags & ReplicatedHumanCondition.Alive) != 0;
        // A death or a revive returns before the rest of the sample. Weapons, clips, ladder and
        // health wait for the next one.
        if (!alive && !_game.World.IsPlayerDead && _game.World.Player is { } dying)
        {
            _game.Harm.BeginPlayerDeath(dying.Body.Position, 0, -1, default);
            return;
        }
        if (alive && _game.World.IsPlayerDead)
        {
            _game.Harm.RevivePlayer(self.Position.ToVector(), Quantize.AngleFromBits(self.Yaw));
            return;
        }
        // A dead fighter whose death has already begun takes nothing further from the sample.
        if (!alive) return;
        var crouching = (self.Flags & ReplicatedHumanCondition.BodyClip) != 0;
        if (_game.World.Player is { } player)
        {
            Igi1BombWeapon.Keep(player, (self.Flags & ReplicatedHumanCondition.Bomb) != 0);
            var animation = self.State - 1;
            // The unsigned compare accepts only animations 900 and 901, because anything below 900
            // wraps to a large value. Those clips play only while flag 32 is set.
            if (crouching && (uint)(animation - 900) <= 1)
                player.PlayModeClip(animation, Igi1ReplicatedWorld.UnpackClipTime(self.ClipTime));
            else if (player.ModeAnimation >= 0) player.PlayModeClip(-1, 0f);
        }
        // This counts consecutive samples where this body is on a ladder but the server's flag 32
        // is clear. After more than LadderPatience such samples the ladder is let go.
        _offLadderThere = _game.World.Player is { IsOnLadder: true } && !crouching
            ? _offLadderThere + 1
            : 0;
        if (_offLadderThere > LadderPatience && _game.World.Player is { } forLadder)
        {
            forLadder.ReleaseLadder();
            _offLadderThere = 0;
        }
        var previous = _game.World.PlayerLife.Health;
        var held = self.Health / 255f;
        var by = previous.RemainingFraction;
        // A server reading of full health resets life outright. A lower reading is applied at once
        // as damage. For example, held 0.5 against a local 0.8 deals 0.3 of the maximum.
        if (held >= 0.999f && by < 0.999f) previous.Reset();
        else if (held < by - 0.01f) previous.ApplyDirect(0, (by - held) * previous.MaximumHealth);
        // A local value below the server's by more than 0.01 counts one sample. Only after more
        // than HealthPatience samples in a row is the gap healed, so brief lag is not healed
        // early.
        _healthBehind = held > by + 0.01f ? _healthBehind + 1 : 0;
        if (_healthBehind > HealthPatience) { previous.HealFraction(held - by); _healthBehind = 0; }
    }

    private int _healthBehind;
    private const int HealthPatience = 60;
    private const double StrayThrowUnits = 8192;

    /// <summary>Whether this machine's own fighter is carrying the bomb.</summary>
    public bool? HoldsBomb => _game.World.Player is { } player && Igi1BombWeapon.Holds(player);

    /// <summary>
    /// What the level's own state is: the objectives, the cutscene runs and the pickups.
    /// </summary>
    public void ApplyLevel(byte[] state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The read order must match the writer: objectives, a flag with the cutscene runs, then
        // the pickups.
        var reader = new BitReader(state);
        // Only the first level state read is marked first.
        _game.World.Objectives?.ReadState(ref reader, catchingUp: !_levelTaken);
        _levelTaken = true;

        if (reader.ReadBool()) _game.World.Cutscenes?.ReadRuns(ref reader);
        ReadPickups(ref reader);
    }

    /// <summary>
    /// A place as the wire carries it: a quantized position followed by a row-major basis.
    /// </summary>
    private static (Vector3d Position, Matrix3f Basis) ReadPlace(ref BitReader reader, scoped Span<float> basisRows)
    {
        var position = new Vector3d(reader.ReadVarInt(), reader.ReadVarInt(), reader.ReadVarInt());
        for (var i = 0; i < basisRows.Length; i++)
            basisRows[i] = reader.ReadSingle();
        return (position, Matrix3f.FromRowMajor(basisRows));
    }

    /// <summary>One slot's null for something that is absent.</summary>
    private const ushort NoSource = 0;

    /// <summary>
    /// The two pickup registries as they stand on the server, in the order the level parsed them:
    /// who holds each, and where a loose gun lies or flies.
    /// </summary>
    private void ReadPickups(ref BitReader reader)
    {
        var player = _game.World.Player;
        Span<float> rows = stackalloc float[9];
        var guns = (int)reader.ReadVarUInt();
        // Reading stops once the reader overflows, so a short buffer never makes pickups from
        // garbage.
        for (var i = 0; i < guns && !reader.IsOverflowed; i++)
        {
            var holder = (byte)reader.ReadBits(8);
            var pickup = _game.World.GunPickups is { } present && i < present.Items.Count
                ? present.Items[i]
                : null;
            if (reader.ReadBool())
            {
                var weapon = (int)reader.ReadVarUInt();
                var source = reader.ReadVarUInt();
                // The source is sent as entity + 1, and NoSource (0) means none.
                var sourceEntity = source != NoSource ? (int)source - 1 : (int?)null;
                (Vector3d Position, Matrix3f Basis, Vector3d Velocity)? thrown = null;
                if (reader.ReadBool())
                {
                    var (from, basis) = ReadPlace(ref reader, rows);
                    thrown = (from, basis, new Vector3d(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
                }
                (Vector3d Position, Matrix3f Basis)? inPlace = reader.ReadBool() ? ReadPlace(ref reader, rows) : null;

                // A pickup the server has but this machine does not is made here as the server
                // records it.
                if (pickup is null)
                {
                    if (_game.World.GunPickups is { } registry && _game.PlayerSetup?.Weapons is { } types)
                    {
                        // Weapon 200 is taken as the bomb when the weapon table has no entry for
                        // it.
                        if (!types.TryGet(weapon, out WeaponType? type))
                            type = weapon == 200 ? Igi1BombWeapon.Type : null;
                        if (type is not null)
                        {
                            // A flight is only used when no resting place is sent. With neither,
                            // no pickup is made.
                            pickup = thrown is { } flight && inPlace is null
                                ? registry.Throw(flight.Position, flight.Basis, type, flight.Velocity, sourceEntity, null)
                                : inPlace is { } rest
                                    ? registry.SpawnResting(rest.Position, rest.Basis, type, sourceEntity)
                                    : null;

                            if (pickup is { IsMoving: true } && weapon == 200 && Igi1BombWeapon.Collider is { } rear)
                                pickup.UseCollider(rear);
                        }
                    }
                }
                // A loose pickup's place is the server's, so one this machine had settled somewhere
                // else steps where the server says.
                else if (!pickup.IsCollected && inPlace is { } there)
                {
                    // A resting pickup is moved whenever it is more than one unit off. One still
                    // moving is only corrected if it has strayed more than StrayThrowUnits.
                    if (!pickup.IsMoving || Vector3d.Distance(pickup.Position, there.Position) > StrayThrowUnits)
                        if (Vector3d.Distance(pickup.Position, there.Position) > 1)
                            pickup.Rest(there.Position, there.Basis);
                }
            }

            // Whoever is holding it has taken it: this machine's own fighter takes it itself,
            // anyone else's is withdrawn from the world.
            if (pickup is { IsCollected: false } && holder != NoSource)
            {
                // A holder on the wire is entity + 1, and 0 means nobody. This fighter's own
                // entity therefore matches _ownEntity + 1.
                if (player is not null && holder == _ownEntity + 1) player.TakePickup(pickup);
                else _game.World.GunPickups!.Withdraw(pickup);
            }
        }
        var objects = (int)reader.ReadVarUInt();
        for (var i = 0; i < objects && !reader.IsOverflowed; i++)
        {
            var holder = (byte)reader.ReadBits(8);
            // Slots with no holder, slots past this level's list, and objects already collected
            // are skipped.
            if (holder == NoSource || _game.World.GenericPickups is not { } ones ||
                i >= ones.Items.Count || ones.Items[i] is { IsCollected: true })
                continue;
            if (player is not null && holder == _ownEntity + 1) player.TakePickup(ones.Items[i]);
            else ones.Take(ones.Items[i]);
        }
    }

    /// <summary>
    /// A player's name, once it has arrived, shown for as long as the world shows them at all.
    /// </summary>
    public void Name(int entity, string name)
    {
        _names[entity] = name;
        if (_others.TryGetValue(entity, out var player)) player.Name = name;
    }

    /// <summary>How this fighter looks.</summary>
    public void Skin(int entity, string skin) => _skins[entity] = skin;
    private bool _levelTaken;

    /// <summary>
    /// How this match plays: the mode, each fighter's team and this machine's own team.
    /// </summary>
    public void Sides(string mode, Func<int, int?> teamOf, int? ownTeam)
    {
        _mode = mode;
        _teamOf = teamOf;
        _ownTeam = ownTeam;

        // In versus modes, cutscenes are held and pickups are marked as cleared.
        if (GameModes.IsVersus(mode) && _game.World.Cutscenes is { } held && !held.Held)
            held.Held = true;

        if (GameModes.IsVersus(mode))
        {
            if (_game.World.GunPickups is { } lay) lay.LevelCleared = true;
            if (_game.World.GenericPickups is { } things) things.LevelCleared = true;
        }
    }

    /// <summary>
    /// Moves this machine's own fighter by the server's correction.
    /// </summary>
    public void MoveLocal(Vector3d offset, bool serverGrounded)
    {
        if (_game.World.Player is { } player)
        {
            player.Shift(offset);
            player.ViewError.Note(offset);

            // Lifted up while the server has the fighter grounded: a fall this machine had begun
            // is stopped.
            if (serverGrounded && offset.Z > 0 && !player.IsOnLadder && !player.Body.IsGrounded &&
                player.Body.Velocity.Z < 0)
                player.Body.StopStrayFall();
        }
    }

    /// <summary>Takes on or repositions a fighter's or soldier's body.</summary>
    public void Show(in ReplicatedHuman human)
    {
        // Entity ids from 100000 up are soldiers. The soldier's runtime id is the entity id less
        // 100000.
        if (human.Id >= 100000)
        {
            var soldierId = human.Id - 100000;
            var soldiers = _game.World.Soldiers;

            // A soldier not over here yet is brought into being as the server did, from the slot
            // it came from.
            if (soldiers is not null)
            {
                // A missing soldier is only made when it is alive and has a source slot, sent as
                // slot + 1.
                var found = soldiers.SoldierByRuntimeId(soldierId) ??
                    (human.Source > 0 && (human.Flags & ReplicatedHumanCondition.Alive) != 0
                        ? soldiers.ReplaceAsServerDid(human.Source - 1, soldierId)
                        : null);
                if (found is not null)
                {
                    soldiers.PuppetsOnly = true;
                    soldiers.Puppet(found, new SoldierPuppet(human.Position.ToVector(),
                        Quantize.AngleFromBits(human.Yaw), human.State - 1, human.Action - 1,
                        Quantize.AngleFromBits(human.Pitch), (human.Flags & ReplicatedHumanCondition.Alive) != 0, human.Shots));
                }
            }
            return;
        }
        // When no extra body is available, nothing is recorded. The next Show tries again.
        if (!_others.TryGetValue(human.Id, out var player))
        {
            // No extra body to be had leaves this one unshown.
            if (_game.PlayerSetup?.BeginExtra() is not { } view) return;
            player = new Igi1NetworkPlayer(view.Item1, view.Item2) { Entity = human.Id };
            _others[human.Id] = player;
            _game.World.ShownPartners.Add(player);
        }
        _shown[human.Id] = human;
        player.IsDead = (human.Flags & ReplicatedHumanCondition.Alive) == 0;
        player.Player.Body.Position = human.Position.ToVector();
        player.Player.Body.Yaw = Quantize.AngleFromBits(human.Yaw);
        player.Player.Body.Pitch = Quantize.AngleFromBits(human.Pitch);
    }

    /// <summary>
    /// A shove this machine's own body took, replayed over the commands since it and handed to the
    /// prediction. Nothing when there is no living player here.
    /// </summary>
    private void TakeShove(Vector3f push, int commands, PredictionReconciler predictions)
    {
        var player = _game.World.Player;
        if (player is null || _game.World.IsPlayerDead) return;
        var positions = player.CatchUpHitShove(push, commands);
        // The newest of the replayed positions is left out of what is handed to the prediction.
        if (positions.Count > 1)
            predictions.ShiftNewest(positions.GetRange(0, positions.Count - 1));
    }

    /// <summary>
    /// This level's lifts as the server says they are, carried ahead by the ticks this machine is
    /// ahead. One heading elsewhere or farther off than the tolerance is restored to that, and a
    /// passenger here is shifted along with it.
    /// </summary>
    private void ApplyLifts(Snapshot snapshot, int lead)
    {
        // Each tick is applied at most once, and a tick at or below the last one checked is
        // ignored.
        if (snapshot.Tick <= _liftsChecked || snapshot.Lifts is not { } reported
            || _game.World.Elevators is not { Elevators.Count: > 0 } lifts)
            return;
        _liftsChecked = snapshot.Tick;
        for (var i = 0; i < lifts.Elevators.Count && i < reported.Length; i++)
        {
            var placed = lifts.Elevators[i];
            var says = reported[i];
            var theirs = placed.State.Project(
                new ElevatorMotion(says.Position.ToVector(), says.Floor, says.Target >= 0 ? says.Target : null, says.Speed),
                lead);
            var ours = placed.State.Motion;
            var retargeted = theirs.Target is { } target && target != ours.Target;
            // A lift is left alone when it keeps its target and lies within LiftTolerance of the
            // server's projected place.
            if (!retargeted && Vector3d.Distance(theirs.Position, ours.Position) <= LiftTolerance)
                continue;

            // The passenger test runs before Restore, against the lift's old place, and the body
            // is shifted by the same delta the lift moves.
            if (_game.World.Player is { } player &&
                ElevatorRegistry.IsPassenger(placed, player.Body.Position, _game.World.Solids))
                player.Shift(theirs.Position - ours.Position);
            lifts.Restore(placed, theirs, _game.World.Solids);
            LiftsTaken++;
        }
    }

    /// <summary>The lift this machine's own fighter stands on and where it is. <see langword="null"/>
    /// where this body is on no lift.</summary>
    public PlatformFrame? LocalPlatform
    {
        get
        {
            if (_game.World.Elevators is not { Elevators.Count: > 0 } lifts ||
                _game.World.Player is not { IsOnLadder: false } player || _game.World.IsPlayerDead)
                return null;
            // At most 64 lift slots are searched.
            for (var i = 0; i < lifts.Elevators.Count && i < 64; i++)
            {
                var placed = lifts.Elevators[i];
                if (ElevatorRegistry.IsPassenger(placed, player.Body.Position, _game.World.Solids))
                    return new PlatformFrame(i, placed.State.Position);
            }
            return null;
        }
    }

    /// <summary>Where the lift in the given slot is. <see langword="null"/> for a slot this machine
    /// has no lift for.</summary>
    public Vector3d? PlatformOrigin(int index) =>
        _game.World.Elevators is not { } lifts || (uint)index >= lifts.Elevators.Count
            ? null
            : lifts.Elevators[index].State.Position;

    /// <summary>Drops a fighter from the world.</summary>
    public void Hide(int id)
    {
        // The shot count is dropped too, so a fighter shown again later starts without a fresh
        // shot.
        if (_others.Remove(id, out var player)) _game.World.ShownPartners.Remove(player);
        _shown.Remove(id);
        _shotsDrawn.Remove(id);
    }

    void IReplicatedClientWorld.ApplyOwn(in ReplicatedHuman self) => ApplyOwn(in self);

    void IReplicatedClientWorld.Show(in ReplicatedHuman human) => Show(in human);

    /// <summary>
    /// Applies a snapshot: lifts, senses and impacts, projectiles, cameras, wrecks and tasks, and
    /// the level's doors. What a snapshot cues is acted on once, on the first snapshot carrying it.
    /// </summary>
    public void ApplyWorld(Snapshot snapshot, int? ownEntity, int ticksAhead, PredictionReconciler predictions)
    {
        ArgumentNullException.ThrowIfNull(predictions);
        ArgumentNullException.ThrowIfNull(snapshot);

        ApplyLifts(snapshot, ticksAhead);
        // Other humans are hooked up on the first snapshot where this fighter has none.
        if (_game.World.Player is { OtherHumans: null } self)
            SessionHumans.Meet(_game.World, self, () => false);

        // Senses and impacts are played once per tick. A repeated or older snapshot plays none.
        if (snapshot.Tick > _impactsShown)
        {
            _impactsShown = snapshot.Tick;
            foreach (var felt in snapshot.Senses ?? Array.Empty<ReplicatedSense>())
                if (felt.Entity == ownEntity)
                    if (RemotePlayerSenses.TryShove(in felt, out var pushed, out var wasShotAt))
                        TakeShove(pushed, wasShotAt + ticksAhead, predictions);
                    else RemotePlayerSenses.Replay(in felt, _game.Harm.Own.Senses);
            foreach (var impact in snapshot.Impacts ?? Array.Empty<ReplicatedImpact>())
                if (impact.Source != ownEntity)
                {
                    // One owner's rounds share one queue so they play in the order they came.
                    var owner = _bloodOwners.TryGetValue(impact.Source, out var stations)
                        ? stations
                        : _bloodOwners[impact.Source] = new();
                    if (impact.Kind == ImpactKind.Blast) _game.Blasts.ReplayBlast(in impact);
                    else if (impact.Kind == ImpactKind.GrenadeBounce) _game.Audio.PlayGrenadeBounce(impact.Position.ToVector());
                    else if (impact.Kind == ImpactKind.MineArmed) _game.Audio.PlayMineArm(impact.Position.ToVector());
                    else _game.Impacts.Replay(in impact, owner);
                }
        }

        // Projectiles are taken once per tick, just as impacts are.
        if (snapshot.Tick > _projectilesTaken)
        {
            _projectilesTaken = snapshot.Tick;
            ShowProjectiles(snapshot.Projectiles, ownEntity);
        }

        _game.World.SecurityCameras?.Mirror(snapshot.Cameras);

        // Wrecks and tasks are applied once per tick, so a late packet cannot roll them back.
        if (snapshot.Tick > _wrecksChecked)
        {
            _wrecksChecked = snapshot.Tick;
            WrecksTaken += _game.Blasts.ApplyWrecks(snapshot.Wrecks);
            _game.World.Interactions?.ApplyState(snapshot.Tasks);
        }

        // The level's own doors as the server says they are, one bit each in the order of the
        // level's own door list.
        if (snapshot.Doors is not { } wire || _game.World.Doors is not { Doors.Count: > 0 } doors)
            return;
        // The counters are remade whenever the door count differs, which also sets every count
        // back to zero.
        if (_doorDisagreement.Length != doors.Doors.Count)
            _doorDisagreement = new int[doors.Doors.Count];

        // A door the server changed is applied at once; one that keeps disagreeing is applied
        // after a while.
        for (var i = 0; i < doors.Doors.Count && i >> 3 < wire.Length; i++)
        {
            // Door i lives in bit (i & 7) of byte (i >> 3). For example, door 10 is bit 2 of byte
            // 1. The loop stops at whichever runs out first, the level's doors or the wire's
            // bytes.
            var theirs = (wire[i >> 3] & (1 << (i & 7))) != 0;
            // With no earlier wire, or an earlier wire too short to hold this door's byte, every
            // door counts as changed. The server's state is then applied at once.
            var changed = _serverDoors is null || i >> 3 >= _serverDoors.Length
                || ((_serverDoors[i >> 3] & (1 << (i & 7))) != 0) != theirs;
            var state = doors.Doors[i].State;
            // The disagreement count only grows while the local door's commanded state differs
            // from the server's. After more than DoorPatience snapshots in a row, the server's
            // state is forced.
            if (state.IsCommandedOpen == theirs) _doorDisagreement[i] = 0;
            else _doorDisagreement[i]++;
            if (changed || _doorDisagreement[i] > DoorPatience)
            {
                if (theirs) state.CommandOpen(); else state.CommandClosed();
                _doorDisagreement[i] = 0;
            }
        }
        // This wire is kept as the baseline that the next snapshot's doors are compared against to
        // spot a change.
        _serverDoors = wire;
    }

    /// <summary>
    /// The server's rounds in the air: each slot's owner and model is matched against the one
    /// before it so a round is drawn moving on from where it was.
    /// </summary>
    private void ShowProjectiles(ReplicatedProjectile[]? sent, int? ownEntity)
    {
        var shown = _game.World.ShownProjectiles;
        // The shown list and owner list are copied before being cleared, because both are refilled
        // in place below and the matching reads the copies.
        _previousProjectiles.Clear();
        _previousProjectiles.AddRange(shown);
        _previousOwners.Clear();
        _previousOwners.AddRange(_shownOwners);
        shown.Clear();
        _shownOwners.Clear();
        foreach (var projectile in sent ?? Array.Empty<ReplicatedProjectile>())
        {
            // This machine's own rounds are already shown by its own shots.
            if (projectile.Owner == ownEntity) continue;
            var position = projectile.Position.ToVector();

            // Which of the owner's rounds this slot is.
            var index = _shownOwners.Count(o => o == projectile.Owner);

            // Without a previous the position stands as it is.
            var displayed = position;
            // The loop walks the previous rounds and counts only those with the same owner. It
            // stops at the one whose count equals this round's index.
            for (int before = 0, skipped = 0; before < _previousProjectiles.Count; before++)
            {
                if (_previousOwners[before] == projectile.Owner && skipped++ == index)
                {
                    // A round that moved farther than it could have between two samples is not
                    // drawn on from where it was.
                    var previous = _previousProjectiles[before];
                    // The round keeps its old drawn position only when the model matches and the
                    // jump is at most ProjectileJumpUnits. Otherwise it starts fresh at the
                    // reported position.
                    if (previous.Model == projectile.Model && Vector3d.Distance(previous.Position, position) <= ProjectileJumpUnits)
                        displayed = previous.Position;
                    break;
                }
            }
            shown.Add(new ShownProjectile(projectile.Model, displayed, position, projectile.Orientation,
                projectile.Owner, index));
            _shownOwners.Add(projectile.Owner);
        }
    }
}
