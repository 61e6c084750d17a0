using FentaTec.Net.Rooms;
using FentaTec.Net.WebRtc;

namespace FentaTec.Tests.Transports;

public class DataChannelPeerFactoryTests
{
    /// <summary>
    /// No package source here serves libdatachannel: the factory says so, and a peer asked for
    /// regardless fails at once instead of handing back a dead link.
    /// </summary>
    [Fact]
    public void Without_libdatachannel_the_factory_reports_itself_unavailable()
    {
        Assert.False(DataChannelPeerFactory.IsAvailable());
        Assert.Throws<DllNotFoundException>(() => new DataChannelPeerFactory().Create(Array.Empty<IceServer>(), offerer: true));
    }
}
