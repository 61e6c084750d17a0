using System.Globalization;
using System.Net.Http.Json;
using FentaTec.Core.Diagnostics;
using FentaTec.Host.Multiplayer;
using FentaTec.Game.Multiplayer;
using FentaTec.Net;
using FentaTec.Net.Browsing;

namespace FentaTec.Host.Dedicated;

/// <summary>
/// A dedicated server's listing on the community master. Failing to list is only
/// logged: the server plays just the same, which is why this keeps no state a
/// client could wait on.
/// </summary>
public sealed class MasterHeartbeat : IDisposable
{
    /// <summary>Seconds between beats.</summary>
    public const double IntervalSeconds = 30;

    const string LogCategory = "Master";

    readonly HttpClient _http;
    readonly Uri _master;
    readonly IFentaTecLogger _logger;

    double _lastBeat;
    Task? _inFlight;
    string? _lastAnswer;
    int _port;

    /// <summary>Beats against <paramref name="master"/>.</summary>
    public MasterHeartbeat(Uri master, IFentaTecLogger logger)
    {
        _master = master;
        _logger = logger;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        // Negative infinity makes the first call to Tick always beat, whatever clock value it is
        // given, since any finite now minus negative infinity clears the interval.
        _lastBeat = double.NegativeInfinity;   // due on the first tick
    }

    /// <summary>
    /// Beats if an interval has passed, carrying the body built fresh - a server's
    /// room code arrives late, and its map is whatever is playing now. Does nothing
    /// while the last beat is still in flight.
    /// </summary>
    public void Tick(double now, Func<HeartbeatBody> body)
    {
        ArgumentNullException.ThrowIfNull(body);
        // A beat still in flight blocks the next one even after thirty seconds, so a slow master
        // never gets overlapping requests; a ten-second client timeout bounds how long that can
        // last.
        if (now - _lastBeat < IntervalSeconds || _inFlight is { IsCompleted: false })
            return;
        // The clock moves on before the body is built or sent, so a failed beat waits a full
        // interval like a successful one.
        _lastBeat = now;
        HeartbeatBody beat = body();
        // Remembered so Shutdown can name the port that was last listed; before any beat it is
        // still zero.
        _port = beat.Port;
        _inFlight = Beat(beat);
    }

    async Task Beat(HeartbeatBody beat)
    {
        string verdict;
        try
        {
            using HttpResponseMessage response = await _http.PostAsJsonAsync(
                new Uri(_master, "/v1/servers/heartbeat"), beat, DedicatedJsonContext.Default.HeartbeatBody).ConfigureAwait(false);
            string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // A refusal keeps the master's status code and response text in the verdict, so each
            // different rejection shows up as its own log line.
            verdict = response.IsSuccessStatusCode ? $"listed on {_master.Host}" : $"{_master.Host} refused the listing: {(int)response.StatusCode} {text}";
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            verdict = $"{_master.Host} could not be reached ({e.Message}); trying again in {IntervalSeconds:0} s";
        }

        // Only a change is logged: the same verdict every thirty seconds is one line on
        // screen, not the record of whether a master server still answers.
        if (verdict == _lastAnswer)
            return;
        _lastAnswer = verdict;
        _logger.Information(LogCategory, verdict);
    }

    /// <summary>Tells the master to take the listing down rather than letting it decay.</summary>
    public void Shutdown()
    {
        // Only a listing for this port.
        try
        {
            // Blocks until the master answers or the ten-second timeout passes, and is run only at
            // shutdown, when nothing else waits on the thread.
            _http.PostAsJsonAsync(new Uri(_master, "/v1/servers/shutdown"), new ShutdownBody(_port), DedicatedJsonContext.Default.ShutdownBody).GetAwaiter().GetResult().Dispose();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // A master that is not there is no worse than one that is.
        }
    }

    public void Dispose() => _http.Dispose();

    /// <summary>The listing body for a session and its open form.</summary>
    public static HeartbeatBody BodyOf(HostedSession session, ServerConfig config, string titleId,
        string version, string roomCode)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(config);
        // Map, mode and player count come from the live session; the name, port, cap and region
        // come from the file.
        FentaTec.Net.Browsing.ServerInfo info = session.Info();
        return new HeartbeatBody(
            Port: config.Port,
            Title: titleId,
            Protocol: MultiplayerProtocol.IdFor(titleId).ToString("x16", CultureInfo.InvariantCulture),
            Name: config.Name,
            Map: info.Map,
            Mode: info.Mode,
            Version: version,
            Players: info.Players,
            MaxPlayers: config.MaxPlayers,
            Passworded: config.Password.Length > 0,
            Region: config.Region,
            Room: roomCode ?? string.Empty);
    }
}
