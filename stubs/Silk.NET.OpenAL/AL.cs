// Stands in for the Silk.NET.OpenAL package, which NuGet does not serve here: it hands each call on
// to OpenAL Soft (libopenal.so.1, Debian's libopenal1) through P/Invoke.

namespace Silk.NET.OpenAL;

/// <summary>The OpenAL API: buffers, sources and the listener of the current context.</summary>
public sealed unsafe class AL : IDisposable
{
    private AL()
    {
    }

    /// <summary>Loads OpenAL.</summary>
    /// <exception cref="DllNotFoundException">No OpenAL library is installed.</exception>
    public static AL GetApi()
    {
        OpenAlSoft.Load();
        return new AL();
    }

    public uint GenBuffer()
    {
        uint name;
        OpenAlSoft.alGenBuffers(1, &name);
        return name;
    }

    public uint[] GenBuffers(int count)
    {
        var names = new uint[count];
        fixed (uint* pointer = names)
        {
            OpenAlSoft.alGenBuffers(count, pointer);
        }
        return names;
    }

    public void DeleteBuffer(uint buffer) => OpenAlSoft.alDeleteBuffers(1, &buffer);

    public void DeleteBuffers(uint[] buffers)
    {
        fixed (uint* pointer = buffers)
        {
            OpenAlSoft.alDeleteBuffers(buffers.Length, pointer);
        }
    }

    public void BufferData(uint buffer, BufferFormat format, void* data, int size, int frequency) =>
        OpenAlSoft.alBufferData(buffer, (int)format, data, size, frequency);

    public uint GenSource()
    {
        uint name;
        OpenAlSoft.alGenSources(1, &name);
        return name;
    }

    public void DeleteSource(uint source) => OpenAlSoft.alDeleteSources(1, &source);

    public void SetSourceProperty(uint source, SourceInteger param, int value) =>
        OpenAlSoft.alSourcei(source, (int)param, value);

    public void SetSourceProperty(uint source, SourceBoolean param, bool value) =>
        OpenAlSoft.alSourcei(source, (int)param, value ? 1 : 0);

    public void SetSourceProperty(uint source, SourceFloat param, float value) =>
        OpenAlSoft.alSourcef(source, (int)param, value);

    public void SetSourceProperty(uint source, SourceVector3 param, float x, float y, float z) =>
        OpenAlSoft.alSource3f(source, (int)param, x, y, z);

    public void GetSourceProperty(uint source, GetSourceInteger param, out int value)
    {
        int result = 0;
        OpenAlSoft.alGetSourcei(source, (int)param, &result);
        value = result;
    }

    public void SourcePlay(uint source) => OpenAlSoft.alSourcePlay(source);

    public void SourceStop(uint source) => OpenAlSoft.alSourceStop(source);

    public void SourceQueueBuffers(uint source, int count, uint* buffers) =>
        OpenAlSoft.alSourceQueueBuffers(source, count, buffers);

    public void SourceUnqueueBuffers(uint source, int count, uint* buffers) =>
        OpenAlSoft.alSourceUnqueueBuffers(source, count, buffers);

    public void DistanceModel(DistanceModel model) => OpenAlSoft.alDistanceModel((int)model);

    /// <summary>The address of an extension's entry point, or zero when the library has none.</summary>
    public nint GetProcAddress(string name) => OpenAlSoft.alGetProcAddress(name);

    /// <summary>The library stays loaded for the process; nothing is held per instance.</summary>
    public void Dispose()
    {
    }
}
