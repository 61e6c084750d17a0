using System.Diagnostics;
using System.Runtime.InteropServices;
using FentaTec.Audio;
using FentaTec.Audio.OpenAL;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;

namespace FentaTec.Tests.OpenAL;

/// <summary>The OpenAL device on OpenAL Soft, mixing to its null output (no sound card needed).</summary>
public partial class OpenAlAudioDeviceTests
{
    static readonly AudioFormat Mono = new(22050, 1, 16);

    static OpenAlAudioDeviceTests()
    {
        // OpenAL Soft reads its driver list from the process environment when it first opens a
        // device; .NET's own environment does not reach native getenv, so libc's setenv is used.
        if (!OperatingSystem.IsWindows())
        {
            SetEnvironment("ALSOFT_DRIVERS", "null", 1);
        }
    }

    [LibraryImport("libc", EntryPoint = "setenv", StringMarshalling = StringMarshalling.Utf8)]
    private static partial int SetEnvironment(string name, string value, int overwrite);

    /// <summary>Reads a source's position back from OpenAL (<c>AL_POSITION</c>).</summary>
    [LibraryImport("libopenal.so.1", EntryPoint = "alGetSource3f")]
    private static unsafe partial void GetSourcePosition(uint source, int param, float* x, float* y, float* z);

    static IAudioDevice Open(int voices = 4, bool spatial = true) =>
        OpenAlAudioDeviceFactory.Instance.Open(
            AudioDeviceOptions.Default with { VoiceCount = voices, SampleRate = Mono.SampleRate, Spatial = spatial },
            NullLogger.Instance);

    /// <summary>Silence of the given length, as 16-bit mono PCM.</summary>
    static byte[] Pcm(double seconds) => new byte[(int)(Mono.SampleRate * seconds) * 2];

    /// <summary>Updates the device until the voice stops or the time runs out.</summary>
    static bool PlaysOut(IAudioDevice device, AudioVoiceHandle voice, double seconds)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            device.Update();
            if (!device.IsPlaying(voice))
            {
                return true;
            }
            Thread.Sleep(20);
        }
        return false;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void A_played_voice_plays_until_its_buffer_is_mixed_out_unless_it_loops(bool looping)
    {
        using var device = Open();
        Assert.True(device.IsAvailable);
        var buffer = device.CreateBuffer(Mono, Pcm(0.1));

        var voice = device.Play(buffer, VoiceParameters.Default with { Looping = looping });

        Assert.True(device.IsPlaying(voice));
        Assert.Equal(1, device.ActiveVoiceCount);
        // The one-shot's source reads back stopped once OpenAL has mixed its 0.1 s; a loop never does.
        Assert.Equal(!looping, PlaysOut(device, voice, looping ? 0.5 : 5));
        Assert.Equal(looping ? 1 : 0, device.ActiveVoiceCount);
    }

    [Theory]
    // 3D: the source sits at its offset in listener space, ten metres to the left after the move.
    [InlineData(true, -10f)]
    // Flat pan: on the unit circle at vanilla's pan, offset over minimum plus maximum distance.
    [InlineData(false, -10f / 51f)]
    public unsafe void A_positional_voice_is_placed_around_the_listener_and_follows_its_moves(bool spatial, float leftAfterMove)
    {
        using var device = Open(spatial: spatial);
        var buffer = device.CreateBuffer(Mono, Pcm(1));
        // Facing +Y with +X on the right; the voice is ten metres straight ahead.
        device.Listener = AudioListenerState.Default with { Position = new Vector3d(1000, 2000, 0) };
        device.Play(buffer, (VoiceParameters.Default with { Looping = true }).At(new Vector3d(1000, 2010, 0), 1f, 50f));
        float x, y, z;
        // The pool's first voice owns the context's first source, name 1.
        GetSourcePosition(1, 0x1004, &x, &y, &z);
        Assert.Equal(0f, x, 0.0001f);
        Assert.True(z < 0f);

        device.Listener = device.Listener with { Position = new Vector3d(1010, 2010, 0) };

        GetSourcePosition(1, 0x1004, &x, &y, &z);
        Assert.Equal(leftAfterMove, x, 0.0001f);
    }

    [Fact]
    public void A_stream_is_pumped_buffer_by_buffer_to_its_end_and_then_released()
    {
        using var device = Open();
        // Ten ring buffers' worth: more than the four queued at the start.
        var source = new CountingSource(Mono, 10 * VoiceSlot.StreamFramesPerBuffer);

        var voice = device.PlayStream(source, VoiceParameters.Default with { Category = SoundCategory.Music });

        Assert.True(device.IsPlaying(voice));
        Assert.True(PlaysOut(device, voice, 10));
        Assert.Equal(0, source.Left);
        Assert.True(source.Disposed);
    }

    [Fact]
    public void Destroying_a_buffer_stops_the_voices_playing_it()
    {
        using var device = Open();
        var buffer = device.CreateBuffer(Mono, Pcm(1));
        var voice = device.Play(buffer, VoiceParameters.Default with { Looping = true });

        device.DestroyBuffer(buffer);

        Assert.False(device.IsPlaying(voice));
        Assert.Equal(AudioVoiceHandle.None, device.Play(buffer, VoiceParameters.Default));
    }

    [Fact]
    public void A_full_device_drops_a_voice_of_no_higher_priority_and_gives_way_to_a_higher_one()
    {
        using var device = Open(voices: 1);
        var buffer = device.CreateBuffer(Mono, Pcm(1));
        var first = device.Play(buffer, VoiceParameters.Default with { Looping = true, Priority = 1 });

        Assert.Equal(AudioVoiceHandle.None, device.Play(buffer, VoiceParameters.Default with { Priority = 1 }));
        var second = device.Play(buffer, VoiceParameters.Default with { Priority = 2 });

        Assert.False(device.IsPlaying(first));
        Assert.True(device.IsPlaying(second));
    }

    /// <summary>A mono stream of a fixed number of frames.</summary>
    sealed class CountingSource(AudioFormat format, int frames) : ISampleSource
    {
        public int Left { get; private set; } = frames;
        public bool Disposed { get; private set; }
        public AudioFormat Format => format;
        public bool CanRestart => false;

        public int Read(Span<short> destination)
        {
            var count = Math.Min(Left, destination.Length);
            destination[..count].Fill(1000);
            Left -= count;
            return count;
        }

        public void Restart()
        {
        }

        public void Dispose() => Disposed = true;
    }
}
