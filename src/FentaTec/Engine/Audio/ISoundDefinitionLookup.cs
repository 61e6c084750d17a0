namespace FentaTec.Engine.Audio;

/// <summary>A table of named sound definitions.</summary>
public interface ISoundDefinitionLookup
{
	/// <summary>Finds the definition with the given name.</summary>
	bool TryResolve(string name, out SoundDefinition? definition);
}
