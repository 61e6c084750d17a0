namespace FentaTec.Platform;

/// <summary>
/// Platform-services entry point. Replaces the legacy <c>OSx_</c> interface
/// (<c>OS.h:70</c>) by combining the surviving window/pacer concerns into a
/// single host.
///
/// The native singleton <c>g_os OS *</c> (WIN/OS.cpp:32) is replaced by
/// dependency-injected <see cref="IPlatformHost"/>.
/// </summary>
public interface IPlatformHost
{
    /// <summary>
    /// Identifies which backend is in use, for example in logs or diagnostics.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Build a window for the engine. May throw <see cref="PlatformException"/>
    /// if the platform cannot initialise the requested mode.
    /// </summary>
    IGameWindow CreateWindow(in WindowSettings settings);

    /// <summary>
    /// Build a frame-pacer suitable for the platform's vsync capabilities.
    /// </summary>
    IFramePacer CreateFramePacer();
}
