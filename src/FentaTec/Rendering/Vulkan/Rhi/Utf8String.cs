using System.Runtime.InteropServices;

namespace FentaTec.Rendering.Vulkan.Rhi;

/// <summary>
/// Owns a NUL-terminated UTF-8 copy of a managed string, for the Vulkan calls that take one.
/// The pointer is valid until disposed.
/// </summary>
internal sealed class Utf8String : IDisposable
{
	private IntPtr _pointer;

	public Utf8String(string text)
	{
		// Allocated on the COM task heap, so only FreeCoTaskMem in Dispose may release it.
		_pointer = Marshal.StringToCoTaskMemUTF8(text);
	}

	public unsafe byte* Pointer => (byte*)_pointer;

	public void Dispose()
	{
		if (_pointer != IntPtr.Zero)
		{
			Marshal.FreeCoTaskMem(_pointer);
			// Cleared so a second Dispose frees nothing twice.
			_pointer = IntPtr.Zero;
		}
	}
}
