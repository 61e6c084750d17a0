using System.Runtime.InteropServices;
using System.Text;

using FentaTec.Rendering.WebGpu.Native;

namespace FentaTec.Rendering.WebGpu;

/// <summary>
/// A string this process owns, kept alive where the native code reads input strings through
/// a <see cref="WGPUStringView"/>.
///
/// The UTF-8 bytes live in native memory for as long as this object does. Views that come the
/// other way are copied into a managed <see cref="string"/> by <see cref="Read"/>.
/// </summary>
public sealed class WebGpuString : IDisposable
{
    private unsafe byte* _bytes;
    private nuint _length;

    public unsafe WebGpuString(string text)
    {
        // Null or empty text leaves the pointer null and the length zero, so the view is empty and
        // Dispose has nothing to free.
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        var count = Encoding.UTF8.GetByteCount(text);
        // The bytes are not NUL-terminated; the view carries the exact length instead, for example
        // 5 bytes for "héllo" written as h, two bytes for é, l, l, o minus nothing else.
        _bytes = (byte*)NativeMemory.Alloc((nuint)count);
        _length = (nuint)count;

        Encoding.UTF8.GetBytes(text.AsSpan(), new Span<byte>(_bytes, count));
    }

    /// <summary>The view to pass: valid only while this is alive.</summary>
    public unsafe WGPUStringView View => new() { data = _bytes, length = _length };

    public int ByteCount => (int)_length;

    /// <summary>Copies a view the device owns into a managed string.</summary>
    public static unsafe string Read(WGPUStringView view)
    {
        // A null pointer or zero length both read as the empty string, so a missing label and an
        // empty label look the same.
        if (view.data is null || view.length == 0)
        {
            return string.Empty;
        }

        return Encoding.UTF8.GetString(view.data, (int)view.length);
    }

    public unsafe void Dispose()
    {
        if (_bytes is null)
        {
            return;
        }

        NativeMemory.Free(_bytes);
        _bytes = null;
        _length = 0;

        // Suppressed only after freeing, so an object that never allocated still runs its
        // finalizer, which then finds nothing to free.
        GC.SuppressFinalize(this);
    }

    ~WebGpuString()
    {
        unsafe
        {
            if (_bytes is not null)
            {
                NativeMemory.Free(_bytes);
                _bytes = null;
            }
        }
    }
}
