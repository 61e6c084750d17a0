/*
 * Names the two codecs sound data can be held in: ILSF and MPEG.
 */
namespace GarnoVik.Engine.Audio;

public enum SoundCodec
{
    Ilsf,

    Mpeg
}
