namespace GarnoVik.Game.Igi2.Menus;

/// <summary>The volumes loaded from a level's `sound.cfg`.</summary>
public sealed class Igi2SoundMix
{
    /// <summary>The music volume, 0..1.</summary>
    public float MusicVolume { get; set; } = 1f;

    /// <summary>The effects volume, 0..1.</summary>
    public float EffectsVolume { get; set; } = 1f;
}
