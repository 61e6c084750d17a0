namespace FentaTec.Game.World;

using global::System.Collections.Concurrent;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Level;
using FentaTec.Game.Objects;
using FentaTec.Game.Physics;
using FentaTec.Game.Saves;
using System;

/// <summary>
/// Runtime state and behaviour shared by the <c>FuseBox</c> and <c>GeneratorPower</c> DeclaredTasks. Both
/// tasks compute power the same way; they differ only in the sounds they play. This helper holds the power
/// state, settles it each frame and dispatches the run, loop and shutdown sound events.
/// </summary>
internal sealed class GeneratorPowerState : IExchangedState, ISavedState
{
    private readonly DeclaredTask _task;
    private readonly string _runSound;
    private readonly string _shutdownSound;
    private readonly Action<InteractionSoundEvent> _sounds;
    private readonly Func<bool?> _onCondition;
    private readonly Func<bool> _isExploded;
    private readonly bool _useBackupTimer;
    private readonly float _backupSeconds;
    private readonly GeneratorPower _power;

    /// <summary>Marks whether explosion was already in progress on the previous tick.</summary>
    private bool _explodedWhenTicked;

    /// <summary>Creates power state for one FuseBox or GeneratorPower task.</summary>
    public GeneratorPowerState(DeclaredTask task,
        string runSound, string shutdownSound,
        Action<InteractionSoundEvent> sounds, Func<bool?> onCondition,
        Func<bool> isExploded, bool useBackupTimer, float backupSeconds, Func<bool> isInWorld)
    {
        _task = task;
        _runSound = runSound;
        _shutdownSound = shutdownSound;
        _sounds = sounds;
        _onCondition = onCondition;
        _isExploded = isExploded;
        _useBackupTimer = useBackupTimer;
        _backupSeconds = backupSeconds;
        Task = _task;
        IsInWorld = isInWorld;
        _power = new GeneratorPower();
    }

    /// <inheritdoc/>
    public GameTask Task { get; }

    /// <inheritdoc/>
    public Func<bool> IsInWorld { get; }

    /// <summary>True while the device contributes power to the world.</summary>
    public bool IsOn
    {
        get => _power.IsOn;
        set => _power.IsOn = value;
    }

    /// <summary>The device's backup timer.</summary>
    public int BackupTimer
    {
        get => _power.BackupTimer;
        set => _power.BackupTimer = value;
    }

    /// <summary>When non-null the power state is taken from this value instead of being computed locally.</summary>
    public bool? MirroredOn { get; set; }

    /// <summary>Computes the declared power state when the level is set up.</summary>
    public void Initialize()
    {
        bool? on = _onCondition?.Invoke();
        IsOn = on ?? IsOn;
    }

    /// <summary>Mark the current state as the level-start baseline.</summary>
    public void MarkLevelStart()
    {
        // The baseline holds the explosion latch and the run-sound latch as well as the power
        // leaves, so a reset can't replay a run one-shot or skip a shutdown.
        _start = (_explodedWhenTicked, IsOn, BackupTimer, MirroredOn, _running);
    }

    /// <summary>Restore the leaves to <see cref="MarkLevelStart"/>.</summary>
    public void ResetToLevelStart()
    {
        var start = _start;
        _explodedWhenTicked = start.ExplodedWhenTicked;
        IsOn = start.IsOn;
        BackupTimer = start.BackupTimer;
        MirroredOn = start.MirroredOn;
        _running = start.Running;
    }

    /// <inheritdoc/>
    void IExchangedState.Exchange(StateExchange exchange)
    {
        // The exchange borrows _start as scratch space: it snapshots live values into it, lets the
        // exchange read or write each field, and then puts the real baseline back.
        var start = _start;
        MarkLevelStart();
        // The field order here is the save layout; reading and writing must keep the same order
        // and types.
        _start = (exchange.Bool(_start.ExplodedWhenTicked), exchange.Bool(_start.IsOn),
            exchange.Int(_start.BackupTimer), exchange.Bool(_start.MirroredOn),
            exchange.Bool(_start.Running));
        // Only a load copies the exchanged values into the live state; a write leaves the device
        // untouched.
        if (exchange.IsReading)
            ResetToLevelStart();
        _start = start;
    }

    /// <summary>Settles the device power and sounds for the current frame inputs.</summary>
    public void Tick()
    {
        // The explosion result is latched before Run so that Settle can tell a destruction seen
        // now from one that arrives later in the frame.
        _explodedWhenTicked = _isExploded();
        Run(_explodedWhenTicked);
    }

    /// <summary>Applies destruction that became true after this task's normal tick position.</summary>
    public void Settle()
    {
        // This runs at most once per destruction: it skips when Tick already saw the explosion or
        // when nothing has exploded yet.
        if (_explodedWhenTicked || !_isExploded())
            return;
        _explodedWhenTicked = true;
        Run(exploded: true);
    }

    /// <summary>True while the run one-shot is latched for the current on-period.</summary>
    private bool _running
    {
        get => _power.IsRunSoundHeld;
        set => _power.IsRunSoundHeld = value;
    }

    /// <summary>The level-start task and device-state baseline.</summary>
    private (bool ExplodedWhenTicked, bool IsOn, int BackupTimer, bool? MirroredOn, bool Running) _start;

    /// <summary>Settles the per-frame power cells and dispatches the run / shutdown sound entry.</summary>
    private void Run(bool exploded)
    {
        // The on state is captured before Power changes it, so SettleSounds can compare the
        // previous state with the new one.
        bool active = IsOn;
        Power(exploded);
        // An empty run sound tells SettleSounds there is no run one-shot to play.
        var sounds = _power.SettleSounds(active, _runSound.Length > 0);
        if (sounds == GeneratorSounds.None)
            return;

        // A task with no Vector3d Position plays its sounds at the default origin.
        Vector3d origin = _task.TryGetValue("Position", out object? position) && position is Vector3d value ? value : default;
        if (sounds.HasFlag(GeneratorSounds.StartRun))
            _sounds(new InteractionSoundEvent(_task, InteractionSound.LoopStarted, _runSound, origin, Matrix3f.Identity, default));
        if (sounds.HasFlag(GeneratorSounds.StopRun))
            _sounds(new InteractionSoundEvent(_task, InteractionSound.LoopStopped, string.Empty, origin, Matrix3f.Identity, default));
        // The loop event always carries an empty name, and the shutdown event is dropped when no
        // shutdown sound is set.
        if (sounds.HasFlag(GeneratorSounds.Shutdown) && _shutdownSound.Length > 0)
            _sounds(new InteractionSoundEvent(_task, InteractionSound.Played, _shutdownSound, origin, Matrix3f.Identity, default));
    }

    /// <summary>Updates the power state from the mirror or the local computation.</summary>
    private void Power(bool exploded)
    {
        // A mirrored value overrides the local step entirely, including the explosion and backup
        // timer, and leaves BackupTimer unchanged.
        if (MirroredOn is bool mirrored)
        {
            IsOn = mirrored;
            return;
        }

        _power.Step(exploded, _onCondition?.Invoke(), _useBackupTimer, _backupSeconds);
    }
}
