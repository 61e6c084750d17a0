// Stands in for the Silk.NET.OpenAL package, which NuGet does not serve here: it hands each call on
// to OpenAL Soft (libopenal.so.1, Debian's libopenal1) through P/Invoke.

using Silk.NET.OpenAL.Extensions.EXT;

namespace Silk.NET.OpenAL;

/// <summary>The OpenAL context API (ALC): devices, contexts and device extensions.</summary>
public sealed unsafe class ALContext : IDisposable
{
    private ALContext()
    {
    }

    /// <summary>Loads OpenAL.</summary>
    /// <exception cref="DllNotFoundException">No OpenAL library is installed.</exception>
    public static ALContext GetApi()
    {
        OpenAlSoft.Load();
        return new ALContext();
    }

    /// <summary>Opens an output device; <see langword="null"/> names the default one.</summary>
    public Device* OpenDevice(string? name) => OpenAlSoft.alcOpenDevice(name);

    public bool CloseDevice(Device* device) => OpenAlSoft.alcCloseDevice(device) != 0;

    /// <summary>Creates a context on a device; <paramref name="attributes"/> is a zero-ended list of pairs, or null.</summary>
    public Context* CreateContext(Device* device, int* attributes) => OpenAlSoft.alcCreateContext(device, attributes);

    public void DestroyContext(Context* context) => OpenAlSoft.alcDestroyContext(context);

    public bool MakeContextCurrent(Context* context) => OpenAlSoft.alcMakeContextCurrent(context) != 0;

    public bool IsExtensionPresent(Device* device, string name) => OpenAlSoft.alcIsExtensionPresent(device, name) != 0;

    /// <summary>Gets a device extension's API when the device (or, with null, the library) offers it.</summary>
    public bool TryGetExtension<T>(Device* device, out T extension) where T : class
    {
        extension = null!;
        if (typeof(T) != typeof(Capture) || !IsExtensionPresent(device, Capture.ExtensionName))
        {
            return false;
        }
        extension = (T)(object)new Capture();
        return true;
    }

    /// <summary>The library stays loaded for the process; nothing is held per instance.</summary>
    public void Dispose()
    {
    }
}
