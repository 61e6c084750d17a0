using FentaTec.Core.Graphics;

namespace FentaTec.Host.Menu;

/// <summary>
/// Captures the current frame for a save slot's preview as BGRA, or null when no frame
/// is to read back (no display, or headless).
/// </summary>
public delegate Bgra32[]? CaptureThumbnail(out int width, out int height);
