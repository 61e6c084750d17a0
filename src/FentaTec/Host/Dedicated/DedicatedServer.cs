using System.Globalization;
using System.Linq;
using FentaTec.Core.Diagnostics;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Host.Multiplayer;

namespace FentaTec.Host.Dedicated;

/// <summary>
/// A dedicated server, controlled through <see cref="IServerControl"/>: the hosted session,
/// its map rotation and the choice of what plays next, the bans, the remote console, the
/// welcome for each player and the master-server heartbeat.
/// </summary>
public sealed class DedicatedServer : IServerControl, IDisposable
{
	const string LogCategory = "Server";

	private readonly Multiplayer.HostedSession _session;
	private readonly ServerConfig _config;
	private readonly Func<int, bool> _goToMission;
	private readonly IFentaTecLogger _logger;

	public DedicatedServer(Multiplayer.HostedSession session, ServerConfig config, BanList bans, Func<int, bool> goToMission, IFentaTecLogger logger,
		MasterHeartbeat? heartbeat = null, Func<HeartbeatBody>? beat = null, Func<IReadOnlyList<(int Number, string Name)>>? missions = null)
	{
		_session = session ?? throw new ArgumentNullException(nameof(session));
		_config = config ?? throw new ArgumentNullException(nameof(config));
		Bans = bans ?? throw new ArgumentNullException(nameof(bans));
		_goToMission = goToMission ?? throw new ArgumentNullException(nameof(goToMission));
		_logger = logger ?? throw new ArgumentNullException(nameof(logger));
		_heartbeat = heartbeat;
		_beat = beat;
		Console = new ServerConsole(this);
		// The session now calls back into this server for bans, remote console and map changes, so
		// these hooks must outlive the session's use of them.
		session.Banned = bans.Check;
		session.Rcon = Remote;
		_missionList = missions ?? (() => Array.Empty<(int, string)>());
		// The rotation is the list to go around — but where the game's missions are
		// known, the choice is any of them.
		session.RotatesMaps = config.Rotation.Count > 1 || missions != null;
		// NextMapFlow is given Offer and GoOn, which read _config and _missionList; both are set
		// above this line.
		_nextMap = new NextMapFlow(session, Offer, GoOn);
		session.ChangeMap = ChangeMap;
		session.IdleKickSeconds = config.IdleKickSeconds;
	}

	public ServerConsole Console { get; }
	public bool QuitAsked { get; private set; }

	public string Name => _config.Name;
	public string Map => _session.Map;
	/// <summary>Save this match as a demo, from the console.</summary>
	public string? SaveDemo(string path) => _session.SaveDemo(path);
	public string Mode => _session.Mode;
	public int MaxPlayers => _config.MaxPlayers;
	public IReadOnlyList<ServerPlayer> Players => _session.ServerPlayers;
	public BanList Bans { get; }
	public IReadOnlyList<RotationEntry> Rotation => _config.Rotation;

	/// <summary>
	/// One iteration of the host's loop. The only place anything here runs on a clock.
	/// </summary>
	public void Tick(double now)
	{
		_nextMap.Tick();
		Greet();
		if (_heartbeat is not null && _beat is not null)
			_heartbeat.Tick(now, _beat);
	}

	/// <summary>Disconnect someone, from the console.</summary>
	public bool Remove(int slot, string? reason) => _session.Remove(slot, reason);
	/// <summary>Say something to everyone on the server, the way the host's own chat does.</summary>
	public void Say(string text) => _session.Announce(text);

	/// <summary>The console's `positions`: each player's mission and where they are in it.</summary>
	public IReadOnlyList<string> Where() => _session.Where();

	/// <summary>
	/// Put a player at a place: a named waypoint, or a distance along the mission.
	/// </summary>
	public string? Teleport(string who, string before, double metres)
	{
		var result = _session.Teleport(who, before, metres);
		_logger.Information(LogCategory, result);
		return result;
	}

	/// <summary>
	/// Put the next match on any mission, optionally under another known mode, outside
	/// the rotation. Returns why it was refused, or null when it goes ahead.
	/// </summary>
	public string? ChangeMap(int mission, string? mode)
	{
		// The mode is set before the mission is checked, so a bad mission number puts the old
		// mode back and the refused change leaves nothing altered.
		var before = _session.Mode;
		if (mode is not null && !_session.UseMode(mode))
			return $"'{mode}' is not a mode: {string.Join(", ", GameModes.All)}.";
		if (!_goToMission(mission))
		{
			_session.UseMode(before);
			return $"This game has no mission {mission}.";
		}
		_logger.Information(LogCategory, $"Going on to mission {mission} ({_session.Mode}).");
		return null;
	}

	// The game's missions, by number and name — none at all when there is no mission
	// data to ask.
	readonly Func<IReadOnlyList<(int Number, string Name)>> _missionList;
	IReadOnlyList<(int Number, string Name)> Missions => _missionList();

	/// <summary>
	/// Which missions can be played in a versus mode. When set, versus modes are offered
	/// only those; every other mode sees the whole list.
	/// </summary>
	public Func<int, bool>? Arenas { get; init; }

	IReadOnlyList<(int Number, string Name)> MissionsFor(string mode) =>
		GameModes.IsVersus(mode) && Arenas is { } arenas
			? [.. Missions.Where(m => arenas(m.Number))]
			: Missions;

	/// <summary>
	/// The choices offered when a match ends: the current mission again first, then the
	/// next levels of the rotation — or, without a rotation, missions around the current one.
	/// </summary>
	IReadOnlyList<MapChoice> Offer()
	{
		// A map name that is not a number counts as mission 0.
		var current = int.TryParse(_session.Map, NumberStyles.Integer, CultureInfo.InvariantCulture, out var m) ? m : 0;
		if (_config.Rotation.Count > 1)
		{
			// At most three levels after the current entry, never wrapping back onto it: with a
			// rotation of 5 at entry 3, steps 1..3 give entries 4, 0 and 1. Versus levels outside
			// the arenas are dropped, so fewer than three may be offered.
			var offer = Enumerable.Range(1, Math.Min(3, _config.Rotation.Count - 1))
				.Select(step => _config.Rotation[(_rotationAt + step) % _config.Rotation.Count])
				.Where(r => !GameModes.IsVersus(r.Mode.Length > 0 ? r.Mode : _session.Mode) || (Arenas?.Invoke(r.Mission) ?? true))
				.Select((r) => new MapChoice(r.Mission, r.Mode.Length > 0 ? r.Mode : _session.Mode, MissionName(r.Mission)))
				.ToList();
			// The current mission goes first, marked Again, whether or not the rotation list kept
			// anything.
			offer.Insert(0, new MapChoice(current, _session.Mode, MissionName(current), Again: true));
			return offer;
		}
		return NextMapFlow.Around(MissionsFor(_session.Mode), current, _session.Mode, Random.Shared);
	}

	/// <summary>
	/// The host's answer: the level — and the mode — that will follow the match just
	/// played. Given nothing, with a rotation, the next rotation level is played.
	/// </summary>
	void GoOn(MapChoice? picked)
	{
		// No pick with a rotation moves the rotation on by one. With a single entry or none, no
		// pick replays the current map in the current mode.
		if (picked is null && _config.Rotation.Count > 1) { NextMap(); return; }
		var mission = picked?.Mission ?? (int.TryParse(_session.Map, NumberStyles.Integer, CultureInfo.InvariantCulture, out var now) ? now : 0);
		var mode = picked?.Mode ?? _session.Mode;
		// Where the rotation had got to, so it picks up past the chosen level.
		if (picked is not null && !picked.Again)
		{
			// Moves the rotation to the picked level so the next automatic step follows it. An
			// empty mode in an entry matches any mode. A level not in the rotation leaves the
			// position where it was.
			var index = _config.Rotation.ToList().FindIndex(r => r.Mission == picked.Mission && (r.Mode.Length == 0 || r.Mode == picked.Mode));
			if (index >= 0) _rotationAt = index;
		}
		// The same level as the one on now: play the match again rather than load it anew.
		if (mission.ToString(CultureInfo.InvariantCulture) == _session.Map
			&& (mode.Length == 0 || _session.UseMode(mode)))
		{
			_logger.Information(LogCategory, $"Playing mission {mission} again ({_session.Mode}).");
			_session.PlayAgain();
			return;
		}
		if (ChangeMap(mission, mode.Length > 0 ? mode : null) is { } warning)
			_logger.Warning(LogCategory, $"The picked mission {mission} cannot be played: {warning}");
	}

	/// <summary>
	/// Go on to the next level of the rotation, without anyone choosing it. Null when
	/// there is no rotation.
	/// </summary>
	public RotationEntry? NextMap()
	{
		if (_config.Rotation.Count == 0) return null;
		// Steps first and then plays, so the entry at _rotationAt is the one now playing. It wraps
		// around to 0 after the last entry.
		_rotationAt = (_rotationAt + 1) % _config.Rotation.Count;
		var entry = _config.Rotation[_rotationAt];
		// A refused entry is only logged; the rotation has still advanced and the entry is
		// returned.
		if (ChangeMap(entry.Mission, entry.Mode.Length > 0 ? entry.Mode : null) is { } warning)
			_logger.Warning(LogCategory, $"The rotation's mission {entry.Mission} cannot be played: {warning}");
		return entry;
	}

	/// <summary>
	/// The mode for the next match.
	/// </summary>
	public bool UseMode(string mode) => _session.UseMode(mode);

	/// <summary>End the match that's running, from the console or the panel.</summary>
	public void EndMatch() => _session.EndMatch();

	public void Quit() => QuitAsked = true;

	/// <summary>Tell the master server this one is going away, and stop the heartbeat.</summary>
	public void Dispose()
	{
		// Shutdown goes before Dispose so the registry is told before the heartbeat stops.
		_heartbeat?.Shutdown();
		_heartbeat?.Dispose();
	}

	readonly MasterHeartbeat? _heartbeat;
	readonly Func<HeartbeatBody>? _beat;
	readonly NextMapFlow _nextMap;

	/// <summary>The rotation entry being played now, and what each slot's password failures have been.</summary>
	int _rotationAt;
	readonly Dictionary<int, int> _rconMisses = new();
	const int MostRconMisses = 5;

	IReadOnlyList<string> Remote(int slot, string? password, string command)
	{
		// An empty password turns the console off rather than letting anyone in, so
		// FixedTimeEquals never compares two empty inputs.
		if (_config.RconPassword.Length == 0)
			return ["This server has no remote console (rcon_password is not set)."];
		var given = System.Text.Encoding.UTF8.GetBytes(password ?? string.Empty);
		var expected = System.Text.Encoding.UTF8.GetBytes(_config.RconPassword);
		// Compared in fixed time, and counted per slot: a slot that misses too often is removed.
		if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(given, expected))
		{
			// Each wrong password adds one to that slot's count; at the fifth miss the slot is
			// removed. The count is only cleared by a right password, so a removed slot that comes
			// back starts at five and is removed again on its next miss.
			var misses = _rconMisses[slot] = _rconMisses.GetValueOrDefault(slot) + 1;
			_logger.Warning(LogCategory, $"A wrong remote console password from slot {slot} ({misses} of {MostRconMisses}).");
			if (misses >= MostRconMisses)
				_session.Remove(slot, "too many wrong remote console passwords");
			return ["Wrong remote console password."];
		}
		_rconMisses.Remove(slot);
		_logger.Information(LogCategory, $"Remote console, slot {slot}: {command}");
		return Console.Execute(command);
	}

	// Who the session has met, so a welcome goes to each player once; players who have
	// left are forgotten.
	readonly HashSet<string> _greeted = new(StringComparer.Ordinal);

	/// <summary>
	/// Welcome each player who has just arrived with the server's motd.
	/// </summary>
	void Greet()
	{
		var players = _session.ServerPlayers;
		foreach (var player in players)
		{
			// Players without a PlayerId are keyed by name, so two nameless-id players with the
			// same name share one welcome.
			var key = player.PlayerId.Length > 0 ? player.PlayerId : player.Name;
			// Add comes first, so a player who arrives while the motd is empty is still marked as
			// greeted and gets no welcome later.
			if (_greeted.Add(key) && _config.Motd.Length > 0)
				_session.Announce($"Welcome, {player.Name}. {_config.Motd}");
		}
		// Anyone missing from this tick's list is forgotten and welcomed again on return.
		_greeted.RemoveWhere(key => !players.Any(p => (p.PlayerId.Length > 0 ? p.PlayerId : p.Name) == key));
	}

	string MissionName(int number) =>
		Missions.FirstOrDefault(m => m.Number == number).Name ?? string.Empty;
}

/// <summary>What the registry is told about a server, on each heartbeat.</summary>
public sealed record HeartbeatBody(int Port, string Title, string Protocol, string Name, string Map, string Mode, string Version,
	int Players, int MaxPlayers, bool Passworded, string Region, string Room);

/// <summary>What the registry is sent when a server shuts itself down on request.</summary>
public sealed record ShutdownBody(int Port);
