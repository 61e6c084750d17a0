namespace FentaTec.Formats.Ilff;

using FentaTec.Core;

/// <summary>The common ILFF chunk tags.</summary>
public static class IlffTags
{
    /// <summary>The container magic.</summary>
    public static FourCc Ilff { get; } = FourCc.FromString("ILFF");

    /// <summary>An <c>IRES</c> archive form type.</summary>
    public static FourCc Ires { get; } = FourCc.FromString("IRES");

    /// <summary>An <c>OCEM</c> form type.</summary>
    public static FourCc Ocem { get; } = FourCc.FromString("OCEM");

    /// <summary>A <c>MINA</c> form type.</summary>
    public static FourCc Mina { get; } = FourCc.FromString("MINA");

    /// <summary>A <c>FONT</c> form type.</summary>
    public static FourCc Font { get; } = FourCc.FromString("FONT");

    /// <summary>The entry name chunk; its payload is the resource path.</summary>
    public static FourCc Name { get; } = FourCc.FromString("NAME");

    /// <summary>A file body chunk.</summary>
    public static FourCc Body { get; } = FourCc.FromString("BODY");

    /// <summary>A path-table body chunk.</summary>
    public static FourCc Path { get; } = FourCc.FromString("PATH");

    /// <summary>A context-string table body chunk.</summary>
    public static FourCc Cstr { get; } = FourCc.FromString("CSTR");

    /// <summary>A debug-strings chunk.</summary>
    public static FourCc Dbug { get; } = FourCc.FromString("DBUG");
}
