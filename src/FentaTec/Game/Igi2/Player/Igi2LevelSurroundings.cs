using FentaTec.Core.Numerics;
using FentaTec.Engine.Audio;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.Ai;
using FentaTec.Game.Igi2.Audio;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Detection;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Pickups;
using FentaTec.Game.Igi2.Soldiers;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Physics;

namespace FentaTec.Game.Igi2.Player;

/// <summary>
/// What the player's body needs from the level it runs in: the world to move through,
/// water, interactive furniture, and the weapons/detection scoring that lives there.
/// </summary>
/// <param name="world">The loaded collision model.</param>
/// <param name="sounds">The level's named sounds.</param>
internal sealed class Igi2LevelSurroundings(Igi2CollisionWorld world, Igi2Sounds sounds)
    : IIgi2HumanSurroundings
{
    /// <summary>
    /// The human this surroundings serves, for the detector and conveyor counts.
    /// Assigned right after its own construction.
    /// </summary>
    public Igi2Human? Owner { get; set; }

    /// <inheritdoc/>
    public IIgi2CollisionQuery Collision { get; } = world;

    /// <summary>
    /// The shared detection scene. It is optional to mission loading, so a body
    /// registers only once it has been wired.
    /// </summary>
    public Igi2DetectionWorld? Detection { get; set; }

    /// <summary>
    /// Registers a human as a potential detection target.
    /// </summary>
    /// <param name="body">The human to register.</param>
    public void RegisterDetectable(Igi2Human body) => Detection?.Register(body);

    /// <summary>
    /// The decoded geometry under the world query.
    /// </summary>
    public Igi2CollisionWorld World { get; } = world;

    /// <summary>
    /// The list a pickup goes into on this level. Null until wired.
    /// </summary>
    public Igi2PickupList? Pickups { get; set; }

    /// <summary>
    /// The projectiles a throw drops into. Null until wired.
    /// </summary>
    public Igi2Grenades? Grenades { get; set; }

    /// <summary>Asks the projectile set to throw it.</summary>
    /// <param name="grenade">The throw a weapons table arms.</param>
    /// <returns>Whether the thrown weapon is of the first kind; false when nothing throws on this level.</returns>
    public bool ThrowGrenade(in Igi2GrenadeThrow grenade)
    {
        // Read the property once so the null test and the launch use the same projectile set even
        // if it is rewired meanwhile.
        var set = Grenades;
        if (set == null)
            return false;
        set.Launch(in grenade);

        // The throw is launched before the kind is asked, so a false result never means the
        // grenade was not thrown; only a missing set skips the launch.
        return set.KindOf(grenade.WeaponType) == 0;
    }

    /// <summary>
    /// Loads a model by the mesh name a weapon's fixed model names. Null on a level
    /// with no models on hand.
    /// </summary>
    public Func<string, MefModel?>? Models { get; set; }

    /// <summary>
    /// Queues a thrown weapon as a pickup at a point, looked up in the owner's own
    /// weapon tables.
    /// </summary>
    public void ThrowGunPickup(Igi2WeaponTypeTask weaponType, Vector3d position,
        IReadOnlyList<float> orientation, float throwGamma, int ammoInClip,
        IReadOnlyList<int> ammoCount, bool isThrowShort = true)
    {
        // The body's own weapon inventory is the catalogue the drop is looked up in.
        var tables = Owner switch
        {
            Igi2HumanSoldier soldier => soldier.Weapon.Inventory?.Tables,
            Igi2HumanPlayer human => human.Weapon.Inventory?.Tables,
            _ => null
        };
        // Without a pickup list or a weapon catalogue the drop is silently skipped; a body that is
        // neither a soldier nor a player never has a catalogue.
        var list = Pickups;
        if (list == null || tables == null)
            return;

        // The weapon's loaded model stands the drop on the ground for its own bound.
        var model = weaponType.FixedModel.Length > 0 ? Models?.Invoke(weaponType.FixedModel) : null;
        // With no model loader, an empty model name or a model that fails to load, the drop is
        // sized as a unit bound.
        float weaponBound = model?.NativeMarkerBound ?? 1f;
        list.Add(Igi2GunPickup.Thrown(weaponType, tables, position, orientation, throwGamma,
            true, isThrowShort, ammoInClip, ammoCount, weaponBound));
    }

    /// <summary>
    /// Whether this body stands on an elevator; the player's own body never does.
    /// </summary>
    public bool IsOnElevator => false;

    /// <summary>
    /// Whether the body still fits flat where it stands.
    /// </summary>
    public bool FitsLyingFlat() => Owner?.FitsWhereItStands() ?? true;

    /// <summary>
    /// The particle and decal instances on the level. Null on a headless level.
    /// </summary>
    public Igi2Particles? Particles { get; set; }

    /// <summary>
    /// The maximum audible distance, in metres, of a named sound, or null when the
    /// sound is not a positional one.
    /// </summary>
    public float? SoundFalloffEnd(string name)
    {
        // An unknown name and a definition other than a single sound are treated alike: both yield no falloff.
        if (!sounds.Definitions.TryResolve(name, out var definition) ||
            definition.Kind != SoundDefinitionKind.Sound)
            return null;
        return definition.MaximumDistanceMetres;
    }

    /// <summary>
    /// Sends nothing on this level.
    /// </summary>
    public void SendLandingEvent()
    {
    }

    /// <summary>
    /// The water of the level. Null until a level puts any down.
    /// </summary>
    public Igi2Water? Water { get; set; }

    /// <summary>Whether the owner is under the level's water, with how far below it.</summary>
    /// <param name="depth">How far the point is below the surface, in metres.</param>
    public bool IsUnderWater(out float depth)
    {
        // Both outputs are reset first so a missing water set or owner leaves no stale depth or
        // body index behind.
        depth = 0f;
        // StirWater reuses this index, so it always describes the most recent test, -1 when that
        // test found nothing.
        _waterIndex = -1;
        return Water != null && Owner != null &&
            Water.IsUnderWater(Owner.Position, out depth, out _waterIndex);
    }

    // The water body the last IsUnderWater found, -1 for none.
    private int _waterIndex = -1;

    /// <summary>
    /// The movement effect over the water the last <see cref="IsUnderWater"/> found.
    /// </summary>
    public void StirWater(bool isRunning)
    {
        // Call IsUnderWater first in the same frame; otherwise the effect is given the index of an
        // older test, or -1.
        if (Water is { } water && Owner is { } owner)
            water.PlayerMovementEffect(owner.Position, _waterIndex, isRunning);
    }

    /// <summary>
    /// The level's conveyor belts: what each belt carries, keyed by the belt model's
    /// level id.
    /// </summary>
    public Dictionary<int, Igi2ConveyorBeltTask> Conveyors { get; private init; } = new();

    /// <summary>
    /// The level's game-material table, so a standing body resolves the surface it
    /// walks on — the conveyor's push depends on it.
    /// </summary>
    public Igi2GameMaterials? Materials { get; set; }

    /// <summary>
    /// The push of the conveyor whose collision object is <paramref name="ground"/>;
    /// zero where the ground is no conveyor.
    /// </summary>
    /// <param name="ground">The collision object under the body's feet.</param>
    /// <param name="footing">The trace hit the body stands on; must not be null.</param>
    /// <exception cref="ArgumentNullException"><paramref name="footing"/> is null.</exception>
    public Vector3f? PushOnConveyor(IWorldCollider? ground, WorldIntersection footing)
    {
        // The footing is checked even when the ground is not a conveyor, so a null footing fails
        // on every call.
        ArgumentNullException.ThrowIfNull(footing);
        // Only a top-level collision owner (depth 0) of type "ConveyorBelt" with a registered belt
        // pushes; nested parts of a belt model give no push.
        if (ground is Igi2RigidObject rigid &&
            rigid.Owner is Igi2CollisionOwner owner &&
            owner.Depth == 0 &&
            owner.TypeName == "ConveyorBelt" &&
            Conveyors.TryGetValue(owner.LevelId, out var belt))
        {
            // A hit with no entering material, or a level with no material table, passes a null
            // material name to the belt.
            int? enter = footing.EnterMaterial;
            string? material = enter is { } entered
                ? Materials?[entered]?.Name
                : null;
            return belt.Push(material);
        }

        // Non-conveyor ground returns zero, never null, though the return type allows null.
        return Vector3f.Zero;
    }

    /// <inheritdoc/>
    public IReadOnlyList<Igi2Human> Humans { get; set; } = Array.Empty<Igi2Human>();

    /// <summary>
    /// The sink the level's AI events go to. Null until a caller wires it.
    /// </summary>
    public Action<Igi2AiEvent>? AiEvents { get; set; }

    /// <summary>
    /// Sends one AI event to the wired sink; with none wired it is discarded.
    /// </summary>
    /// <param name="aiEvent">The event.</param>
    public void SendAiEvent(in Igi2AiEvent aiEvent) => AiEvents?.Invoke(aiEvent);

    /// <summary>
    /// The sound a body dropping onto <paramref name="material"/> makes, or null on a
    /// level with no material table or whose row names no sound.
    /// </summary>
    public string? LandingSound(int material)
    {
        // An empty sound name is folded into null so callers have a single "no sound" case.
        string? sound = Materials?[material]?.LandSound;
        return string.IsNullOrEmpty(sound) ? null : sound;
    }

    /// <summary>
    /// One material's row, for the swimming state's surface tests.
    /// </summary>
    public Igi2GameMaterial? Material(int row) => Materials?[row];

    /// <summary>
    /// Fires a named sound at a point — unless the body is the local player's, whose
    /// sound plays at the player's head.
    /// </summary>
    public IIgi2SoundInstance PlaySoundAt(string name, Vector3d position)
        => Owner is Igi2HumanPlayer && !IsRemote
            ? StartSound(name)
            : (IIgi2SoundInstance?)sounds.New(name, position) ?? new SilentSound();

    // A remote body's sounds stay where it stands rather than following the camera.
    public bool IsRemote { get; private init; }

    /// <summary>
    /// Fires a named sound bound to the listening body.
    /// </summary>
    public void PlaySound(string name) => StartSound(name);

    /// <summary>
    /// Shows a localized message box through the wired sink.
    /// </summary>
    /// <param name="key">The message table's key.</param>
    public void ShowStatusMessage(string key) => StatusMessage?.Invoke(key);

    /// <summary>
    /// The status-message sink the host wires; null where no screen shows one.
    /// </summary>
    public Action<string>? StatusMessage { get; set; }

    /// <summary>
    /// Fires a named sound bound to the body's head, following it as it moves; a
    /// sound that cannot be made plays nothing.
    /// </summary>
    public IIgi2SoundInstance StartSound(string name)
        => (IIgi2SoundInstance?)sounds.New(name, View(), View) ?? new SilentSound();

    /// <summary>
    /// With no owner the sound starts at the origin; the same delegate is passed as the follow
    /// source so the sound keeps tracking the head.
    /// </summary>
    private Vector3d View() => Owner?.View.Position ?? default;

    /// <summary>
    /// The level's interactive objects a sphere can tap.
    /// </summary>
    public List<IIgi2Activatable> Activatables { get; private init; } = [];

    /// <summary>
    /// The surroundings a remote body reads — the same level, with the remote flag set.
    /// </summary>
    public Igi2LevelSurroundings ForRemotePlayer() => new(World, sounds)
    {
        IsRemote = true,
        Detection = Detection,
        Pickups = Pickups,
        Grenades = Grenades,
        Models = Models,
        Water = Water,
        Conveyors = Conveyors,
        Materials = Materials,
        Particles = Particles,
        Humans = Humans,
        AiEvents = AiEvents,
        Activatables = Activatables,
        ById = ById
    };

    /// <summary>
    /// The host's interactive objects by their scripted content id.
    /// </summary>
    public IReadOnlyDictionary<int, IIgi2Activatable>? ById { get; set; }

    /// <summary>The object a script names by content id, or null.</summary>
    public IIgi2Activatable? ActivatableById(int id) =>
        ById is { } map && map.TryGetValue(id, out var found) ? found : null;

    /// <summary>
    /// The level's interactive objects a sphere touches.
    /// </summary>
    public IEnumerable<IIgi2Activatable> FindActivatables(Vector3d centre, float radius)
    {
        // Sphere-against-sphere test: a device is tapped when the centre distance is at most the
        // sum of both radii, compared squared to skip the root. For radius 1 and device radius 2
        // the reach is 3, so a squared distance of 9 still counts.
        foreach (var device in Activatables)
        {
            var d = device.Centre - centre;
            double reach = radius + device.Radius;
            if (d.X * d.X + d.Y * d.Y + d.Z * d.Z <= reach * reach)
                yield return device;
        }
    }

    /// <summary>
    /// Throws a grenade for the body's interface.
    /// </summary>
    bool IIgi2HumanSurroundings.ThrowGrenade(in Igi2GrenadeThrow grenade)
        => ThrowGrenade(in grenade);

    /// <summary>
    /// Sends one AI event for the body's interface.
    /// </summary>
    void IIgi2HumanSurroundings.SendAiEvent(in Igi2AiEvent aiEvent) => SendAiEvent(in aiEvent);

    /// <summary>
    /// A sound that plays nothing and costs nothing.
    /// </summary>
    private sealed class SilentSound : IIgi2SoundInstance
    {
        /// <summary>
        /// Reporting dead lets callers drop this instance at once instead of keeping it alive.
        /// </summary>
        public bool IsAlive => false;
        public void MoveToHuman() { }
        public void Delete() { }
    }
}
