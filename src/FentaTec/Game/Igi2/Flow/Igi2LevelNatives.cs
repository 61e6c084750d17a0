using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Player;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Player;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.Flow;

/// <summary>The native functions IGI 2's level scripts call into, built over the player, laser designator, level flow, and world areas.</summary>
public sealed class Igi2LevelNatives
{
    /// <summary>
    /// The human the scripts mean by "the player": the primary of the <see cref="Players"/> roster.
    /// <c>null</c> until a level binds one.
    /// </summary>
    public Igi2HumanPlayer? Player => Players.Primary;

    /// <summary>The humans in the level, in roster order: the primary the natives act for, then the rest.</summary>
    public PlayerRoster<Igi2HumanPlayer> Players { get; } = new();

    /// <summary>
    /// The level's flow tickable for the natives that script it — "LevelFlow_SetTimeOfDay" sets its time of day —
    /// or null for a level that declared none. <see cref="Bind"/> sets it.
    /// </summary>
    public Igi2LevelFlowTask? LevelFlow { get; private set; }

    /// <summary>Wires the natives to the level's player and task lookup. The engine runs it once the mission is up and both exist.</summary>
    public void Bind(Igi2HumanPlayer player, Func<int, object?> taskById, Igi2LevelFlowTask? levelFlow)
    {
        ArgumentNullException.ThrowIfNull(taskById);

        Players.Set(player);
        _taskById = taskById;
        LevelFlow = levelFlow;

        // Reset comes before the new lookup and tick source are attached, so no hit target or
        // first-hit tick carries over from an earlier level.
        LaserDesignator.Reset();
        LaserDesignator.TaskById = taskById;
        // The lambda reads LevelFlow when called, not when bound, so the tick always comes from
        // the flow Bind set last; with no flow it reads 0.
        LaserDesignator.LevelTick = () => LevelFlow?.Tick ?? 0;
    }

    // The task lookup by id; resolves nothing until Bind sets it.
    private Func<int, object?> _taskById = _ => null;

    /// <summary>Its designator state, which the crosshair reads while the button is held.</summary>
    public Igi2LaserDesignatorState LaserDesignator { get; } = new();

    /// <summary>Registers the natives. Re-run per level instantiation.</summary>
    public void Register(NativeRegistry natives, Igi2ScriptFunctions functions)
    {
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentNullException.ThrowIfNull(functions);

        // HumanPlayer_Activate( int target ). "CHumanPlayer::Activate": activates the target when it is an
        // activatable task.
        functions.Register(natives, "HumanPlayer_Activate", (Igi2ScriptCall call) =>
        {
            // The unsigned cast folds negative ids into the range check, so only ids 0 to 4095
            // reach the task lookup; any other id does nothing and still replies zero.
            if (call.Count > 0 && (uint)call.GetInt32(0) < 4096u
                               && _taskById(call.GetInt32(0)) is IIgi2Activatable target)
                Player?.ScriptActivate(target);

            return QvmValue.Zero;
        }, 1);

        // HumanPlayer_LockActivate( int ). "CHumanPlayer::LockActivate( int )". Always a zero reply.
        functions.Register(natives, "HumanPlayer_LockActivate", (Igi2ScriptCall call) =>
        {
            if (call.Count > 0) Player?.LockActivate(call.GetInt32(0));

            return QvmValue.Zero;
        }, 1);

        // HumanPlayer_DisableAllWeapons( void ). "CHumanPlayer::DisableAllWeapons( void )".
        functions.Register(natives, "HumanPlayer_DisableAllWeapons", (Igi2ScriptCall _) =>
        {
            Player?.DisableAllWeapons();

            return QvmValue.Zero;
        }, 0);

        // HumanPlayer_isDead( int ). "CHumanPlayer::isDead": 1 when no human in the roster is alive, else 0.
        // The argument is not read.
        functions.Register(natives, "HumanPlayer_isDead", (Igi2ScriptCall _) =>
        {
            // Nearest gives a distance of 0 to each living human and none to a dead one, so it
            // returns null only when nobody alive is left, including when the roster is empty.
            bool dead = Players.Nearest(player => player.IsDead ? default(double?) : 0.0) == null;

            return QvmValue.FromDouble(dead ? 1.0 : 0.0);
        }, 1);

        // HumanPlayer_GetPrimaryWeaponModel / HumanPlayer_GetPrimaryWeaponID( void ). "CHumanPlayer::GetPrimaryWeaponModel /
        // GetPrimaryWeaponID": the primary category's active weapon - the knife when that slot is empty - its model's
        // path and its asset id; empty when the player has neither.
        functions.Register(natives, "HumanPlayer_GetPrimaryWeaponModel", (Igi2ScriptCall _) =>
            QvmValue.FromString(PrimaryWeapon()?.FixedModel ?? string.Empty), 0);

        functions.Register(natives, "HumanPlayer_GetPrimaryWeaponID", (Igi2ScriptCall _) =>
            QvmValue.FromString(PrimaryWeapon()?.WeaponId ?? string.Empty), 0);

        // AreaActivate_IdInArea( areaId, objectId ) (CAreaActivateTask::CalcIdInside): whether the target's position
        // sits inside the area.
        functions.Register(natives, "AreaActivate_IdInArea", (Igi2ScriptCall call) =>
        {
            // Every condition must hold for a 1: exactly two arguments, both ids in range, the
            // first an area task and the second a task with a known position.
            bool inside = call.Count == 2
                          && (uint)call.GetInt32(0) < 4096u
                          && (uint)call.GetInt32(1) < 4096u
                          && _taskById(call.GetInt32(0)) is Igi2AreaActivateTask area
                          && PositionOf(_taskById(call.GetInt32(1))) is { } position
                          && area.IsInside(position);

            return inside ? QvmValue.FromInt32(1) : QvmValue.Zero;
        }, 2);

        // LevelFlow_SetTimeOfDay( float ) (CLevelFlowTask::SetTimeOfDay): the time of day the level switches to.
        functions.Register(natives, "LevelFlow_SetTimeOfDay", (Igi2ScriptCall call) =>
        {
            if (call.Count > 0) LevelFlow?.SetTimeOfDay(call.GetReal(0));

            return QvmValue.Zero;
        }, 1);

        // LaserDesignator_GetTicksHeldOnTask( taskId ) (CLaserDesignatorTask::GetTicksHeldOnTask): the ticks since the
        // designator first struck the target, else 0.
        functions.Register(natives, "LaserDesignator_GetTicksHeldOnTask", (Igi2ScriptCall call) =>
        {
            // An out-of-range id becomes null and is still compared with HitTask, so it counts as
            // held only when no task is hit.
            object? target = call.Count > 0 && (uint)call.GetInt32(0) < 4096u
                ? _taskById(call.GetInt32(0))
                : null;

            // The count is current tick minus first-hit tick, so a hit at tick 100 read at tick
            // 130 gives 30; without a level flow the current tick is 0.
            return call.Count > 0 && ReferenceEquals(target, LaserDesignator.HitTask)
                ? QvmValue.FromInt32((LevelFlow?.Tick ?? 0) - LaserDesignator.TickFirstHit)
                : QvmValue.Zero;
        }, 1);

        // LaserDesignatorOverlay_SetLockedOnStatus( isLockedOn ) (CLaserDesignatorOverlay::SetLockedOnStatus): the
        // flag the designator's crosshair is drawn from. Always replies 1.
        functions.Register(natives, "LaserDesignatorOverlay_SetLockedOnStatus", (Igi2ScriptCall call) =>
        {
            // The flag changes only on exactly one argument; any other count leaves it as it was,
            // and the reply is 1 either way.
            if (call.Count == 1) LaserDesignator.IsLockedOn = call.GetInt32(0) != 0;

            return QvmValue.FromInt32(1);
        }, 1);

        // Human_PopPosition( worldId, x, y, z ) (CHuman::PopPosition): places a human onto the level ground at the point.
        functions.Register(natives, "Human_PopPosition", (Igi2ScriptCall call) =>
        {
            if (call.Count == 4 && (uint)call.GetInt32(0) < 4096u
                                && _taskById(call.GetInt32(0)) is Igi2Human human)
            {
                // Script coordinates are scaled by 4096 into world units, so a script x of 1.5
                // places the human at 6144.
                var point = new Core.Numerics.Vector3d(
                    call.GetReal(1) * 4096.0, call.GetReal(2) * 4096.0, call.GetReal(3) * 4096.0);

                human.PopPositionDroppingGround(point);

                // Popping the player also returns him to his default state.
                if (ReferenceEquals(human, Player)) Player.GoToDefaultState();
            }

            return QvmValue.Zero;
        }, 4);
    }

    /// <summary>A task's world position: a human's, or the script-set Position value of any other task.</summary>
    private static Core.Numerics.Vector3d? PositionOf(object? task) => task switch
    {
        Igi2Human human => human.Position,
        Engine.Tasks.GameTask data when data.TryGetScriptValue("Position", out object? value)
                                        && value is Core.Numerics.Vector3d position => position,
        _ => null
    };

    /// <summary>The player's primary weapon for a level script, or null: the knife when the primary category is empty, none when he has none.</summary>
    public Igi2WeaponTypeTask? PrimaryWeapon()
    {
        var inventory = (Player?.Weapon as Igi2PlayerWeapons)?.Inventory;
        Igi2WeaponItem? primary = inventory?.Weapons.FirstOrDefault(w => w.IsActive
                                                                      && w.WeaponType.WeaponCategory == PrimaryCategory);

        // An active weapon in the primary category comes first; the knife is used only when none
        // is found, and the result is null when there is no inventory.
        return primary?.WeaponType ?? inventory?.FindWeapon(KnifeId)?.WeaponType;
    }

    /// <summary>The knife's asset id: the weapon the primary slot holds when a player equipped none.</summary>
    public const string KnifeId = "WEAPON_ID_KNIFE";

    /// <summary>The primary slot's weapon category.</summary>
    public const int PrimaryCategory = 3;
}
