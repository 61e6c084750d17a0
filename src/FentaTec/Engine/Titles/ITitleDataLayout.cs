namespace FentaTec.Engine.Titles;

/// <summary>Relative content paths supplied by one title descriptor.</summary>
public interface ITitleDataLayout
{
	/// <summary>Case-insensitive aliases expanded at startup.</summary>
	IReadOnlyList<KeyValuePair<string, string>> StartupAliases { get; }
	/// <summary>Mission-table root searched for title scripts.</summary>
	string MissionRoot { get; }
	/// <summary>Mission-table entry script file name.</summary>
	string MissionScriptName { get; }
	/// <summary>Level-table entry script file name.</summary>
	string LevelScriptName { get; }
	/// <summary>The campaign's first mission ordinal.</summary>
	int FirstMissionId { get; }

	/// <summary>Shared development inputs below the content root.</summary>
	string CommonSearchDirectory { get; }
	/// <summary>Shared archives below the common search directory.</summary>
	IReadOnlyList<string> SharedArchives { get; }
	/// <summary>Directories searched for sounds.</summary>
	IReadOnlyList<string> SoundDirectories { get; }

	/// <summary>Resolves a spoken-language string archive.</summary>
	IReadOnlyList<string> StringArchives(string language);
	/// <summary>Real-object tasks hosted by Level Manager.</summary>
	IReadOnlyList<string> StructuralTaskTypes { get; }
}
