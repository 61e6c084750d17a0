using System;

namespace FentaTec.Formats.Textures;

/// <summary>Reading a DIB container failed.</summary>
public sealed class BitmapFormatException : Exception
{
    /// <summary>Creates a generic bitmap-format error.</summary>
    public BitmapFormatException() : base("The bitmap data is malformed.")
    {
    }

    /// <summary>Creates a bitmap-format error with a message.</summary>
    public BitmapFormatException(string message) : base(message)
    {
    }

    /// <summary>Wraps a lower-level bitmap-reading failure.</summary>
    public BitmapFormatException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
