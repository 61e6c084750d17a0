/*
 * Records from the default OpenAL capture device as mono 16-bit samples at the requested rate.
 * Open starts capture at once, Read drains whatever has arrived, and Dispose stops capture and
 * closes the device.
 */
using System;
using Silk.NET.OpenAL;
using Silk.NET.OpenAL.Extensions.EXT;
using SilkAlContext = Silk.NET.OpenAL.ALContext;

namespace FentaTec.Audio.OpenAL;

/// <summary>An OpenAL capture device.</summary>
internal sealed unsafe class OpenAlMicrophone : IMicrophone
{
    private readonly Capture _capture;
    private readonly Device* _device;

    private OpenAlMicrophone(Capture capture, Device* device, int sampleRate)
    {
        _capture = capture;
        _device = device;
        SampleRate = sampleRate;
    }

    /// <inheritdoc />
    public int SampleRate { get; }

    /// <summary>Opens the default capture device, or returns null when the driver has none.</summary>
    public static OpenAlMicrophone? Open(SilkAlContext alc, int sampleRate)
    {
        if (!alc.TryGetExtension<Capture>(null, out var capture))
        {
            return null;
        }
        // The capture ring holds sampleRate / 2 samples; example: 48000 Hz gives 24000 samples,
        // half a second of audio.
        var device = capture.CaptureOpenDevice((string?)null, (uint)sampleRate, Silk.NET.OpenAL.BufferFormat.Mono16, sampleRate / 2);
        if (device is null)
        {
            return null;
        }
        capture.CaptureStart(device);
        return new OpenAlMicrophone(capture, device, sampleRate);
    }

    /// <inheritdoc />
    public int Read(Span<short> destination)
    {
        // Reads no more than the destination holds; example: 300 samples available and a 256-slot
        // span read 256, and the other 44 wait for the next call.
        var available = Math.Min(_capture.GetAvailableSamples(_device), destination.Length);
        if (available <= 0)
        {
            return 0;
        }
        fixed (short* target = &destination.GetPinnableReference())
        {
            _capture.CaptureSamples(_device, target, available);
        }
        return available;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Capture is stopped before the device is closed.
        _capture.CaptureStop(_device);
        _capture.CaptureCloseDevice(_device);
    }
}
