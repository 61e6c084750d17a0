using System.Text.Json;

namespace FentaTec.Host.Dedicated;

/// <summary>
/// One ban: who it is for and how long it lasts. Until == null means a
/// permanent ban. Also the JSON shape of the bans file.
/// </summary>
public sealed record Ban(string PlayerId, string Name, string Reason, DateTimeOffset? Until);

/// <summary>
/// The server's persistent ban list. Keyed by the player id ("key-…" for a
/// CDKey login, "ip-…" for an IP ban), loaded once at server start and
/// written back on every change. A ban without "until" is permanent.
/// </summary>
public sealed class BanList
{
    private readonly string? _path;
    /// <summary>
    /// Ordinal keys make ids case-sensitive, while name lookups below ignore case.
    /// </summary>
    private readonly Dictionary<string, Ban> _bans =
        new(StringComparer.Ordinal);
    private readonly Func<DateTimeOffset> _now;

    /// <param name="path">Bans file, or null for an in-memory-only list
    /// (tests).</param>
    public BanList(string? path, Func<DateTimeOffset>? clock = null)
    {
        _path = path;
        _now = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>Active bans, expired ones dropped.</summary>
    public IReadOnlyList<Ban> Bans
    {
        get
        {
            // Reading the list also prunes expired bans, and that can write the file.
            Expire();
            var list = new List<Ban>();
            list.AddRange(_bans.Values.OrderBy(b => b.Name,
                StringComparer.OrdinalIgnoreCase));
            return list.AsReadOnly();
        }
    }

    /// <summary>
    /// Load the bans file. Returns null on success (including a missing
    /// file) or a problem worth logging; a malformed file never stops the
    /// server from starting.
    /// </summary>
    public string? Load()
    {
        // A missing file is a normal first start, not an error.
        if (_path is null || !File.Exists(_path)) return null;
        try
        {
            Ban[]? bans = JsonSerializer.Deserialize(
                File.ReadAllText(_path),
                DedicatedJsonContext.Default.BanArray);
            foreach (Ban b in bans ?? Array.Empty<Ban>())
                if (!string.IsNullOrEmpty(b.PlayerId)) _bans[b.PlayerId] = b;
            return null;
        }
        catch (Exception e) when (e is JsonException or IOException
            or UnauthorizedAccessException)
        {
            return $"{_path} could not be read: {e.Message}";
        }
    }

    /// <summary>A "you are banned" line for player id <paramref name="playerId"/>,
    /// or null when they are not (or no longer) banned.</summary>
    public string? Check(string playerId)
    {
        Expire();
        if (!_bans.TryGetValue(playerId, out Ban? ban)) return null;
        string why = ban.Reason.Length > 0 ? ban.Reason : "no reason given";
        // The time prints in its own offset; bans made here use UTC, so "UTC" holds for them.
        return ban.Until is { } until
            ? $"banned from this server until " +
              $"{until:yyyy-MM-dd HH:mm} UTC: {why}"
            : $"banned from this server: {why}";
    }

    /// <summary>Ban this id; <paramref name="minutes"/> &lt;= 0 is permanent.
    /// Returns what was recorded.</summary>
    public Ban Add(string playerId, string name, double minutes, string reason)
    {
        ArgumentException.ThrowIfNullOrEmpty(playerId);
        var ban = new Ban(playerId, name ?? string.Empty,
            reason ?? string.Empty,
            minutes > 0 ? _now().AddMinutes(minutes) : null);
        _bans[playerId] = ban;
        Save();
        return ban;
    }

    /// <summary>Remove by player id or by player name, together with any
    /// "ip-…" bans under the same name; returns the ban that was cleared.</summary>
    public Ban? Remove(string who)
    {
        // An exact id match wins over a name match; among several bans sharing a name, which one
        // the name lookup returns is not defined.
        Ban? removed = _bans.GetValueOrDefault(who)
            ?? _bans.Values.FirstOrDefault(b =>
                string.Equals(b.Name, who, StringComparison.OrdinalIgnoreCase));
        if (removed is null) return null;
        _bans.Remove(removed.PlayerId);
        // ToArray takes a snapshot first, because removing entries while enumerating the
        // dictionary's values would throw.
        foreach (string ip in _bans.Values
            .Where(b => b.PlayerId.StartsWith("ip-", StringComparison.Ordinal) &&
                string.Equals(b.Name, removed.Name, StringComparison.OrdinalIgnoreCase))
            .Select(b => b.PlayerId)
            .ToArray())
            _bans.Remove(ip);
        Save();
        return removed;
    }

    private void Expire()
    {
        DateTimeOffset now = _now();
        // An expiry equal to now counts as expired, so a ban ends exactly at its "until" time.
        string[] expired = _bans.Values
            .Where(b => b.Until is { } until && until <= now)
            .Select(b => b.PlayerId)
            .ToArray();
        foreach (string id in expired) _bans.Remove(id);
        // Saving only when something was dropped keeps read-only checks from rewriting the file.
        if (expired.Length > 0) Save();
    }

    private void Save()
    {
        if (_path is null) return;
        string tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_bans.Values.ToArray(),
            DedicatedJsonContext.Default.BanArray));
        // Writing to a side file and then moving it over the bans file means a crash mid-write
        // leaves the old file whole rather than a truncated one.
        File.Move(tmp, _path, overwrite: true);
    }
}
