using Silk.NET.OpenAL;

namespace FentaTec.Audio.OpenAL;

/// <summary>One OpenAL source slot: its source name and its stream-ring buffers.</summary>
/// <remarks>
/// The source is allocated once and persists for the slot's whole life; the stream buffers are generated the first
/// time the slot streams and kept afterwards.
/// </remarks>
internal sealed class OpenAlVoice : VoiceSlot
{
    /// <summary>
    /// The source name is fixed at construction; retiring and reacquiring the slot keep it.
    /// </summary>
    public OpenAlVoice(int index, uint source)
        : base(index) => Source = source;

    /// <summary>The persistent OpenAL source name.</summary>
    public uint Source { get; }

    /// <summary>The four-buffer stream ring, created on first streaming use.</summary>
    public uint[]? StreamBuffers { get; set; }
}
