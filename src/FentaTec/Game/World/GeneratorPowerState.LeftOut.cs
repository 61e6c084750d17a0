using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

/// <summary>
/// Power state for a <c>_generator_base</c> (and any subclass that sets it up).
/// <para>
/// Each update: a mirrored power state wins outright; otherwise an exploded
/// generator is off and a set <c>OnCondition</c> decides. With the backup timer
/// in use, losing power arms it (<c>backupSeconds * 30</c> frames), and power
/// comes back once it has run out.
/// </para>
/// </summary>
internal sealed class GeneratorPowerState
{
    private readonly DeclaredTask _task;
    private readonly string _runSound;
    private readonly string _shutdownSound;
    private readonly Action<InteractionSoundEvent> _sounds;
    private readonly Func<bool?> _onCondition;
    private readonly Func<bool> _isExploded;
    private readonly bool _useBackupTimer;
    private readonly float _backupSeconds;
    /// <summary>
    /// Records whether the last Tick saw the generator exploded, so Settle catches up at most once
    /// per frame on an explosion that scripting caused after Tick ran.
    /// </summary>
    private bool _explodedWhenTicked;
    /// <summary>
    /// Snapshot from MarkLevelStart, in order: exploded flag, power, backup timer, mirrored state,
    /// hum playing. ResetToLevelStart unpacks it in this same order.
    /// </summary>
    private (bool, bool, int, bool?, bool) _start;

    // Set while the generator's hum is playing, so the loop starts once and stops once
    // rather than restarting every frame (SetRunLoop(path) starts it, StopLoop ends it).
    private bool _running;

    public GeneratorPowerState(DeclaredTask task, string runSound, string shutdownSound,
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
        // -1 means the backup timer is not armed. Power only arms it from this value, so a timer
        // that has reached 0 is never re-armed.
        BackupTimer = -1;
    }

    public GameTask Task { get; }
    public Func<bool> IsInWorld { get; }

    public bool IsOn { get; set; }
    public int BackupTimer { get; set; }

    /// <summary>
    /// Set by the network client: <c>m_isOn</c> is spawn-synced (TGenerator level
    /// entry, byte [46] — the host's live power), so a generator launched after a
    /// blackout is off even though this world's <c>OnCondition</c> asks otherwise.
    /// Null on the host, which decides power itself.
    /// </summary>
    public bool? MirroredOn { get; set; }

    public void Initialize()
    {
        // genBase_ai::Init. Evaluate the OnCondition first; if it returns a value, use
        // it, otherwise keep whatever IsOn was authored with.
        bool? initial = _onCondition?.Invoke();
        // A null OnCondition, or one that returns null, leaves the authored power as it is.
        IsOn = initial ?? IsOn;
    }

    public void MarkLevelStart() =>
        _start = ( _explodedWhenTicked, IsOn, BackupTimer, MirroredOn, _running );

    public void ResetToLevelStart()
    {
        // Everything the checkpoint held comes back: the exploded flag, the power,
        // the backup timer, the mirrored state and whether the hum was playing.
        ( _explodedWhenTicked, var isOn, int backupTimer, bool? mirrored, _running ) = _start;
        IsOn = isOn;
        BackupTimer = backupTimer;
        MirroredOn = mirrored;
    }
    public void Tick()
    {
        // The walker ticks after scripting, so this frame's IsExploded reaction
        // happens afterwards; remember which frame this Update ran on.
        _explodedWhenTicked = _isExploded();
        Run( _explodedWhenTicked );
    }

    public void Settle()
    {
        // Called after scripting at frame end: apply only the explosion catch-up.
        if( !_explodedWhenTicked && _isExploded() )
        {
            _explodedWhenTicked = true;
            Run( true );
        }
    }

    private void Run(bool exploded)
    {
        // Read before Power changes IsOn. The shutdown cut plays only on an on-to-off change, not
        // on every frame while the generator is off.
        bool wasOn = IsOn;
        Power( exploded );

        // A task with no Vector3d Position plays its sounds at the default vector.
        Vector3d position = _task.TryGetValue( "Position", out object? value ) && value is Vector3d p
            ? p : default;
        if( IsOn )
        {
            // genBase::SetRunLoop(path): one looped, 3D channel the entity keeps
            // for as long as the generator is running.
            if( !_running && _runSound.Length > 0 )
            {
                _running = true;
                _sounds( new InteractionSoundEvent(
                    _task, InteractionSound.LoopStarted, _runSound, position, Matrix3f.Identity, default ) );
            }
            return;
        }

        // Stops the hum before the shutdown cut is queued, so the loop ends before the one-shot
        // plays.
        if( _running )
        {
            _running = false;
            _sounds( new InteractionSoundEvent( _task, InteractionSound.LoopStopped, string.Empty, position,
                Matrix3f.Identity, default ) );
        }

        // genBase::Shutdown: "drc_generator_g_shutdown.wav" — a one-shot cut when
        // the power actually drops (TGenerator::IsOn-driven, or blown up).
        if( wasOn && _shutdownSound.Length > 0 )
        {
            _sounds( new InteractionSoundEvent(
                _task, InteractionSound.Played, _shutdownSound, position, Matrix3f.Identity, default ) );
        }
    }

    private void Power(bool exploded)
    {
        // The mirrored state overrides the exploded flag, the OnCondition and the
        // backup timer alike.
        if( MirroredOn is bool mirrored )
        {
            IsOn = mirrored;
            return;
        }
        if( exploded )
        {
            IsOn = false;
        }
        else
        {
            bool? level = _onCondition?.Invoke();
            // A null result keeps the last power, so a condition that returns null does not switch
            // power on or off.
            if( level.HasValue )
            {
                IsOn = level.Value;
            }
        }

        if( !_useBackupTimer )
        {
            return;
        }
        if( !IsOn && BackupTimer == -1 )
        {
            // At 30 frames per second, for example 2.5 seconds arms 75 frames. The cast truncates,
            // and a non-positive value gives 0, which restores power on this same call.
            BackupTimer = (int)( _backupSeconds * 30d );
        }

        // Arming and this check share one call. A timer armed at 75 restores power after 75
        // decrements, on the 76th call after power was lost. The timer then stays at 0 and is
        // never reset to -1, so a later power loss brings power back at once.
        if( BackupTimer <= 0 )
        {
            IsOn = true; // the backup has run out — the catch-all fallback.
        }
        else
        {
            BackupTimer--;
        }
    }
}
