namespace FentaTec.Game.Igi2.Config;

/// <summary>
/// One of the profile's three sound categories: its switch and volume, a
/// <c>Igi2PlayerProfile.Speech</c>/<c>Music</c>/<c>SoundEffects</c> field.
/// </summary>
public readonly record struct Igi2SoundSetting(bool IsOn, float Volume);

/// <summary>
/// One input binding: <paramref name="Button"/> the button's index,
/// <paramref name="Device"/> the <c>INPUTPORT_DEVICE_*</c> value, and
/// <paramref name="Source"/> the source as its code.
/// </summary>
public readonly record struct Igi2InputBinding(int Button, int Device, int Source);

/// <summary>
/// A mission's end-of-mission statistics: whole-number counts and
/// fractional figures.
/// </summary>
public sealed record Igi2MissionStats(
    IReadOnlyList<int> Counts,
    IReadOnlyList<float> Figures);

/// <summary>
/// The player profile FentaTec restores and saves: configuration screen,
/// gameplay, video and sound settings, key bindings, a callsign and the
/// statistics of completed missions.
/// </summary>
public sealed class Igi2PlayerProfile
{
    /// <summary>
    /// The callsign's character limit.
    /// </summary>
    public const int CallSignLength = 31;

    /// <summary>
    /// An empty string is the default, meaning no callsign has been set yet. The CallSignLength
    /// limit is not enforced by this setter.
    /// </summary>
    public string CallSign { get; set; } = string.Empty;

    /// <summary>
    /// The chosen difficulty's index.
    /// </summary>
    public int Difficulty { get; set; } = 1;

    /// <summary>
    /// The last mission played for each of the three difficulties.
    /// </summary>
    public int[] ActiveMission { get; } = new int[3];

    /// <summary>
    /// The chosen device's driver name.
    /// </summary>
    public string Device { get; set; } = string.Empty;

    /// <summary>
    /// Mouse look is inverted by default.
    /// </summary>
    public bool InvertMouse { get; set; } = true;
    public float MouseSensitivity { get; set; } = 0.4f;

    /// <summary>
    /// The list starts empty. Each entry's Button is an index as registered for InputButtons, not a
    /// bit mask.
    /// </summary>
    public List<Igi2InputBinding> Bindings { get; } = new();

    // The gameplay panel.
    public float CrossHairAlpha { get; set; } = 1f;

    /// <summary>
    /// The display's resolution: width, height and bit depth.
    /// </summary>
    public (int Width, int Height, int Depth) Display { get; set; }

    /// <summary>
    /// Blood is on by default. Gamma defaults to 0 because it has no initializer.
    /// </summary>
    public bool Blood { get; set; } = true;
    public float Gamma { get; set; }
    /// <summary>
    /// Each colour component is a fraction where 1 is full intensity. The default (1, 0.25, 0) is a
    /// mostly red orange.
    /// </summary>
    public (float Red, float Green, float Blue) CrossHairColour { get; set; } = (1f, 0.25f, 0f);
    public bool ThickCrossHair { get; set; }

    /// <summary>
    /// <c>ForceSoftwareVertexProcessing</c> — forces the renderer to its
    /// software vertex processor.
    /// </summary>
    public bool ForceSoftwareVertexProcessing { get; set; }

    /// <summary>
    /// Each sound category keeps its on switch separate from its volume, so muting a category
    /// leaves its volume intact. Only music starts below full volume, at 0.8.
    /// </summary>
    public Igi2SoundSetting Speech { get; set; } = new(true, 1f);
    public Igi2SoundSetting Music { get; set; } = new(true, 0.8f);
    public Igi2SoundSetting SoundEffects { get; set; } = new(true, 1f);

    /// <summary>
    /// Language holds an index into Igi2ConfigConstants.Languages, so the default of 0 is the first
    /// name in that list.
    /// </summary>
    public int Language { get; set; }
    public bool HideInventory { get; set; }

    public int Sound3DProvider { get; set; }

    public int SpeakerSetup { get; set; }

    /// <summary>
    /// Gfx is a reference, so profiles that share one instance also share its edits. Use Gfx.Copy()
    /// to get an independent set.
    /// </summary>
    public Igi2GfxOptions Gfx { get; set; } = new();

    /// <summary>
    /// Like the other integer detail and mode fields, this defaults to 0 because it has no
    /// initializer.
    /// </summary>
    public int GfxDetailLevel { get; set; }

    /// <summary>
    /// The renderer's antialiasing mode.
    /// </summary>
    public int AntialiasingMode { get; set; }

    public int TextureFilteringMode { get; set; }

    /// <summary>
    /// The statistics run log: one entry per completed mission.
    /// </summary>
    public List<Igi2MissionStats> MissionStats { get; } = new();
}
