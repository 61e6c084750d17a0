/*
 * Fixed byte sizes, counts and limits for the transport. As constants, their values are copied
 * into any code built against them.
 */
namespace FentaTec.Net;

/// <summary>Sizes and limits of the transport.</summary>
public static class NetConstants
{
    public const int MaxPacketSize = 1200;
    public const int PacketPrefixSize = 5;
    public const int PayloadHeaderSize = 14;
    public const int MaxFragmentSize = 1024;
    public const int MaxReliableMessageSize = 262144;
    public const int SealOverhead = 16;
    public const int MaxUnreliableMessageSize = 1157;
    public const int MaxPacketsPerFlush = 32;
    public const int DefaultRate = 262144;
    public const int MaxConnectPayloadSize = 900;
    public const int ConnectionRequestSize = 256;
    public const int WindowSize = 1024;
    /// <summary>
    /// Exactly half of WindowSize: 512 of 1024.
    /// </summary>
    public const int MaxReliableInFlight = 512;
    public const int MaxSendBacklog = 32768;
    public const int ChokeBacklog = 2400;
    public const int CommandChokeBacklog = 512;
}
