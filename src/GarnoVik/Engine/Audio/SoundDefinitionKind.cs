/*
 * Lists the four kinds of sound definition: sound, group, graph and trigger-once.
 */
namespace GarnoVik.Engine.Audio;

public enum SoundDefinitionKind
{
    Sound,

    Group,

    Graph,

    TriggerOnce
}
