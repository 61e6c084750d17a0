namespace FentaTec.Formats.Textures;

/// <summary>
/// The refusal the loader reports where the original aborts: the game's unchecked reads turn a
/// malformed asset into a fault, and this port refuses it instead (SECURITY.md §D1).
/// </summary>
public sealed class TextureFormatException : Exception
{
    /// <summary>Creates the exception with no message.</summary>
    public TextureFormatException()
    {
    }

    /// <summary>Creates the exception with the supplied statement of why the texture was refused.</summary>
    public TextureFormatException(string message)
        : base(message)
    {
    }

    /// <summary>Creates the exception with a statement and the lower-level cause.</summary>
    public TextureFormatException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
