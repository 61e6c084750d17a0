using System;

namespace FentaTec.Platform;

/// <summary>
/// Thrown when window/pacer/SDL operations fail ungracefully. Replaces the
/// legacy <c>throw OSException("...", false)</c> Win32 paths.
/// </summary>
public sealed class PlatformException : Exception
{
    public PlatformException()
    {
    }

    public PlatformException(string message) : base(message)
    {
    }

    /// <summary>
    /// Keeps the underlying platform failure as the inner exception so its details survive the
    /// rethrow.
    /// </summary>
    public PlatformException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
