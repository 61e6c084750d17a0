/*
 * Queries a server for its info over a transport and waits a bounded time for a matching reply. It
 * also extracts the mission a host announced.
 */
using System.Diagnostics;
using System.Globalization;
using FentaTec.Game.Multiplayer;
using FentaTec.Net;
using FentaTec.Net.Browsing;

namespace FentaTec.Host.Multiplayer;

public static class ServerProbe
{
    /// <summary>A dead host answers nothing: the wait is the whole cost of a stale instance.</summary>
    public static ServerInfo? Ask(
        INetTransport transport, NetAddress server, string titleId, double timeoutSeconds = 1.5)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(titleId);

        using var query = new NetQueryClient(transport, MultiplayerProtocol.IdFor(titleId));
        var watch = Stopwatch.StartNew();
        // Starting at negative infinity makes the first loop pass send a query at once.
        double lastSend = double.NegativeInfinity;
        NetServerInfo reply = default;
        while (watch.Elapsed.TotalSeconds < timeoutSeconds)
        {
            double now = watch.Elapsed.TotalSeconds;
            // Queries repeat every 0.25 seconds, so the default 1.5-second wait sends about six.
            if (now - lastSend >= 0.25)
            {
                query.Query(server, now);
                lastSend = now;
            }

            query.Update(now);
            while (query.TryReceive(out reply))
            {
                // Replies that fail to decode or name another title are skipped, and waiting
                // continues.
                if (ServerInfo.Decode(reply.Info) is { } info
                    && string.Equals(info.TitleId, titleId, StringComparison.Ordinal))
                    return info;
            }

            Thread.Sleep(10);
        }

        return null;
    }

    /// <summary>The mission a hosted session is already playing, null when it announced none.</summary>
    public static int? MissionOf(ServerInfo? info) =>
        int.TryParse(info?.Map, NumberStyles.Integer, CultureInfo.InvariantCulture, out int mission)
        && mission > 0 ? mission : null;
}
