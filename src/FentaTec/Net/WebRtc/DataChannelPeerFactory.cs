/*
 * Wraps a native WebRTC data-channel library as an unreliable datagram transport between two
 * players. The factory creates peers. Native callbacks run on library threads and pass back a
 * token. The token is looked up in a static table of live peers, and the callback pushes
 * signalling messages and received datagrams into concurrent queues. The game's own thread empties
 * those queues through TryTakeSignal and TryReceive. Native log lines are queued in the same way
 * and handed to the logger whenever TryReceive runs. Native holds the raw bindings, whose struct
 * layouts and constants must match the native library exactly.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using FentaTec.Core.Diagnostics;
using FentaTec.Net.Rooms;

namespace FentaTec.Net.WebRtc;

/// <summary>
/// Connects two machines over an ordinary UDP port, and relays through a
/// TURN server where no direct route exists.
/// </summary>
public sealed class DataChannelPeerFactory : IRtcPeerFactory
{
    /// <summary>
    /// SCTP send buffer size, in bytes, handed to the native library by Initialise.
    /// </summary>
    internal const int SctpSendBuffer = 9600;
    /// <summary>
    /// Incoming messages longer than this many bytes are discarded in OnMessage before anything is
    /// copied.
    /// </summary>
    internal const int MaxMessageSize = 2400;

    /// <summary>
    /// Native log lines waiting for the logger; OnLog fills it on native threads and Drain empties
    /// it.
    /// </summary>
    private static readonly ConcurrentQueue<string> s_log = new();

    /// <summary>
    /// Static, so the most recent factory built with a non-null logger sets the logger for every
    /// peer in the process.
    /// </summary>
    private static FentaTec.Core.Diagnostics.IFentaTecLogger? s_logger;
    /// <summary>
    /// Changed from 0 to 1 by the first Initialise call; later or concurrent calls then return
    /// without touching the native library again.
    /// </summary>
    private static int s_loggerSet;

    /// <summary>Whether the native library could be loaded on this machine.</summary>
    public static bool IsAvailable()
    {
        // A probe only: the loaded handle is thrown away, and the name must match Native.Library.
        return NativeLibrary.TryLoad("datachannel", typeof(Native).Assembly, null, out _);
    }

    /// <summary>A factory whose peers pass the native library's warnings to <paramref name="logger"/>.</summary>
    public DataChannelPeerFactory(FentaTec.Core.Diagnostics.IFentaTecLogger? logger = null)
    {
        // A null logger leaves any earlier logger in place rather than clearing it.
        if (logger is not null)
            s_logger = logger;
    }

    /// <summary>
    /// Hands the native library its log callback and SCTP settings, once per process, before the
    /// first peer connection.
    /// </summary>
    internal static unsafe void Initialise()
    {
        // Exchange returns the previous value, so only the single caller that sees 0 goes on.
        if (Interlocked.Exchange(ref s_loggerSet, 1) != 0)
            return;
        // Registers OnLog at the LogWarning level; OnLog is a static UnmanagedCallersOnly method,
        // so its function pointer stays valid for the life of the process.
        Native.InitLogger(Native.LogWarning, &OnLog);
        // A small send buffer keeps stale game datagrams from piling up behind a slow link.
        var settings = new Native.SctpSettings { SendBufferSize = SctpSendBuffer };
        // The settings struct lives on the stack, so the pointer is valid only during this call;
        // every field except SendBufferSize stays zero.
        Native.SetSctpSettings(&settings);
    }

    /// <summary>
    /// Connect through a relay only: the other player may see this machine's
    /// TURN server address, but never its real one.
    /// </summary>
    public bool RelayOnly { get; set; }

    /// <summary>
    /// RelayOnly is read when the peer is built, so changing it later affects only peers created
    /// afterwards.
    /// </summary>
    public IRtcPeer Create(IReadOnlyList<IceServer> iceServers, bool offerer) =>
        new DataChannelPeer(iceServers, offerer, RelayOnly);

    /// <summary>
    /// Runs from TryReceive, so log lines reach the logger on the polling thread; with no logger
    /// set, lines are still dequeued and discarded.
    /// </summary>
    internal static void Drain()
    {
        while (s_log.TryDequeue(out var line))
            s_logger?.Warning("WebRTC", line);
    }

    /// <summary>
    /// Called directly from native code; the empty catch keeps any exception from unwinding into
    /// native frames.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void OnLog(int level, byte* message)
    {
        try
        {
            var text = Native.Text(message) ?? string.Empty;
            // This one TURN permission refusal is never queued or logged.
            if (text.Contains("CreatePermission error response, code=403", StringComparison.Ordinal))
                return;
            // Once 256 lines are waiting, further lines are dropped until Drain empties the queue.
            if (s_log.Count < 256)
                s_log.Enqueue(text);
        }
        catch
        {
        }
    }
}

/// <summary>
/// A direct (or TURN relayed) data channel to the other player, delivering
/// the same unreliable datagrams as every other transport.
/// </summary>
internal sealed partial class DataChannelPeer : IRtcPeer
{
    /// <summary>
    /// Upper bound on undelivered incoming datagrams; OnMessage discards the oldest ones beyond it.
    /// </summary>
    private const int MaxQueued = 512;

    /// <summary>
    /// Maps the token handed to native code back to its managed peer, so no callback holds an
    /// object reference; Dispose removes the entry, and later callbacks for that token do nothing.
    /// </summary>
    private static readonly ConcurrentDictionary<nint, DataChannelPeer> s_live = new();
    private static long s_nextToken;

    /// <summary>
    /// Local descriptions and ICE candidates from native callbacks, waiting to be forwarded to the
    /// other player.
    /// </summary>
    private readonly ConcurrentQueue<RtcSignal> _signals = new();
    private readonly ConcurrentQueue<byte[]> _received = new();
    private readonly nint _token;
    /// <summary>
    /// Native peer connection id; _dc below is the data channel id, and -1 means no channel has
    /// been attached.
    /// </summary>
    private readonly int _pc;

    /// <summary>
    /// Volatile because native callback threads write these fields and Send, Backlog and the state
    /// getters read them from the caller's thread.
    /// </summary>
    private volatile int _dc = -1;
    private volatile RtcPeerState _state;
    private volatile string? _failure;
    private bool _disposed;
    /// <summary>
    /// Cached once the selected candidate pair is known; it stays null until a lookup succeeds
    /// while the connection is open.
    /// </summary>
    private bool? _relayed;
    private long _dropped;

    public RtcPeerState State => _state;
    public bool Relayed
    {
        get
        {
            // Returns the cached answer, or false while the connection is not open, without
            // calling native code.
            if (_relayed != null || _state != RtcPeerState.Open)
                return _relayed ?? false;
            unsafe
            {
                var local = stackalloc byte[256];
                var remote = stackalloc byte[256];
                // A negative result means no pair is selected yet; nothing is cached, so a later
                // read tries again.
                if (Native.GetSelectedCandidatePair(_pc, local, 256, remote, 256) < 0)
                    return false;
                // Counts as relayed if either side's candidate line contains " typ relay", for
                // example when this machine reached the other through TURN.
                _relayed = (Native.Text(local) ?? "").Contains(" typ relay")
                    || (Native.Text(remote) ?? "").Contains(" typ relay");
                return _relayed.Value;
            }
        }
    }
    public string? Failure => _failure;

    public int Backlog
    {
        get
        {
            // Reads the volatile field once, so the check and the native call use the same id.
            var channel = _dc;
            // Reports 0 when the peer is not open; a negative native result is clamped to 0.
            return channel < 0 || _state != RtcPeerState.Open
                ? 0
                : Math.Max(0, Native.GetBufferedAmount(channel));
        }
    }

    /// <summary>
    /// Passes the other player's SDP straight to native code; the return code is ignored.
    /// </summary>
    public void SetRemoteDescription(string kind, string sdp) =>
        Native.SetRemoteDescription(_pc, sdp, kind);

    public void AddRemoteCandidate(string candidate, string? mid) =>
        Native.AddRemoteCandidate(_pc, candidate, mid);

    /// <summary>
    /// When the queue is empty, signal is left at default and the method returns false.
    /// </summary>
    public bool TryTakeSignal(out RtcSignal signal) => _signals.TryDequeue(out signal!);

    public unsafe void Send(ReadOnlySpan<byte> datagram)
    {
        var channel = _dc;
        // Sends only while the peer is open with a channel attached and at most 32 KiB already
        // buffered, so late game datagrams do not queue behind a congested link.
        if (_state == RtcPeerState.Open && channel >= 0
            && Native.GetBufferedAmount(channel) <= 32 * 1024)
        {
            // fixed pins the span so the pointer stays valid for the native call; the send result
            // is not checked.
            fixed (byte* data = datagram)
            {
                Native.SendMessage(channel, data, datagram.Length);
            }

            return;
        }
        // Only datagrams refused for backlog while open are counted; sends before open or after
        // close vanish uncounted.
        if (_state == RtcPeerState.Open)
            _dropped++;
    }

    public long Dropped => _dropped;

    private string? _route;
    /// <summary>
    /// Describes the chosen pair as "local type addr:port / remote type addr:port", built once per
    /// open connection and then cached.
    /// </summary>
    public unsafe string Route
    {
        get
        {
            if (_route == null && _state == RtcPeerState.Open)
            {
                var local = stackalloc byte[256];
                var remote = stackalloc byte[256];
                if (Native.GetSelectedCandidatePair(_pc, local, 256, remote, 256) < 0)
                    return "unknown";
                _route = $"local {Candidate(Native.Text(local))} / remote {Candidate(Native.Text(remote))}";
            }
            // Gives "not open" before the connection opens; a peer that was open keeps its cached
            // route after closing.
            return _route ?? "not open";
        }
    }

    /// <summary>
    /// Uses the two fields before "typ", which are the address and port in a candidate line. For
    /// example, fields [..., A, P, "typ", "host"] give "host A:P". If "typ" is missing, sits before
    /// index 2, or is the last field, the raw line, or "?" for null, is returned.
    /// </summary>
    private static string Candidate(string? line)
    {
        var fields = (line ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var kind = Array.IndexOf(fields, "typ");
        return kind >= 2 && kind + 1 < fields.Length
            ? $"{fields[kind + 1]} {fields[kind - 2]}:{fields[kind - 1]}"
            : line ?? "?";
    }

    /// <summary>
    /// Flushes pending log lines first, then returns the oldest datagram that fits; any longer than
    /// the buffer are dropped for good rather than kept for a bigger buffer.
    /// </summary>
    public bool TryReceive(Span<byte> buffer, out int length)
    {
        DataChannelPeerFactory.Drain();
        while (_received.TryDequeue(out var message))
        {
            if (message.Length > buffer.Length)
                continue;
            // Copies to the start of buffer; length says how many bytes are valid.
            message.CopyTo(buffer);
            length = message.Length;
            return true;
        }
        length = 0;
        return false;
    }

    /// <summary>
    /// A second call returns at once; the token leaves s_live before the native handles are
    /// deleted, so callbacks arriving afterwards find no peer.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _state = RtcPeerState.Closed;
        s_live.TryRemove(_token, out _);
        if (_dc >= 0) Native.DeleteDataChannel(_dc);
        Native.DeletePeerConnection(_pc);
    }

    /// <summary>
    /// STUN URLs pass unchanged, while TURN over TCP and anything not starting "turn:" are skipped.
    /// TURN servers lacking a username or credential are skipped too. Credentials are escaped so a
    /// ':' or '@' in them cannot split the URL: user "a:b", password "p", URL "turn:h:3478" gives
    /// "turn:a%3Ab:p@h:3478".
    /// </summary>
    private static IEnumerable<string> Urls(IceServer server)
    {
        foreach (var url in server.Urls)
        {
            if (url.StartsWith("stun:", StringComparison.Ordinal))
            {
                yield return url;
                continue;
            }
            if (!url.StartsWith("turn:", StringComparison.Ordinal)
                || url.Contains("transport=tcp", StringComparison.Ordinal))
                continue;
            if (server.Username is not { } user || server.Credential is not { } pass)
                continue;
            yield return $"turn:{Uri.EscapeDataString(user)}:{Uri.EscapeDataString(pass)}@{url["turn:".Length..]}";
        }
    }

    /// <summary>
    /// Turns a negative native return code into an exception.
    /// </summary>
    private static void Check(int result)
    {
        if (result < 0)
            throw new InvalidOperationException($"libdatachannel refused a callback ({result}).");
    }

    /// <summary>
    /// Only the first failure reason is kept, but every call forces the state to Closed.
    /// </summary>
    private void Fail(string why)
    {
        _failure ??= why;
        _state = RtcPeerState.Closed;
    }

    private static DataChannelPeer? From(nint pointer) =>
        s_live.TryGetValue(pointer, out var peer) ? peer : null;

    /// <summary>
    /// Unknown tokens, such as those of disposed peers, are ignored; an exception from the work
    /// marks the peer failed instead of reaching native code.
    /// </summary>
    private static void Guard(nint pointer, Action<DataChannelPeer> work)
    {
        var peer = From(pointer);
        if (peer == null) return;
        try
        {
            work(peer);
        }
        catch (Exception exception)
        {
            peer.Fail($"the connection broke ({exception.GetType().Name})");
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void OnDescription(int pc, byte* sdp, byte* type, nint pointer)
    {
        // Strings are copied out while the callback runs; a missing type is reported as an offer.
        var kind = Native.Text(type);
        var text = Native.Text(sdp) ?? string.Empty;
        Guard(pointer, peer => peer._signals.Enqueue(new RtcSignal(kind ?? "offer", text, null)));
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void OnCandidate(int pc, byte* candidate, byte* mid, nint pointer)
    {
        var line = Native.Text(candidate) ?? string.Empty;
        // mid may be null and is passed on unchanged.
        var media = Native.Text(mid);
        Guard(pointer, peer => peer._signals.Enqueue(new RtcSignal("candidate", line, media)));
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnState(int pc, int state, nint pointer)
    {
        // Every other state is ignored here; only failed and closed states close the peer.
        if (state is Native.StateFailed or Native.StateClosed)
            Guard(pointer, peer => peer.Fail(state == Native.StateFailed
                ? "no way through to the other player"
                : "the connection dropped"));
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnDataChannel(int pc, int dc, nint pointer)
    {
        // Runs when a data channel appears on this connection; its id goes to Attach.
        Guard(pointer, peer => peer.Attach(dc));
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnOpen(int id, nint pointer)
    {
        Guard(pointer, peer =>
        {
            // Only Connecting moves to Open, so a late open event cannot revive a peer that has
            // already failed or closed.
            if (peer._state == RtcPeerState.Connecting)
                peer._state = RtcPeerState.Open;
        });
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnClosed(int id, nint pointer)
    {
        Guard(pointer, peer => peer.Fail("the other player closed the channel"));
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void OnError(int id, byte* error, nint pointer)
    {
        var why = Native.Text(error) ?? "channel error";
        Guard(pointer, peer => peer.Fail(why));
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void OnMessage(int id, byte* message, int size, nint pointer)
    {
        // Rejects negative or oversized sizes and unknown tokens before any copying.
        if (size < 0 || size > DataChannelPeerFactory.MaxMessageSize || From(pointer) is not { } peer)
            return;
        try
        {
            // The bytes are copied into a managed array during the callback.
            peer._received.Enqueue(new ReadOnlySpan<byte>(message, size).ToArray());
            // Keeps at most 512 waiting messages, so the 513th arrival pushes out the oldest one
            // and a stalled reader sees the newest traffic.
            while (peer._received.Count > MaxQueued)
                peer._received.TryDequeue(out _);
        }
        catch
        {
        }
    }
}

/// <summary>Raw bindings for the small part of libdatachannel used here.</summary>
internal static partial class Native
{
    /// <summary>
    /// Must agree with the name IsAvailable probes.
    /// </summary>
    public const string Library = "datachannel";

    /// <summary>
    /// These values must match the native library's level and state numbering.
    /// </summary>
    public const int LogWarning = 3;
    public const int StateConnected = 2;
    public const int StateDisconnected = 3;
    public const int StateFailed = 4;
    public const int StateClosed = 5;

    /// <summary>
    /// Sequential layout mirrors the native struct field by field; adding, removing or reordering a
    /// field misaligns every field after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Configuration
    {
        public nint IceServers;
        public int IceServersCount;
        public nint ProxyServer;
        public nint BindAddress;
        public int CertificateType;
        public int IceTransportPolicy;
        public byte EnableIceTcp;
        public byte EnableIceUdpMux;
        public byte DisableAutoNegotiation;
        public byte ForceMediaTransport;
        public ushort PortRangeBegin;
        public ushort PortRangeEnd;
        public int Mtu;
        public int MaxMessageSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SctpSettings
    {
        public int RecvBufferSize;
        public int SendBufferSize;
        public int MaxChunksOnQueue;
        public int InitialCongestionWindow;
        public int MaxBurst;
        public int CongestionControlModule;
        public int DelayedSackTimeMs;
        public int MinRetransmitTimeoutMs;
        public int MaxRetransmitTimeoutMs;
        public int InitialRetransmitTimeoutMs;
        public int MaxRetransmitAttempts;
        public int HeartbeatIntervalMs;
    }

    /// <summary>
    /// Unordered and Unreliable are single bytes standing in for native booleans.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Reliability
    {
        public byte Unordered;
        public byte Unreliable;
        public uint MaxPacketLifeTime;
        public uint MaxRetransmits;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DataChannelInit
    {
        public Reliability Reliability;
        public nint Protocol;
        public byte Negotiated;
        public byte ManualStream;
        public ushort Stream;
    }

    /// <summary>
    /// Maps a null pointer to null; otherwise decodes a zero-terminated UTF-8 string.
    /// </summary>
    public static unsafe string? Text(byte* text) =>
        text == null ? null : Marshal.PtrToStringUTF8((nint)text);

    [LibraryImport(Library, EntryPoint = "rtcInitLogger")]
    public static unsafe partial void InitLogger(int level,
        delegate* unmanaged[Cdecl]<int, byte*, void> callback);

    [LibraryImport(Library, EntryPoint = "rtcCreatePeerConnection")]
    public static unsafe partial int CreatePeerConnection(Configuration* config);

    /// <summary>
    /// Managed strings are converted to zero-terminated UTF-8 for the length of the call.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "rtcSetRemoteDescription", StringMarshalling = StringMarshalling.Utf8)]
    public static partial int SetRemoteDescription(int pc, string sdp, string type);

    [LibraryImport(Library, EntryPoint = "rtcAddRemoteCandidate", StringMarshalling = StringMarshalling.Utf8)]
    public static partial int AddRemoteCandidate(int pc, string candidate, string? mid);

    [LibraryImport(Library, EntryPoint = "rtcDeletePeerConnection")]
    public static partial int DeletePeerConnection(int pc);

    /// <summary>
    /// The value stored here comes back as the last nint argument of each callback, which
    /// DataChannelPeer looks up in s_live.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "rtcSetUserPointer")]
    public static partial void SetUserPointer(int id, nint pointer);

    /// <summary>
    /// Function pointer types must match the native callback signatures exactly, since native code
    /// calls them with Cdecl.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "rtcSetLocalDescriptionCallback")]
    public static unsafe partial int SetLocalDescriptionCallback(int pc,
        delegate* unmanaged[Cdecl]<int, byte*, byte*, nint, void> callback);

    [LibraryImport(Library, EntryPoint = "rtcSetLocalCandidateCallback")]
    public static unsafe partial int SetLocalCandidateCallback(int pc,
        delegate* unmanaged[Cdecl]<int, byte*, byte*, nint, void> callback);

    [LibraryImport(Library, EntryPoint = "rtcSetStateChangeCallback")]
    public static unsafe partial int SetStateChangeCallback(int pc,
        delegate* unmanaged[Cdecl]<int, int, nint, void> callback);

    [LibraryImport(Library, EntryPoint = "rtcSetDataChannelCallback")]
    public static unsafe partial int SetDataChannelCallback(int pc,
        delegate* unmanaged[Cdecl]<int, int, nint, void> callback);

    [LibraryImport(Library, EntryPoint = "rtcSetOpenCallback")]
    public static unsafe partial int SetOpenCallback(int id,
        delegate* unmanaged[Cdecl]<int, nint, void> callback);

    [LibraryImport(Library, EntryPoint = "rtcSetClosedCallback")]
    public static unsafe partial int SetClosedCallback(int id,
        delegate* unmanaged[Cdecl]<int, nint, void> callback);

    [LibraryImport(Library, EntryPoint = "rtcSetErrorCallback")]
    public static unsafe partial int SetErrorCallback(int id,
        delegate* unmanaged[Cdecl]<int, byte*, nint, void> callback);

    [LibraryImport(Library, EntryPoint = "rtcSetMessageCallback")]
    public static unsafe partial int SetMessageCallback(int id,
        delegate* unmanaged[Cdecl]<int, byte*, int, nint, void> callback);

    [LibraryImport(Library, EntryPoint = "rtcSetSctpSettings")]
    public static unsafe partial int SetSctpSettings(SctpSettings* settings);

    [LibraryImport(Library, EntryPoint = "rtcCreateDataChannelEx", StringMarshalling = StringMarshalling.Utf8)]
    public static unsafe partial int CreateDataChannelEx(int pc, string label, DataChannelInit* init);

    [LibraryImport(Library, EntryPoint = "rtcSendMessage")]
    public static unsafe partial int SendMessage(int id, byte* data, int size);

    /// <summary>
    /// Fills both buffers with candidate lines; a negative result means no pair is available.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "rtcGetSelectedCandidatePair")]
    public static unsafe partial int GetSelectedCandidatePair(int pc,
        byte* local, int localSize, byte* remote, int remoteSize);

    /// <summary>
    /// Bytes queued on the channel but not yet sent; Send and Backlog both read it.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "rtcGetBufferedAmount")]
    public static partial int GetBufferedAmount(int id);

    [LibraryImport(Library, EntryPoint = "rtcDeleteDataChannel")]
    public static partial int DeleteDataChannel(int dc);
}
