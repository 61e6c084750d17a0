// Stands in for the Silk.NET.OpenAL package, which NuGet does not serve here: it hands each call on
// to OpenAL Soft (libopenal.so.1, Debian's libopenal1) through P/Invoke.

using System.Reflection;
using System.Runtime.InteropServices;

namespace Silk.NET.OpenAL;

/// <summary>The entry points of OpenAL Soft that <see cref="AL"/>, <see cref="ALContext"/> and the capture extension call.</summary>
internal static unsafe partial class OpenAlSoft
{
    private const string Library = "openal";

    private static readonly string[] Names = OperatingSystem.IsWindows()
        ? ["soft_oal.dll", "OpenAL32.dll"]
        : OperatingSystem.IsMacOS()
            ? ["libopenal.1.dylib", "libopenal.dylib"]
            : ["libopenal.so.1", "libopenal.so"];

    private static readonly Lock Gate = new();
    private static nint s_handle;

    /// <summary>Loads the library once and routes the imports below to it.</summary>
    /// <exception cref="DllNotFoundException">No OpenAL library is installed.</exception>
    public static void Load()
    {
        using (Gate.EnterScope())
        {
            if (s_handle != 0)
            {
                return;
            }
            foreach (var name in Names)
            {
                if (NativeLibrary.TryLoad(name, out var handle))
                {
                    s_handle = handle;
                    NativeLibrary.SetDllImportResolver(typeof(OpenAlSoft).Assembly, Resolve);
                    return;
                }
            }
            throw new DllNotFoundException($"OpenAL Soft is not installed (looked for {string.Join(", ", Names)}).");
        }
    }

    private static nint Resolve(string name, Assembly assembly, DllImportSearchPath? path) =>
        name == Library ? s_handle : 0;

    // AL
    [LibraryImport(Library)] public static partial void alGenBuffers(int n, uint* buffers);
    [LibraryImport(Library)] public static partial void alDeleteBuffers(int n, uint* buffers);
    [LibraryImport(Library)] public static partial void alBufferData(uint buffer, int format, void* data, int size, int frequency);
    [LibraryImport(Library)] public static partial void alGenSources(int n, uint* sources);
    [LibraryImport(Library)] public static partial void alDeleteSources(int n, uint* sources);
    [LibraryImport(Library)] public static partial void alSourcei(uint source, int param, int value);
    [LibraryImport(Library)] public static partial void alSourcef(uint source, int param, float value);
    [LibraryImport(Library)] public static partial void alSource3f(uint source, int param, float x, float y, float z);
    [LibraryImport(Library)] public static partial void alGetSourcei(uint source, int param, int* value);
    [LibraryImport(Library)] public static partial void alSourcePlay(uint source);
    [LibraryImport(Library)] public static partial void alSourceStop(uint source);
    [LibraryImport(Library)] public static partial void alSourceQueueBuffers(uint source, int n, uint* buffers);
    [LibraryImport(Library)] public static partial void alSourceUnqueueBuffers(uint source, int n, uint* buffers);
    [LibraryImport(Library)] public static partial void alDistanceModel(int model);
    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)] public static partial nint alGetProcAddress(string name);

    // ALC
    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)] public static partial Device* alcOpenDevice(string? name);
    [LibraryImport(Library)] public static partial byte alcCloseDevice(Device* device);
    [LibraryImport(Library)] public static partial Context* alcCreateContext(Device* device, int* attributes);
    [LibraryImport(Library)] public static partial void alcDestroyContext(Context* context);
    [LibraryImport(Library)] public static partial byte alcMakeContextCurrent(Context* context);
    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)] public static partial byte alcIsExtensionPresent(Device* device, string name);
    [LibraryImport(Library)] public static partial void alcGetIntegerv(Device* device, int param, int size, int* values);

    // ALC capture
    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)] public static partial Device* alcCaptureOpenDevice(string? name, uint frequency, int format, int bufferSize);
    [LibraryImport(Library)] public static partial byte alcCaptureCloseDevice(Device* device);
    [LibraryImport(Library)] public static partial void alcCaptureStart(Device* device);
    [LibraryImport(Library)] public static partial void alcCaptureStop(Device* device);
    [LibraryImport(Library)] public static partial void alcCaptureSamples(Device* device, void* buffer, int samples);
}
