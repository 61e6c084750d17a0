/*
 * Starts a room-based multiplayer session from session arguments. A join code takes precedence and
 * yields a client connected to the room's host address. Otherwise, if hosting was asked for, it
 * registers a room with the master and wraps it in a hosted session. With neither it returns null.
 */
using System.Globalization;
using FentaTec.Core.Diagnostics;
using FentaTec.Game.Multiplayer;
using FentaTec.Net;
using FentaTec.Net.Browsing;
using FentaTec.Net.Rooms;

namespace FentaTec.Host.Multiplayer;

public static class RoomSessions
{
    /// <returns>A host or client to keep pumping; null when neither was asked for.</returns>
    public static IDisposable? Start(
        SessionArguments session,
        string titleId,
        int mission,
        string version,
        IRtcPeerFactory peers,
        IFentaTecLogger? logger,
        string content = "")
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(titleId);

        string? code = session.Join;
        if (code is not null)
        {
            // Each call builds a new joined transport; the builder goes to the client as well as a
            // first transport.
            INetTransport TransportFor() => RoomTransport.Join(
                RoomTransport.DefaultMaster, code, peers, logger);
            return new SessionClient(
                TransportFor(),
                RoomTransport.HostAddress,
                new JoinRequest(session.PlayerName, version, session.Password, content, Skin(session)),
                titleId,
                logger,
                null,
                TransportFor) { Mode = session.Mode };
        }

        if (!session.Host)
            return null;

        string map = mission.ToString(CultureInfo.InvariantCulture);
        // MaxPlayers is forced into 1–31; that count includes the host.
        int capacity = Math.Clamp(session.MaxPlayers, 1, 31);
        var options = new HostedSessionOptions(
            session.ServerName, capacity, session.Password, session.Mode, map, version,
            IncludesHost: true, HostName: session.PlayerName, Content: content,
            HostSkin: Skin(session), MaxPerAddress: 4);
        // The room advertises one more slot than the session: MaxPlayers 8 gives options capacity
        // 8 and room capacity 9.
        var registration = new RoomRequest(
            titleId,
            MultiplayerProtocol.IdFor(titleId).ToString("x16", CultureInfo.InvariantCulture),
            session.ServerName,
            map,
            session.Mode,
            version,
            capacity + 1,
            session.Public,
            session.Password.Length > 0);
        return new HostedSession(
            RoomTransport.Host(RoomTransport.DefaultMaster, registration, peers, logger, false), options, titleId,
            30, logger);
    }

    /// <summary>The skin to send: what was asked for, else what the player chose.</summary>
    private static string Skin(SessionArguments session) =>
        PlayerSkins.Of(session.Skin is { Length: > 0 } asked
            ? asked : PlayerSkins.Chosen.Value).Id;
}
