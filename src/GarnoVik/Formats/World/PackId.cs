namespace GarnoVik.Formats.World;

/// <summary>
/// A level reference to a pack, pointing into either the common banks or the
/// current level's own packs (WRLSK.EXE's <c>HREFerDataPack</c>, which descends
/// from a relative handle).
/// </summary>
/// <remarks>
/// <para>Laid out per WRLSK.EXE's <c>HREFerData</c>, which is constructed as
/// <c>Value = 8192 + Index</c> for the common bank, <c>Value = Index</c> for
/// the current level, and <c>Value = -1</c> for none.</para>
/// </remarks>
public readonly record struct PackId(uint Value)
{
    /// <summary>
    /// Values from 8192 up address the common bank; Index subtracts this, so 8195 is common[3] and
    /// 8191 is level[8191].
    /// </summary>
    public const uint CommonBase = 8192;
    /// <summary>
    /// All bits set, the unsigned form of -1; it is tested before the common range because it is
    /// itself above 8192.
    /// </summary>
    public const uint NoneValue = 0xFFFFFFFF;

    public static PackId None => new(NoneValue);

    public bool IsNone => Value == NoneValue;
    public bool IsCommon => !IsNone && Value >= CommonBase;
    public int Index => IsNone
        ? throw new InvalidOperationException("A 'none' pack id has no index.")
        : (int)(IsCommon ? Value - CommonBase : Value);

    public override string ToString() =>
        IsNone ? "none" : IsCommon ? $"common[{Index}]" : $"level[{Index}]";
}
