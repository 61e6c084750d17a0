/*
 * Drives a NetClient whose transport is a DemoPlayback built from a header and two recorded
 * reliable messages. Each step calls Update, drains TryReceive and then calls Flush on a simulated
 * clock. The first test checks that the connection event arrives and that both messages come
 * through in recorded order. The second expects Speed to be clamped to between a quarter and
 * eight, with NaN read as 1.
 */
using System.Threading;
using FentaTec.Game.Multiplayer;
using FentaTec.Net;
using Xunit;

namespace FentaTec.Tests.Game;

public sealed class DemoPlaybackTests
{
    [Fact]
    public void A_client_joining_a_demo_hears_its_messages_in_order()
    {
        var header = new DemoHeader(21, "igi1", "map", "dm", "player");
        byte[][] recorded = [[1, 2, 3], [4, 5]];
        using var playback = new DemoPlayback(header, [new DemoMessage(0, NetChannel.Reliable, recorded[0]), new DemoMessage(0, NetChannel.Reliable, recorded[1])]);
        using var client = new NetClient(playback, MultiplayerProtocol.IdFor(header.Title), 21);
        client.Connect(NetAddress.Loopback(27999), [], 0);

        var heard = new List<byte[]>();
        bool connected = false;
        // The loop stops once both messages are heard; 200 steps of 0.02 s cap the wait at four
        // simulated seconds.
        for (int i = 0; i < 200 && heard.Count < 2; i++)
        {
            double now = i * 0.02;
            client.Update(now);
            while (client.TryReceive(out NetEvent e))
            {
                if (e.Kind == NetEventKind.Connected) connected = true;
                if (e.Kind == NetEventKind.Message) heard.Add(e.Message.Data.ToArray());
            }
            client.Flush(now);
            Thread.Sleep(1);
        }

        Assert.True(connected);
        Assert.Equal(recorded, heard);
    }

    [Theory]
    [InlineData(0.1, 0.25)]
    [InlineData(2, 2)]
    [InlineData(20, 8)]
    [InlineData(double.NaN, 1)]
    public void Speed_is_held_between_a_quarter_and_eight(double asked, double expected)
    {
        using var playback = new DemoPlayback(new DemoHeader(21, "igi1", "map", "dm", "player"), []);
        playback.Speed = asked;
        Assert.Equal(expected, playback.Speed);
    }
}
