/*
 * Wires each kind of level placement found under the build's root into the running player, reading
 * shared state from an Igi2LevelBuild and leaving results in it. Most methods collect placements
 * into b.Activatables and b.Movers, and only Activation and Motions pass those lists on to the
 * player, so they belong after the collecting methods. Notify hands b.Notified onward, so the
 * fences Fences adds reach it only when Fences runs first. DoorPortals throws unless b.Sectors is
 * set, and SectorVisibility reads the portals DoorPortals stored on the level.
 */
using System.Linq;
using FentaTec.Game.Igi2.Ai;
using FentaTec.Game.Igi2.Audio;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Player;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Pickups;
using FentaTec.Game.Igi2.World;

namespace FentaTec.Game.Igi2.Systems;

internal static class Igi2InteractionSystems
{
	public static void Fences(Igi2LevelBuild b)
	{
		var player = b.Player;
		var listener = b.Listener;

		foreach (var fence in b.Root.Descendants().OfType<Igi2FenceTask>())
		{
			// The lambda captures the player and listener, so the hum gets the player's sounds,
			// the listener and the player human's random source whenever the fence calls it. It is
			// set before Prepare.
			fence.EquipHum = hum => { hum.Audio = player.Sounds; hum.Listener = listener; hum.Random = player.Human.Random; };
			fence.Prepare();

			b.Activatables.Add(fence);
			// Fences are also collected for notification, which Notify later shares with the
			// player and every level human.
			b.Notified.Add(fence);
		}
	}

	public static void Notify(Igi2LevelBuild b)
	{
		var player = b.Player;
		// The player gets the list itself, while humans below get only its Items.
		player.Notified = b.Notified;
		foreach (var human in b.LevelHumans())
			human.Notified = b.Notified.Items;

		// One mines object is shared by the player and, when the player has weapons, by their
		// firing.
		var mines = new Igi2LevelMines(player, player.CollisionWorld, b.Models, b.Notified);
		player.Mines = mines;
		if (player.Weapons is { } weapons)
			weapons.Firing.Mines = mines;
	}

	public static void Cabinets(Igi2LevelBuild b)
	{
		foreach (var cabinet in b.Root.Descendants().OfType<Igi2CabinetTask>())
		{
			// Magic may be null here when the services held no magic object types.
			cabinet.Prepare(b.Magic);
			b.Activatables.Add(cabinet);
		}
	}

	public static void Wires(Igi2LevelBuild b)
	{
		foreach (var wire in b.Root.Descendants().OfType<Igi2WireTask>())
		{
			wire.Prepare();
			b.Activatables.Add(wire);
		}
	}

	public static void Ladders(Igi2LevelBuild b)
	{
		foreach (var ladder in b.Root.Descendants().OfType<Igi2LadderTask>())
		{
			// Sight is assigned before Prepare.
			ladder.Sight = b.Sight;
			ladder.Prepare();
			b.Activatables.Add(ladder);
		}

		// Ladders placed through the level's magic objects get their own ladder task off the
		// attachment point.
		if (b.Magic is { } magicLadders)
			foreach (var magic in Igi2CollisionWorld.MagicObjects(Igi2WorldScene.Build(b.Root, b.Models), b.Models, magicLadders))
				if (magic.Type.TaskType == "Ladder")
				{
					// These ladders are built from the attach point rather than found under the
					// root, and they get Sight but no Prepare call.
					var ladder = Igi2LadderTask.FromAttachPoint(magic, b.Models);
					ladder.Sight = b.Sight;
					b.Activatables.Add(ladder);
				}
	}

	public static void Switches(Igi2LevelBuild b)
	{
		var handlers = new Dictionary<int, Igi2SwitchTask>();
		foreach (var host in b.Root.Descendants().OfType<Igi2SwitchTask>())
		{
			// TryAdd keeps the first switch for an id. If two switches share id 7, only the first
			// enters handlers, but both still become activatable.
			handlers.TryAdd(host.Id, host);
			b.Activatables.Add(host);

			var solids = b.Player.CollisionWorld.SolidsOf("Switch", host.Id);

			// A host kept for its own bleep is not solid, so there is nothing to choose.
			if (solids.Count > 0)
			{
				// An owner of another type gives null here, and the handler is then left unset.
				var owner = solids[0].Owner as Igi2CollisionOwner;

				// One switch, and the hit from a nearby door's duplicate is not the one taken.
				if (owner is { Depth: 0 })
					solids[0].Handler = host;
			}
		}

		// Variants is null when the level has no switches.
		b.Player.Variants = handlers.Count > 0 ? new Igi2SwitchModels(handlers) : null;
	}

	public static void Lifts(Igi2LevelBuild b)
	{
		foreach (var lift in b.Root.Descendants().OfType<Igi2LiftTask>())
		{
			// Lifts only move and are never activatable, unlike doors below, which are both.
			lift.Bind(b.Player.CollisionWorld.SolidsOf("Lift", lift.Id));
			b.Movers.Add(lift);
		}
	}

	public static void Doors(Igi2LevelBuild b)
	{
		foreach (var door in b.Root.Descendants().OfType<Igi2DoorTask>())
		{
			door.Bind(b.Player.CollisionWorld.SolidsOf("Door", door.Id));
			b.Activatables.Add(door);
			b.Movers.Add(door);
		}
	}

	// The doors that open and shut the crossings between the level's sectors. `Camera` is the
	// cutscene camera while one is running and the player's view otherwise.
	public static void DoorPortals(Igi2LevelBuild b)
	{
		var player = b.Player;
		var level = b.Level;
		var sectors = b.Sectors
			?? throw new InvalidOperationException("The door portals need the level's sectors, which the ambience system reads.");
		// One portal set is shared by every door and by the level, which SectorVisibility later
		// reads.
		var portals = new Igi2SectorPortals(player.CollisionWorld, sectors);
		level.SectorPortals = portals;

		foreach (var door in b.Root.Descendants().OfType<Igi2DoorTask>())
		{
			door.Portals = portals;
			door.Camera = () => level.CutsceneView?.Position ?? player.Human.View.Position;
			// Attached only after Portals and Camera are set on the door.
			door.AttachToPortal(player.CollisionWorld);
		}
	}

	public static void SectorVisibility(Igi2LevelBuild b)
	{
		var graph = b.Sectors;
		var locator = b.SectorLocator;
		// Without either of these, the player's Visibility is left as it was.
		if (graph is null || locator is null)
			return;

		var portals = b.Level.SectorPortals;
		// The portals' IsOpen is passed as the open check, or null when DoorPortals has not stored
		// portals on the level.
		b.Player.Visibility = new Igi2SectorVisibility(graph, locator, Igi2SectorVisibility.KeysOf(b.Request.Built.Scene),
			portals is null ? null : portals.IsOpen);
	}

	public static void Props(Igi2LevelBuild b)
	{
		foreach (var prop in b.Root.Descendants().OfType<Igi2EditRigidObjTask>())
		{
			// A prop without a Guide is skipped along with the children it would carry.
			if (prop.Guide is null)
				continue;

			Move(prop, b);
			// Carried children that are themselves rigid objects get the same binding. Other
			// carried objects are ignored.
			Igi2Attachment.AttachChildren(prop, prop, carried => { if (carried is Igi2EditRigidObjTask part) Move(part, b); });
		}
	}

	public static void RotatingObjects(Igi2LevelBuild b)
	{
		foreach (var rotating in b.Root.Descendants().OfType<Igi2RotatingObjectTask>())
		{
			rotating.Models = b.Models;
			rotating.Magic = b.Magic;

			var solids = b.Player.CollisionWorld.SolidsOf("RotatingObject", rotating.Id);
			rotating.Bind(solids);

			// See the switch above: a duplicate's hit is not the one taken. A duplicate still turns,
			// so the Mover sweep after this still takes it.
			if (solids.Count > 0)
			{
				var owner = solids[0].Owner as Igi2CollisionOwner;

				if (owner is { Depth: 0 })
					solids[0].Handler = rotating;
			}

			// No callback, so carried children get no binding here.
			Igi2Attachment.AttachChildren(rotating, rotating, null);

			b.Movers.Add(rotating);
		}
	}

	/// <summary>
	/// Gives the prop the models and magic types, binds it to its "EditRigidObj" solids, and
	/// registers it as a mover.
	/// </summary>
	private static void Move(Igi2EditRigidObjTask prop, Igi2LevelBuild b)
	{
		prop.Models = b.Models;
		prop.Magic = b.Magic;
		prop.Bind(b.Player.CollisionWorld.SolidsOf("EditRigidObj", prop.Id));
		b.Movers.Add(prop);
	}

	public static void Destructibles(Igi2LevelBuild b)
	{
		var player = b.Player;
		var destructibles = new List<IIgi2Destructible>();
		// These delegates are created lazily with ??= so that every task of a kind shares one
		// instance. They stay null when no such task exists.
		Action<string> playSound = null;
		Action alarmRaised = null;
		Action<Igi2AiEvent> aiEvents = null;

		foreach (var explosive in b.Root.Descendants().OfType<Igi2ExplodeObjectTask>())
		{
			AddExplosive(explosive, explosive.Type.Name);
			if (explosive is Igi2RadioTask radio)
				radio.Random = player.Human.Random;
		}

		foreach (var mute in b.Root.Descendants().OfType<Igi2GenericTbaTask>())
		{
			AddExplosive(mute, "GenericTBA");
			b.Activatables.Add(mute);
		}

		var pickups = new List<Igi2GenericPickupTask>();
		foreach (var pickup in b.Root.Descendants().OfType<Igi2GenericPickupTask>())
		{
			pickup.PlaySound = playSound ??= name => player.Human.Surroundings.PlaySound(name);
			pickups.Add(pickup);
			destructibles.Add(pickup);
		}

		player.Human.GenericPickups = pickups;

		foreach (var terminal in b.Root.Descendants().OfType<Igi2TerminalTask>())
		{
			AddExplosive(terminal, "Terminal");
			b.Activatables.Add(terminal);
		}

		foreach (var alarm in b.Root.Descendants().OfType<Igi2AlarmControlTask>())
		{
			AddExplosive(alarm, "AlarmControl");
			// Each alarm raised adds one to the player human's alarm count.
			alarm.AlarmRaised = alarmRaised ??= () => ++player.Human.TimesAlarmTriggered;
			// Events are dropped when the player has no Ai.
			alarm.AiEvents = aiEvents ??= e => player.Ai?.SendEvent(e);
			b.Activatables.Add(alarm);
		}

		// Destruction is null only when there are no destructibles and no glass panes.
		player.Destruction = destructibles.Count > 0 || player.Glass.Panes.Count > 0
			? new Igi2PlacementDestruction(destructibles) { Glass = player.Glass }
			: null;

		// Binds the task's explosive to the solids named by typeName and its id, registers the
		// task with the explosions when there are any, and counts it as destructible.
		void AddExplosive(Igi2.Interaction.IIgi2ExplodingTask task, string typeName)
		{
			task.Explosive.Models = b.Models;
			task.Explosive.Explosions = player.Explosions;
			task.Explosive.Bind(player.CollisionWorld.SolidsOf(typeName, task.Id));
			player.Explosions?.AddTarget(task);
			destructibles.Add(task);
		}
	}

	public static void MineFields(Igi2LevelBuild b)
	{
		var placed = b.PlacedById;

		foreach (var fields in b.Root.Descendants().OfType<Igi2MineFieldTask>())
		{
			fields.Collision = b.Player.CollisionWorld;
			// The lambda captures the dictionary, so ids added later are still found. Unknown ids
			// give null.
			fields.TaskById = id => placed.GetValueOrDefault(id);
		}
	}

	public static void Activation(Igi2LevelBuild b)
	{
		var player = b.Player;

		// Build activatables are copied even when there are no soldiers.
		player.Activatables.AddRange(b.Activatables);

		if (player.Soldiers is not { } soldiers)
			return;

		player.Activatables.AddRange(soldiers.Bodies);

		var byId = new Dictionary<int, IIgi2Activatable>();
		// Only build activatables that are tasks with non-negative ids are mapped, and the first
		// one wins on a duplicate id. Soldier bodies are not mapped.
		foreach (var activatable in b.Activatables)
			if (activatable is FentaTec.Engine.Tasks.GameTask task && task.Id >= 0)
				byId.TryAdd(task.Id, activatable);

		foreach (var body in soldiers.Bodies)
			if (body.Surroundings is Igi2LevelSurroundings surroundings)
				surroundings.ById = byId;
	}

	public static void Motions(Igi2LevelBuild b)
	{
		var player = b.Player;
		player.Cameras = [.. b.Root.Descendants().OfType<Igi2SecurityCameraTask>()];

		// The hinged parts that move alongside the normal movers.
		var part = new List<IIgi2PartMover>();
		part.AddRange(b.Root.Descendants().OfType<Igi2CabinetTask>());
		foreach (var gun in b.Turrets)
			part.Add(gun);
		foreach (var car in b.Cars)
			part.Add(car);
		part.AddRange(player.Cameras);

		// Motions is null when nothing moves and there are no hinged parts.
		player.Motions = b.Movers.Count > 0 || part.Count > 0 ? new Igi2MoverMotions(b.Movers, part) : null;

		// The same presence object is shared by the player and the level.
		var presence = Igi2WorldPresence.Build(b.Root, player.CollisionWorld);
		player.Presence = presence;
		b.Level.WorldPresence = presence;
	}
}
