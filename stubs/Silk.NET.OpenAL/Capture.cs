// Stands in for the Silk.NET.OpenAL package, which NuGet does not serve here: it hands each call on
// to OpenAL Soft (libopenal.so.1, Debian's libopenal1) through P/Invoke.

namespace Silk.NET.OpenAL.Extensions.EXT;

/// <summary>The capture extension (<c>ALC_EXT_CAPTURE</c>): recording from an input device.</summary>
public sealed unsafe class Capture
{
    internal const string ExtensionName = "ALC_EXT_CAPTURE";

    /// <summary><c>ALC_CAPTURE_SAMPLES</c>.</summary>
    private const int CaptureSamplesProperty = 0x312;

    internal Capture()
    {
    }

    /// <summary>Opens a capture device; <see langword="null"/> names the default one. Null when it cannot open.</summary>
    public Device* CaptureOpenDevice(string? name, uint frequency, BufferFormat format, int bufferSize) =>
        OpenAlSoft.alcCaptureOpenDevice(name, frequency, (int)format, bufferSize);

    public bool CaptureCloseDevice(Device* device) => OpenAlSoft.alcCaptureCloseDevice(device) != 0;

    public void CaptureStart(Device* device) => OpenAlSoft.alcCaptureStart(device);

    public void CaptureStop(Device* device) => OpenAlSoft.alcCaptureStop(device);

    public void CaptureSamples(Device* device, void* buffer, int samples) => OpenAlSoft.alcCaptureSamples(device, buffer, samples);

    /// <summary>How many sample frames are captured and waiting.</summary>
    public int GetAvailableSamples(Device* device)
    {
        int samples = 0;
        OpenAlSoft.alcGetIntegerv(device, CaptureSamplesProperty, 1, &samples);
        return samples;
    }
}
