using FentaTec.Scripting.Vocabulary;

namespace FentaTec.Game.World;

/// <summary>
/// The script vocabulary of the mission layer: the natives its scripts
/// call, and the constants and globals they read.
/// </summary>
public static class MissionScriptVocabulary
{
	/// <summary>The name of the bool constant family.</summary>
	public const string BoolFamily = "Bool";

	/// <summary>
	/// Every signature built by Action and Pure carries this category.
	/// </summary>
	public const string Category = "Mission";

	/// <summary>A call that does something.</summary>
	public static NativeSignature Action(string name, NativeParameter[] parameters, string doc) => new(
		name, parameters, null, NativeEffect.Action, ScriptContexts.Mission)
	{
		Category = Category,
		Doc = doc
	};

	/// <summary>
	/// A read of the state: declared pure.
	/// </summary>
	public static NativeSignature Pure(string name, ScriptType returns, string doc,
		params NativeParameter[] parameters) => new(
		name, parameters, returns, NativeEffect.Pure, ScriptContexts.Mission)
	{
		Category = Category,
		Doc = doc
	};

	/// <summary>
	/// These natives are callable only in the runtime context; LevelFlow_GetBreakCutSceneKey is the
	/// only one declared pure.
	/// </summary>
	public static IReadOnlyList<NativeSignature> Signatures { get; } =
	[
		Action("Game_EnableMusic", [],
			"Lets the level's music play again."),
		Action("Game_DisableMusic", [],
			"Stops the level's music, as a cut-scene does while it runs."),
		Action("MenuManager_SetEnabled", [new NativeParameter("On", ScriptType.Bool)],
			"Lets the player open the menus, or not; a cut-scene turns it off."),
		Pure("LevelFlow_GetBreakCutSceneKey", ScriptType.Bool,
			"Whether the key that skips a cut-scene is held."),
	];

	/// <summary>
	/// The missions' constant families: the bool values, and the game's
	/// frame frequency.
	/// </summary>
	public static IReadOnlyList<ConstantFamily> Families { get; } =
	[
		new ConstantFamily(BoolFamily,
		[
			new KeyValuePair<string, int>("FALSE", 0),
			new KeyValuePair<string, int>("TRUE", 1),
		]),
		new ConstantFamily("Time",
		[
			new KeyValuePair<string, int>("GAME_FREQUENCY",
				LevelExpressionRuntime.Constant("GAME_FREQUENCY")
					?? 30),
		]),
	];

	/// <summary>The global values the mission scripts read.</summary>
	public static IReadOnlyList<NativeParameter> Globals { get; } =
	[
		new("WORLD_METER", ScriptType.Real, "Engine units in a metre (4096)."),
		new("MATH_PI", ScriptType.Real),
	];
}
