/*
 * Runs a generator each frame on top of the explode-object task. The base task steps first. Then
 * the "on" expression, if there is one, is evaluated, and the result goes into a GeneratorPower
 * together with the exploded flag and the backup-timer settings. The power state from before that
 * step is compared with the new state to decide which run or shutdown sounds to start or stop. The
 * same five script parameter names are kept in step across the attributes, the positional
 * parameter list, the reader order and the name-based get and set.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Objects;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.Igi2.Interaction;

/// <summary>
/// The generator task. "Explode", "Update" and the rest come from the explode
/// object task. This task adds the "on" expression, the backup timer and the
/// running and shutdown sounds.
/// </summary>
public sealed class Igi2GeneratorTask : Igi2ExplodeObjectTask
{
    public const string TypeName = "Generator";

    /// <summary>
    /// Holds the on flag, the backup countdown and whether a run sound is held; Run, the exported
    /// variables and the IsOn and BackupTimer properties all read or write it.
    /// </summary>
    private readonly GeneratorPower _power = new();

    [ScriptParam(ScriptParamType.VarString, "Run sound")]
    public string RunSound { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.VarString, "Shutdown sound")]
    public string ShutdownSound { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.LevelExpression, "On expression")]
    public string OnScript { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.Bool8, "Use backup timer")]
    public bool UseBackupTimer { get; set; } = true;

    [ScriptParam(ScriptParamType.Real32, "Seconds until power backup")]
    public float BackupSeconds { get; set; } = 10f;

    [LevelService]
    public Audio.Igi2Sounds? Sounds { get; set; }

    /// <summary>
    /// Compiled on the first Run and kept, so a later change to OnScript is not recompiled here.
    /// </summary>
    private LevelExpression? _on;
    /// <summary>
    /// The run sound currently playing, or null when none is held.
    /// </summary>
    private Audio.Igi2Sound? _run;

    /// <summary>Whether the generator is on.</summary>
    public bool IsOn => _power.IsOn;

    /// <summary>The backup timer's countdown.</summary>
    public int BackupTimer => _power.BackupTimer;

    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);

        // Read BEFORE the step: the sounds compare it with the new state, so a
        // generator that was on when the frame started and goes off THIS frame
        // plays its shutdown sound.
        var before = _power.IsOn;

        base.Run(level);

        _on ??= Flow.Igi2LevelExpressions.Create(OnScript, Name, level.Natives);
        // An empty expression passes null to the step. Otherwise only the low byte of the
        // truncated result counts, so 1.9 truncates to 1 and reads as on, while 256 has a zero low
        // byte and reads as off.
        bool? on = _on.IsEmpty
            ? null
            : (byte)LevelExpression.Truncate(level.Evaluate(_on)) != 0;
        // The exploded flag comes from the base task's Explosive, which base.Run has already
        // updated this frame.
        _power.Step(Explosive.IsExploded, on, UseBackupTimer, BackupSeconds);

        // The second argument tells the power whether a run sound name is set at all.
        var sounds = _power.SettleSounds(before, RunSound.Length > 0);
        if (sounds.HasFlag(GeneratorSounds.StartRun))
        {
            _run = Sounds?.New(RunSound, Position, follow: null, looping: null);
            // Stays false when the Sounds service is missing or New returns null, so the power
            // knows no sound is playing.
            _power.IsRunSoundHeld = _run != null;
        }
        if (sounds.HasFlag(GeneratorSounds.StopRun))
        {
            // Dropping the reference lets a later StartRun create a fresh sound.
            _run?.Delete();
            _run = null;
        }
        // The shutdown sound is not kept, so nothing stops or deletes it later.
        if (sounds.HasFlag(GeneratorSounds.Shutdown))
            Sounds?.New(ShutdownSound, Position, follow: null, looping: null);
    }

    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        base.OnExportVars(variables);

        // The setter keeps only the low byte, so writing 256 turns the generator off.
        variables.BindInt(this, "isOn", () => _power.IsOn ? 1 : 0, v => _power.IsOn = (byte)v != 0, 1);
        variables.BindInt(this, "nBackupTimer", () => _power.BackupTimer,
            v => _power.BackupTimer = v, 4);
    }

    protected override void BindLevelServices(Engine.Titles.IServiceCatalog services)
    {
        ArgumentNullException.ThrowIfNull(services);
        base.BindLevelServices(services);
        if (services.TryGet<Audio.Igi2Sounds>(out var sounds))
            Sounds = sounds;
    }

    /// <summary>
    /// The reader consumes values by position, so this order must match the reads in
    /// BindScriptParameters.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Run sound", ScriptParamType.VarString),
        new("Shutdown sound", ScriptParamType.VarString),
        new("On expression", ScriptParamType.LevelExpression),
        new("Use backup timer", ScriptParamType.Bool8),
        new("Seconds until power backup", ScriptParamType.Real32)];

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // The read order follows GeneratedScriptParameters; moving one read without the other
        // shifts every later value into the wrong property.
        RunSound = reader.ReadString();
        ShutdownSound = reader.ReadString();
        OnScript = reader.ReadString();
        UseBackupTimer = reader.ReadBool8();
        BackupSeconds = reader.ReadReal32();
    }

    public override bool TryGetScriptValue(string name, out object value)
    {
        switch (name)
        {
            case "Run sound": value = RunSound; return true;
            case "Shutdown sound": value = ShutdownSound; return true;
            case "On expression": value = OnScript; return true;
            case "Use backup timer": value = UseBackupTimer; return true;
            case "Seconds until power backup": value = BackupSeconds; return true;
        }
        // Names not matched here fall through to the explode-object task's own parameters.
        return base.TryGetScriptValue(name, out value);
    }

    public override bool TrySetScriptValue(string name, object value)
    {
        switch (name)
        {
            case "Run sound":
                // A value of the wrong type returns false and leaves the property unchanged; for
                // example, a double given for BackupSeconds fails because only a float matches.
                if (value is not string runSound) return false;
                RunSound = runSound; return true;
            case "Shutdown sound":
                if (value is not string shutdownSound) return false;
                ShutdownSound = shutdownSound; return true;
            case "On expression":
                if (value is not string onScript) return false;
                OnScript = onScript; return true;
            case "Use backup timer":
                if (value is not bool useBackupTimer) return false;
                UseBackupTimer = useBackupTimer; return true;
            case "Seconds until power backup":
                if (value is not float backupSeconds) return false;
                BackupSeconds = backupSeconds; return true;
        }
        return base.TrySetScriptValue(name, value);
    }
}
