namespace FentaTec.Host.Audio;

using FentaTec.Audio;
using FentaTec.Core.Diagnostics;
using FentaTec.Formats.Sound;
using FentaTec.Game.Multiplayer.Modes;

/// <summary>
/// The bomb's six sounds, decoded once and handed to the game under the names the game's
/// own cues use, so the game's own recordings play.
/// </summary>
public static class BombSounds
{
    public const string Plant = "bomb.tba_placec4";

    public const string Tick = "bomb.tba_c4seconds";

    public const string Warning = "bomb.tba_c4seconds2";

    public const string Defuse = "bomb.tba_c4defuse";

    public const string Explosion = "bomb.explo_proxy";

    public const string DistantExplosion = "bomb.explo_distant";

    /// <summary>The bomb's sounds with the formats their headers say they have.</summary>
    /// <param name="logger">
    /// The session's logger; a sound that fails to decode is reported as a warning and
    /// skipped, never thrown.
    /// </param>
    public static IEnumerable<(string Name, AudioFormat Format, byte[] Pcm)> All(
        IFentaTecLogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        // Sounds are produced lazily in this order, one per enumeration step.
        foreach (var name in new[]
                 {
                     Plant, Tick, Warning, Defuse, Explosion,
                     DistantExplosion
                 })
        {
            IlsfFile? file = null;
            try
            {
                // Only the part after "bomb." is looked up, e.g. "tba_placec4". A missing sound
                // yields nothing and logs nothing.
                var bytes = BombKit.Sound(name.Split('.')[1]);
                file = bytes is null ? null : IlsfFile.Read(bytes);
            }
            catch (IlsfFormatException ex)
            {
                logger.Warning("Audio",
                    $"The bomb's sound '{name.Split('.')[1]}' did not decode: {ex.Message}");
            }

            if (file is not null)
            {
                yield return (name, new AudioFormat(file.SampleRate, file.Channels,
                    file.BitsPerSample), file.DecodePcm().ToArray());
            }
        }
    }
}
