namespace FentaTec.Core.Content;

/// <summary>
/// A mod could not be loaded.
/// </summary>
public sealed class ModLoadException : Exception
{
    /// <summary>Creates an exception without a message.</summary>
    public ModLoadException()
    {
    }

    /// <summary>Creates an exception with the stated message.</summary>
    /// <param name="message">What was wrong, in the mod's own terms.</param>
    public ModLoadException(string message)
        : base(message)
    {
    }

    /// <summary>Creates an exception wrapping another.</summary>
    /// <param name="message">What was wrong, in the mod's own terms.</param>
    /// <param name="innerException">The underlying failure.</param>
    public ModLoadException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
