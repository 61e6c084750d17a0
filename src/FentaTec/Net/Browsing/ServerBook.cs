using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FentaTec.Net.Browsing;

/// <summary>One entry in a <see cref="ServerBook"/> list — enough to show and to reconnect.</summary>
/// <param name="Key">What it names: <c>udp:ip:port</c> or <c>room:CODE</c>
/// (see <see cref="BrowserServer.KeyOf"/> and <see cref="BrowserServer.KeyOfRoom"/>).</param>
/// <param name="Name">The server's name when it was saved. Not refreshed.</param>
/// <param name="At">When it was saved.</param>
public sealed record BookedServer(string Key, string Name, DateTimeOffset At);

/// <summary>A player's saved servers — favourites and a play history — keyed the way a server row is
/// keyed (see <see cref="BrowserServer.KeyOf"/>).</summary>
public sealed class ServerBook
{
    /// <summary>How many played servers are kept. Favourites are kept without a bound.</summary>
    public const int HistoryLength = 20;

    private readonly string? _path;
    private readonly List<BookedServer> _favourites = new();
    private readonly List<BookedServer> _history = new();

    /// <param name="path">A file to keep the lists in across runs, or <see langword="null"/> to hold
    /// them in memory only.</param>
    public ServerBook(string? path = null)
    {
        _path = path;
        Load();
    }

    public IReadOnlyList<BookedServer> Favourites => _favourites;

    /// <summary>Played before, most recent first.</summary>
    public IReadOnlyList<BookedServer> History => _history;

    public bool IsFavourite(string key) => _favourites.Exists(f => f.Key == key);

    /// <summary>Toggle a server's favourite state.</summary>
    public void SetFavourite(string key, string name, bool favourite)
    {
        // Removing first also clears duplicates read from the file, and a re-favourite moves to
        // the front with a fresh time.
        _favourites.RemoveAll(f => f.Key == key);
        if (favourite)
            _favourites.Insert(0, new BookedServer(key, name, DateTimeOffset.UtcNow));
        Save();
    }

    /// <summary>Record that play began at this server, now — it moves to the front, and the list
    /// stays at most <see cref="HistoryLength"/> long.</summary>
    public void Played(string key, string name)
    {
        // Removing any earlier entry first keeps each key at most once, so replaying a server
        // moves it rather than duplicating it.
        _history.RemoveAll(h => h.Key == key);
        _history.Insert(0, new BookedServer(key, name, DateTimeOffset.UtcNow));
        // With 21 entries after the insert, RemoveRange(20, 1) drops the oldest.
        if (_history.Count > HistoryLength)
            _history.RemoveRange(HistoryLength, _history.Count - HistoryLength);
        Save();
    }

    private void Load()
    {
        if (_path is null)
            return;
        try
        {
            // A missing file, or a top-level value that isn't an object, leaves both lists empty
            // without throwing.
            if (!File.Exists(_path) || JsonNode.Parse(File.ReadAllText(_path)) is not JsonObject root)
                return;
            Read(root["favourites"], _favourites);
            Read(root["history"], _history);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // A corrupt or unreadable file starts the book empty.
        }
    }

    private static void Read(JsonNode? list, List<BookedServer> into)
    {
        foreach (var node in (list as JsonArray) ?? new JsonArray())
        {
            // Entries without a non-empty string key are dropped; a key is the only thing a row
            // can be found by again.
            if (node is not JsonObject o || (string?)o["key"] is not { Length: > 0 } key)
                continue;
            // An unreadable or absent time becomes DateTimeOffset.MinValue rather than dropping
            // the entry.
            var at = DateTimeOffset.TryParse(
                (string?)o["at"],
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var parsed) ? parsed : DateTimeOffset.MinValue;
            // A missing name falls back to the key, so something is always shown.
            into.Add(new BookedServer(key, (string?)o["name"] ?? key, at));
        }
    }

    private void Save()
    {
        if (_path is null)
            return;
        // The document is built outside the try, since only file access is expected to fail.
        var doc = new JsonObject { ["favourites"] = Write(_favourites), ["history"] = Write(_history) };
        try
        {
            // GetFullPath first, so a bare file name still yields a directory to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            var next = _path + ".tmp";
            File.WriteAllText(next, doc.ToJsonString());
            // Writing to a side file and then moving it over the old one means a failed write
            // leaves the last good file in place instead of a truncated one.
            File.Move(next, _path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A list that could not be written is kept in memory rather than thrown out of a UI callback.
        }
    }

    private static JsonArray Write(List<BookedServer> list)
    {
        var a = new JsonArray();
        foreach (var b in list.Select(b => new JsonObject
            {
                ["key"] = b.Key,
                ["name"] = b.Name,
                ["at"] = b.At.ToString("O", CultureInfo.InvariantCulture),
            }))
            a.Add(b);
        return a;
    }
}
