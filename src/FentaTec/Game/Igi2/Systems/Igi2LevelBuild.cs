using System;
using System.Collections.Generic;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;
using FentaTec.Game;
using FentaTec.Game.Igi2;
using FentaTec.Game.Igi2.Ai.Runtime;
using FentaTec.Game.Igi2.Audio;
using FentaTec.Game.Igi2.Detection;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Player;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Game.Igi2.Vehicles;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Igi2.Pickups;
using FentaTec.Game.Level;
using FentaTec.Game.Player;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.Systems;

// One level under construction. It carries the things the pieces read.
public sealed class Igi2LevelBuild : LevelBuild
{
	public List<Igi2AmbientAreaTask> Ambience { get; } = [];

	// The placements that can be switched on or off, collected by the systems that know them.
	public List<IIgi2Activatable> Activatables { get; } = [];

	// The placements that move.
	public List<IIgi2Mover> Movers { get; } = [];

	/// <summary>
	/// Filled by the fence step and handed as one shared list to the player, the humans and the
	/// mines.
	/// </summary>
	public Igi2NotifyList Notified { get; } = new();
	public List<Igi2StationaryGunTask> Guns { get; } = [];

	public List<Igi2AiStationaryGunHolderTask> Turrets { get; } = [];
	public List<Igi2CarTask> Cars { get; } = [];

	// Every placement by id. Mine fields read it.
	public Dictionary<int, object> PlacedById { get; } = new();

	/// <summary>
	/// Player, natives, functions, player task and models are required and throw on null; request
	/// and level are stored without a check.
	/// </summary>
	public Igi2LevelBuild(
		in TitlePlayerRequest request, Igi2TitlePlayer player, Igi2LevelRun level, NativeRegistry natives,
		Igi2ScriptFunctions functions, GameTask playerTask, Func<string, MefModel> models)
		: base(level, request.Services)
	{
		Request = request;
		Player = player ?? throw new ArgumentNullException(nameof(player));
		Level = level;
		Natives = natives ?? throw new ArgumentNullException(nameof(natives));
		Functions = functions ?? throw new ArgumentNullException(nameof(functions));
		PlayerTask = playerTask ?? throw new ArgumentNullException(nameof(playerTask));
		Models = models ?? throw new ArgumentNullException(nameof(models));
		// Magic objects are optional, so the steps that read Magic skip or pass null when the
		// services do not provide them.
		Magic = request.Services.TryGet(out Igi2MagicObjTypes magic) ? magic : null;

		// What the systems pick up along the build.
		LevelServices.Provide(models);
		LevelServices.Provide(level);

		// The level's audio for the systems that speak for it.
		LevelServices.Provide(player.Sounds);

		// Explosions are offered only when the player has them, so systems that look them up can
		// find none.
		if (player.Explosions is { } explosions)
			LevelServices.Provide(explosions);
	}

	public TitlePlayerRequest Request { get; }
	public Igi2TitlePlayer Player { get; }
	public Igi2LevelRun Level { get; }
	public NativeRegistry Natives { get; }
	public Igi2ScriptFunctions Functions { get; }
	public GameTask PlayerTask { get; }
	public Func<string, MefModel> Models { get; }
	public Igi2MagicObjTypes? Magic { get; }

	// The level's sectors, which door portals and the ambience each read, and its locator.
	public Igi2SectorGraph Sectors { get; set; }
	public Igi2SectorLocator SectorLocator { get; set; }

	public Igi2CameraListener Listener { get; set; }
	public Igi2DetectionWorld Sight { get; set; }

	// The live Ai world left in the services, when there is one.
	public Igi2AiWorld SessionAi => Services.TryGet(out Igi2AiWorld ai) ? ai : null;

	public List<Igi2Human> LevelHumans() => Igi2Gameplay.LevelHumans(Root, Player);
}
