/*
 * Registers the human player task types under script names, wires player tuning natives during
 * Register, and loads the tuning tables in LoadTables. Both phases reach the same Igi2PlayerTuning
 * and Igi2ScriptFunctions through the service container, so LoadTables relies on Register having
 * provided them first.
 */
using FentaTec.Engine.Titles;
using FentaTec.Game.Igi2.Player;
using FentaTec.Game.Igi2.Scripting;

namespace FentaTec.Game.Igi2;

/// <summary>Registers igi2 human player tasks, native hooks, and PlayerConfig through the engine content interface.</summary>
public sealed class Igi2PlayerContentModule : IContentModule {
	/// <inheritdoc />
	public string Name => "Characters";

	/// <inheritdoc />
	public void Register(ContentRegistrationContext context) {
		ArgumentNullException.ThrowIfNull(context);
		// The string, not the class name, is the key each task type is registered under.
		context.Types.Register<Igi2HumanPlayerTask>("HumanPlayer");
		context.Types.Register<HumanPlayerConfigItemTask>("HumanPlayerConfigItem");
		context.Types.Register<Igi2HumanPlayerInputTask>("HumanPlayerInput");
		Igi2ScriptFunctions functions = context.Services.GetOrProvide(() => new Igi2ScriptFunctions());
		// The tuning object is created with the context logger and immediately given the natives
		// table and the shared script functions.
		context.Services.GetOrProvide(() => new Igi2PlayerTuning(context.Logger)).RegisterNatives(context.Natives, functions);
	}

	/// <inheritdoc />
	public void LoadTables(ContentLoadContext context) {
		ArgumentNullException.ThrowIfNull(context);
		context.Services.Require<Igi2PlayerTuning>().Load(context.Resources, context.Natives, context.Tasks, context.Services.Require<Igi2ScriptFunctions>());
	}
}
