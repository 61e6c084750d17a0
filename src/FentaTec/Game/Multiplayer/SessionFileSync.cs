using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FentaTec.Core.Diagnostics;

namespace FentaTec.Game.Multiplayer;

/// <summary>
/// Brings the files a map plays from into line with a server's list. Files that differ are fetched
/// piece by piece, checked against their hash, kept in the cache under that hash, and pinned in
/// place of the game's own.
/// </summary>
public sealed class SessionFileSync
{
    /// <summary>
    /// One file being fetched. Data is allocated only when first touched, so the byte array matches
    /// File.Size and pieces are copied straight into it.
    /// </summary>
    private sealed class Incoming(SessionFile file, byte[] signature)
    {
        private byte[]? _data;

        public SessionFile File { get; } = file;
        public byte[] Signature { get; } = signature;
        public byte[] Data => _data ??= new byte[File.Size];
        public int Received { get; set; }
    }

    private const string LogCategory = "Files";

    private readonly ISessionFileSource _local;
    private readonly IFentaTecLogger _logger;
    private SessionFileList? _list;
    private readonly Dictionary<int, Incoming> _incoming = [];

    public SessionFileSync(ISessionFileSource local, string cacheDirectory, IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(local);
        ArgumentException.ThrowIfNullOrWhiteSpace(cacheDirectory);

        _local = local;
        CacheDirectory = cacheDirectory;
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>Where the server's files are kept, one file per hash.</summary>
    public string CacheDirectory { get; }
    private readonly Dictionary<string, string> _pins = new(StringComparer.Ordinal);

    /// <summary>game-relative path -> file served instead.</summary>
    public IReadOnlyDictionary<string, string> Pins => _pins;

    public string? Map => _list?.Map;
    /// <summary>
    /// Not settled while any file is still coming in or after a failure, and never before a list
    /// has been accepted.
    /// </summary>
    public bool Settled => _list != null && _incoming.Count == 0 && Failure == null;

    public string? Failure { get; private set; }

    public (long Received, long Total) Progress =>
        (_incoming.Values.Sum(i => i.Received), _incoming.Values.Sum(i => i.File.Size));

    /// <summary>Something a game load has to redo for: the map, or a file it reads at startup.</summary>
    public bool SharedChanged { get; private set; }

    /// <summary>Any file in play moved.</summary>
    public bool Changed { get; private set; }

    /// <summary>
    /// Reads both flags and resets them, so each change is reported to one caller only once.
    /// </summary>
    public (bool Changed, bool Shared) TakeChanges()
    {
        var taken = (Changed, SharedChanged);
        Changed = false;
        SharedChanged = false;
        return taken;
    }

    /// <summary>Start on a list. Files this game or the cache already has aren't fetched.
    /// What's left is handed to <paramref name="want"/>, which asks the server for them;
    /// the answers come back as FilePieces.</summary>
    public void Accept(SessionFileList list, Action<string, IReadOnlyCollection<int>> want)
    {
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(want);

        _list = list;
        // A new list drops everything still coming in for the previous one. Pins are kept, so
        // files already cached go on being served until the loop decides on them.
        _incoming.Clear();
        Failure = null;

        // The whole list is checked before anything is fetched, so a single path the map doesn't
        // play from rejects the list with no pins changed.
        var strays = list.Files.FirstOrDefault(f => !GameplayFiles.IsListable(_local.TitleId, list.Map, f.Path));
        if (strays != null)
        {
            Fail($"its list names {strays.Path}, which isn't a file map {list.Map} plays from");
            return;
        }

        var wanted = new List<int>();
        for (var i = 0; i < list.Files.Count; i++)
        {
            var file = list.Files[i];

            // A pin still serving a cached copy that matches the hash needs no work and skips
            // reading the game's own file.
            if (_pins.TryGetValue(file.Path, out var pinned) && CachedMatches(pinned, file))
            {
                continue;
            }

            var own = _local.Read(file.Path);
            if (own == null)
            {
                Fail($"its list names {file.Path}, which this game doesn't have");
                return;
            }

            // The game's own copy is already the server's, so any pin left from an earlier map has
            // to go.
            if (file.Matches(own))
            {
                Unpin(file.Path);
                continue;
            }

            if (!SameKind(own, file))
            {
                Fail($"its {file.Path} is a different kind of file from this game's");
                return;
            }

            // The cache is told apart by hash, so a file is already there when an earlier
            // map wanted it.
            var kept = CachePath(file);
            var signature = Signature(own);
            if (CachedMatches(kept, file, signature))
            {
                Pin(file.Path, kept);
                continue;
            }

            // Keyed by index in the list, which is also the index the server's pieces carry back.
            _incoming[i] = new Incoming(file, signature);
            wanted.Add(i);
        }

        if (wanted.Count > 0)
        {
            _logger.Information(LogCategory,
                $"{wanted.Count} of the {list.Files.Count} files map {list.Map} plays from differ here; " +
                $"fetching {list.Files.Where((_, i) => _incoming.ContainsKey(i)).Sum(f => f.Size) / 1024} KiB from the server: " +
                $"{string.Join(", ", wanted.Take(6).Select(i => list.Files[i].Path))}{(wanted.Count > 6 ? ", ..." : string.Empty)}.");
            // Only called when something is wanted. With an empty list, or when every file
            // matched, Settled is true straight away.
            want(list.Map, wanted);
        }
        else
        {
            _logger.Information(LogCategory, $"The {list.Files.Count} files map {list.Map} plays from are the server's.");
        }
    }

    /// <summary>Take in pieces the server asked for. Pieces for another map or for a file not
    /// asked for are skipped; out-of-order ones fail the sync. A file is taken on only once all
    /// of it has arrived and it matches its hash.</summary>
    public void Take(IReadOnlyList<FilePiece> pieces)
    {
        ArgumentNullException.ThrowIfNull(pieces);

        foreach (var piece in pieces)
        {
            // A piece for a map other than the current one may still be in flight after a new list
            // was accepted, so it is dropped quietly rather than failing.
            if (_list == null || piece.Map != _list.Map || !_incoming.TryGetValue(piece.Index, out var incoming))
            {
                continue;
            }

            // Pieces must arrive in order and back to back. A gap, an overlap or a piece running
            // past the size all fail the sync.
            if (piece.Offset != incoming.Received || incoming.Received + piece.Data.Length > incoming.File.Size)
            {
                Fail($"the server's {incoming.File.Path} came out of order");
                return;
            }

            piece.Data.CopyTo(incoming.Data, incoming.Received);
            incoming.Received += piece.Data.Length;

            if (incoming.Received < incoming.File.Size)
                continue;

            // The check runs only once Received reaches Size. A file of size zero never gets here,
            // so it stays in _incoming.
            if (!incoming.File.Matches(incoming.Data))
            {
                Fail($"the server's {incoming.File.Path} didn't arrive whole");
                return;
            }

            // The first up to four bytes must equal the game's own copy's, so the server cannot
            // swap in a different kind of file under the same path.
            if (!Signature(incoming.Data).AsSpan().SequenceEqual(incoming.Signature))
            {
                Fail($"the server's {incoming.File.Path} is a different kind of file from this game's");
                return;
            }

            var path = CachePath(incoming.File);
            try
            {
                Directory.CreateDirectory(CacheDirectory);
                // Written beside the target and then moved over it, so the cache never holds a
                // half-written file under a hash name.
                var partial = path + ".part";
                File.WriteAllBytes(partial, incoming.Data);
                File.Move(partial, path, overwrite: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Without this the sync sits one piece short forever, and nothing says why.
                Fail($"the server's {incoming.File.Path} couldn't be kept: {e.Message}");
                return;
            }

            _incoming.Remove(piece.Index);
            Pin(incoming.File.Path, path);

            if (_incoming.Count == 0)
            {
                _logger.Information(LogCategory, $"Map {_list.Map}'s files are the server's now.");
            }
        }
    }

    public void Clear()
    {
        // Dropping pins changes what is served. Shared is raised only if some pinned path was not
        // a level file.
        Changed |= _pins.Count > 0;
        SharedChanged |= _pins.Keys.Any(p => !IsLevelFile(p));
        _pins.Clear();
        _incoming.Clear();
        _list = null;
        Failure = null;
    }

    /// <summary>The level geometry and placement a game loads as each level comes in.</summary>
    private static bool IsLevelFile(string path) =>
        path.StartsWith("missions/location0/level", StringComparison.Ordinal);

    private void Pin(string path, string kept)
    {
        // Pinning the same cached file again changes nothing, so the flags are left alone.
        if (_pins.TryGetValue(path, out var existing) && existing == kept)
        {
            return;
        }

        _pins[path] = kept;
        Changed = true;
        SharedChanged |= !IsLevelFile(path);
    }

    private void Unpin(string path)
    {
        if (!_pins.Remove(path))
        {
            return;
        }

        Changed = true;
        SharedChanged |= !IsLevelFile(path);
    }

    private void Fail(string reason)
    {
        // Anything still coming in is dropped, so later pieces are skipped and Progress falls to
        // zero.
        Failure = reason;
        _incoming.Clear();
        _logger.Warning(LogCategory, $"Could not take the server's files: {reason}.");
    }

    /// <summary>
    /// The first up to four bytes, or fewer for a shorter file. An empty file gives an empty
    /// signature.
    /// </summary>
    private static byte[] Signature(ReadOnlySpan<byte> data) =>
        data[..Math.Min(4, data.Length)].ToArray();

    /// <summary>
    /// Only the size is compared. The server's file must be at least as long as the signature this
    /// game's copy yields.
    /// </summary>
    private static bool SameKind(byte[] own, SessionFile file) =>
        file.Size >= Math.Min(4, own.Length);

    private string CachePath(SessionFile file) =>
        Path.Combine(CacheDirectory, Convert.ToHexStringLower(file.Hash));

    /// <summary>
    /// Any read failure counts as "not cached", so the caller fetches instead. The length is
    /// checked before reading the whole file.
    /// </summary>
    private static bool CachedMatches(string path, SessionFile file, byte[]? signature = null)
    {
        try
        {
            if (!File.Exists(path) || new FileInfo(path).Length != file.Size)
            {
                return false;
            }

            // Read once; the hash and the kind are both checked against what was read.
            var own = File.ReadAllBytes(path);
            return file.Matches(own) && (signature == null || Signature(own).AsSpan().SequenceEqual(signature));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
