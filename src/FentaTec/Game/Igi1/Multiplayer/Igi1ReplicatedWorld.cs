using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Configuration;
using FentaTec.Core.Numerics;
using FentaTec.Engine;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Igi1.Weapons;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Game.Player;
using FentaTec.Game.Physics;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Net;

namespace FentaTec.Game.Igi1.Multiplayer;

/// <summary>
/// IGI 1's replicated world: the host's player, every connected player, every
/// soldier and every door behind one polled surface (<see cref="HostEntity"/> is
/// the host's player entity; soldiers start at <see cref="SoldierEntityBase"/>).
/// </summary>
public sealed partial class Igi1ReplicatedWorld : IReplicatedWorld
{
	private readonly List<CombatNote> _combat = new();
	private readonly Dictionary<int, float> _healthSeen = new();
	/// <summary>
	/// Keyed by the tally object itself, so two tallies that compare equal by value still keep
	/// separate counts.
	/// </summary>
	private readonly Dictionary<ShotTally, (int Hits, int Kills)> _tallied = new(ReferenceEqualityComparer.Instance);
	private readonly Dictionary<int, ShooterTally> _shooterTallies = new();
	private readonly Dictionary<int, int> _shotsSeen = new();
	private readonly List<string> _shotLines = new();
	private int _unknownShooterHits;
	private int _shotLinesDropped;
	private const int MaxShotLines = 400;

	/// <summary>Take what the next snapshot's going to say: new hits, kills, and
	/// who's hurting now. Called once per snapshot being built.</summary>
	public IReadOnlyList<CombatNote> TakeCombat()
	{
		foreach ((int entity, PlayerCamera rig) in Rigs())
		{
			ShotTally tally = rig.Shots;
			(int hits, int kills) = _tallied.GetValueOrDefault(tally, (tally.SoldierHits, tally.SoldierKills));
			// One note per rig per call at most. A kill and extra hits in the same interval become
			// a single note, flagged as a kill.
			if (tally.SoldierHits > hits || tally.SoldierKills > kills)
			{
				bool killed = tally.SoldierKills > kills;
				_combat.Add(new CombatNote(
					entity, Victim: -1, 0f, killed,
					killed ? tally.LastKillHead : tally.LastHitHead, rig.Body.Position));
			}
			// Always written back, so the next call compares against what this call saw.
			_tallied[tally] = (tally.SoldierHits, tally.SoldierKills);
		}
		// The empty array avoids allocating on the common quiet snapshot.
		if (_combat.Count is 0) return Array.Empty<CombatNote>();
		// Copy before clearing, because the list is reused for the next snapshot.
		CombatNote[] out_ = _combat.ToArray();
		_combat.Clear();
		return out_;
	}

	private void NoteCombat(IHarmedPlayer hurt, int victim, int? attacker, bool head = false)
	{
		float now = hurt.Health.RemainingFraction;
		// Damage is measured from the last health seen. If there is no record, or health has gone
		// up since (for example after a revive), it is measured from full health. Example: seen
		// 0.8, now 0.5 gives 0.3 dealt.
		float was = _healthSeen.TryGetValue(victim, out float seen) && seen >= now ? seen : 1f;
		_healthSeen[victim] = now;
		// The origin is the shooter's position when the shooter is a known human. Otherwise it is
		// the victim's own position, or the zero vector with no rig.
		var origin = attacker is int id && RigOf(id) is { } shooter ? shooter.Body.Position :
			hurt.Rig?.Body.Position ?? default;
		_combat.Add(new CombatNote(
			attacker ?? -1, victim, Math.Clamp(was - now, 0f, 1f),
			hurt.Health.IsDead, head, origin));
	}

	private IEnumerable<(int Entity, PlayerCamera Rig)> Rigs()
	{
		// The host comes first and only while it takes part. Remote players follow in slot order.
		if (IncludesHost && _game.World.Player is { } host) yield return (HostEntity, host);
		foreach (Igi1NetworkPlayer player in _bySlot.Values)
			yield return (player.Entity, player.Player);
	}

	/// <summary>
	/// With no match, the default tuple carries a null rig.
	/// </summary>
	private PlayerCamera? RigOf(int entity) => Rigs().FirstOrDefault(r => r.Entity == entity).Rig;

	/// <summary>What this run has fired and hit at, by who.</summary>
	private sealed class ShooterTally
	{
		public int Met { get; set; }
		public int Hurt { get; set; }
		public float Damage { get; set; }
	}

	/// <summary>Called when anyone's shot meets a living player.</summary>
	internal void NoteRoundMet(ShotTally? by, bool hurt, float damage)
	{
		int? entity = by is not null ? EntityOf(by) : null;
		// Rounds from a missing tally or an unrecognised shooter are only counted, never
		// attributed.
		if (entity is not int e) { _unknownShooterHits++; return; }
		// Tallies are kept by slot, not entity, so they line up with the per-slot report lines.
		int slot = SlotOfEntity(e);
		ShooterTally tally = _shooterTallies.GetValueOrDefault(slot) ?? new ShooterTally();
		tally.Met++;
		if (hurt) { tally.Hurt++; tally.Damage += damage; }
		_shooterTallies[slot] = tally;
	}

	/// <summary>Drained for the log: who's fired, who's landed what, and what
	/// each player is holding.</summary>
	public IReadOnlyList<string> TakeCombatReport()
	{
		var lines = new List<string>();
		// The host is listed last, under slot 1000.
		IEnumerable<(int Slot, PlayerCamera Rig, HumanHealth Health)> players = _bySlot.Select(p => (p.Key, p.Value.Player, p.Value.Health));
		if (IncludesHost && _game.World.Player is { } h)
			players = players.Append((1000, h, _game.World.PlayerLife.Health));
		foreach ((int slot, PlayerCamera rig, HumanHealth health) in players)
		{
			int shots = rig.Weapons?.ShotSequence ?? 0;
			// The first report for a slot only sets the baseline and shows 0 fired. A counter that
			// went backwards also shows 0.
			int fired = _shotsSeen.TryGetValue(slot, out int before) ? Math.Max(0, shots - before) : 0;
			_shotsSeen[slot] = shots;
			ShooterTally tally = _shooterTallies.GetValueOrDefault(slot) ?? new ShooterTally();
			// Players who neither fired nor met anyone since the last report produce no line.
			if (fired == 0 && tally.Met == 0) continue;
			lines.Add(string.Create(System.Globalization.CultureInfo.InvariantCulture,
				$"combat: slot {slot} team {TeamOf(slot)} {(_versus == Versus.None ? "coop" : _versus.ToString())} fired {fired} met {tally.Met} hurt {tally.Hurt} damage {tally.Damage:F2} | " +
				$"own health {health.RemainingFraction:P0} zones {(health.Zones == HumanHitZoneTable.Versus ? "versus" : "campaign")} " +
				$"invulnerable {health.Invulnerable} | {rig.Weapons?.InHand?.Weapon.ScriptId}"));
		}
		// Shot lines come after all per-player lines. The dropped count follows them so the reader
		// knows the list is cut short.
		lines.AddRange(_shotLines);
		if (_shotLinesDropped > 0)
			lines.Add(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"shot: {_shotLinesDropped} more passes not logged"));
		_shotLines.Clear();
		_shotLinesDropped = 0;
		if (_unknownShooterHits > 0)
			lines.Add(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"combat: {_unknownShooterHits} round(s) met a player from no known shooter"));
		// Every counter below is reset here, so each report covers only the time since the
		// previous one.
		_shooterTallies.Clear();
		_unknownShooterHits = 0;
		return lines;
	}

	internal void NoteShotPass(
		Vector3d origin, Vector3d target, GameTask? struck, IReadOnlyList<(IHarmedPlayer Player, string Verdict)> casts,
		string? noBodies)
	{
		// At most 400 shot lines are kept between reports. Further passes are only counted.
		if (_shotLines.Count >= MaxShotLines) { _shotLinesDropped++; return; }
		var humans = _bySlot.Select(p => (Name: p.Value.Name, Rig: p.Value.Player, Harmed: (IHarmedPlayer)p.Value)).ToList();
		if (IncludesHost && _game.World.Player is { } h)
		{
			if (_game.Harm.Own is { } ownHarmed) humans.Add(("host", h, ownHarmed));
		}
		(string, PlayerCamera, IHarmedPlayer)? passed = humans
			.Where(e => Vector3d.Distance(e.Rig.Body.Eye, origin) < 6144)
			.OrderBy(e => Vector3d.Distance(e.Rig.Body.Eye, origin))
			.Cast<(string, PlayerCamera, IHarmedPlayer)?>().FirstOrDefault();
		// A pass with no nearby shooter and no casts against players is not logged.
		if (passed is null && casts.Count is 0) return;
		Vector3d travelled = target - origin;
		double length = travelled.Length;
		var line = new System.Text.StringBuilder();
		line.Append(System.Globalization.CultureInfo.InvariantCulture,
			$"shot: {passed?.Item1 ?? "(pass)"} tick {CurrentTick} len {length / 4096.0:F1} m struck {StruckName(struck, casts)}");
		if (noBodies is not null) line.Append(System.Globalization.CultureInfo.InvariantCulture, $" | no bodies: {noBodies}");
		foreach ((string name, PlayerCamera rig, IHarmedPlayer harmed) in humans)
		{
			// The shooter is left out of their own line.
			if (passed is { } shooter && shooter.Item2 == rig) continue;
			// The chest is taken as 1.2 m (4915.2 units) above the body's position.
			Vector3d chest = rig.Body.Position + new Vector3d(0, 0, 4096 * 1.2);
			// This is the fraction along the shot segment closest to the chest, clamped to the
			// segment. A zero-length shot uses its origin. Example: a chest 2 m along a 4 m shot
			// gives 0.5.
			double along = length > 0 ? Math.Clamp(Vector3d.Dot(chest - origin, travelled) / (length * length), 0, 1) : 0;
			double missed = Vector3d.Distance(origin + travelled * along, chest) / 4096;
			// A player with no cast entry gets a default verdict that depends on whether they are
			// counted dead.
			string verdict = casts.FirstOrDefault(c => c.Player == harmed).Verdict
				?? (harmed.IsDead ? "not cast: counted dead" : "not cast");
			line.Append(System.Globalization.CultureInfo.InvariantCulture,
				$" | {name}: {verdict}, passes {missed:F2} m from chest at {along * length / 4096:F1} m, hp {harmed.Health.RemainingFraction:P0}, team {TeamOf(SlotOfEntity(EntityOf(rig) ?? -1))}, anim {rig.LocomotionAnimation}");
		}
		_shotLines.Add(line.ToString());
	}

	/// <summary>A human's rig and harm state by session slot, host included.</summary>
	private (PlayerCamera Rig, IHarmedPlayer Harmed)? HarmedRigOf(int slot)
	{
		// Slot 1000 always stands for the host, and only while the host takes part.
		if (slot == 1000)
			return IncludesHost && _game.World.Player is { } h ? (h, _game.Harm.Own!) : null;
		return _bySlot.TryGetValue(slot, out Igi1NetworkPlayer? remote) ? (remote.Player, remote) : null;
	}

	/// <summary>Where someone is standing, their health and team, what they're
	/// holding and their current animation.</summary>
	public string? Describe(int slot)
	{
		// Null means the slot has no body in the level (absent, parked, or the host while left
		// out).
		if (HarmedRigOf(slot) is not { } found) return null;
		(PlayerCamera rig, IHarmedPlayer harmed) = found;
		Vector3d at = rig.Body.Position / 4096;
		return string.Create(System.Globalization.CultureInfo.InvariantCulture,
			$"at ({at.X:F1}, {at.Y:F1}, {at.Z:F1}) m, hp {harmed.Health.RemainingFraction:P0}{(harmed.IsDead ? ", down" : string.Empty)}, " +
			$"world team {TeamOf(slot)}, holds {rig.Weapons?.InHand?.Weapon.ScriptId ?? "nothing"}, anim {rig.LocomotionAnimation}");
	}

	/// <summary>Puts someone down <c>metres</c> in front of someone else, snapped
	/// to the ground where there is ground. Null on success, else the reason.</summary>
	public string? Teleport(int slot, int toSlot, double metres)
	{
		if (HarmedRigOf(slot) is not { } moving) return "that player is not in the level";
		if (HarmedRigOf(toSlot) is not { } target) return "that player is not in the level";
		PlayerCamera mover = moving.Rig;
		PlayerCamera dest = target.Rig;
		float gamma = dest.Body.Yaw;
		// A unit vector along the destination's yaw, with sine on X and cosine on Y, so the
		// landing point is straight ahead of them.
		var heading = new Vector3d(Math.Sin(gamma), Math.Cos(gamma), 0);
		Vector3d landing = dest.Body.Position + (heading * metres * 4096);
		TerrainGround probe = default;
		// Without ground at the landing point, the unsnapped height is kept.
		if (_game.World.Ground is { } field
			&& field.TryGetGround(landing.X, landing.Y, landing.Z, out probe))
			landing = new Vector3d(landing.X, landing.Y, probe.Height);
		mover.Body.Position = landing;
		// Face back toward the one they were sent to.
		mover.Body.Yaw = gamma + MathF.PI;
		return null;
	}

	/// <summary>What the shot struck: a player, a task in the world, or nothing.</summary>
	private static string StruckName(GameTask? struck, IReadOnlyList<(IHarmedPlayer Player, string Verdict)> casts) =>
		struck is null ? "nothing on the bodies' side (world or open air)" :
		casts.Any(c => c.Verdict.StartsWith("met", StringComparison.Ordinal)) ? "a player" : struck.Type.Name;

	/// <summary>Scale for ladder clip time carried in a snapshot's 16-bit field.</summary>
	public const float ClipTimeScale = 16;

	/// <summary>
	/// Time is carried in steps of 10 (160 / 16). Example: 320 packs to 32 and unpacks to 320.
	/// Negative values clamp to 0, and anything above 655350 clamps to 65535.
	/// </summary>
	public static ushort PackClipTime(float time) =>
		(ushort)Math.Clamp(Math.Round(time / 160f * ClipTimeScale), 0, ushort.MaxValue);

	/// <summary>Client-side inverse of <see cref="PackClipTime"/>.</summary>
	public static float UnpackClipTime(ushort carried) => carried / ClipTimeScale * 160f;

	private Versus _versus = Versus.None;
	private readonly Dictionary<int, (Vector3d At, float Gamma)> _checkpoint = new();
	private long? _checkpointTick;
	/// <summary>
	/// At 30 ticks per second, a checkpoint is refreshed at most every 15 seconds.
	/// </summary>
	private const int CheckpointTicks = 450;
	private readonly Dictionary<int, int> _reviving = new();
	private readonly Dictionary<int, Igi1NetworkPlayer> _parked = new();
	// Who put the last round into a body, so its death can be credited.
	private readonly Dictionary<int, (ShotTally By, long Tick)> _lastHurtBy = new();
	/// <summary>
	/// A death is credited only if the last hurting round landed within 150 ticks (5 s). Otherwise
	/// nobody gets the kill.
	/// </summary>
	private const long KillCreditTicks = 150;

	/// <summary>One revive's length in ticks, from live config (30 ticks per second).</summary>
	public static int ReviveTicks => CoopCVars.ReviveSeconds.Value * 30;

	/// <summary>Whether the host's own player takes part in the session.</summary>
	public bool IncludesHost { get; set; } = true;

	public int ChannelCount => 49;

	/// <summary>The host's own player entity.</summary>
	public const int HostEntity = 0;

	/// <summary>Soldier entity ids start here, above any human's.</summary>
	public const int SoldierEntityBase = 100000;

	/// <summary>
	/// The session tick is the world's player tick count.
	/// </summary>
	public long CurrentTick => _game.World.PlayerTicks;

	/// <summary>The team of a human <c>slot</c>: the assigned one, else
	/// <see cref="PlayerTeam"/> for a known human, else -1.</summary>
	public int TeamOf(int slot) => _teams.TryGetValue(slot, out int team) ? team : (_bySlot.ContainsKey(slot) || slot == 1000 ? PlayerTeam : -1);

	public LagCompensation? LagCompensation { get; set; }

	/// <summary>The team every human is on unless assigned another.</summary>
	public const int PlayerTeam = 0;

	/// <summary>Offset that spaces spawns so players don't start inside each other.</summary>
	private const double SpawnSpacing = 4096;
	/// <summary>Beyond this from the live host, a late joiner spawns beside the
	/// host rather than back at the level's own start.</summary>
	private const double LateJoinDistance = 30 * 4096;
	/// <summary>How close a standing player has to be to a downed one to revive it.</summary>
	public const double ReviveReachUnits = 2 * 4096;
	/// <summary>
	/// A thrown bomb leaves 1 m above the given position when no living thrower is found.
	/// </summary>
	private const double BodyRootUnits = 4096;
	private readonly Igi1Gameplay _game;
	private MpLayout? _layout;
	private GunPickup? _thrownBomb;

	public Igi1ReplicatedWorld(Igi1Gameplay game)
	{
		_game = game ?? throw new ArgumentNullException(nameof(game));
		// Impacts recorded anywhere are queued for the next snapshot, which clears them.
		_game.Impacts.Recorded = _impacts.Add;
		_game.World.PartnerRan = ReplayPartnerImpacts;
		PlayerCamera? host = _game.World.Player;
		if (host is not null)
		{
			// The host is given entity 0. Any pickup the host takes is credited to that entity.
			Record(host, HostEntity);
			SessionHumans.Meet(_game.World, host, () => IncludesHost);
		}
		_game.World.Bodies.Add(new CoopPlayerBodies(_game, this));
		// Every round that harms a human goes through NoteHurt, which feeds kill credit and combat
		// notes.
		_game.Harm.RoundTaken = NoteHurt;
		_game.World.PartnerBodies = () =>
		{
			var bodies = new List<PartnerBody>();
			bodies.AddRange(_bySlot.Select(pair => (Slot: pair.Key, Self: pair.Value))
				.Select(e => PartnerBody.Of(e.Self, e.Self.Player, e.Self.ClipTime) with
				{
					Fired = e.Self.FiredThisTick,
					Name = PlayerSides.ShowsName(VersusMode, TeamOf(1000), TeamOf(e.Slot))
						? e.Self.Name : null,
					Dead = e.Self.IsDead,
					Revive = e.Self.IsDead && PlayerSides.Revivable(VersusMode) ? ReviveProgressOf(e.Self.Entity) : null,
					Model = PlayerSkins.Of(e.Self.Skin).Model,
					CarriesBomb = e.Slot == _bombCarrier,
				}));
			return bodies;
		};
	}

	/// <summary>Replays a partner's wall impacts locally.</summary>
	private void ReplayPartnerImpacts(Igi1NetworkPlayer partner)
	{
		foreach (GunImpact impact in partner.Player.Impacts)
		{
			// Only wall impacts are replayed. Hits on humans and melee strikes are left out.
			if (!impact.HitSomething || impact.StruckHuman || impact.Melee) continue;
			var replayed = new ReplicatedImpact(ImpactKind.Bullet, partner.Entity,
				Int3.From(impact.Wall.Position), impact.Direction, ReplicatedBlastKind.None, 0, 0);
			_game.Impacts.Replay(in replayed, partner);
		}
	}

	public Igi1NetworkPlayer? PlayerOf(int slot) => _bySlot.GetValueOrDefault(slot);

	/// <summary>Stand a newcomer in the level as a new player slot. Returns its
	/// entity id, or null if no body could be set up.</summary>
	public int? AddPlayer(int slot, string name)
	{
		(PlayerCamera body, HumanHealth health)? placed = _game.PlayerSetup?.BeginExtra();
		// With no player setup, or no spare body, nobody is added and the slot stays free.
		if (placed is not { } rig) return null;
		var player = new Igi1NetworkPlayer(rig.body, rig.health)
		{
			Name = name, Entity = slot + 1,
			BeforeCommand = RewindSoldiers,
			AfterCommand = RestoreSoldiers,
		};
		// Recorded with the entity id before placement, so pickup credit works from the first
		// tick.
		Record(rig.body, slot + 1);
		SessionHumans.Meet(_game.World, rig.body, () => IncludesHost);
		// Stood before being added to _bySlot, so the versus spawn search does not count the
		// newcomer as an "other" player.
		Stand(player, slot);
		_bySlot[slot] = player;
		// && binds tighter than ||. Everyone in free-for-all is armed at once, but in a team match
		// only slots that already have a team are.
		if (_versus == Versus.Everyone || _versus == Versus.Teams && _teams.ContainsKey(slot))
			Restock(rig.body, slot, fresh: true);
		_game.World.NetworkPlayers.Add(player);
		// Entity ids are slot+1: the host is 0, soldiers are 100000+.
		return slot + 1;
	}

	/// <summary>Records what skin a joiner chose.</summary>
	public void SetSkin(int slot, string skin)
	{
		if (_bySlot.TryGetValue(slot, out Igi1NetworkPlayer? player))
			player.Skin = skin;
	}

	/// <summary>Takes a body out of play and keeps it under <c>parked</c>, with its
	/// team, until it is stood up again or forgotten. False if <c>slot</c>
	/// wasn't a live body to begin with.</summary>
	public bool ParkPlayer(int slot, int parked)
	{
		// Only a live slot can be parked. Its revive and death state are dropped, so an unparked
		// body starts with neither.
		if (!_bySlot.Remove(slot, out Igi1NetworkPlayer? player)) return false;
		_game.World.NetworkPlayers.Remove(player);
		_reviving.Remove(player.Entity);
		_dead.Remove(player.Entity);
		// A second park under the same key replaces the body kept there before.
		_parked[parked] = player;
		if (_teams.Remove(slot, out int team))
			_parkedTeams[parked] = team;
		return true;
	}

	/// <summary>Stands a parked body up as <c>slot</c>. Null if the pair
	/// isn't parked (never was, or already taken over).</summary>
	public int? UnparkPlayer(int parked, int slot)
	{
		if (!_parked.Remove(parked, out Igi1NetworkPlayer? player)) return null;
		// The entity is renumbered to its new slot. Kill credit, revive and checkpoint entries
		// keyed by the old entity no longer find it.
		player.Entity = slot + 1;
		_bySlot[slot] = player;
		if (_parkedTeams.Remove(parked, out int team))
			_teams[slot] = team;
		_game.World.NetworkPlayers.Add(player);
		return player.Entity;
	}

	/// <summary>Drops a parked body for good.</summary>
	public void ForgetPlayer(int parked)
	{
		_parked.Remove(parked);
		_parkedTeams.Remove(parked);
	}
	private readonly Dictionary<int, int> _parkedTeams = new();
	/// <summary>
	/// Unlike ParkPlayer, removal leaves _dead and _reviving entries behind. They are cleared once
	/// that entity shows alive or stops being down.
	/// </summary>
	public void RemovePlayer(int slot)
	{
		if (_bySlot.Remove(slot, out Igi1NetworkPlayer? player))
			_game.World.NetworkPlayers.Remove(player);
		_teams.Remove(slot);
	}

	public UserCommandBuffer? CommandsFor(int slot) => _bySlot.GetValueOrDefault(slot)?.Commands;

	public Snapshot Capture(long tick)
	{
		// Versus holds cutscenes: no briefings over the arena.
		if (IsVersus && _game.World.Cutscenes is { Held: false } show)
			show.Held = true;
		var humans = new List<ReplicatedHuman>();
		if (IncludesHost && _game.World.Player is { } host)
		{
			float? clipTime = host.ModeClipTimeShown
				?? (host.BodyClip is not null ? _game.World.Soldiers?.PlayerLadderClipTime : null);
			// Order matters. WithRevive reads the Dead flag set by Replicate, then lift and bomb
			// tags are added on top.
			humans.Add(Carrying(OnLift(WithRevive(Replicate(HostEntity, host, _game.World.PlayerLife.Health, clipTime, _game.World.IsPlayerDead)), host), 1000));
		}
		foreach ((int slot, Igi1NetworkPlayer player) in _bySlot)
			humans.Add(Carrying(OnLift(WithRevive(Replicate(slot + 1, player.Player, player.Health, player.ClipTime, player.IsDead)), player.Player), slot));
		SoldierSimulation? soldiers = _game.World.Soldiers;
		if (soldiers is not null)
		{
			// Sorted by runtime id so soldiers appear in a stable order from one snapshot to the
			// next.
			foreach (SoldierView soldier in soldiers.SoldierViews.OrderBy(s => soldiers.RuntimeIdOf(s)))
			{
				humans.Add(new ReplicatedHuman(
					SoldierEntityBase + soldiers.RuntimeIdOf(soldier),
					Int3.From(soldier.Position),
					default,
					Quantize.AngleToBits(SoldierPuppet.FacingOf(soldier.Orientation)),
					Quantize.AngleToBits(soldier.LookPitch),
					(ushort)Math.Clamp(soldier.CurrentAnimation + 1, 0, ushort.MaxValue),
					(ushort)Math.Clamp(soldier.UpperBodyAnimation + 1, 0, ushort.MaxValue),
					0,
					255,
					(byte)Math.Clamp(soldier.Soldier.Team, 0, 255),
					soldier.IsDead ? ReplicatedHumanCondition.Dead : ReplicatedHumanCondition.Alive,
					(byte)(soldiers.AgentOf(soldier)?.ShotSequence ?? 0),
					0,
					0,
					(ushort)((soldiers.GeneratorIdOf(soldier) ?? -1) + 1),
					0));
			}
		}
		var senses = new List<ReplicatedSense>();
		foreach (Igi1NetworkPlayer player in _bySlot.Values)
			player.RemoteSenses.TakeInto(senses);
		var snapshot = new Snapshot(
			tick,
			humans.ToArray(),
			Doors(_game.World.Doors),
			_impacts.Count is 0 ? null : _impacts.ToArray(),
			senses.Count is 0 ? null : senses.ToArray(),
			Lifts(_game.World.Elevators),
			_game.World.SecurityCameras?.Replicate(),
			_game.Blasts.CaptureWrecks(),
			CaptureProjectiles(),
			_game.World.Interactions?.CaptureState(),
			0,
			0);
		// Impacts go out in exactly one snapshot.
		_impacts.Clear();
		return snapshot;
	}

	private ReplicatedProjectile[]? CaptureProjectiles()
	{
		var sent = new List<ReplicatedProjectile>();
		// Projectiles from the host's rig are sent even when the host does not take part in the
		// session.
		if (_game.World.Player is { } host) Append(HostEntity, host);
		foreach ((int slot, Igi1NetworkPlayer player) in _bySlot)
			Append(slot + 1, player.Player);
		return sent.Count is 0 ? null : sent.ToArray();

		void Append(int entity, PlayerCamera rig)
		{
			// The collection buffer is shared, so it is emptied before each rig.
			_shownProjectiles.Clear();
			ShownProjectile.Collect(rig.Grenades, rig.Missiles, rig.M203, _shownProjectiles);
			foreach (ShownProjectile shown in _shownProjectiles)
			{
				// No more than 64 projectiles per snapshot in total. Rigs later in the order lose
				// theirs first.
				if (sent.Count >= 64) break;
				sent.Add(ReplicatedProjectile.Of(entity, shown));
			}
		}
	}

	/// <summary>Every human who has died since the last call, with whoever
	/// killed them (-1 if nobody is credited).</summary>
	public IReadOnlyList<WorldDeath> TakeDeaths()
	{
		var deaths = new List<WorldDeath>();
		// A body alive again clears its entry, so its next death is noticed.
		void Check(int entity, bool isDead)
		{
			// A body that is alive again leaves the set, so its next death is reported once more.
			if (!isDead) { _dead.Remove(entity); return; }
			// HashSet.Add fails for a body already reported, so each death is reported exactly
			// once.
			if (_dead.Add(entity)) deaths.Add(new WorldDeath(entity, KillerOf(entity)));
		}
		// When the host does not take part, the host is never checked and never reported.
		if (IncludesHost) Check(HostEntity, _game.World.IsPlayerDead);
		foreach ((int slot, Igi1NetworkPlayer player) in _bySlot)
			Check(slot + 1, player.IsDead);
		return deaths;
	}

	/// <summary>Fed by <see cref="Harm.RoundTaken"/> wherever harm lands: remembers
	/// whose round it was for kill credit, and notes the hit for the next snapshot.</summary>
	private void NoteHurt(IHarmedPlayer hurt, ShotTally? by, bool head)
	{
		// Harm to a rig that is neither the host nor a known remote player is ignored.
		if (EntityOf(hurt.Rig) is not int victim) return;
		int? shooter = by is null ? null : EntityOf(by);
		// Self-inflicted rounds never replace the last attacker, so someone who finishes
		// themselves off still credits whoever hurt them last.
		if (by is not null && shooter != victim) _lastHurtBy[victim] = (by, CurrentTick);
		NoteCombat(hurt, victim, shooter != victim ? shooter : null, head);
	}

	private int KillerOf(int entity)
	{
		// The record is consumed whether or not it is still recent, so a later death cannot pick
		// up a stale attacker.
		if (!_lastHurtBy.Remove(entity, out (ShotTally By, long Tick) last)
			|| CurrentTick - last.Tick > KillCreditTicks) return -1;
		// -1 if the tally's owner has since left or been parked.
		return EntityOf(last.By) ?? -1;
	}

	/// <summary>The entity of a human rig: <see cref="HostEntity"/> for the host,
	/// else the remote player's.</summary>
	private int? EntityOf(PlayerCamera? rig)
	{
		if (rig is null) return null;
		if (IncludesHost && ReferenceEquals(rig, _game.World.Player)) return HostEntity;
		foreach (Igi1NetworkPlayer player in _bySlot.Values)
		{
			if (ReferenceEquals(player.Player, rig)) return player.Entity;
		}
		return null;
	}

	private int? EntityOf(ShotTally tally)
	{
		if (IncludesHost && _game.World.Player is { } host && ReferenceEquals(host.Shots, tally)) return HostEntity;
		foreach (Igi1NetworkPlayer player in _bySlot.Values)
		{
			if (ReferenceEquals(player.Player.Shots, tally)) return player.Entity;
		}
		return null;
	}

	public void Respawn(int slot)
	{
		if (slot == 1000)
		{
			bool dead = _dead.Contains(HostEntity);
			// Only in Versus is a body that was dead disarmed. A live respawn keeps its weapons.
			if (dead && IsVersus && _game.World.Player is { } downed) Igi1PlayerSetup.Disarm(downed);
			_game.Harm.RevivePlayer(null, _game.World.Player?.Body.Yaw ?? 0f);
			_game.World.Player?.Body.Health.Reset();
			if (_game.World.Player is { } rig && _game.PlayerSetup?.LevelSpawn() is { } set)
			{
				// Restock runs after placement and only when a spawn exists. A body that was dead
				// is given a fresh kit.
				if (IsVersus) PlaceVersus(rig, slot, set); else rig.PlaceAt(_game.World.Ground, set);
				Restock(rig, slot, dead);
			}
			_dead.Remove(HostEntity);
		}
		else if (_bySlot.TryGetValue(slot, out Igi1NetworkPlayer? player))
		{
			bool dead = _dead.Contains(slot + 1);
			if (dead && IsVersus) Igi1PlayerSetup.Disarm(player.Player);
			// A revive with a null position leaves the body where it fell until Stand moves it.
			Igi1PlayerHarm.RevivePlayer(player, null, player.Player.Body.Yaw);
			player.Player.Body.Health.Reset();
			_dead.Remove(slot + 1);
			Stand(player, slot);
			Restock(player.Player, slot, dead);
		}
	}

	/// <summary>The wire shape of one human body.</summary>
	public static ReplicatedHuman Replicate(int id, PlayerCamera player, HumanHealth? health, float? ladderTime = null, bool down = false)
	{
		ArgumentNullException.ThrowIfNull(player);
		// A body is sent as dead if the caller says it is down or its health says so.
		var condition = down || health?.IsDead == true ? ReplicatedHumanCondition.Dead : ReplicatedHumanCondition.Alive;
		PlayerBodyClip? mark = ladderTime is not null ? player.BodyClip : null;
		// The feet, facing and animation of the ladder clip replace the body's own only when a
		// ladder time is supplied.
		if (mark is not null) condition |= ReplicatedHumanCondition.BodyClip;
		if (player.Weapons?.FiredThisTick == true) condition |= ReplicatedHumanCondition.Fired;
		if (!player.UpperBodyAnimationLoops) condition |= ReplicatedHumanCondition.UpperOneShot;
		// A body on a ladder clip is never flagged as grounded.
		if (mark is null && player.Body.IsGrounded) condition |= ReplicatedHumanCondition.OnGround;
		return new(id,
			Int3.From(mark?.Feet ?? player.Body.Position),
			default,
			Quantize.AngleToBits(mark?.Facing is { } marked ? -marked : player.Body.Yaw),
			Quantize.AngleToBits(player.Body.Pitch),
			(ushort)Math.Clamp((mark?.Animation ?? player.LocomotionAnimation) + 1, 0, ushort.MaxValue),
			(ushort)Math.Clamp(player.UpperBodyAnimation + 1, 0, ushort.MaxValue),
			(ushort)Math.Clamp((player.Weapons?.InHand?.Weapon.WeaponId ?? -1) + 1, 0, ushort.MaxValue),
			(byte)Math.Round(Math.Clamp(health?.RemainingFraction ?? 1, 0, 1) * 255),
			0,
			condition,
			(byte)(player.Weapons?.ShotSequence ?? 0),
			(byte)player.UpperBodySequence,
			mark is null ? (ushort)0 : PackClipTime(ladderTime ?? 0),
			0,
			0);
	}
	public static byte[]? Doors(DoorRegistry? doors)
	{
		// With no registry, or no doors, the field is left out.
		if (doors?.Doors is not { Count: > 0 })
			return null;
		// One bit per door in registry order, rounded up to whole bytes. Example: 10 doors use 2
		// bytes, and door 9 is bit 1 of byte 1.
		var bits = new byte[(doors.Doors.Count + 7) / 8];
		for (int index = 0; index < doors.Doors.Count; index++)
		{
			if (doors.Doors[index].State.IsCommandedOpen)
				bits[index >> 3] |= (byte)(1 << (index & 7));
		}
		return bits;
	}

	/// <summary>The wire view of every placed lift: where its carriage is, the
	/// floor it's at, the floor it's heading for (-1 once settled) and its speed.</summary>
	public static ReplicatedLift[]? Lifts(ElevatorRegistry? lifts)
	{
		if (lifts?.Elevators is not { Count: > 0 })
			return null;
		// At most 64 lifts are sent. Any beyond that are left out of the snapshot.
		var outOfThem = new ReplicatedLift[Math.Min(lifts.Elevators.Count, 64)];
		for (int index = 0; index < outOfThem.Length; index++)
		{
			ElevatorMotion motion = lifts.Elevators[index].State.Motion;
			outOfThem[index] = new ReplicatedLift(
				Int3.From(motion.Position),
				motion.Floor,
				motion.Target ?? -1,
				(float)motion.Speed);
		}
		return outOfThem;
	}

	/// <summary>Whether a downed player stays down until someone revives them -
	/// only outside Versus.</summary>
	public bool HoldsTheDead => _versus == Versus.None;

	/// <summary>The level's state for a joiner: objectives, cutscene runs and
	/// pickups. Null with no objectives loaded.</summary>
	public byte[]? CaptureLevel()
	{
		MissionObjectiveRuntime? state = _game.World.Objectives;
		if (state is null) return null;
		_level.Reset();
		state.WriteState(_level);
		_level.WriteBool(_game.World.Cutscenes is not null);
		_game.World.Cutscenes?.WriteRuns(_level);
		WritePickups(_level);
		// The writer is reused, so the bytes are copied out before the next capture overwrites
		// them.
		return _level.AsSpan().ToArray();
	}

	private void Record(PlayerCamera player, int entity)
	{
		player.CanDropWeapons = true;
		if (IsVersus) UseVersusBody(player);
		player.GunPickedUp += pickup => _takenBy[pickup] = entity;
		player.GenericPickedUp += pickup => _takenBy[pickup] = entity;
	}

	private static void WritePlace(BitWriter writer, Vector3d position, Matrix3f o)
	{
		Int3 fixedAt = Int3.From(position);
		writer.WriteVarInt(fixedAt.X);
		writer.WriteVarInt(fixedAt.Y);
		writer.WriteVarInt(fixedAt.Z);
		ReadOnlySpan<float> axes = [o.M11, o.M12, o.M13, o.M21, o.M22, o.M23, o.M31, o.M32, o.M33];
		foreach (float axis in axes) writer.WriteSingle(axis);
	}

	/// <summary>The two pickup registries as they stand here, in the order the level parsed
	/// them, the way a client reads them back: for each gun who holds it, and for a loose one its
	/// weapon, its rounds (sent + 1, 0 for none), its flight while it flies and its place once it
	/// rests; for each other pickup who holds it.</summary>
	private void WritePickups(BitWriter writer)
	{
		IReadOnlyList<GunPickup> guns = _game.World.GunPickups?.Items ?? [];
		writer.WriteVarUInt((uint)guns.Count);
		foreach (GunPickup pickup in guns)
		{
			writer.WriteBits(TakenBy(pickup, pickup.IsCollected), 8);
			bool loose = !pickup.IsCollected;
			writer.WriteBool(loose);
			if (!loose) continue;
			writer.WriteVarUInt((uint)pickup.Weapon.WeaponId);
			writer.WriteVarUInt(pickup.Rounds is int rounds && rounds >= 0 ? (uint)rounds + 1 : 0u);
			bool flying = pickup.IsMoving && pickup.Launch is not null;
			writer.WriteBool(flying);
			if (flying && pickup.Launch is var (from, basis, velocity))
			{
				WritePlace(writer, from, basis);
				writer.WriteSingle((float)velocity.X);
				writer.WriteSingle((float)velocity.Y);
				writer.WriteSingle((float)velocity.Z);
			}
			writer.WriteBool(!pickup.IsMoving);
			if (!pickup.IsMoving) WritePlace(writer, pickup.Position, pickup.Orientation);
		}
		var others = _game.World.GenericPickups?.Items;
		writer.WriteVarUInt((uint)(others?.Count ?? 0));
		if (others is null) return;
		foreach (var item in others)
			writer.WriteBits(TakenBy(item, item.IsCollected), 8);
	}

	private byte TakenBy(object pickup, bool collected)
	{
		if (!collected) return 0;
		// A pickup's taker is sent as entity+1, so 0 means untaken. 0xFF means taken by an entity
		// that is unknown or doesn't fit in a byte; only entities 0-252 fit.
		return _takenBy.TryGetValue(pickup, out int by) && by is >= 0 and < 0xFE
			? (byte)(by + 1) : (byte)0xFF;
	}

	/// <summary>0-1: how far a downed body's revive has come. Null for a body
	/// still on their feet.</summary>
	public float? ReviveProgressOf(int entity)
	{
		// Remote entities map back to slot entity-1. The host counts as down only while it takes
		// part.
		bool isDown = entity == HostEntity ? IncludesHost && _game.World.IsPlayerDead
			: _bySlot.TryGetValue(entity - 1, out Igi1NetworkPlayer? p) && p.IsDead;
		if (!isDown) return null;
		return Math.Min(1f, (float)_reviving.GetValueOrDefault(entity, 0) / ReviveTicks);
	}

	/// <summary>A downed body stands back up once a standing player has stayed
	/// within reach of it for <see cref="ReviveTicks"/>; stepping away starts the
	/// count over. Also keeps a checkpoint while nobody is down. Returns the
	/// slots that just came back.</summary>
	public IReadOnlyList<int> TakeRevivals()
	{
		// Enemy health is rescaled every call, so joins and leaves take effect without waiting for
		// an event.
		ScaleEnemies();
		var down = new List<(int Entity, int Slot, Vector3d At)>();
		var standing = new List<Vector3d>();
		if (IncludesHost && _game.World.Player is { } host)
		{
			if (_game.World.IsPlayerDead) down.Add((HostEntity, 1000, host.Body.Position));
			else standing.Add(host.Body.Position);
		}
		foreach ((int slot, Igi1NetworkPlayer player) in _bySlot)
		{
			if (player.IsDead) down.Add((player.Entity, slot, player.Player.Body.Position));
			else standing.Add(player.Player.Body.Position);
		}
		// A checkpoint is kept only while nobody is down and at least one human stands. A
		// checkpoint is therefore never taken at a moment with a body on the floor.
		if (down.Count is 0 && standing.Count > 0
			&& (_checkpointTick is not long marked || CurrentTick - marked >= CheckpointTicks))
			KeepCheckpoint();
		var revived = new List<int>();
		foreach ((int entity, int slot, Vector3d at) in down)
		{
			// Any standing player within 2 m keeps the count going. With nobody in reach, it drops
			// back to 0.
			int ticks = standing.Exists(p => Vector3d.Distance(p, at) <= ReviveReachUnits)
				? _reviving.GetValueOrDefault(entity) + 1 : 0;
			// Zero is stored too, so progress reads 0 rather than a stale value.
			if (ticks < ReviveTicks) _reviving[entity] = ticks;
			else
			{
				_reviving.Remove(entity);
				_dead.Remove(entity);
				// The body is revived where it lies, keeping its facing.
				if (entity == HostEntity && _game.World.Player is { } rig)
					_game.Harm.RevivePlayer(at, rig.Body.Yaw);
				else if (_bySlot.TryGetValue(slot, out Igi1NetworkPlayer? player))
					Igi1PlayerHarm.RevivePlayer(player, at, player.Player.Body.Yaw);
				revived.Add(slot);
			}
		}
		// Entries for bodies no longer down (revived some other way, left, or parked) are dropped,
		// so a later fall starts from 0.
		foreach (int stale in _reviving.Keys.Where(e => !down.Exists(d => d.Entity == e)).ToArray())
			_reviving.Remove(stale);
		return revived;
	}

	/// <summary>Retry-from-checkpoint is available once a checkpoint exists and
	/// everybody is down.</summary>
	public bool CanRetryFromCheckpoint =>
		_checkpoint.Count > 0 && (!IncludesHost || _game.World.IsPlayerDead)
		&& _bySlot.Values.All(p => p.IsDead);

	public void RetryFromCheckpoint()
	{
		if (IncludesHost && _game.World.Player is { } host)
		{
			(Vector3d at, float gamma) = _checkpoint.GetValueOrDefault(HostEntity,
				(host.Body.Position, host.Body.Yaw));
			_game.Harm.RevivePlayer(at, gamma);
			_dead.Remove(HostEntity);
		}
		foreach (Igi1NetworkPlayer player in _bySlot.Values)
		{
			(Vector3d at, float gamma) = _checkpoint.GetValueOrDefault(player.Entity,
				(player.Player.Body.Position, player.Player.Body.Yaw));
			Igi1PlayerHarm.RevivePlayer(player, at, gamma);
			_dead.Remove(player.Entity);
		}
		// Revive progress is reset, since everyone is back on their feet.
		_reviving.Clear();
	}

	private void KeepCheckpoint()
	{
		// The set is rebuilt each time, so players who have left drop out of it.
		_checkpoint.Clear();
		if (IncludesHost && _game.World.Player is { } host)
			_checkpoint[HostEntity] = (host.Body.Position, host.Body.Yaw);
		foreach (Igi1NetworkPlayer player in _bySlot.Values)
			_checkpoint[player.Entity] = (player.Player.Body.Position, player.Player.Body.Yaw);
		_checkpointTick = CurrentTick;
	}

	/// <summary>Tags a human with the 1-based index of the lift they're riding,
	/// if any. Not while on a ladder.</summary>
	private ReplicatedHuman OnLift(ReplicatedHuman human, PlayerCamera player)
	{
		ElevatorRegistry? lifts = _game.World.Elevators;
		// Bodies on a ladder are never tagged as riding a lift.
		if (lifts is not { Elevators.Count: > 0 } || player.IsOnLadder) return human;
		// Only the first 64 lifts are checked, matching the lifts sent in the snapshot.
		for (int index = 0; index < lifts.Elevators.Count && index < 64; index++)
		{
			if (ElevatorRegistry.IsPassenger(lifts.Elevators[index], player.Body.Position, _game.World.Solids))
				return human with { Platform = (byte)(index + 1) };
		}
		return human;
	}

	/// <summary>
	/// The check is for the Alive flag being absent, so any body not marked alive is treated as
	/// downed.
	/// </summary>
	private ReplicatedHuman WithRevive(ReplicatedHuman human) => (human.Flags & ReplicatedHumanCondition.Alive) == 0
		? human with
		{
			// A downed body's health byte carries its revive progress instead.
			Health = (byte)Math.Round((ReviveProgressOf(human.Id) ?? 0) * 255),
		}
		: human;

	/// <summary>Scales every soldier's health by the number of humans in play.</summary>
	private void ScaleEnemies()
	{
		int bodies = _bySlot.Count + (IncludesHost ? 1 : 0);
		if (_game.World.Soldiers is { } soldiers)
		{
			// Each human beyond the first adds the configured percentage. Example: 50 with three
			// humans gives 1 + 0.5 × 2 = 2.0.
			soldiers.HealthScale = 1f + CoopCVars.EnemyHealthPerPlayer.Value / 100f * Math.Max(0, bodies - 1);
		}

	}

	/// <summary>Puts every living soldier back where <c>shooter</c> saw it when
	/// the command was made, for the duration of that command only - and in
	/// Versus every other living player too. Undone by <see cref="RestoreSoldiers"/>.</summary>
	private void RewindSoldiers(Igi1NetworkPlayer shooter, long commandTick, long viewTick, float fraction)
	{
		LagCompensation? lag = LagCompensation;
		// long.MinValue means the command carries no view tick, so nothing is rewound.
		if (lag is null || viewTick == long.MinValue) return;
		double moment = lag.AimedAt(commandTick, viewTick, fraction);
		SoldierSimulation? soldiers = _game.World.Soldiers;
		if (soldiers is not null)
		{
			foreach (SoldierView soldier in soldiers.SoldierViews)
			{
				if (soldier.IsDead) continue;
				ReplicatedHuman sample = default;
				// Soldiers missing from the history at that moment stay where they are.
				if (!lag.History.Sample(moment, SoldierEntityBase + soldiers.RuntimeIdOf(soldier), out sample)) continue;
				// The live place is saved before the move so RestoreSoldiers can put it back.
				_rewound.Add((soldier, soldier.Position, soldier.Orientation));
				soldier.PlaceAt(sample.Position.ToVector(), Matrix3f.RotationZ(Quantize.AngleFromBits(sample.Yaw)));
			}
			// This flag tells the soldier simulation it is in the rewound state until
			// RestoreSoldiers clears it.
			soldiers.Rewound = _rewound.Count > 0;
		}
		if (IsVersus) RewindPlayers(lag, shooter, moment);
	}

	private void RestoreSoldiers()
	{
		// The rewind is undone from the saved list, and the list is emptied so nothing is restored
		// twice.
		foreach ((SoldierView soldier, Vector3d position, Matrix3f o) in _rewound)
			soldier.PlaceAt(position, o);
		_rewound.Clear();
		SoldierSimulation? soldiers = _game.World.Soldiers;
		if (soldiers is not null) soldiers.Rewound = false;
		RestorePlayers();
	}

	/// <summary>Where a player stands on joining or respawning: an arena spawn in
	/// Versus; beside the host if the host has moved far from the level start;
	/// otherwise at the level start, spaced by slot.</summary>
	private void Stand(Igi1NetworkPlayer player, int slot)
	{
		if (_game.PlayerSetup?.LevelSpawn() is not { } start) return;
		// In Versus a spawn is picked from the layout. The host-relative placement below does not
		// apply.
		if (IsVersus) { PlaceVersus(player.Player, slot, start); return; }
		// A late joiner starts at the host only while the host takes part, is alive, and is more
		// than 30 m from the level start.
		if (!IsVersus && IncludesHost && _game.World.Player is { } host
			&& !_game.World.IsPlayerDead
			&& Vector3d.Distance(host.Body.Position, start.Position) > LateJoinDistance)
		{
			player.Player.PlaceAt(_game.World.Ground, start with
			{
				Position = host.Body.Position,
				Gamma = -host.Body.Yaw,
			});
			return;
		}
		// Players are spaced 1 m apart along X by slot. Example: slot 2 starts 3 m from the level
		// start.
		start = start with { Position = start.Position + new Vector3d(SpawnSpacing * (slot + 1), 0, 0) };
		player.Player.PlaceAt(_game.World.Ground, start);
	}

	/// <summary>Assigns a slot to a team. A newly assigned player in a team
	/// match is rearmed for that team at once; a changed team rearms on the
	/// next restock.</summary>
	public void SetTeam(int slot, int team)
	{
		// A slot seen for the first time counts as arriving.
		bool arriving = !_teams.TryGetValue(slot, out int was);
		bool reassigned = arriving || was != team;
		_teams[slot] = team;
		// Moving the host to a new team also moves it to an arena spawn.
		if (reassigned && slot == 1000) PutHostInArena();
		if (arriving && _versus == Versus.Teams && LivingRig(slot) is { } late)
			Restock(late, slot, fresh: true);
		else if (reassigned) _armedHere.Remove(slot);
	}

	public void UseLayout(MpLayout layout)
	{
		_layout = layout ?? throw new ArgumentNullException(nameof(layout));
		PutHostInArena();
	}

	/// <summary>Moves the living host to an arena spawn when Versus has a layout
	/// with spawns.</summary>
	private void PutHostInArena()
	{
		if (!IsVersus || _layout is not { Spawns.Length: > 0 } || !IncludesHost) return;
		if (_game.World.Player is not { } rig || _game.World.IsPlayerDead) return;
		if (_game.PlayerSetup?.LevelSpawn() is not { } start) return;
		PlaceVersus(rig, 1000, start);
	}

	/// <summary>Versus kit for whoever just came alive again: a fresh body (or
	/// one not yet armed this match) is disarmed and given the spawn kit, then
	/// the layout's loadout is added. Remote players' kits are queued for
	/// <see cref="TakeRearmed"/>.</summary>
	private void Restock(PlayerCamera rig, int slot, bool fresh)
	{
		if (!IsVersus || _game.PlayerSetup is not { } setup) return;
		// A slot not yet armed this match always gets the fresh kit, even if the caller asked
		// otherwise.
		bool rearm = _armedHere.Add(slot);
		fresh |= rearm;
		if (fresh)
		{
			Igi1PlayerSetup.Disarm(rig);
			// In free-for-all the kit uses team -1, which gets the non-team-1 pistol.
			foreach ((string weapon, int rounds) in SpawnKit(_versus == Versus.Teams ? TeamOf(slot) : -1))
				setup.Give(rig, weapon, rounds);
		}
		// The layout's loadout is added on every restock, fresh or not.
		foreach (MpLoadout item in _layout?.Loadout ?? [])
			setup.Give(rig, item.Weapon, item.Rounds);
		// The host's kit is never queued. Only remote players are told about their rearming.
		if (slot != 1000) _rearmed.Add(new RearmedPlayer(slot, fresh, setup.Kit(rig)));
	}

	/// <summary>The match has begun: everyone is rearmed afresh on their next restock.</summary>
	public void BeginMatch() => _armedHere.Clear();

	/// <summary>What a fresh arena body gets: a knife and a pistol, which pistol
	/// depending on the team.</summary>
	internal static IReadOnlyList<(string Weapon, int Rounds)> SpawnKit(int team) =>
	[
		("WEAPON_ID_KNIFE", 0),
		(team == 1 ? "WEAPON_ID_COLT" : "WEAPON_ID_GLOCK", 64),
	];

	/// <summary>Rewinds every other living human body to where the history put
	/// them at <c>moment</c>, the same point the soldiers were rewound to.</summary>
	private void RewindPlayers(LagCompensation lag, Igi1NetworkPlayer shooter, double moment)
	{
		// Only living bodies are moved. The shooter is never rewound. The host is included only
		// when it is not the shooter, because the shooter is always a network player.
		if (IncludesHost && !_game.World.IsPlayerDead && _game.World.Player is { } host)
			RewindPlayer(host, HostEntity);
		foreach (Igi1NetworkPlayer player in _bySlot.Values)
		{
			if (ReferenceEquals(player, shooter) || player.IsDead) continue;
			RewindPlayer(player.Player, player.Entity);
		}
		return;

		void RewindPlayer(PlayerCamera rig, int entity)
		{
			ReplicatedHuman sample = default;
			// A body missing from the history keeps its live place and is not recorded for
			// restoring.
			if (!lag.History.Sample(moment, entity, out sample)) return;
			_rewoundPlayers.Add((rig, rig.Body.Position, rig.Body.Yaw));
			rig.Body.Position = sample.Position.ToVector();
			rig.Body.Yaw = Quantize.AngleFromBits(sample.Yaw);
		}
	}

	private void RestorePlayers()
	{
		foreach ((PlayerCamera rig, Vector3d position, float yaw) in _rewoundPlayers)
		{
			rig.Body.Position = position;
			rig.Body.Yaw = yaw;
		}
		_rewoundPlayers.Clear();
	}

	/// <summary>Remote players rearmed since the last call, with the kit they now carry.</summary>
	public IReadOnlyList<RearmedPlayer> TakeRearmed()
	{
		if (_rearmed.Count is 0) return [];
		RearmedPlayer[] out_ = [.. _rearmed];
		_rearmed.Clear();
		return out_;
	}

	/// <summary>The running game's kind: tdm, ffa, or coop for anything not Versus.</summary>
	private string VersusMode => _versus switch
	{
		Versus.Teams => "tdm",
		Versus.Everyone => "ffa",
		_ => "coop",
	};

	public Vector3d? PositionOf(int slot) =>
		slot == 1000
			? IncludesHost ? _game.World.Player?.Body.Position : null
			: _bySlot.TryGetValue(slot, out Igi1NetworkPlayer? here) ? here.Player.Body.Position : null;

	/// <summary>Plays (or with no work, stops) a mode-work animation on a body.</summary>
	public void ShowWork(int slot, ModeWorkKind? work, int heldTicks, int totalTicks)
	{
		PlayerCamera? rig = slot == 1000 ? IncludesHost ? _game.World.Player : null
			: _bySlot.TryGetValue(slot, out Igi1NetworkPlayer? player) ? player.Player : null;
		if (rig is null) return;
		switch (work)
		{
			case ModeWorkKind.Planting:
				// The carry clip is scrubbed by the share of time held, clamped to 0-1. A zero
				// total counts as 1 to avoid dividing by zero.
				rig.PlayModeClip(900, Igi1BombAnimations.Duration(900) * Math.Clamp((float)heldTicks / Math.Max(1, totalTicks), 0f, 1f));
				return;
			case ModeWorkKind.Defusing:
				// The plant clip plays at 160 per held tick.
				rig.PlayModeClip(901, heldTicks * 160f);
				return;
		}
		// Any other work, or none, stops a running mode clip.
		if (rig.ModeAnimation >= 0) rig.PlayModeClip(-1, 0f);
	}

	/// <summary>Tells every body who is holding the bomb; -1 for nobody.</summary>
	public void ShowCarrier(int slot)
	{
		_bombCarrier = slot;
		// Every body's bomb state is set, so at most one body keeps it.
		if (IncludesHost && _game.World.Player is { } host)
			Igi1BombWeapon.Keep(host, slot == 1000);
		foreach ((int other, Igi1NetworkPlayer? player) in _bySlot)
			Igi1BombWeapon.Keep(player.Player, other == slot);
	}

	public bool HoldsBomb(int slot) =>
		LivingRig(slot) is { } rig && Igi1BombWeapon.Holds(rig);
	public bool TakeBombDrop(int slot) => LivingRig(slot)?.TakeBombDrop() == true;
	public bool ThrowBomb(int slot, Vector3d from, float yaw, bool far)
	{
		GunPickupRegistry? bag = _game.World.GunPickups;
		// Nothing can be thrown on a mirrored pickup bag.
		if (bag is null || bag.Mirrored) return false;
		// Any earlier thrown bomb still lying there is withdrawn first, so only one thrown bomb
		// exists at a time.
		TakeThrownBomb();
		PlayerCamera? thrower = slot >= 0 ? LivingRig(slot) : null;
		// A living thrower's own yaw wins over the one passed in.
		double heading = PickupThrow.Heading(thrower?.Body.Yaw ?? yaw, far, Random.Shared.NextDouble());
		Vector3d hand = thrower?.Body.Origin ?? new Vector3d(from.X, from.Y, from.Z + BodyRootUnits);
		// The throw leaves 0.3 m (1228.8 units) above the hand.
		Vector3d muzzle = new(hand.X, hand.Y, hand.Z + 1228.8f);
		_thrownBomb = bag.Throw(muzzle, Matrix3f.RotationZ(-(float)heading),
			Igi1BombWeapon.Type, PickupThrow.Velocity(heading, far), null, thrower?.Weapons);
		// A thrown bomb isn't taken back just by walking over it.
		_thrownBomb.WalkOverTakes = false;
		if (Igi1BombWeapon.Collider is { } shape) _thrownBomb.UseCollider(shape);
		return true;
	}

	public Vector3d? ThrownBombAt => _thrownBomb is { IsCollected: false } bomb ? bomb.Position : null;
	public void TakeThrownBomb()
	{
		if (_thrownBomb is { IsCollected: false } bomb)
			_game.World.GunPickups?.Withdraw(bomb);
		_thrownBomb = null;
	}

	public bool IsPlanting(int slot) =>
		LivingRig(slot) is { } rig && Igi1BombWeapon.Holds(rig) && (rig.LastFrame.IsSet(PlayerInputSlot.Activate) || rig.LastFrame.IsSet(PlayerInputSlot.Fire));

	/// <summary>Marks the bomb carrier's body with the bomb flag.</summary>
	private ReplicatedHuman Carrying(ReplicatedHuman human, int slot)
	{
		// -1 means nobody carries, so the check also guards the no-carrier case.
		if (slot != _bombCarrier || _bombCarrier < 0) return human;
		return human with { Flags = human.Flags | ReplicatedHumanCondition.Bomb };
	}

	/// <summary>A human body's live facing, the host's own included.</summary>
	public float? YawOf(int slot) =>
		slot == 1000 ? IncludesHost ? _game.World.Player?.Body.Yaw : null
			: _bySlot.TryGetValue(slot, out Igi1NetworkPlayer? here) ? here.Player.Body.Yaw : null;
	public void Blast(Vector3d at, double radius) => _game.Blasts.ModeBlast(at, radius);
	public IReadOnlyList<(int, Vector3d)> GlassNear(Vector3d at, double reach) => _game.Blasts.GlassNear(at, reach);
	public void ShatterGlass(int id, Vector3d from) => _game.Blasts.ShatterGlass(id, from);
	public void BlastSparingPlayers(Vector3d at, double radius) => _game.Blasts.ModeBlast(at, radius, true);
	public WorldRayCast? Collision => _game.World.Soldiers?.RagdollWorldForCorpses().Cast;
	public void BlastPlayer(int slot, float healthShare, Vector3d from)
	{
		// Unlike LivingRig, the host is looked up here even when it does not take part.
		PlayerCamera? rig = slot == 1000 ? _game.World.Player : _bySlot.GetValueOrDefault(slot)?.Player;
		IHarmedPlayer? body = rig is null ? null : _game.Harm.Players.FirstOrDefault(p => ReferenceEquals(p.Rig, rig));
		if (body is null || body.IsDead) return;
		body.Health.ApplyDirect(13, healthShare * body.Health.MaximumHealth);
		body.Senses.HitShake();
		body.Senses.FlashCorners();
		// Death follows only when this blast was the one that emptied the body's health.
		if (body.Health.IsDead)
			_game.Harm.BeginPlayerDeath(body, from, 13, -1, WeaponCategory.Bomb);
	}

	public bool IsUsing(int slot) => LivingRig(slot) is { } player && player.LastFrame.IsSet(PlayerInputSlot.Activate);
	public void HoldStill(bool held)
	{
		foreach (Igi1NetworkPlayer remote in _bySlot.Values) remote.Player.HeldStill = held;
		if (IncludesHost && _game.World.Player is { } host) host.HeldStill = held;
	}
	public bool Give(int slot, string weapon, int rounds)
	{
		if (LivingRig(slot) is not { } rig || _game.PlayerSetup is not { } setup) return false;
		// A weapon new to the host goes straight into their hand.
		bool takeInHand = slot == 1000
			&& setup.Weapons?.TryGetByScriptId(weapon, out WeaponType fresh) == true
			&& rig.Weapons?.HasWeapon(fresh.WeaponId) == false;
		bool fullCarry = false;
		if (rig.Weapons is { LimitsCarry: true } carrying
			&& setup.Weapons?.TryGetByScriptId(weapon, out WeaponType wanted) == true
			&& CarrySlots.InTheWay(carrying, wanted) is { } inTheWay)
		{
			// A spawn-kit weapon in the way is dropped outright; anything else is thrown down.
			if (SpawnKit(0).Concat(SpawnKit(1))
					.Any(k => string.Equals(k.Weapon, inTheWay.Weapon.ScriptId, StringComparison.OrdinalIgnoreCase)))
				carrying.Drop(inTheWay.Weapon.WeaponId);
			else
				rig.ThrowAway(inTheWay);
			fullCarry = true;
		}
		// If the give fails, an item already thrown or dropped to make room stays gone.
		if (!setup.Give(rig, weapon, rounds)) return false;
		if (takeInHand) Igi1PlayerSetup.TakeInHand(rig, setup, weapon);
		// Remote players are told only when making room changed their kit.
		if (fullCarry && slot != 1000) _rearmed.Add(new RearmedPlayer(slot, true, setup.Kit(rig)));
		return true;
	}

	/// <summary>How many more units of <c>weapon</c> this body can take, up to
	/// <c>upTo</c>. Null for a body that isn't alive.</summary>
	public int? AmmoRoom(int slot, string weapon, int upTo)
	{
		PlayerWeapons? body = LivingRig(slot)?.Weapons;
		return body is null ? null : Armoury.AmmoRoom(body, weapon, upTo);
	}

	/// <summary>The body of a living human by slot; null if parked, absent or dead.</summary>
	private PlayerCamera? LivingRig(int slot) => slot switch
	{
		1000 => IncludesHost && !_game.World.IsPlayerDead ? _game.World.Player : null,
		_ => _bySlot.TryGetValue(slot, out Igi1NetworkPlayer? remote) && !remote.IsDead ? remote.Player : null,
	};
	public void KillPlayer(int slot)
	{
		// An unknown slot gives a null body, which the lookup below turns into a no-op.
		PlayerCamera body = slot switch
		{
			1000 => _game.World.Player!,
			_ when _bySlot.TryGetValue(slot, out Igi1NetworkPlayer? remote) => remote.Player,
			_ => null!,
		};
		IHarmedPlayer? harmed = body is null ? null : _game.Harm.Players.FirstOrDefault(p => ReferenceEquals(p.Rig, body));
		if (harmed is null || harmed.IsDead) return;
		// Killed at their own position, with nobody credited.
		_game.Harm.BeginPlayerDeath(harmed, body.Body.Position, 0, -1, WeaponCategory.None);
	}

	/// <summary>The layout's spawns for the slot's team, farthest from any other
	/// living player first.</summary>
	private IEnumerable<PlayerSpawnPoint> VersusSpawns(int slot, PlayerSpawnPoint start)
	{
		if (_layout is not { Spawns.Length: > 0 }) return [];
		var others = new List<Vector3d>();
		// When choosing the host's spawn, the host itself is not counted as another player.
		if (slot != 1000 && IncludesHost && _game.World.Player is { } host && !_game.World.IsPlayerDead)
			others.Add(host.Body.Position);
		others.AddRange(_bySlot.Where(p => p.Key != slot && !p.Value.IsDead).Select(p => p.Value.Player.Body.Position));
		// Free-for-all asks the layout for team -1.
		int team = _versus == Versus.Teams ? TeamOf(slot) : -1;
		return _layout.SpawnsFor(team)
			.Select(spawn => start with
			{
				Position = new Vector3d(spawn.Position[0], spawn.Position[1], spawn.Position[2]),
				Gamma = spawn.Yaw * MathF.PI / 180f,
			})
			.OrderByDescending(at => others.Count is 0 ? 0 :
				others.Min(o => Vector3d.Distance(o, at.Position)));
	}

	private void PlaceVersus(PlayerCamera rig, int slot, PlayerSpawnPoint start)
	{
		foreach (PlayerSpawnPoint candidate in VersusSpawns(slot, start))
		{
			// The first spawn that finds ground wins.
			bool grounded = rig.PlaceAt(_game.World.Ground, candidate);
			_game.PlayerSetup?.NoteSession($"versus spawn for slot {slot}: {candidate.Position} -> {rig.Body.Position} ({(candidate.Position.Z - rig.Body.Position.Z) / 4096:0.0} m down), ground {grounded}");
			if (grounded) return;
		}
		// Nowhere fits: the level's own start.
		bool fallback = rig.PlaceAt(_game.World.Ground, start);
		_game.PlayerSetup?.NoteSession($"versus spawn for slot {slot}: level start {start.Position} -> {rig.Body.Position}, ground {fallback}");
	}

	/// <summary>Switches the session into Versus (team or free-for-all): security
	/// cameras off, cutscenes held, pickups kept and cleared, every body given
	/// the Versus body and carry limits, and the host moved into the arena.</summary>
	public bool TryPlayVersus(bool teams)
	{
		// Set first, because the steps below, PutHostInArena included, check IsVersus.
		_versus = teams ? Versus.Teams : Versus.Everyone;
		if (_game.World.SecurityCameras is not null)
			_game.World.SecurityCameras.SwitchedOff = true;
		if (_game.World.Cutscenes is not null) _game.World.Cutscenes.Held = true;
		if (_game.World.GunPickups is { } gunBag) gunBag.KeepsTakenTasks = true;
		if (_game.World.GenericPickups is { } bag) bag.KeepsTakenTasks = true;
		if (_game.World.GunPickups is { } guns) guns.LevelCleared = true;
		if (_game.World.GenericPickups is { } rest) rest.LevelCleared = true;
		if (_game.World.Player is { } host) UseVersusBody(host);
		foreach (Igi1NetworkPlayer player in _bySlot.Values) UseVersusBody(player.Player);
		PutHostInArena();
		return true;
	}

	/// <summary>The Versus hit zones, plus carry limits on counted weapons.</summary>
	private void UseVersusBody(PlayerCamera rig)
	{
		rig.Body.Health.UseBody(HumanHitZoneTable.Versus, 1f, 1f);
		PlayerWeapons? weapons = rig.Weapons;
		if (weapons is null) return;
		weapons.LimitsCarry = true;
		Igi1PlayerSetup? setup = _game.PlayerSetup;
		WeaponTypeRegistry? registry = setup?.Weapons;
		AmmoTypeRegistry? ammo = setup?.Ammunition;
		if (registry is null || ammo is null) return;
		foreach ((string weaponName, int rounds) in CountedLimits)
		{
			// A counted item unknown to either registry keeps no limit.
			if (registry.TryGetByScriptId(weaponName, out WeaponType weapon)
				&& ammo.TryGetByCalibre(weapon.CalibreId, out AmmoType calibre))
			{
				weapons.Ammunition.SetLimit(calibre.AmmoId, rounds);
			}
		}
	}

	/// <summary>How many of each counted item a Versus body may carry.</summary>
	private static readonly (string Weapon, int Rounds)[] CountedLimits =
	[
		("WEAPON_ID_GRENADE", 3), ("WEAPON_ID_FLASHBANG", 3),
		("WEAPON_ID_PROXIMITYMINE", 2), ("WEAPON_ID_MEDIPACK", 1),
	];

	public int CurrentObjective { get; set; }
	public IReadOnlyList<IRoundObjective> RoundObjectives => Array.Empty<IRoundObjective>();
	public void MarkLevelStart() => _game.MarkLevelStart();

	/// <summary>Restarts the level from the beginning and forgets who took which pickup.</summary>
	public void ResetToLevelStart()
	{
		_game.ResetToLevelStart();
		// Pickup credit is forgotten along with the level, so a restarted level never credits a
		// pickup from the earlier run.
		_takenBy.Clear();
	}

	public bool IsVersus => _versus != Versus.None;

	/// <summary>Whether <c>by</c>'s round can hurt <c>target</c>: the friendly-fire
	/// setting in co-op; always in free-for-all; across teams only in a team match.</summary>
	internal bool Hurts(ShotTally? by, IHarmedPlayer target)
	{
		// In co-op, friendly fire is the only rule. Teams are not consulted.
		if (_versus == Versus.None) return CoopCVars.FriendlyFire.Value;
		// A round from an unknown shooter, or against a body not recognised as a human, always
		// hurts.
		if (_versus == Versus.Everyone || by is null
			|| EntityOf(by) is not int shooter || EntityOf(target.Rig) is not int struck)
			return true;
		return TeamOf(SlotOfEntity(shooter)) != TeamOf(SlotOfEntity(struck));
	}

	/// <summary>Whether a shot's round counts as hitting another human at all.</summary>
	internal bool PlayersMeetRounds => _versus != Versus.None || CoopCVars.FriendlyFire.Value;

	/// <summary>The session slot of an entity: the host's for <see cref="HostEntity"/>,
	/// else entity - 1.</summary>
	private static int SlotOfEntity(int entity) =>
		entity == HostEntity ? 1000 : entity - 1;

	private readonly Dictionary<object, int> _takenBy = new();
	/// <summary>
	/// Sorted, so players always appear in slot order in snapshots, reports and projectiles.
	/// </summary>
	private readonly SortedDictionary<int, Igi1NetworkPlayer> _bySlot = new();
	private readonly HashSet<int> _dead = new();
	private readonly List<ReplicatedImpact> _impacts = new();
	private readonly List<(SoldierView Soldier, Vector3d Position, Matrix3f Orientation)> _rewound = new();
	private readonly Dictionary<int, int> _teams = new();
	private readonly List<ShownProjectile> _shownProjectiles = new();
	private readonly BitWriter _level = new(1024);
	private readonly HashSet<int> _armedHere = new();
	private readonly List<RearmedPlayer> _rearmed = new();
	private readonly List<(PlayerCamera, Vector3d, float)> _rewoundPlayers = new();
	private int _bombCarrier = -1;

	private enum Versus { None, Teams, Everyone }
}
