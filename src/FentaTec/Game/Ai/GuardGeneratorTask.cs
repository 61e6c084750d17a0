using FentaTec.Engine.Tasks;
using FentaTec.Game.Level;
using FentaTec.Game.Saves;

namespace FentaTec.Game.Ai;

/// <summary>
/// The guard generator: while its trigger is on, it spawns its guard,
/// and respawns it once the guard is dead, until the spawn count
/// reaches <see cref="MaxSpawns"/>.
/// </summary>
public partial class GuardGeneratorTask : ContainerTask, ILevelTicked, IExchangedState
{
    public const string TypeName = "GuardGenerator";

    /// <summary>The level run that drives this task.</summary>
    public ITaskRun<GuardGeneratorTask>? Runner { get; set; }
    public void Run(FentaTec.Game.Level.LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        // With no runner set, the level runs the task through its fallback path.
        if (Runner is { } runner)
            runner.Run(this, level);
        else
            level.RunWithoutHandler(this);
    }

    /// <summary>The "Generate guards" script parameter.</summary>
    [ScriptParam(ScriptParamType.VarString, "Generate guards")]
    public string GenerateGuards { get; set; } = string.Empty;

    /// <summary>The generator's spawn ceiling.</summary>
    [ScriptParam(ScriptParamType.Int32, "Max spawns")]
    public int MaxSpawns { get; set; }

    /// <summary>Latched while the trigger is up.</summary>
    public bool IsOn { get; private set; }

    /// <summary>Set once the first spawn has happened.</summary>
    public bool IsSpawned { get; private set; }

    /// <summary>How many spawns the generator has counted.</summary>
    public int SpawnCount { get; private set; }

    /// <summary>Saves and loads the three state members.</summary>
    void IExchangedState.Exchange(StateExchange exchange)
    {
        // Reads and writes must keep this order, or a load puts values into the wrong members.
        IsOn = exchange.Bool(IsOn);
        IsSpawned = exchange.Bool(IsSpawned);
        SpawnCount = exchange.Int(SpawnCount);
    }

    /// <summary>The guard this generator spawns and drives.</summary>
    public IGuardLives? DrivenLives { get; set; }

    /// <summary>
    /// One tick: the trigger's current state and whether the spawned
    /// guard is dead. Spawns first, then respawns a dead guard, each
    /// counting towards <see cref="MaxSpawns"/>.
    /// </summary>
    public GuardSpawnDecision Advance(bool isOn, bool childIsDead)
    {
        // The trigger state is latched before any early return, so isOn stays current even after
        // the ceiling is reached.
        IsOn = isOn;
        // A MaxSpawns of zero or less never spawns. Once SpawnCount reaches the ceiling, a dead
        // guard is not replaced.
        if (!isOn || MaxSpawns <= SpawnCount)
            return GuardSpawnDecision.None;
        if (!IsSpawned)
        {
            IsSpawned = true;
            SpawnCount++;
            return GuardSpawnDecision.FirstSpawn;
        }
        // After the first spawn, only a dead guard leads to another spawn. A living one yields
        // None.
        if (!childIsDead)
            return GuardSpawnDecision.None;
        SpawnCount++;
        return GuardSpawnDecision.Respawn;
    }

    /// <summary>
    /// Exports isOn, isSpawned and nSpawns to scripts.
    /// </summary>
    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        variables.BindBool(this, "isOn", () => IsOn, value => IsOn = value);
        variables.BindBool(this, "isSpawned", () => IsSpawned, value => IsSpawned = value);
        // Scripts can write these members too. A script-set nSpawns moves the spawn ceiling check
        // directly.
        variables.BindInt(this, "nSpawns", () => SpawnCount, value => SpawnCount = value, 4);
    }
}
