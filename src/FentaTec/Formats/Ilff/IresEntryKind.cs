namespace FentaTec.Formats.Ilff;

/// <summary>The body chunk an <see cref="IresEntry"/> was read from.</summary>
public enum IresEntryKind
{
    /// <summary>A normal <c>BODY</c> chunk.</summary>
    Body,

    /// <summary>A <c>PATH</c> chunk: a resource path table.</summary>
    Path,

    /// <summary>A <c>CSTR</c> chunk: a context-string table.</summary>
    ContextString,
}
