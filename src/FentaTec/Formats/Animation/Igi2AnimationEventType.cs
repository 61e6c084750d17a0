namespace FentaTec.Formats.Animation;

/// <summary>
/// The opcode byte a GLEXT animation event record (<c>TglAnimEvent</c>) carries, recovered
/// from FOX2.EXE's <c>TgeAnimLoader::CreateEvent</c> at <c>0x44480b</c>, whose switch dispatches
/// on it to the allocator that builds the record's object.
/// </summary>
/// <remarks>
/// The dispatcher's other two arms are for channels registered at runtime: opcode <c>2</c>
/// (a link-based global animation) and opcode <c>5</c> (a motion-path animation). The shipped
/// character files carry neither, so their event records all key one of these.
/// </remarks>
public enum Igi2AnimationEventType
{
    /// <summary>A bare assign with no trailing record; nothing in the shipped files uses it.</summary>
    Link = 1,

    /// <summary>
    /// Morphs a local channel between two setvalue keys over a curvature weight.
    /// </summary>
    Translation = 3,

    /// <summary>
    /// Spherically interpolates a local channel's four-vector between two setvalue keys.
    /// </summary>
    Rotation = 4,

    /// <summary>
    /// A continuous sync point a driven skeleton reports as it passes: footsteps, weapon draw.
    /// </summary>
    Trigger = 6,

    /// <summary>
    /// A key FOX2 accumulates to keep animations in step with each other.
    /// </summary>
    AttachKey = 7,

    /// <summary>Ends the run; FOX2's <c>TglAnimEventEnd</c> reads nothing past the selector byte.</summary>
    End = 0xff
}
