namespace FentaTec.Presentation;

/// <summary>
/// Which part of the loaded level's world to draw.
/// </summary>
[Flags]
public enum WorldDrawLayer
{
    /// <summary>
    /// These are flags: All is Opaque | Transparent, and None draws nothing.
    /// </summary>
    None = 0,
    Opaque = 1,
    Transparent = 2,
    All = Opaque | Transparent
}
