/*
 * Publishes script-visible constants and game-config parameters in Register, then loads the config
 * values in LoadTables. The constants come from the squad types, two overlay values and three
 * helper registrars. The Igi2GameConfig instance is placed in the service container so that
 * LoadTables can Require it afterwards.
 */
using FentaTec.Engine.Titles;
using FentaTec.Game.Igi2.Ai;
using FentaTec.Game.Igi2.Config;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Scripting;

namespace FentaTec.Game.Igi2;

/// <summary>
/// igi2 scripting vocabulary: native constants, scripted game config parameters, gameplay
/// globals, and OVERLAY_* constants.
/// </summary>
public sealed class Igi2ScriptVocabularyModule : IContentModule {
	/// <inheritdoc />
	public string Name => "Script vocabulary";

	/// <inheritdoc />
	public void Register(ContentRegistrationContext context) {
		ArgumentNullException.ThrowIfNull(context);

		// Each squad constant takes its position in SquadTypes as its value, so the first entry is
		// 0 and the third is 2.
		int index = 0;
		foreach (string squad in Igi2AiConstants.SquadTypes) {
			context.Natives.RegisterConstant(squad, index++);
		}

		context.Natives.RegisterConstant("OVERLAY_BINOCULAR", 0);
		context.Natives.RegisterConstant("OVERLAY_SNIPER", 2);
		Igi2AreaCriteria.Register(context.Natives);
		Igi2ConfigConstants.Register(context.Natives);
		Igi2GameConstants.Register(context.Natives);

		Igi2GameConfig gameConfig = context.Services.GetOrProvide(() => new Igi2GameConfig());
		// This uses the same GetOrProvide call the player and weapon modules make, so gameConfig
		// registers against the script functions held in the container.
		Igi2ScriptFunctions functions = context.Services.GetOrProvide(() => new Igi2ScriptFunctions());
		gameConfig.Register(context.Natives, functions);
	}

	/// <inheritdoc />
	public void LoadTables(ContentLoadContext context) {
		ArgumentNullException.ThrowIfNull(context);
		context.Services.Require<Igi2GameConfig>().Load(context.Resources, context.Natives);
	}
}
