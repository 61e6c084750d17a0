using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Titles;
using FentaTec.Formats.World;
using FentaTec.Game.Ai;
using FentaTec.Game.Hosting;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.World;

/// <summary>
/// Everything the mission-level tasks share. It holds no opinions of its
/// own: the placements, the progress and the script host all live in the
/// layers that already parse and own them, and this is what lets the tasks
/// that animate those placements find one another without either of them
/// owning the frame loop.
/// </summary>
public class MissionState
{
	/// <summary>The mission's placed objects, or null where a game provides none.</summary>
	public virtual IPlacementObjects Placements => null;

	/// <summary>Which of the level's variants are on screen.</summary>
	public virtual IPlacementVariant PlacementVariants => null;

	/// <summary>
	/// Null by default, like the other virtual parts, so a consumer checks for null before use.
	/// </summary>
	public virtual IMissionCutscenes Scenes => null;
	public virtual IMissionObjectives Progress => null;

	/// <summary>The guns lying in the level, or null where a game has none.</summary>
	public virtual IReadOnlyList<GunPickup> LyingGuns => null;

	/// <summary>The level's security cameras, or null where a game has none.</summary>
	public virtual IReadOnlyList<SecurityCamera> StatusCameras => null;

	/// <summary>The alarm flares to draw from the given eye position; none by default.</summary>
	public virtual IReadOnlyList<WorldGlow> AlarmFlares(Vector3d eyeUnits, float tickFraction) => Array.Empty<WorldGlow>();

	/// <summary>Releases the level's alarms and destructibles; nothing by default.</summary>
	public virtual void ReleaseAlarmsAndDestructibles()
	{
	}

	/// <summary>Whether a skip of the intro cut-scene is waiting to be taken.</summary>
	public bool IntroSkipPending { get; set; }

	/// <summary>
	/// The cut-scene frame currently shown, or null where none is.
	/// </summary>
	public virtual CutsceneFrame CutsceneFrameShown => null;
	/// <summary>
	/// Set by ResetPlayerLife from the skill picked at the briefing.
	/// </summary>
	public int PlayerDifficulty { get; set; }

	/// <summary>
	/// Whether the player is dead.
	/// </summary>
	public virtual bool IsPlayerDead { get; set; }

	/// <summary>
	/// The mission's script-expression evaluator. Null for a caller with no
	/// scripting at hand.
	/// </summary>
	public virtual LevelExpressionRuntime Expressions => null;

	/// <summary>
	/// Whether the objects take part in this frame's walk.
	/// </summary>
	public bool ObjectsInWalk { get; set; }

	/// <summary>Whether the player takes part in this frame's walk.</summary>
	public bool PlayerInWalk { get; set; }

	/// <summary>
	/// Whether this frame's task-list walk has reached the player yet.
	/// </summary>
	public bool PlayerTicked { get; set; }

	/// <summary>
	/// Whether the interactions are ticked by the player.
	/// </summary>
	public bool InteractionsTickedByPlayer { get; set; }

	/// <summary>
	/// The solid placed models.
	/// </summary>
	public ObjectCollisionIndex Solids { get; set; }

	/// <summary>
	/// The level's own root task.
	/// </summary>
	public LevelTask LevelRoot { get; set; }

	/// <summary>
	/// The terrain's data, for moving an object across it.
	/// </summary>
	public TerrainData Terrain { get; set; }

	/// <summary>
	/// The height field a movement query reads the ground through. Null
	/// until the terrain has been chosen.
	/// </summary>
	public IGroundHeightField Ground { get; set; }

	/// <summary>
	/// Starts as the empty collision so that the first read compares against real references and
	/// builds once.
	/// </summary>
	private LevelCollision _collision = LevelCollision.Empty;

	/// <summary>
	/// The standing geometry, rebuilt whenever the solids, the terrain, the
	/// ground or the terrain material row changed.
	/// </summary>
	public LevelCollision Collision
	{
		get
		{
			// Solids, terrain and ground are compared by reference, so changing a field inside the
			// same object does not rebuild the collision; assigning a new object does.
			if (!ReferenceEquals(_collision.Solids, Solids)
				|| !ReferenceEquals(_collision.Terrain, Terrain)
				|| !ReferenceEquals(_collision.Ground, Ground)
				|| _collision.TerrainMaterialRow != TerrainMaterialRow)
			{
				// Rebuilt lazily on the next read after any of the four inputs changes, never in
				// the setters.
				_collision = new LevelCollision(Solids, Terrain, Ground, TerrainMaterialRow);
			}

			return _collision;
		}
	}

	/// <summary>
	/// The terrain material row the collision is built with.
	/// </summary>
	public int? TerrainMaterialRow { get; set; }

	/// <summary>What a bullet struck.</summary>
	public WorldTraceCast Trace => Collision.Trace;

	/// <summary>What a shot pierces: the solids and the back walls.</summary>
	public WorldRayCast EffectWalls => Collision.EffectWalls;

	/// <summary>What a droplet stops at.</summary>
	public WorldRayCast DropletWalls => Collision.DropletWalls;

	/// <summary>
	/// The task that owns the round a gun just let go.
	/// </summary>
	public GameTask VehicleRoundOwner { get; set; }

	/// <summary>
	/// Called where a task-carried round's flight ends; null where nothing
	/// registered one.
	/// </summary>
	public System.Action<Vector3d, GameTask, WorldPlacement, float> RoundContact { get; set; }

	/// <summary>
	/// The models the objects reference, by name. Left null by a caller that
	/// places nothing.
	/// </summary>
	public Func<string, WorldModelBinding> Models { get; set; }

	/// <summary>
	/// Builds an object's animator from the model's own script.
	/// </summary>
	public Func<MefModel, string, IModelAnimator> Animators { get; set; }

	/// <summary>
	/// Reads an animation file for an animator's own use.
	/// </summary>
	public Func<ReadOnlyMemory<byte>, AnimationFilePreview> AnimationFiles { get; set; }

	/// <summary>
	/// The spin rules declared in each placement's own manifest.
	/// </summary>
	public IPlacementSpin Spins { get; set; }

	/// <summary>
	/// The levels' trigger-string classes resolved to numeric ids.
	/// </summary>
	public MagicObjectRegistry MagicObjects { get; set; }

	/// <summary>
	/// The per-type driving model the vehicles carry.
	/// </summary>
	public VehiclePhysicsRegistry VehiclePhysics { get; set; }

	/// <summary>The materials' movement behaviour.</summary>
	public GameMaterialRegistry Materials { get; set; }

	/// <summary>
	/// The guns' ballistics. Null until a caller loads them.
	/// </summary>
	public AmmoTypeRegistry AmmoTypes { get; set; }

	/// <summary>
	/// The level's gun rows.
	/// </summary>
	public WeaponTypeRegistry WeaponTypes { get; set; }

	/// <summary>
	/// The random source a round's spread is drawn from.
	/// </summary>
	public Random ShotRandom { get; set; }

	/// <summary>
	/// Releases the world's in-play standing: the bodies, the joiners, the
	/// terrain material row, the solids, the level root, the materials and
	/// the vehicle missiles, and turns the menus back on.
	/// </summary>
	public virtual void ReleaseWorld()
	{
		// Bodies, joiners and missiles are emptied in place, since these collections are get-only
		// and live as long as the state.
		Bodies.Clear();
		Joined.Clear();
		// The menus are turned back on, since a cut-scene may have left them off when the level
		// ended.
		MenusEnabled = true;
		TerrainMaterialRow = null;
		Solids = null;
		LevelRoot = null;
		Materials = null;
		VehicleMissiles.Clear();
	}

	/// <summary>
	/// What an ending level loses of the life it was living: a pending intro
	/// skip and the two per-play walks' enablement.
	/// </summary>
	public virtual void ReleaseRuntimes()
	{
		IntroSkipPending = false;
		ObjectsInWalk = false;
		PlayerInWalk = false;
	}

	/// <summary>
	/// Takes the magic objects and the vehicle physics from the title's
	/// services, or null where they provide none.
	/// </summary>
	public virtual void AdoptTitleServices(IServiceCatalog services)
	{
		ArgumentNullException.ThrowIfNull(services);

		// A service the title lacks clears the old registry instead of keeping the previous
		// title's.
		MagicObjects = services.TryGet(out MagicObjectRegistry magicObjects) ? magicObjects : null;
		VehiclePhysics = services.TryGet(out VehiclePhysicsRegistry vehiclePhysics) ? vehiclePhysics : null;
	}

	/// <summary>
	/// What a level loads with no autosave behind it: the skill picked at
	/// the briefing, and a life that is not over.
	/// </summary>
	public virtual void ResetPlayerLife(int difficulty)
	{
		// The difficulty is stored as given, with no range check.
		PlayerDifficulty = difficulty;
		IsPlayerDead = false;
	}

	/// <summary>
	/// What a move to a new level asks of it: a level asked to start again
	/// starts as a living one.
	/// </summary>
	public virtual void StartFreshLife()
	{
		// Unlike ResetPlayerLife, this keeps the difficulty already chosen.
		IsPlayerDead = false;
	}

	/// <summary>
	/// Whether the game owns its player.
	/// </summary>
	public virtual bool HasOwnPlayer => false;

	/// <summary>
	/// The player's own missiles, or null where there are none.
	/// </summary>
	public virtual MissileSimulation PlayerMissiles => null;

	/// <summary>
	/// Opens or closes the player-computer lock; nothing by default.
	/// </summary>
	public virtual void SetPlayerComputerOpen(bool open)
	{
	}

	/// <summary>
	/// Drops the player registrations; nothing by default.
	/// </summary>
	public virtual void ForgetPlayer()
	{
	}

	/// <summary>
	/// Takes the soldiers over as this mission's own; nothing by default.
	/// </summary>
	public virtual void AdoptSoldiers(ISoldierBodies bodies)
	{
	}

	/// <summary>
	/// The level's task-carried weapons.
	/// </summary>
	public LevelBodies Bodies { get; } = new();

	/// <summary>
	/// The object-to-object joins scripts make.
	/// </summary>
	public LevelJoiners Joined { get; } = new();

	/// <summary>Whether the player may open the menus.</summary>
	public bool MenusEnabled { get; set; } = true;

	/// <summary>A missile the player or a script launched.</summary>
	public MissileSimulation VehicleMissiles { get; } = new();

	/// <summary>
	/// The random source for sounds, seeded with one.
	/// </summary>
	public IgiRandom SoundRandom { get; } = new IgiRandom(1U);

	/// <summary>
	/// Takes every part a level's scenario lives in back to where the
	/// mission's data left it.
	/// </summary>
	public void ResetToLevelStart()
	{
		// Null parts are skipped. Every part is reset against the current solids, so Solids must
		// be set before this call.
		foreach (ILevelReset level in LevelParts)
		{
			level?.ResetToLevelStart(Solids);
		}
	}

	/// <summary>
	/// Every part a level's scenario lives in; none by default.
	/// </summary>
	protected virtual IEnumerable<ILevelReset> LevelParts => [];

	/// <summary>Marks the level start on every part a mission's scenario lives in.</summary>
	public void MarkLevelStart()
	{
		foreach (ILevelReset level in LevelParts)
		{
			// Null parts are skipped, as in ResetToLevelStart.
			level?.MarkLevelStart();
		}
	}
}
