using FentaTec.Core.Diagnostics;
using FentaTec.Platform;
using FentaTec.Platform.Desktop;
using FentaTec.Rendering;
using FentaTec.Rendering.OpenGL;

namespace FentaTec.Desktop;

/// <summary>Entry point for the standalone desktop host.</summary>
internal partial class Program
{
    private static int Main(string[] args)
    {
        // Attaching before logging starts lets the console sink write to the parent console from
        // the first line.
        DesktopConsole.AttachToParent();

        using DesktopLogging logging = DesktopLogging.Start();
        IFentaTecLogger logger = logging.Logger;

        // The logging scope is disposed only after Run returns, so its exit code is produced with
        // logging still open.
        return Run(args, logger);
    }

    /// <summary>Reports a startup failure everywhere the user might be looking and hands back the exit code.</summary>
    internal static int Fail(IFentaTecLogger logger, string message, int exitCode = 2, Exception? exception = null)
    {
        // Logged before the user is shown the message, so the failure reaches the log file too.
        FentaTecLoggerExtensions.Error(logger, "Startup", message, exception);
        DesktopConsole.ShowFailure("FentaTec", message);
        return exitCode;
    }

    /// <summary>What the window has to be before a backend can draw over it. Only OpenGL needs anything.</summary>
    internal static WindowGraphics GraphicsFor(RendererBackend backend)
    {
        if (backend != RendererBackend.OpenGL)
            return WindowGraphics.None;

        // Validation from the environment asks for a debug OpenGL context; other backends need no
        // context at all.
        return GlRhiDevice.ValidationFromEnvironment ? WindowGraphics.OpenGLDebug : WindowGraphics.OpenGL;
    }
}
