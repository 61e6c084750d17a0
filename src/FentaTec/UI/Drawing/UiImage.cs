namespace FentaTec.UI.Drawing;

/// <summary>
/// Stable opaque handle for a renderer-owned full-colour texture, reused in draw commands.
/// </summary>
/// <param name="Id">
/// Renderer-local identifier. Zero is invalid and safe as a default.
/// </param>
public readonly record struct UiImage(uint Id)
{
    /// <summary>
    /// Default has Id zero, so it is never valid and an unset field compares equal to None.
    /// </summary>
    public static UiImage None => default;

    public bool IsValid => Id != 0;
}
