using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Pickups;
using FentaTec.Game.Igi2.Player;
using FentaTec.Game.Saves;

namespace FentaTec.Game.Igi2.Saves;

/// <summary>
/// The portable-level face of I.G.I. 2's saving: the manager over that game's slot layout and file
/// format, exposing the save tasks and physical pickups of the mission being played.
/// </summary>
public sealed class Igi2MissionSaves : MissionSaves
{
    private readonly Igi2SaveSlots _slots;
    private readonly Level _level;
    private readonly Igi2HumanPlayer _player;

    /// <param name="slots">This game's slot layout and file format.</param>
    /// <param name="owner">The profile and mission the actions of this moment apply to.</param>
    /// <param name="level">The mission presentation <c>IGI2IP</c> embeds verbatim, its macro dispatch tree.</param>
    /// <param name="player">The player whose presence the level presents.</param>
    public Igi2MissionSaves(Igi2SaveSlots slots, Func<SaveOwner> owner, Igi2LevelRun level, Igi2HumanPlayer player)
        : this(slots, owner, new Level(level, player), player)
    {
    }

    /// <summary>
    /// The private overload exists so the base class and this class share one Level instance.
    /// </summary>
    private Igi2MissionSaves(Igi2SaveSlots slots, Func<SaveOwner> owner, Level level, Igi2HumanPlayer player) : base(slots, owner, level)
    {
        _slots = slots;
        _level = level;
        _player = player ?? throw new ArgumentNullException(nameof(player));
    }

    /// <summary>Saving posts its task only when its file can be written.</summary>
    /// <remarks>
    /// The player's own preconditions: not dead, not mid-animation, and off a locked level.
    /// </remarks>
    public override bool CanSave => !SaveGameLock.IsHeld && _player.IsSaveAllowed;

    /// <summary>The game's actions over its files.</summary>
    public Igi2SaveSlots SlotStore => _slots;

    /// <summary>The glass container the mission backs, the controller's level program iterates.</summary>
    public Igi2GlassContainer? Glass { get => _level.Glass; set => _level.Glass = value; }

    /// <summary>The mission's physical pickups, saved in full and carried over.</summary>
    public Igi2PickupList? Pickups { get => _level.Pickups; set => _level.Pickups = value; }

    /// <summary>The notices in flight, removed before a load and their display released.</summary>
    public Igi2StatusMessageScreen? StatusMessages { get => _level.StatusMessages; set => _level.StatusMessages = value; }

    /// <summary>The minefield the mission lays, unwired until the mines port wires its own field here.</summary>
    /// <remarks>
    /// <c>IGI2IP</c> saves and loads it in full: nothing when the player carries no mines, the
    /// 32-bit length of a utility stream otherwise.
    /// </remarks>
    public Func<Igi2LevelMines?> Mines
    {
        get => _level.Mines;
        // Null is refused because the save source calls Mines() directly; "no field" is a function
        // returning null.
        set => _level.Mines = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>The heading and stored time a row over <paramref name="slot"/> carries, all three absent on an empty slot.</summary>
    /// <param name="slot">The zero-based slot.</param>
    /// <param name="translate">The shell's own phrases; the mission time's words are the game's string table.</param>
    public (bool Valid, string MissionTitle, string MissionTime) SlotLabel(int slot, Func<string, string> translate)
    {
        ArgumentNullException.ThrowIfNull(translate);
        // Owner is read once so the check and the written time come from the same profile and
        // mission.
        SaveOwner owner = Owner;
        SaveInfo info = _slots.Check(owner, slot);
        return info.IsValid
            ? (true, string.Concat(translate("menusystem/Mission Time"), ": ", SaveRules.MissionTime(info.Ticks)), SaveRules.WrittenLabel(_slots.WrittenAt(owner, slot)))
            : (false, string.Empty, string.Empty);
    }

    /// <summary>
    /// The initialize handler's carried weapons, reading the previous mission's file into the
    /// player's carried stock and reporting whether one applied.
    /// </summary>
    /// <remarks>
    /// The heroic save holds no task tree, so a later mission finds the carried file through its
    /// directory.
    /// </remarks>
    public bool LoadCarryOver(Igi2HumanPlayerTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        // Short-circuits: with the lock held, or the task not carrying weapons, no file is read at
        // all.
        return !SaveGameLock.IsHeld && task.CarryOverWeapons && _slots.LoadCarryOver(Owner, _level.Root).IsValid;
    }

    /// <summary>
    /// The close handler's carry-over, writing the just-finished mission's player into the next
    /// mission's file; a corpse carries nothing.
    /// </summary>
    public bool SaveCarryOver(Engine.Tasks.GameTask task, int nextMission)
    {
        if (SaveGameLock.IsHeld || _player.IsDead)
        {
            return false;
        }

        // The copy is retargeted at the next mission so the carried file lands where that
        // mission's LoadCarryOver will look.
        SaveOwner owner = Owner with { Mission = nextMission };
        return _slots.SaveCarryOver(owner, task);
    }

    /// <summary>The mission's save source over its presentation and player.</summary>
    private sealed class Level : IMissionSaveSource
    {
        private readonly Igi2LevelRun _level;
        private readonly Igi2HumanPlayer _player;

        public Level(Igi2LevelRun level, Igi2HumanPlayer player)
        {
            _level = level;
            _player = player;
            // Starts out as a function returning null, so saving and BeforeLoad work before any
            // minefield is wired.
            Mines = () => null;
        }

        public Engine.Tasks.GameTask Root => _level.Root;

        public Igi2GlassContainer? Glass { get; set; }

        public Igi2PickupList? Pickups { get; set; }

        public Func<Igi2LevelMines?> Mines { get; set; }

        public Igi2StatusMessageScreen? StatusMessages { get; set; }

        public int MissionTime => _player.MissionTime;

        public int SavesUsed { get => _player.SavesUsed; set => _player.SavesUsed = value; }

        public int GameLoads { get => _player.GameLoads; set => _player.GameLoads = value; }

        /// <summary>
        /// Built fresh on each read, so it reflects the glass, pickups and mines wired at that
        /// moment.
        /// </summary>
        public SaveContext Context => Igi2SaveFormat.Context(Glass, Pickups, _level.Root, Mines());

        public void BeforeLoad()
        {
            // The order is mines, then status messages, then pickups.
            Mines()?.DeleteAll();
            StatusMessages?.ClearForLoad();
            Pickups?.DeleteAll();
        }
    }
}
