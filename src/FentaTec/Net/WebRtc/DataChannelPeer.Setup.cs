using System.Runtime.InteropServices;
using FentaTec.Net.Rooms;

namespace FentaTec.Net.WebRtc;

internal sealed partial class DataChannelPeer
{
    /// <summary><c>RTC_TRANSPORT_POLICY_RELAY</c>: gather relay candidates only.</summary>
    private const int RelayPolicy = 1;

    /// <summary>
    /// Opens a peer connection through the native library. The offerer opens the one unordered,
    /// unreliable channel; the other side attaches it when it arrives.
    /// </summary>
    /// <exception cref="DllNotFoundException">libdatachannel is not installed; see <see cref="DataChannelPeerFactory.IsAvailable"/>.</exception>
    /// <exception cref="InvalidOperationException">The library refused the connection or a callback.</exception>
    public unsafe DataChannelPeer(IReadOnlyList<IceServer> iceServers, bool offerer, bool relayOnly)
    {
        DataChannelPeerFactory.Initialise();
        _token = (nint)Interlocked.Increment(ref s_nextToken);

        // The configuration takes the servers as an array of UTF-8 strings, freed once the
        // connection has copied them.
        var urls = iceServers.SelectMany(Urls).Select(Marshal.StringToCoTaskMemUTF8).ToArray();
        try
        {
            fixed (nint* servers = urls)
            {
                var configuration = new Native.Configuration
                {
                    IceServers = (nint)servers,
                    IceServersCount = urls.Length,
                    IceTransportPolicy = relayOnly ? RelayPolicy : 0,
                    MaxMessageSize = DataChannelPeerFactory.MaxMessageSize,
                };
                _pc = Native.CreatePeerConnection(&configuration);
            }
        }
        finally
        {
            foreach (var url in urls)
                Marshal.FreeCoTaskMem(url);
        }
        if (_pc < 0)
            throw new InvalidOperationException($"libdatachannel refused a peer connection ({_pc}).");

        // The peer is live before any callback is set, so the first callback finds it.
        s_live[_token] = this;
        Native.SetUserPointer(_pc, _token);
        Check(Native.SetLocalDescriptionCallback(_pc, &OnDescription));
        Check(Native.SetLocalCandidateCallback(_pc, &OnCandidate));
        Check(Native.SetStateChangeCallback(_pc, &OnState));
        Check(Native.SetDataChannelCallback(_pc, &OnDataChannel));

        if (offerer)
        {
            // Game datagrams are superseded by the next ones, so lost or late ones are not resent.
            var init = new Native.DataChannelInit
            {
                Reliability = new Native.Reliability { Unordered = 1, Unreliable = 1, MaxRetransmits = 0 },
            };
            var channel = Native.CreateDataChannelEx(_pc, "game", &init);
            Check(channel);
            Attach(channel);
        }
    }

    /// <summary>Takes a data channel as this peer's link and listens to it.</summary>
    private unsafe void Attach(int channel)
    {
        Native.SetUserPointer(channel, _token);
        Check(Native.SetOpenCallback(channel, &OnOpen));
        Check(Native.SetClosedCallback(channel, &OnClosed));
        Check(Native.SetErrorCallback(channel, &OnError));
        Check(Native.SetMessageCallback(channel, &OnMessage));
        _dc = channel;
    }
}
