using System.Globalization;
using System.Net.Http;
using System.Text.Json.Nodes;

namespace FentaTec.Net.Rooms;

/// <summary>
/// One room as the master server lists it (§21.5B.5C) — the parameters the lobby filters by and announces.
/// </summary>
public sealed record RoomListing(
	string Code,
	string Title,
	string Protocol,
	string Name,
	string Map,
	string Mode,
	string Version,
	int Players,
	int MaxPlayers,
	bool Passworded);

/// <summary>
/// Looks a multiplayer room up on its master server (§21.5B.5C) — the server API's HTTP face, not each server's own.
/// </summary>
public static class RoomDirectory
{
	static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

	/// <summary>
	/// Every open room of <paramref name="title"/> and <paramref name="protocol"/> on that master server, most full first,
	/// then by name (§21.5B.5C).
	/// </summary>
	public static async Task<IReadOnlyList<RoomListing>> ListAsync(
		Uri master, string title, string protocol, CancellationToken cancellation = default)
	{
		ArgumentNullException.ThrowIfNull(master);
		var path = "/v1/servers?title=" + Uri.EscapeDataString(title)
			+ "&protocol=" + Uri.EscapeDataString(protocol);
		var text = await Http.GetStringAsync(new Uri(master, path), cancellation).ConfigureAwait(false);
		var rooms = new List<RoomListing>();
		// An entry without a room is skipped.
		if (JsonNode.Parse(text) is JsonObject body && body["servers"] is JsonArray entries)
			foreach (var node in entries)
				if (node is JsonObject entry && entry["room"] != null && Read(entry) is { } room)
					rooms.Add(room);
		// Rooms sort by player count, highest first, and ties by name ignoring case, so the list's
		// order is stable for a given answer.
		return [.. rooms.OrderByDescending(r => r.Players).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)];
	}

	/// <summary>
	/// The room <paramref name="code"/> names, or <c>null</c> — whose master server does not know of it.
	/// </summary>
	/// <param name="master">The master server's web origin.</param>
	/// <param name="code">The code, any case.</param>
	/// <param name="cancellation">Cancels the request.</param>
	public static async Task<RoomListing?> FindAsync(Uri master, string code, CancellationToken cancellation = default)
	{
		ArgumentNullException.ThrowIfNull(master);
		ArgumentException.ThrowIfNullOrWhiteSpace(code);
		// The code is trimmed and upper-cased before escaping, so "ab12 " and "AB12" ask for the
		// same room.
		using var response = await Http.GetAsync(
			new Uri(master, "/v1/rooms/" + Uri.EscapeDataString(code.Trim().ToUpperInvariant())),
			cancellation).ConfigureAwait(false);
		// Any non-success status, such as 404, gives null; only a success body that parses to an
		// object is read.
		return response.IsSuccessStatusCode && JsonNode.Parse(await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false)) is JsonObject body
			? Read(body)
			: null;
	}

	/// <summary>The room's mission number — its map, when that is a whole number; otherwise <c>null</c>.</summary>
	public static int? Mission(this RoomListing room) =>
		int.TryParse(room?.Map, NumberStyles.Integer, CultureInfo.InvariantCulture, out var mission) ? mission : null;

	// A listing needs its room code; a missing name falls back to the code, other missing texts to empty.
	static RoomListing? Read(JsonObject room)
	{
		// An entry whose room is missing or empty yields null, and the listing leaves it out.
		if ((string?)room?["room"] is not { Length: > 0 } code) return null;
		return new RoomListing(
			code,
			(string?)room["title"] ?? "",
			(string?)room["protocol"] ?? "",
			(string?)room["name"] ?? code,
			(string?)room["map"] ?? "",
			(string?)room["mode"] ?? "",
			(string?)room["version"] ?? "",
			room["players"]?.GetValue<int>() ?? 0,
			room["maxPlayers"]?.GetValue<int>() ?? 0,
			room["passworded"]?.GetValue<bool>() ?? false);
	}
}
