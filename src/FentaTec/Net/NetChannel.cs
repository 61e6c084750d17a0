namespace FentaTec.Net;

/// <summary>How a message is delivered.</summary>
public enum NetChannel : byte
{
    /// <summary>
    /// Explicit byte values so both ends agree on the channel number.
    /// </summary>
    Unreliable = 0,
    Sequenced = 1,
    Reliable = 2
}
