/*
 * Tracks whether a generator is powered and turns changes in that state into sound events. Tick
 * samples the explosion state and runs one power step. Settle repeats the step only when an
 * explosion appears after that sample. Each step first updates IsOn from the explosion, the
 * condition and the backup countdown, then compares the result with the previous IsOn and _running
 * to send loop-start, loop-stop and shutdown sounds.
 */
namespace GarnoVik.Game.World;

using System;
using GarnoVik.Engine.Tasks;
using GarnoVik.Core.Numerics;

/// <summary>
/// A generator's power process (<c>onCondition</c>/<c>isExploded</c>): live power, the
/// backup timer decrementing one per 30 Hz frame, and the run/idle loop-sound edges. One implementation behind the
/// generator tasks, so the timer contract holds wherever the map declares a backup timer.
/// </summary>
internal sealed class GeneratorPowerState
{
    public GameTask Task { get; }

    public Func<bool> IsInWorld { get; }

    public bool IsOn { get; set; }

    /// <summary>
    /// -1 means unarmed; once armed it counts frames down and stays at 0 after reaching it.
    /// </summary>
    public int BackupTimer { get; set; } = -1;

    private readonly DeclaredTask _task;
    private readonly string _runSound;
    private readonly string _shutdownSound;
    private readonly Action<InteractionSoundEvent> _sounds;
    private readonly Func<bool?> _onCondition;
    private readonly Func<bool> _isExploded;
    private readonly bool _useBackupTimer;
    private readonly float _backupSeconds;
    /// <summary>
    /// Explosion sample from the latest Tick, so Settle reacts only to an explosion that appeared
    /// after it.
    /// </summary>
    private bool _explodedWhenTicked;
    private bool _running;

    public GeneratorPowerState(DeclaredTask task, string runSound, string shutdownSound, Action<InteractionSoundEvent> sounds,
        Func<bool?> onCondition, Func<bool> isExploded, bool useBackupTimer, float backupSeconds, Func<bool> isInWorld)
    {
        _task = task; _runSound = runSound; _shutdownSound = shutdownSound; _sounds = sounds;
        _onCondition = onCondition; _isExploded = isExploded;
        _useBackupTimer = useBackupTimer; _backupSeconds = backupSeconds;
        Task = task;
        IsInWorld = isInWorld;
    }

    /// <summary>The instant script authority boots a mission, before the first tick.</summary>
    public void Initialize()
    {
        var on = _onCondition?.Invoke();
        // A missing condition or a null result keeps the current IsOn.
        IsOn = on ?? IsOn;
    }

    public void Tick()
    {
        _explodedWhenTicked = _isExploded();
        Run(_explodedWhenTicked);
    }

    public void Settle()
    {
        if (!_explodedWhenTicked && _isExploded())
        {
            _explodedWhenTicked = true;
            Run(exploded: true);
        }
    }

    private void Run(bool exploded)
    {
        // Taken before Power changes IsOn, so the shutdown sound can detect an on-to-off change
        // within this step.
        var wasOn = IsOn;
        Power(exploded);

        // Sounds are placed at the task's Position value, or at the default vector when it is
        // absent or not a Vector3d.
        var point = _task.TryGetValue("Position", out var raw) && raw is Vector3d position ? position : default;
        if (IsOn)
        {
            // _running makes the loop start fire once per on period; an empty run sound never
            // starts the loop.
            if (!_running && _runSound.Length > 0)
            {
                _running = true;
                _sounds(new InteractionSoundEvent(_task, InteractionSound.LoopStarted, _runSound, point, Matrix3f.Identity, default));
            }
        }
        else
        {
            if (_running)
            {
                _running = false;
                _sounds(new InteractionSoundEvent(_task, InteractionSound.LoopStopped, string.Empty, point, Matrix3f.Identity, default));
            }
            // The shutdown sound only plays after a genuine power-on.
            if (wasOn && _shutdownSound.Length > 0)
            {
                _sounds(new InteractionSoundEvent(_task, InteractionSound.Played, _shutdownSound, point, Matrix3f.Identity, default));
            }
        }
    }

    private void Power(bool exploded)
    {
        // Explosion forces power off before the backup timer runs, so a countdown can still turn
        // it back on.
        if (exploded)
        {
            IsOn = false;
        }
        else if (_onCondition?.Invoke() is { } cond)
        {
            IsOn = cond;
        }

        if (!_useBackupTimer)
        {
            return;
        }

        if (!IsOn && BackupTimer == -1)
        {
            // Arms the countdown in 30 Hz frames: 2.5 seconds gives 75.
            BackupTimer = (int)(_backupSeconds * 30d);
        }

        // Once armed, the countdown decrements every step whether power is on or not; at 0 it
        // forces power on every step.
        if (BackupTimer <= 0)
        {
            IsOn = true;
        }
        else
        {
            BackupTimer--;
        }
    }
}
