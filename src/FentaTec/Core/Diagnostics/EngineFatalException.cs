namespace FentaTec.Core.Diagnostics;

using System;
using System.Diagnostics.CodeAnalysis;

/// <summary>
/// A failure so early or so deep that the process has no consistent state to continue
/// from.
/// </summary>
/// <remarks>
/// <see cref="Throw"/> carries <see cref="DoesNotReturnAttribute"/> and
/// <see cref="ThrowIfNot"/> carries <see cref="DoesNotReturnIfAttribute"/> on its
/// condition, so flow analysis knows what follows a call to either.
/// </remarks>
public sealed class EngineFatalException : Exception {
    /// <inheritdoc/>
    public EngineFatalException()
        : base("Fatal engine error.")
    {
    }

    /// <inheritdoc/>
    public EngineFatalException(string message)
        : base(message)
    {
    }

    /// <inheritdoc/>
    public EngineFatalException(string message, Exception? innerException)
        : base(message, innerException)
    {
    }

    /// <summary>Throws an <see cref="EngineFatalException"/> carrying <paramref name="message"/>.</summary>
    [DoesNotReturn]
    public static void Throw(string message)
    {
        // Flow analysis trusts the DoesNotReturn attribute on this method; the throw has to stay
        // unconditional for that to hold.
        throw new EngineFatalException(message);
    }

    /// <summary>
    /// Throws an <see cref="EngineFatalException"/> carrying <paramref name="message"/>
    /// unless <paramref name="condition"/> holds.
    /// </summary>
    public static void ThrowIfNot(
        [DoesNotReturnIf(false)] bool condition,
        string message)
    {
        // DoesNotReturnIf(false) lets the compiler treat condition as true after the call, so null
        // checks folded into it narrow types for the caller.
        if (!condition)
        {
            throw new EngineFatalException(message);
        }
    }
}
