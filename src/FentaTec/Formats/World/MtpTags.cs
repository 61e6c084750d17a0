using FentaTec.Core;

namespace FentaTec.Formats.World;

/// <summary>The four-character codes inside an MTP pack.</summary>
/// <remarks>
/// A tag is spelled as its file bytes read in order, <c>'VNAM'</c> is the file bytes
/// <c>56 4E 41 4D</c>.
/// </remarks>
public static class MtpTags
{
    /// <summary>The envelope magic.</summary>
    public static FourCc Form { get; } = FourCc.FromString("FORM");

    /// <summary>The pack type carried at the start of the envelope.</summary>
    public static FourCc Mtp { get; } = FourCc.FromString("MTP ");

    /// <summary>The names of the animation sets bundled into the pack.</summary>
    public static FourCc AnimationSetNames { get; } = FourCc.FromString("BANM");

    /// <summary>The bundled sound names.</summary>
    public static FourCc SoundNames { get; } = FourCc.FromString("SNDS");

    /// <summary>The bundled volume names.</summary>
    public static FourCc VolumeNames { get; } = FourCc.FromString("SVOL");

    /// <summary>The model names.</summary>
    public static FourCc ModelNames { get; } = FourCc.FromString("MODS");

    /// <summary>The texture names.</summary>
    public static FourCc TextureNames { get; } = FourCc.FromString("TEXF");

    /// <summary>The palette names.</summary>
    public static FourCc PaletteNames { get; } = FourCc.FromString("PALF");

    /// <summary>The instance names, one per record of the instance chunk.</summary>
    public static FourCc InstanceNames { get; } = FourCc.FromString("VNAM");

    /// <summary>The instances, the placed objects with their material indices.</summary>
    public static FourCc Instances { get; } = FourCc.FromString("INST");

    /// <summary>The material table, a texture-and-palette reference per row.</summary>
    public static FourCc MaterialTable { get; } = FourCc.FromString("GTT ");
}
