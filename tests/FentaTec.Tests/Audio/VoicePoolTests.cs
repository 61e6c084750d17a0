/*
 * Tests the voice pool's stealing and streaming rules through its public calls. A full two-slot
 * pool refuses a request of equal priority but lets a higher one take the lowest-priority slot,
 * which it silences and gives a new handle. A stream voice reads its source into one buffer,
 * either looping it or marking itself drained, and retiring it disposes the source and voids its
 * handle.
 */
using FentaTec.Audio;

namespace FentaTec.Tests.Audio;

public class VoicePoolTests
{
    [Fact]
    public void A_full_pool_yields_only_its_lowest_priority_voice_to_a_higher_one()
    {
        var silenced = new List<int>();
        var pool = new VoicePool<VoiceSlot>(2, index => new VoiceSlot(index), voice => silenced.Add(voice.Index));
        var first = pool.Acquire(0)!;
        first.Parameters = VoiceParameters.Default with { Priority = 1 };
        var second = pool.Acquire(0)!;
        second.Parameters = VoiceParameters.Default with { Priority = 0 };
        var stolenHandle = second.Handle;

        Assert.Null(pool.Acquire(0));

        // Priority 5 outranks the second voice's 0, so its slot (index 1) is silenced and handed
        // back as the same object under a new handle, and two voices stay active.
        var third = pool.Acquire(5);

        Assert.Same(second, third);
        Assert.Equal([1], silenced);
        Assert.False(pool.TryResolve(stolenHandle, out _));
        Assert.True(pool.TryResolve(third!.Handle, out _));
        Assert.Equal(2, pool.ActiveCount);
    }

    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void A_stream_voice_drains_when_its_source_ends_unless_it_loops(bool looping, bool drained)
    {
        var pool = new VoicePool<VoiceSlot>(1, index => new VoiceSlot(index), _ => { });
        var voice = pool.Acquire(0)!;
        var source = new FiniteSource([1, 2, 3]);
        voice.Parameters = VoiceParameters.Default with { Looping = looping };
        voice.Stream = source;

        var read = pool.FillStreamBuffer(voice);

        // The buffer holds 6 frames of the 3-sample mono source. A looping voice restarts the
        // source once to fill 1,2,3,1,2,3, while a non-looping one stops after 3 samples.
        Assert.Equal(looping ? [1, 2, 3, 1, 2, 3] : [1, 2, 3], read.ToArray());
        Assert.Equal(drained, voice.StreamDrained);

        var handle = voice.Handle;
        pool.Retire(voice);
        Assert.True(source.Disposed);
        Assert.False(pool.TryResolve(handle, out _));
    }

    /// <summary>Mono samples read once through, restartable; 6 frames per buffer.</summary>
    sealed class FiniteSource(short[] samples) : ISampleSource
    {
        int _cursor;

        public bool Disposed { get; private set; }
        public AudioFormat Format => new(22050, 1);
        public int FramesPerBuffer => 6;
        public bool CanRestart => true;

        public int Read(Span<short> destination)
        {
            var count = Math.Min(destination.Length, samples.Length - _cursor);
            samples.AsSpan(_cursor, count).CopyTo(destination);
            _cursor += count;
            return count;
        }

        public void Restart() => _cursor = 0;
        public void Dispose() => Disposed = true;
    }
}
