using FentaTec.Engine.Tasks;
using FentaTec.Game.Hosting;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.Saves;

namespace FentaTec.Game.Igi1.Saves;

/// <summary>
/// The game's mission save feature: saving and loading slots, falling back on a mission restart when a save can't
/// be read onto the running level.
/// </summary>
public sealed class Igi1MissionSaves : MissionSaves
{
    private readonly SaveSession _session;
    private readonly MissionWorld _world;
    private readonly IMissionSetupHost _host;
    private readonly Level _level;
    private bool _restarted;

    /// <param name="world">The mission's world, for the run's statistics and for <see cref="CanSave"/>.</param>
    /// <param name="session">The run's resume channel; a load that restarts records its slot here.</param>
    /// <param name="host">The restart path a load takes, and the profile the slot catalogue scopes to.</param>
    /// <param name="makeReady">Run before a load reads, unless the level was just freshly built.</param>
    public Igi1MissionSaves(
        MissionWorld world,
        SaveSession session,
        IMissionSetupHost host,
        Action? makeReady = null) : this(world, session, host, new Level(world, makeReady))
    {
    }

    /// <inheritdoc cref="Igi1MissionSaves(MissionWorld, SaveSession, IMissionSetupHost, Action?)"/>
    private Igi1MissionSaves(MissionWorld world, SaveSession session, IMissionSetupHost host, Level level) : base(
        Igi1SaveFormat.Slots(),
        () => new SaveOwner(host.ActiveProfileIndex, (int)host.Difficulty, world.MissionId),
        level)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _world = world;
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _level = level;
        PlayedMods = host.PlayedMods;
    }

    /// <inheritdoc/>
    /// <remarks>True when the last load fell back on restarting the mission.</remarks>
    public override bool LoadRestartsMission => _restarted;

    public override bool CanSave
    {
        get
        {
            // Saving is refused while the lock is held, after death, during a cutscene, or while
            // menus are disabled.
            return !SaveGameLock.IsHeld && !_world.IsPlayerDead && _world.Cutscenes?.IsPlaying != true && _world.MenusEnabled;
        }
    }

    /// <inheritdoc/>
    /// <remarks>
    /// <para>The load declines while the save lock is held, when the slot is invalid, or when no level is up.</para>
    /// <para>When the save can't be read onto the running level the mission restarts into the load instead.</para>
    /// </remarks>
    public override bool Load(int slot)
    {
        // Reset first so every early return reports that no restart happened.
        _restarted = false;

        // These checks come before any reading, so a declined load leaves the level untouched.
        if (SaveGameLock.IsHeld || SlotStore.Check(Owner, slot).IsValid is not true || _world.LevelRoot is null)
        {
            return false;
        }

        if (base.Load(slot))
        {
            _host.SaveReadOntoLevel();
            return true;
        }

        // A read that fails still returns true: the load goes ahead by restarting, and
        // ApplyPending finishes it once the world is rebuilt.
        _restarted = true;
        _session.PendingLoadSlot = slot;
        _host.RestartMission();
        return true;
    }

    /// <summary>
    /// Applies a pending load after the restarted mission has rebuilt its world; returns whether one ran. A run with
    /// no pending slot returns <see langword="false"/>.
    /// </summary>
    public bool ApplyPending()
    {
        int slot = _session.TakePendingLoadSlot();
        // A negative slot means nothing is pending.
        if (slot < 0)
        {
            return false;
        }

        _level.IsFresh = true; // The mission groundwork just built a fresh level; the read path mustn't build a second.
        try
        {
            // The finally block clears IsFresh even if the read throws, so later loads run
            // makeReady again.
            return base.Load(slot);
        }
        finally
        {
            _level.IsFresh = false;
        }
    }

    /// <summary>
    /// The loaded mission's level, against the run's clock and statistics.
    /// </summary>
    private sealed class Level(MissionWorld world, Action? makeReady) : IMissionSaveSource
    {
        public bool IsFresh { get; set; }

        /// <inheritdoc/>
        /// <remarks>Skipped while <see cref="IsFresh"/> is set, i.e. while <see cref="ApplyPending"/> is mid-apply.</remarks>
        public void BeforeLoad()
        {
            if (!IsFresh)
            {
                makeReady?.Invoke();
            }
        }

        /// <summary>The world's level root; throws when no level is up.</summary>
        public GameTask Root => world.LevelRoot ?? throw new InvalidOperationException("No level is up to save.");

        /// <inheritdoc/>
        /// <remarks>Reported as plain ticks.</remarks>
        public int MissionTime => (int)world.PlayerTicks;

        /// <summary>
        /// SavesUsed and GameLoads pass straight through to the world, so the base class updates
        /// the world's counters directly.
        /// </summary>
        public int SavesUsed { get => world.SavesUsed; set => world.SavesUsed = value; }

        public int GameLoads { get => world.GameLoads; set => world.GameLoads = value; }

        /// <summary>The game half of a save: the version, the state table and the named sections.</summary>
        public SaveContext Context => Igi1SaveFormat.Context(world);
    }
}
