using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.World;

/// <summary>One declared Radio: while its 'On expression' evaluates true, cycles four sound slots
/// (150 to 299 ticks apart) at its world position.</summary>
public sealed class RadioRuntime
{
    public const int SoundSlots = 4;
    public const int SoundGapTicks = 150;

    private readonly Func<bool>? _onCondition;
    private readonly Func<bool> _isExploded;
    private readonly FentaTec.Core.Numerics.IgiRandom _random;
    private readonly string[] _sounds;
    private readonly string _shutdownSound;
    private object? _voice;
    private (bool On, bool? MirroredOn, int Countdown) _start = (false, null, 0);

    internal RadioRuntime(DeclaredTask task, Vector3d positionUnits, Func<bool>? onCondition,
        Func<bool> isExploded, FentaTec.Core.Numerics.IgiRandom random, string[] sounds, string shutdownSound)
    {
        Task = task;
        PositionUnits = positionUnits;
        _onCondition = onCondition;
        _isExploded = isExploded;
        _random = random;
        _sounds = sounds;
        _shutdownSound = shutdownSound;
    }

    /// <summary>
    /// Captures the on state, mirrored override and countdown so a level restart restores them
    /// together.
    /// </summary>
    internal void MarkLevelStart() => _start = (IsOn, MirroredOn, Countdown);

    internal void ResetToLevelStart()
    {
        (bool isOn, bool? mirroredOn, int countdown) = _start;
        IsOn = isOn;
        MirroredOn = mirroredOn;
        Countdown = countdown;
    }

    public DeclaredTask Task { get; }

    public Vector3d PositionUnits { get; }

    public bool IsOn { get; set; }

    /// <summary>Force-radio emissions are mirrored from RADIOEMISSION: the server's state turns
    /// them on and off.</summary>
    internal bool? MirroredOn { get; set; }

    /// <summary>Ticks until the next sound start while sounds are playing.</summary>
    public int Countdown { get; private set; }

    public void Tick(IRadioSoundPlayer? sounds)
    {
        // Retail Radio.update: an emitter drops out, shutdown sound included, the tick it explodes.
        bool wasOn = IsOn;
        // A mirrored state overrides both the exploded check and the On expression.
        if (MirroredOn is { } mirrored)
        {
            IsOn = mirrored;
        }
        else if (_isExploded())
        {
            IsOn = false;
        }
        else if (_onCondition is not null)
        {
            // With no On expression and no mirror, IsOn keeps its last value, false unless set
            // from outside.
            IsOn = _onCondition();
        }

        if (IsOn)
        {
            if (_voice is { } current)
            {
                // With no player, the voice counts as finished, so the countdown proceeds.
                if (sounds?.IsPlaying(current) ?? false)
                {
                    return;
                }

                _voice = null;
            }
            // The gap counts from the sound's end, not its start, because the countdown only runs
            // once the voice has stopped.
            if (Countdown > 0)
            {
                Countdown--;
                return;
            }

            // Retail Radio.FSound_StartReadOnlySound: random slot and gap on every start, the gap
            // 150 ticks plus up to 149 more.
            string sound = _sounds[(int)_random.NextBounded(SoundSlots)];
            // NextBounded(150) plus 150 gives a gap of 150 to 299 ticks, used in full before the
            // next start.
            Countdown = (int)_random.NextBounded(SoundGapTicks) + SoundGapTicks;
            _voice = sounds?.Play(sound, PositionUnits);
        }
        else
        {
            if (_voice is { } playing)
            {
                if (sounds?.IsPlaying(playing) ?? false)
                {
                    // Silence is reached only when sounds is non-null, since IsPlaying returned
                    // true.
                    sounds.Silence(playing);
                }

                _voice = null;
            }
            // The shutdown sound plays only on an on-to-off transition.
            if (wasOn)
            {
                sounds?.Play(_shutdownSound, PositionUnits);
            }
        }
    }

    /// <summary>Builds a declared Radio's runtime from its On expression/sound fields.</summary>
    internal static RadioRuntime Create(DeclaredTask task, LevelExpressionRuntime expressions,
        ScriptVarRegistry variables, FentaTec.Core.Numerics.IgiRandom random)
    {
        string onExpression = task.TextOrEmpty("On expression");
        string[] slots = new string[SoundSlots];
        for (int index = 0; index < SoundSlots; index++)
        {
            slots[index] = task.TextOrEmpty("Radio sound " + index);
        }
        // The emitter's exploded state is read from its 'isExploded' level variable.
        string explodedSymbol = task.Name + ".isExploded";
        // A missing or non-vector Position puts the emitter at the origin.
        Vector3d positionUnits = task.TryGetValue("Position", out object? position) && position is Vector3d place
            ? place
            : default;
        return new(
            task,
            positionUnits,
            string.IsNullOrWhiteSpace(onExpression) ? null : () => expressions.EvaluateCondition(onExpression, false, task),
            () => variables.TryRead(explodedSymbol, out var exploded) && exploded.ToInt32() != 0,
            random,
            slots,
            task.TextOrEmpty("Shutdown sound"));
    }
}
