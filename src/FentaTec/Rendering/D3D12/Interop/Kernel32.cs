/*
 * Source-generated P/Invoke bindings to kernel32 that create an event, wait on a handle with a
 * millisecond timeout and close it, each saving the Win32 last error.
 */
using System.Runtime.InteropServices;

namespace FentaTec.Rendering.D3D12.Interop;

/// <summary>
/// The handful of Win32 calls the fence wait needs.
/// </summary>
internal static partial class Kernel32
{
    /// <summary>
    /// Both flags are Win32 BOOLs passed as int, so any nonzero value means true.
    /// </summary>
    [LibraryImport("kernel32", SetLastError = true)]
    public static partial nint CreateEventW(nint attributes, int manualReset, int initialState, nint name);

    [LibraryImport("kernel32", SetLastError = true)]
    public static partial uint WaitForSingleObject(nint handle, uint milliseconds);

    [LibraryImport("kernel32", SetLastError = true)]
    public static partial int CloseHandle(nint handle);
}
