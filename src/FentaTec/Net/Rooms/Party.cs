using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FentaTec.Net.Rooms;

/// <summary>
/// One member of a party (§21.7) — the identity the engine already carries, and what it last reported flying.
/// </summary>
public sealed record PartyMember(int Id, string Name, string? At);

/// <summary>
/// Whom this client is following (§21.7) — the whole of a party's business, on their screen.
/// </summary>
public sealed record PartyState(string Code, int Leader, IReadOnlyList<PartyMember> Members, string? Target, int Version);

/// <summary>
/// A party of people playing together (§21.7) — created by one, joined by a link, its target carried by its leader.
/// </summary>
public sealed class Party : IDisposable
{
	static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

	/// <summary>How often, in seconds, the party's state is asked for.</summary>
	public const double AskSeconds = 2;

	readonly Uri _master;
	Task<(HttpStatusCode, JsonObject?)>? _call;
	readonly CancellationTokenSource _cancel = new();
	string? _told;            // the target the leader last carried to the master server
	bool _telling;
	string? _toTell;
	bool _joining = true;
	(string, int)? _order;    // kick or promote — carried on the next beat
	bool _ordering;
	bool _askedByHeader;      // the last ask carried the token in the header rather than the address (§21.7)
	bool _headerAnswered;     // a server has answered a header ask
	bool _tokenInAddress;     // a server has proven too old for the header — so ask the way it wants, from here
	double _askedAt = double.NegativeInfinity;
	int _followed = -1;       // the version whose target has been acted on

	/// <summary>The seat's secret — proof, with the party's address, that this is still the same pilot.</summary>
	private string Token { get; set; } = "";

	Party(Uri master, string path, string name, HttpMessageInvoker? http)
	{
		_master = master;
		_http = http ?? Http;
		_call = Send(HttpMethod.Post, path, new JsonObject { ["name"] = name });
	}

	/// <summary>The link that joins a party by its code (§21.9) — what the interface opens, or prints for the pilot to send.</summary>
	public static string InviteLink(string code) => "https://invite.example/party/" + Uri.EscapeDataString(code);

	/// <summary>The party's code, once the master server has answered (§21.7).</summary>
	public string? Code => State?.Code;

	/// <summary>Whom this client is following — <c>null</c> until the master server has answered the first time (§21.7).</summary>
	public PartyState? State { get; private set; }

	/// <summary>This member's number within the party — a code that failed to join leaves this 0 (§21.7).</summary>
	public int Member { get; private set; }

	/// <summary>Whether this client leads the party (§21.7) — the leader's word is the party's.</summary>
	public bool IsLeader => State is { } s && s.Leader == Member;

	/// <summary>
	/// Why the party is lost, in a word meant for the pilot — <c>no such party</c>, <c>left</c>, or the master server reached but unanswered (§21.7).
	/// <c>null</c> while it runs.
	/// </summary>
	public string? Failure { get; private set; }

	/// <summary>The last kick or promote the master server turned down, in a word meant for the pilot (§21.7) — <c>null</c> while none has.</summary>
	public string? OrderError { get; private set; }

	/// <summary>Whether the party's first answer is still awaited (§21.7).</summary>
	public bool IsJoining => _joining && Failure == null;

	/// <summary>Whether a call to the master server is being sent or awaited — the interface's disabled state for its party buttons (§21.7).</summary>
	internal bool IsBusy => _call is not null;

	/// <summary>
	/// Starts a new party under <paramref name="name"/> — its leader's (§21.7). The call goes out now; the code comes back a moment later.
	/// </summary>
	public static Party Create(Uri master, string name) => Create(master, name, http: null);

	/// <summary>
	/// Joins the party <paramref name="code"/> under <paramref name="name"/> (§21.7). The call goes out now; <see cref="Failure"/> says why it did not take.
	/// </summary>
	public static Party Join(Uri master, string code, string name) => Join(master, code, name, http: null);

	internal static Party Create(Uri master, string name, HttpMessageInvoker? http)
	{
		ArgumentNullException.ThrowIfNull(master);
		return new Party(master, "/v1/parties", name ?? "", http);
	}

	internal static Party Join(Uri master, string code, string name, HttpMessageInvoker? http)
	{
		ArgumentNullException.ThrowIfNull(master);
		ArgumentException.ThrowIfNullOrWhiteSpace(code);
		return new Party(master, "/v1/parties/" + Uri.EscapeDataString(code.Trim().ToUpperInvariant()) + "/join", name ?? "", http);
	}
	// Joining goes out with no token at all — there is none to give yet; the answer is what carries it (§21.7).

	/// <summary>Asks the party's leader to put a member out (§21.7) — carried to the master server on the next beat, as the seat's own token says it is the leader's doing.</summary>
	public void Kick(int member) => _order = ("kick", member);

	/// <summary>Asks the party's leader to hand a member the lead (§21.7) — carried like a kick.</summary>
	public void Promote(int member) => _order = ("promote", member);

	/// <summary>
	/// Advances the party one tick (§21.7) — called from the engine's frame loop: delivers a beat that is due (whose <see cref="Task.IsCompleted"/> needs no wait),
	/// sends the next one when one is due, and returns where this client should fly next — the leader's target, followed once per version, or <c>null</c>.
	/// </summary>
	/// <param name="now">The engine's own seconds — that one clock, as the network overlay's.</param>
	/// <param name="playing">What this client is flying, or <c>null</c> when there isn't one.</param>
	public string? Update(double now, string? playing)
	{
		// A finished call is taken here, so its result is read without blocking the frame; a call
		// still running is left for a later tick.
		if (_call is { IsCompleted: true } call) { _call = null; Take(call); }
		// Only one call is ever in flight: while joining, failed, or waiting on an answer, nothing
		// new is sent and only the follow step runs.
		if (Failure != null || _joining || _call != null) return Follow(playing);

		// A pending kick or promote goes before the target and the ask, so a leader's order is
		// never held back by a changing target.
		if (_order is (var verb, var asked))
		{
			_order = null;
			_ordering = true;
			OrderError = null;
			_call = Send(HttpMethod.Post, "/v1/parties/" + State!.Code + "/" + verb,
				new JsonObject { ["member"] = Member, ["token"] = Token, ["target"] = asked });
		}
		else if (IsLeader && playing != _told)
		{
			_telling = true; _toTell = playing;
			_call = Send(HttpMethod.Post, "/v1/parties/" + State!.Code + "/target",
				new JsonObject { ["member"] = Member, ["token"] = Token, ["target"] = playing });
		}
		else if (now - _askedAt >= AskSeconds)
		{
			_askedAt = now;
			var at = playing is null ? "" : "&at=" + Uri.EscapeDataString(playing);
			var me = Member.ToString(CultureInfo.InvariantCulture);
			// The flag records how this ask was sent, so Take can tell a header ask's first answer
			// from any other.
			_askedByHeader = !_tokenInAddress;                                                       // a server that has shown its age keeps being asked as it wants (§21.7)
			_call = _tokenInAddress
				? Send(HttpMethod.Get, $"/v1/parties/{State!.Code}?member={me}&token={Token}{at}", null)
				: Send(HttpMethod.Get, $"/v1/parties/{State!.Code}?member={me}{at}", null, Token);
		}
		return Follow(playing);
	}

	/// <summary>Leaves the party — by saying so to the master server, and ceasing to beat (§21.7).</summary>
	public void Dispose()
	{
		var s = State;
		Task? leave = null;
		if (s is not null && Failure == null)
			leave = Send(HttpMethod.Post, "/v1/parties/" + s.Code + "/leave", new JsonObject { ["member"] = Member, ["token"] = Token });
		if (leave is null) _cancel.Cancel();
		else leave.ContinueWith(_ => _cancel.Cancel(), TaskScheduler.Default);
		Failure ??= "left";
	}

	// A follower is taken to the leader's target, once per version.
	string? Follow(string? playing)
	{
		// The leader never follows itself, and a version already acted on returns null, so each
		// change sends a follower at most once.
		if (IsLeader || State is not { Target: { } to } s || s.Version == _followed) return null;
		_followed = s.Version;
		// A follower already flying the target, in any case, is not sent again, but the version
		// still counts as followed.
		return string.Equals(to, playing, StringComparison.OrdinalIgnoreCase) ? null : to;
	}

	void Take(Task<(HttpStatusCode, JsonObject?)> call)
	{
		var byHeader = _askedByHeader;
		_askedByHeader = false;
		// The first header ask decides the server's kind: a failed call, or a 403 saying "not in
		// the party", means the header was not read, so the token moves to the address.
		if (byHeader && !_headerAnswered)                                                            // the first header ask goes one of two ways (§21.7)
		{
			if (!call.IsCompletedSuccessfully
				|| call.Result.Item1 == HttpStatusCode.Forbidden && call.Result.Item2?["error"]?.GetValue<string>() == "not in the party")
			{
				_tokenInAddress = true;                                                              // an old server: the token goes in the address from here
				// Resetting the ask time makes the next tick ask again at once instead of waiting
				// two seconds.
				_askedAt = double.NegativeInfinity;                                                  // and at once, while the pilot is waiting
				return;
			}
			// Only an OK answer settles the header as understood; any other status leaves the next
			// header ask to decide again.
			_headerAnswered = call.Result.Item1 == HttpStatusCode.OK;
		}

		if (!call.IsCompletedSuccessfully)
		{
			// An unreachable server ends the party only while joining; after that a failed beat is
			// simply retried, and both pending flags are cleared.
			if (_joining) Failure = "the master server could not be reached";
			_telling = false; _ordering = false;
			return;
		}
		var (code, body) = call.Result;
		// A refused order sets OrderError and returns before the failure check, so a turned-down
		// kick or promote never ends the party.
		if (_ordering)
		{
			_ordering = false;
			if (code != HttpStatusCode.OK || body == null) { OrderError = body?["error"]?.GetValue<string>() ?? "the party's master server turned that down"; return; }
		}
		if (code != HttpStatusCode.OK || body == null)
		{
			var error = body?["error"]?.GetValue<string>();
			// The server's own error is shown when it gives a non-empty one; otherwise the message
			// depends on whether the join had yet succeeded.
			Failure = error is { Length: > 0 } ? error : _joining ? "no such party" : "no longer in the party";
			return;
		}
		if (_joining)
		{
			_joining = false;
			// Member and token are taken only from the first OK answer; a reply without them
			// leaves member 0 and an empty token.
			Member = body["member"]?.GetValue<int>() ?? 0;
			Token = body["token"]?.GetValue<string>() ?? "";
		}
		if (_telling) { _telling = false; _told = _toTell; }
		State = Read(body);
		// A leader marks its own version followed, so losing the lead later does not send it to a
		// target it set itself.
		if (IsLeader) _followed = State.Version;                              // one's own target needs no acting on
	}

	/// <summary>Reads a party's state from the master server's own reply body (§21.7) — the same shape whether the party was made, joined, named, or asked.</summary>
	public static PartyState Read(JsonObject body)
	{
		ArgumentNullException.ThrowIfNull(body);
		var members = new List<PartyMember>();
		if (body["members"] is JsonArray array)
			foreach (var node in array)
				if (node is JsonObject m)
					members.Add(new PartyMember(m["id"]?.GetValue<int>() ?? 0, m["name"]?.GetValue<string>() ?? "", m["at"]?.GetValue<string>()));
		return new PartyState(body["code"]?.GetValue<string>() ?? "", body["leader"]?.GetValue<int>() ?? 0,
			members, body["target"]?.GetValue<string>(), body["version"]?.GetValue<int>() ?? 0);
	}

	async Task<(HttpStatusCode Status, JsonObject? Body)> Send(HttpMethod method, string path, JsonObject? body, string? token = null)
	{
		using var request = new HttpRequestMessage(method, new Uri(_master, path));
		// TryAddWithoutValidation is used so the token reaches the header as given, unchecked by
		// the header parser.
		if (token is not null) request.Headers.TryAddWithoutValidation("x-fentatec-token", token);   // the seat's token, asked by header (§21.7)
		if (body is not null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
		using var response = await _http.SendAsync(request, _cancel.Token).ConfigureAwait(false);
		var text = await response.Content.ReadAsStringAsync(_cancel.Token).ConfigureAwait(false);
		JsonObject? answer = null;
		// A body that is not JSON, or not an object, comes back as null beside its status, rather
		// than failing the call.
		try { answer = JsonNode.Parse(text) as JsonObject; } catch (JsonException) { }
		return (response.StatusCode, answer);
	}

	readonly HttpMessageInvoker _http;
}
