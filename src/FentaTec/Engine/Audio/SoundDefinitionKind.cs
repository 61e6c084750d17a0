namespace FentaTec.Engine.Audio;

/// <summary>The kind of a named sound definition.</summary>
public enum SoundDefinitionKind
{
	/// <summary>A single banked sound.</summary>
	Sound,
	/// <summary>A group of definitions.</summary>
	Group,
	/// <summary>A graph of definitions.</summary>
	Graph,
	/// <summary>A cue that sounds only once.</summary>
	TriggerOnce
}
