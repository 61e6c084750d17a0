using System.Runtime.InteropServices;

namespace FentaTec.Platform.Desktop;

/// <summary>
/// Attaches to the parent console on Windows so that standard output and standard error reach the
/// program that started this one.
///
/// When standard output already has a valid handle nothing is changed.  Otherwise the parent's
/// console is attached and its screen buffer is installed as both standard output and standard error.
/// </summary>
public static class DesktopConsole
{
    private const int AttachParentProcess = -1;
    private const int StdOutputHandle = -11;
    private const int StdErrorHandle = -12;

    private const uint GenericWrite = 0x4000_0000;
    private const uint FileShareReadWrite = 0x0000_0003;
    private const uint OpenExisting = 3;
    private const uint MessageBoxIconError = 0x0000_0010;

    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern int AttachConsole(int processId);

    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern nint GetStdHandle(int standardHandle);

    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern int SetStdHandle(int standardHandle, nint handle);

    [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateFileW(
        string fileName,
        uint access,
        uint share,
        nint security,
        uint disposition,
        uint flags,
        nint template);

    [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint owner, string text, string caption, uint type);

    /// <summary>
    /// On non-Windows platforms no attach is required and the console is always available.
    /// </summary>
    public static bool HasOutput { get; private set; } = !OperatingSystem.IsWindows();

    /// <summary>
    /// Makes standard output and standard error available for writing.
    /// </summary>
    /// <returns><see langword="false"/> when the launcher supplied no parent console.</returns>
    public static bool AttachToParent()
    {
        if (!OperatingSystem.IsWindows())
        {
            return HasOutput = true;
        }

        // Standard output already goes somewhere, so there is nothing to do.
        if (IsValid(GetStdHandle(StdOutputHandle)))
        {
            return HasOutput = true;
        }

        // Passing AttachParentProcess attaches to the console of whatever process started this
        // one; zero means there is none, as when launched from a shell without a console.
        if (AttachConsole(AttachParentProcess) == 0)
        {
            // The parent has no console to attach to.
            return HasOutput = false;
        }

        // CONOUT$ names the active screen buffer of the console just attached; opening it for
        // writing gives a handle that can stand in for the missing standard handles.
        var console = CreateFileW(
            "CONOUT$",
            GenericWrite,
            FileShareReadWrite,
            nint.Zero,
            OpenExisting,
            0,
            nint.Zero);

        if (!IsValid(console))
        {
            return HasOutput = false;
        }

        // Standard error only shares the handle when standard output was set first; a failure on
        // either leaves HasOutput false so failures still go to a message box.
        return HasOutput =
            SetStdHandle(StdOutputHandle, console) != 0
            && SetStdHandle(StdErrorHandle, console) != 0;
    }

    /// <summary>
    /// Shows a failure in a message box on Windows when no console output is available.
    /// </summary>
    /// <remarks>
    /// Call <see cref="AttachToParent"/> first; until then <see cref="HasOutput"/> is false on Windows.
    /// </remarks>
    public static void ShowFailure(string title, string text)
    {
        // Both strings go straight to MessageBoxW, so null is rejected before any platform check.
        ArgumentNullException.ThrowIfNull(title);
        ArgumentNullException.ThrowIfNull(text);

        // With console output available the caller is expected to write the failure there, so no
        // dialog blocks the process.
        if (OperatingSystem.IsWindows() && !HasOutput)
        {
            MessageBoxW(nint.Zero, text, title, MessageBoxIconError);
        }
    }

    /// <summary>
    /// GetStdHandle and CreateFileW signal failure with either zero or the all-ones handle, so both
    /// count as invalid.
    /// </summary>
    private static bool IsValid(nint handle) => handle != nint.Zero && handle != -1;
}
