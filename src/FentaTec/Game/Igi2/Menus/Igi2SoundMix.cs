namespace FentaTec.Game.Igi2.Menus;

/// <summary>The per-level music and effects volumes.</summary>
public sealed class Igi2SoundMix
{
    /// <summary>
    /// Both volumes default to 1, full volume.
    /// </summary>
    public float MusicVolume { get; set; } = 1f;

    public float EffectsVolume { get; set; } = 1f;
}
