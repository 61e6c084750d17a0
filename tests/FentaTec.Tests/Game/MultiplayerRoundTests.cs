/*
 * Runs a ServerSession and a ClientSession over a LoopbackNetwork on one thread, stepping both by
 * hand with explicit clock times and tick numbers. Arena answers the session's world queries with
 * fixed data and records respawns and queued deaths, so a test can report a kill and read back how
 * the mode scores it. Pump alternates client and server receive and flush, and the tests rely on
 * it to finish a join or to deliver state. One test plays an elimination round to its end. The
 * other checks that a client moving to a younger server accepts snapshots with lower tick numbers.
 */
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Net;

namespace FentaTec.Tests.Game;

/// <summary>
/// A hosted match over the in-process loopback network: the host plays, a client joins through
/// the session's challenge and proof, and the mode keeps the score the client is told.
/// </summary>
public class MultiplayerRoundTests
{
    /// <summary>
    /// Passed to the NetServer options, to both sessions and to the client's NetClient, so every
    /// side names the same protocol id.
    /// </summary>
    private const ulong Protocol = 0x49676931;
    private const int TickRate = 30;
    private const int Port = 27910;

    /// <summary>
    /// The level the session runs, reduced to its bodies: an entity per player that respawns,
    /// and the deaths a test reports as the title's combat would.
    /// </summary>
    private sealed class Arena : IReplicatedWorld
    {
        private readonly Dictionary<int, int> _entities = [];
        private readonly Dictionary<int, int> _teams = [];
        private readonly List<WorldDeath> _deaths = [];

        public int ChannelCount => 4;
        public long CurrentTick { get; set; }
        public LagCompensation LagCompensation { get; set; } = null!;
        public IReadOnlyList<IRoundObjective> RoundObjectives => [];
        public int CurrentObjective { get; set; }
        public List<int> Respawned { get; } = [];

        /// <summary>
        /// The assignment's value is the entity, slot + 1, so slot 1 gets entity 2 and that number
        /// is returned.
        /// </summary>
        public int? AddPlayer(int slot, string name) => _entities[slot] = slot + 1;
        public void RemovePlayer(int slot) => _entities.Remove(slot);
        public UserCommandBuffer CommandsFor(int slot) => new(ChannelCount);
        public Snapshot Capture(long tick) => new(tick, [], [], [], [], [], [], [], [], []);
        public int TeamOf(int slot) => _teams.GetValueOrDefault(slot);
        public void SetTeam(int slot, int team) => _teams[slot] = team;
        public void Respawn(int slot) => Respawned.Add(slot);
        public bool TryPlayVersus(bool teams) => true;
        /// <summary>
        /// The host slot maps to the session's fixed host entity; any other slot must have joined
        /// through AddPlayer, or the dictionary lookup throws.
        /// </summary>
        public int EntityOf(int slot) => slot == ServerSession.HostSlot ? ServerSession.HostEntity : _entities[slot];
        /// <summary>
        /// Records the death as the entities the two slots map to; it is handed over on the next
        /// TakeDeaths.
        /// </summary>
        public void Dies(int victimSlot, int killerSlot) => _deaths.Add(new WorldDeath(EntityOf(victimSlot), EntityOf(killerSlot)));

        public IReadOnlyList<WorldDeath> TakeDeaths()
        {
            // Copying before clearing returns each death once; a later call sees only deaths
            // recorded since.
            WorldDeath[] deaths = [.. _deaths];
            _deaths.Clear();
            return deaths;
        }
    }

    private static void Pump(ServerSession server, ClientSession client, double now, long tick)
    {
        // Six rounds give the join's request, challenge, proof and reply, and any state sent
        // afterwards, enough exchanges to settle in one call.
        for (int round = 0; round < 6; round++)
        {
            client.Receive(now);
            client.Flush(now);
            server.Receive(now, tick);
            server.Flush(now);
        }
    }

    [Fact]
    public void EliminationRoundGoesToTheSideLeftStandingAndTheClientIsToldTheScore()
    {
        var network = new LoopbackNetwork();
        using var net = new NetServer(network.Open(Port), new NetServerOptions { ProtocolId = Protocol, MaxClients = 4 });
        var arena = new Arena();
        var server = new ServerSession(net, arena, TickRate, "1", hostName: "host", protocolId: Protocol);
        server.Mode = GameModes.For(GameModes.Elimination, arena, TickRate);
        Assert.IsType<EliminationMode>(server.Mode);

        var client = new ClientSession(new NetClient(network.Open(), Protocol), arena.ChannelCount, protocolId: Protocol);
        client.Connect(NetAddress.Loopback(Port), new JoinRequest("ana", "test", ""), 0);
        Pump(server, client, 0, 0);
        // Exactly one non-host slot must exist after the pump, which shows the join completed;
        // Assert.Single also returns that slot.
        int ana = Assert.Single(server.Match.Players.Keys, slot => slot != ServerSession.HostSlot);
        // The mode is expected to put the joining player on the team opposite the host.
        Assert.NotEqual(server.Match.Players[ServerSession.HostSlot].Team, server.Match.Players[ana].Team);

        // The first tick starts the round: both players stand, frozen for the buy time.
        long tick = 1;
        // Time is tick / TickRate seconds, so tick 1 is 1/30 s.
        server.Send(tick / (double)TickRate, tick);
        Assert.Contains(ana, arena.Respawned);
        Assert.Equal(MatchPhase.Live, server.Mode.Flow.Phase);

        // Past the freeze, the host's side kills the last of the other side.
        tick += (long)(new RoundSettings().FreezeSeconds * TickRate) + 1;
        server.Send(tick / (double)TickRate, tick);
        // The death is recorded between Sends, so the following Send is the one expected to
        // collect it and end the round.
        arena.Dies(ana, ServerSession.HostSlot);
        tick++;
        server.Send(tick / (double)TickRate, tick);

        int winner = server.Match.Players[ServerSession.HostSlot].Team;
        Assert.Equal(MatchPhase.RoundOver, server.Mode.Flow.Phase);
        Assert.Equal(winner, server.Mode.Flow.Winner);
        // 1 - winner names the other side, which holds only while the two teams are 0 and 1.
        Assert.Equal(1, server.Match.ScoreOf(winner));
        Assert.Equal(0, server.Match.ScoreOf(1 - winner));
        Assert.Equal(1, server.Match.Players[ServerSession.HostSlot].Kills);

        // Pumping again delivers the match state sent at the round's end to the client.
        Pump(server, client, tick / (double)TickRate, tick);
        MatchState told = Assert.IsType<MatchState>(client.MatchState);
        Assert.Equal((MatchPhase.RoundOver, winner), (told.Phase, told.Winner));
        // The client's copy must also carry the reason the round ended.
        Assert.Equal(RoundEnd.Eliminated, Assert.IsType<ModeReport>(told.Report).Reason);
    }

    [Fact]
    public void AClientThatJoinsANewServerTakesItsSnapshotsThoughItsTicksStartLower()
    {
        var network = new LoopbackNetwork();
        // One ClientSession is reused across both servers, so its latest snapshot carries over
        // from the first server to the second.
        var client = new ClientSession(new NetClient(network.Open(), Protocol), 4, protocolId: Protocol);

        // The first server has run for an hour when the client takes its state.
        using var first = new NetServer(network.Open(Port), new NetServerOptions { ProtocolId = Protocol, MaxClients = 4 });
        var old = new ServerSession(first, new Arena(), TickRate, "1", hostName: "host", protocolId: Protocol);
        client.Connect(NetAddress.Loopback(Port), new JoinRequest("ana", "test", ""), 0);
        Pump(old, client, 0, 0);
        // At 30 ticks per second, 108,000 ticks is one hour.
        old.Send(1, 108_000);
        Pump(old, client, 1, 108_000);
        Assert.Equal(108_000, client.Latest?.Tick);

        // The same session then joins a server that has just started.
        using var second = new NetServer(network.Open(Port + 1), new NetServerOptions { ProtocolId = Protocol, MaxClients = 4 });
        var fresh = new ServerSession(second, new Arena(), TickRate, "1", hostName: "host", protocolId: Protocol);
        client.Connect(NetAddress.Loopback(Port + 1), new JoinRequest("ana", "test", ""), 2);
        Pump(fresh, client, 2, 0);
        // Tick 30 is far below the 108,000 already held; the client is expected to take it as its
        // latest rather than drop it as stale.
        fresh.Send(3, 30);
        Pump(fresh, client, 3, 30);
        Assert.Equal(30, client.Latest?.Tick);
    }
}
