/*
 * Resolves a sound name to its definition, reporting success with a boolean.
 */
namespace GarnoVik.Engine.Audio;

public interface ISoundDefinitionLookup
{
    bool TryResolve(string name, out SoundDefinition? definition);
}
