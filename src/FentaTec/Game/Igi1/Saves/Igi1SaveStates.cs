using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.Saves;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Saves;

/// <summary>
/// The child-state relation for a mission's world: for each task in it, every piece of content stored against it.
/// </summary>
public sealed class Igi1SaveStates : ISaveStates
{
    /// <summary>
    /// Keyed by reference identity, so two tasks that compare equal still keep separate state
    /// groups.
    /// </summary>
    private readonly Dictionary<GameTask, ISavedState> _states = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Builds the table from the saved states of every feature in <see cref="Sources"/>.
    /// </summary>
    public Igi1SaveStates(MissionWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);

        foreach (ISavedStateSource source in Sources(world))
        {
            foreach ((GameTask owner, ISavedState state) in source.SavedStates(world.Solids))
            {
                // Several features can store against the same task; their states are gathered into
                // one group in source order.
                if (_states.TryGetValue(owner, out ISavedState? existing))
                {
                    ((SavedStateGroup)existing).Add(state);
                }
                else
                {
                    // A group whose owner has id -1 is saved along with its parent.
                    _states[owner] = new SavedStateGroup([state]) { IsSavedWithParent = owner.Id == -1 };
                }
            }
        }
    }

    /// <summary>
    /// Every world feature that may hold saved states; features that are absent or hold none are skipped.
    /// </summary>
    public static IEnumerable<ISavedStateSource> Sources(MissionWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);

        // Features that are null or don't implement ISavedStateSource are dropped by OfType, so
        // the order here is the order states are gathered.
        return new object?[]
        {
            world.Elevators, world.Doors, world.Interactions, world.GenericPickups,
            world.AlarmSpeakers, world.Destructibles, world.SecurityCameras,
            world.RotatingObjects, world.Objectives, world.Cutscenes, world.Soldiers
        }.OfType<ISavedStateSource>();
    }

    /// <summary>
    /// The named sections of a mission save: the player, the level, and the objectives, cutscenes and gun pickups when present.
    /// </summary>
    public static IEnumerable<ISaveSection> Sections(MissionWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);

        // The player and level sections always come first and always appear; the rest depend on
        // which features the mission has.
        yield return Igi1PlayerSave.Section(world);
        yield return Igi1LevelSave.Section(world);

        if (world.Objectives is { } objectives)
        {
            yield return objectives.SaveSection;
        }

        if (world.Cutscenes is { } cutscenes)
        {
            yield return cutscenes.SaveSection;
        }

        if (world.GunPickups is { } pickups)
        {
            yield return pickups.SaveSection(index =>
                world.WeaponTypes is { } types && index >= 0 && index < types.Weapons.Count ? types.Weapons[index] : null);
        }
    }

    /// <summary>The state a child of <paramref name="task"/> takes, or null when it takes none.</summary>
    public ISavedState? StateOf(GameTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        return _states.GetValueOrDefault(task);
    }
}
