namespace FentaTec.Platform.Desktop;

/// <summary>
/// The raw handles used to share a native window with a renderer.
/// </summary>
/// <remarks>
/// <see cref="Display"/> is zero where the windowing system has no separate display connection.
/// </remarks>
/// <param name="System">The native windowing system the handles belong to.</param>
/// <param name="Display">The host's display connection; zero when there is none.</param>
/// <param name="Window">The window handle a renderer draws into.</param>
public readonly record struct DesktopWindowHandles(DesktopWindowSystem System, nint Display, nint Window);
