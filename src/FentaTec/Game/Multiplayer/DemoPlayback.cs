using System.Diagnostics;
using FentaTec.Net;

namespace FentaTec.Game.Multiplayer;

/// <summary>
/// Plays a recorded demo (<see cref="DemoFile"/>) to the client as if a server sent it. The client
/// connects through this transport as it would to a live game; a server inside the playback
/// accepts it and hands on the recorded messages, each on its channel, at the time it arrived.
/// </summary>
public sealed class DemoPlayback : INetTransport
{
    private readonly IReadOnlyList<DemoMessage> _messages;
    private readonly LoopbackNetwork _network = new();
    private readonly LoopbackTransport _client;
    private readonly LoopbackTransport _serverTransport;
    private readonly NetServer _server;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private NetAddress _serverAddress;
    private double _lastWall;
    private int _next;
    private int? _peer;
    private double _speed = 1;

    public DemoPlayback(DemoHeader header, IReadOnlyList<DemoMessage> messages)
    {
        ArgumentNullException.ThrowIfNull(header);
        ArgumentNullException.ThrowIfNull(messages);
        Header = header;
        _messages = messages;
        _client = _network.Open();
        _serverTransport = _network.Open();
        // The server answers the protocol the demo was recorded with, so the client's join matches it.
        _server = new NetServer(_serverTransport, new NetServerOptions
        {
            ProtocolId = MultiplayerProtocol.IdFor(header.Title),
            ProtocolVersion = (ushort)header.Protocol,
            MaxClients = 1,
        });
    }

    /// <summary>Who recorded the demo, where and how.</summary>
    public DemoHeader Header { get; }

    /// <summary>While true the demo's clock stands still.</summary>
    public bool Paused { get; set; }

    /// <summary>How fast the demo runs: 1 as it was recorded, held between 0.25 and 8.</summary>
    public double Speed
    {
        get => _speed;
        set => _speed = double.IsFinite(value) ? Math.Clamp(value, 0.25, 8) : _speed;
    }

    /// <summary>How far the demo has played, in recorded seconds.</summary>
    public double Seconds { get; private set; }

    /// <summary>How long the demo is, in recorded seconds.</summary>
    public double Length => _messages.Count == 0 ? 0 : _messages[^1].Seconds;

    /// <inheritdoc />
    public NetAddress LocalAddress => _client.LocalAddress;

    /// <inheritdoc />
    public int MaxDatagramSize => _client.MaxDatagramSize;

    /// <inheritdoc />
    public void Send(NetAddress destination, ReadOnlySpan<byte> datagram)
    {
        // Whatever address the client joins, it is the playback's server that answers it.
        _serverAddress = destination;
        _client.Send(_serverTransport.LocalAddress, datagram);
        Pump();
    }

    /// <inheritdoc />
    public bool TryReceive(Span<byte> buffer, out NetAddress source, out int length)
    {
        Pump();
        if (_client.TryReceive(buffer, out _, out length))
        {
            source = _serverAddress;
            return true;
        }

        source = default;
        return false;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _server.Dispose();
        _serverTransport.Dispose();
        _client.Dispose();
    }

    private void Pump()
    {
        double wall = _clock.Elapsed.TotalSeconds;
        _server.Update(wall);
        while (_server.TryReceive(out NetEvent e))
        {
            if (e.Kind == NetEventKind.Connected)
            {
                // The demo starts from its first message when the client is in.
                _peer = e.Peer;
                _next = 0;
                Seconds = 0;
            }
            else if (e.Kind == NetEventKind.Disconnected && e.Peer == _peer)
            {
                _peer = null;
            }
        }

        // The demo's clock runs from the wall clock at the chosen speed, and not while paused.
        double step = wall - _lastWall;
        _lastWall = wall;
        if (_peer is not int peer)
        {
            return;
        }

        if (!Paused)
        {
            Seconds = Math.Min(Length, Seconds + (step * _speed));
        }

        while (_next < _messages.Count && _messages[_next].Seconds <= Seconds)
        {
            DemoMessage message = _messages[_next++];
            _server.Send(peer, message.Channel, message.Data);
        }

        _server.Flush(wall);
    }
}
