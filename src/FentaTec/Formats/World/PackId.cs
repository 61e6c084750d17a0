namespace FentaTec.Formats.World;

/// <summary>
/// A reference to another pack, either into the level bank or into the common bank.
/// </summary>
/// <remarks>
/// Values at or above <see cref="CommonBase"/> address the common bank, values below it the
/// level bank, and <see cref="NoneValue"/> marks the absence of a pack.
/// </remarks>
public readonly record struct PackId(uint Value)
{
    /// <summary>The offset that marks a common-bank reference.</summary>
    public const uint CommonBase = 0x2000;

    /// <summary>The all-ones sentinel the engine writes where there is no pack.</summary>
    public const uint NoneValue = 0xFFFFFFFF;

    /// <summary>The sentinel spelled out.</summary>
    public static PackId None => new(NoneValue);

    /// <summary>Whether this is the sentinel rather than a reference.</summary>
    public bool IsNone => Value == NoneValue;

    /// <summary>Whether this is a live reference into the common bank rather than the level bank.</summary>
    public bool IsCommon => !IsNone && Value >= CommonBase;

    /// <summary>
    /// The entry this addresses within its bank.
    /// </summary>
    public int Index => IsNone
        ? throw new InvalidOperationException("A 'none' pack id has no index.")
        : IsCommon ? unchecked((int)(Value - CommonBase)) : unchecked((int)Value);

    /// <inheritdoc />
    public override string ToString() => IsNone ? "none" : $"{(IsCommon ? "common" : "level")}[{Index}]";
}
