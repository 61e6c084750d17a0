using FentaTec.Audio;
using FentaTec.Core.Numerics;

namespace FentaTec.Tests.Audio;

public class MixingTests
{
    [Fact]
    public void A_voice_is_heard_at_its_gain_times_its_bus_at_its_pan()
    {
        var buses = new MixBuses();
        buses.Set(SoundCategory.Music, 0.5f);
        var voice = VoiceParameters.Default with { Category = SoundCategory.Music, Gain = 0.5f, Pan = -0.5f };

        var (gain, pan) = VanillaSpatialiser.Spatialise(voice, AudioListenerState.Default);

        // Gain 0.5 on the curve is one halving (-1000 mB); the Music bus halves it again.
        Assert.Equal(0.25f, buses.Level(gain, voice.Category), 0.001f);
        Assert.Equal(-0.5f, pan);
        // Other buses are untouched.
        Assert.Equal(0.5f, buses.Level(gain, SoundCategory.Effects), 0.001f);
    }

    [Fact]
    public void A_positional_voice_is_louder_near_and_silent_past_its_maximum()
    {
        var listener = AudioListenerState.Default with { Position = new Vector3d(100, 100, 0) };
        var voice = VoiceParameters.Default;

        float GainAt(double x) =>
            VanillaSpatialiser.Spatialise(voice.At(new Vector3d(100 + x, 100, 0), 1f, 50f), listener).Gain;

        Assert.Equal(1f, GainAt(0.5));
        Assert.Equal(0.5f, GainAt(25.5), 0.001f);
        Assert.Equal(0f, GainAt(60));
    }

    [Theory]
    // Facing north (+Y), east (+X) is on the right.
    [InlineData(0, 1, 25.5, 0, 0.5f)]
    // Facing east, south is on the right.
    [InlineData(1, 0, 0, -25.5, 0.5f)]
    // Facing south, east is on the left.
    [InlineData(0, -1, 25.5, 0, -0.5f)]
    public void A_positional_voice_pans_to_the_side_it_is_on_from_the_listener(
        float forwardX, float forwardY, double dx, double dy, float expectedPan)
    {
        // A view rotation's rows are the eye's right, up and forward in world space (Z up).
        var worldToView = Matrix3f.FromRows(
            new Vector3f(forwardY, -forwardX, 0), new Vector3f(0, 0, 1), new Vector3f(forwardX, forwardY, 0));
        var listener = AudioListenerState.FromViewRotation(new Vector3d(10, 20, 2), worldToView);
        var voice = VoiceParameters.Default.At(new Vector3d(10 + dx, 20 + dy, 2), 1f, 50f);

        var (_, pan) = VanillaSpatialiser.Spatialise(voice, listener);

        Assert.Equal(expectedPan, pan, 0.001f);
    }
}
