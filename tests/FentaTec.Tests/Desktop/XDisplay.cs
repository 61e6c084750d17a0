using System.Diagnostics;
using System.Runtime.InteropServices;

namespace FentaTec.Tests.Desktop;

/// <summary>
/// An X display for the window tests: the one in <c>DISPLAY</c> when set (under xvfb-run, give Xvfb
/// <c>-noreset</c>), otherwise an Xvfb server (Debian's xvfb) started here on a free display number
/// and stopped when the tests end.
/// </summary>
public sealed partial class XDisplay : IDisposable
{
    private readonly Process? _server;

    public XDisplay()
    {
        var existing = Environment.GetEnvironmentVariable("DISPLAY");
        if (!string.IsNullOrEmpty(existing))
        {
            Name = existing;
            return;
        }

        try
        {
            // -displayfd has Xvfb pick a free display and write its number once it takes connections;
            // -noreset keeps it from resetting (and refusing connections meanwhile) each time the
            // last window closes and GLFW lets go of the display between tests.
            _server = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -noreset -screen 0 1024x768x24 -nolisten tcp")
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            })!;
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            throw new InvalidOperationException("The window tests need an X display: set DISPLAY or install Xvfb (Debian's xvfb).", e);
        }

        _server.ErrorDataReceived += (_, _) => { };
        _server.BeginErrorReadLine();
        var number = _server.StandardOutput.ReadLineAsync();
        if (!number.Wait(TimeSpan.FromSeconds(30)) || string.IsNullOrWhiteSpace(number.Result))
        {
            Dispose();
            throw new InvalidOperationException("Xvfb did not start.");
        }

        Name = $":{number.Result.Trim()}";

        // GLFW opens the display named by the native environment, which .NET's own environment
        // does not reach; libc's setenv does.
        SetEnvironment("DISPLAY", Name, 1);
    }

    /// <summary>The display name, e.g. <c>:90</c>.</summary>
    public string Name { get; }

    /// <summary>The screen's size as the X server reports it, which is the monitor's desktop mode.</summary>
    public (int Width, int Height) ScreenSize
    {
        get
        {
            var size = XDoTool("getdisplaygeometry").Split(' ', StringSplitOptions.TrimEntries);
            return (int.Parse(size[0]), int.Parse(size[1]));
        }
    }

    /// <summary>Runs xdotool (Debian's xdotool) against the display, waits for it and returns what it printed.</summary>
    public string XDoTool(string arguments)
    {
        var start = new ProcessStartInfo("xdotool", arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["DISPLAY"] = Name;
        using var tool = Process.Start(start)!;
        var errors = tool.StandardError.ReadToEndAsync();
        var output = tool.StandardOutput.ReadToEnd();
        tool.WaitForExit();
        Assert.True(tool.ExitCode == 0, $"xdotool {arguments} failed: {errors.Result}");
        return output;
    }

    /// <summary>
    /// Asks a window to close as its close button would (WM_DELETE_WINDOW), which no window manager
    /// runs here to send.
    /// </summary>
    public void CloseWindow(string window)
    {
        nint display = OpenDisplay(Name);
        Assert.True(display != 0, $"The display {Name} did not open.");
        try
        {
            ClientMessage message = new()
            {
                Type = 33, // ClientMessage
                Window = nuint.Parse(window),
                MessageType = InternAtom(display, "WM_PROTOCOLS", 0),
                Format = 32,
                Protocol = InternAtom(display, "WM_DELETE_WINDOW", 0),
            };
            Assert.True(SendEvent(display, message.Window, 0, 0, ref message) != 0, $"The close did not reach window {window}.");
            Flush(display);
        }
        finally
        {
            CloseDisplay(display);
        }
    }

    /// <summary>Xlib's XClientMessageEvent, in the 192 bytes of an XEvent.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 192)]
    private struct ClientMessage
    {
        [FieldOffset(0)] public int Type;
        [FieldOffset(32)] public nuint Window;
        [FieldOffset(40)] public nuint MessageType;
        [FieldOffset(48)] public int Format;
        [FieldOffset(56)] public nuint Protocol;
    }

    public void Dispose()
    {
        if (_server is { HasExited: false })
        {
            // Asked politely, Xvfb removes its lock file and socket on the way out.
            SendSignal(_server.Id, SigTerm);
            if (!_server.WaitForExit(5000))
            {
                _server.Kill();
                _server.WaitForExit();
            }
        }

        _server?.Dispose();
    }

    private const int SigTerm = 15;

    [LibraryImport("libc", EntryPoint = "kill")]
    private static partial int SendSignal(int pid, int signal);

    [LibraryImport("libX11.so.6", EntryPoint = "XOpenDisplay", StringMarshalling = StringMarshalling.Utf8)]
    private static partial nint OpenDisplay(string name);

    [LibraryImport("libX11.so.6", EntryPoint = "XInternAtom", StringMarshalling = StringMarshalling.Utf8)]
    private static partial nuint InternAtom(nint display, string name, int onlyIfExists);

    [LibraryImport("libX11.so.6", EntryPoint = "XSendEvent")]
    private static partial int SendEvent(nint display, nuint window, int propagate, nint mask, ref ClientMessage message);

    [LibraryImport("libX11.so.6", EntryPoint = "XFlush")]
    private static partial int Flush(nint display);

    [LibraryImport("libX11.so.6", EntryPoint = "XCloseDisplay")]
    private static partial int CloseDisplay(nint display);

    [LibraryImport("libc", EntryPoint = "setenv", StringMarshalling = StringMarshalling.Utf8)]
    private static partial int SetEnvironment(string name, string value, int overwrite);
}

/// <summary>The tests that open windows share one display and run one at a time.</summary>
[CollectionDefinition(Name)]
public sealed class XDisplayCollection : ICollectionFixture<XDisplay>
{
    public const string Name = "X display";
}
