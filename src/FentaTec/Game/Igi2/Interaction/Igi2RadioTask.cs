/*
 * Drives a radio prop that plays shortwave chatter and, when it goes down, a shutdown click. Each
 * Run turns explosion state and the optional On expression into a switch request, hands it to
 * RadioChatter.Step, and carries out the returned emit flags on the held clip in a fixed order:
 * delete, forget, start a new clip, then the shutdown click. The six script parameters are read
 * positionally and exposed to scripts by their display names. The chatter on/off state is also
 * published as the level variable isOn.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Titles;
using FentaTec.Game.Igi2.Audio;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Objects;
using FentaTec.Scripting.Expressions;
using System.Runtime.CompilerServices;

namespace FentaTec.Game.Igi2.Interaction;

/// <summary>IGI-2 radio task, the shortwave chatter emitter.</summary>
public sealed class Igi2RadioTask : Igi2ExplodeObjectTask
{
    /// <summary>The registered level-file task type name.</summary>
    public const string TypeName = "Radio";

    /// <summary>
    /// Entry order must match the read order in BindScriptParameters and the names used in
    /// TryGetScriptValue and TrySetScriptValue, so a change to one needs the same change in all
    /// three.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Radio sound 0", ScriptParamType.VarString),
        new("Radio sound 1", ScriptParamType.VarString),
        new("Radio sound 2", ScriptParamType.VarString),
        new("Radio sound 3", ScriptParamType.VarString),
        new("Shutdown sound", ScriptParamType.VarString),
        new("On expression", ScriptParamType.LevelExpression),
    ];

    /// <summary>
    /// Owns the on/off state, which IsOn and the exported isOn variable both read and write.
    /// </summary>
    private readonly RadioChatter _chatter = new();
    /// <summary>
    /// Compiled on the first Run and then cached, so changes to OnScript after that point are not
    /// picked up.
    /// </summary>
    private LevelExpression? _on;
    /// <summary>
    /// The clip currently held, or null when none is held or when Sounds was unavailable when the
    /// clip was created.
    /// </summary>
    private Igi2Sound? _voice;

    /// <summary>The four shortwave file names the held clip cycles.</summary>
    [ScriptParam(ScriptParamType.VarString, "Radio sound 0")]
    public string Sound0 { get; set; } = string.Empty;

    /// <inheritdoc cref="Sound0" />
    [ScriptParam(ScriptParamType.VarString, "Radio sound 1")]
    public string Sound1 { get; set; } = string.Empty;

    /// <inheritdoc cref="Sound0" />
    [ScriptParam(ScriptParamType.VarString, "Radio sound 2")]
    public string Sound2 { get; set; } = string.Empty;

    /// <inheritdoc cref="Sound0" />
    [ScriptParam(ScriptParamType.VarString, "Radio sound 3")]
    public string Sound3 { get; set; } = string.Empty;

    /// <summary>The shutdown click played whole at the instant the radio goes down.</summary>
    [ScriptParam(ScriptParamType.VarString, "Shutdown sound")]
    public string ShutdownSound { get; set; } = string.Empty;

    /// <summary>The script expression that switches the radio on.</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "On expression")]
    public string OnScript { get; set; } = string.Empty;

    /// <summary>The clip picker, seeded deterministically by default.</summary>
    public IgiRandom Random { get; set; } = new(1);

    /// <summary>The level's sound service (set through <see cref="ITaskService" /> injection).</summary>
    [LevelService]
    public Igi2Sounds? Sounds { get; set; }

    /// <summary>Whether the held clip is playing.</summary>
    public bool IsOn => _chatter.IsOn;

    /// <inheritdoc />
    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        base.Run(level);
        _on ??= Igi2LevelExpressions.Create(OnScript, Name, level.Natives);
        var exploded = Explosive.IsExploded;
        // Null when the radio has exploded or the expression is empty. Otherwise the low byte of
        // the truncated value decides, so a truncated value of 256 reads as off and 1 reads as on.
        var inUse = !exploded && !_on.IsEmpty
            ? (byte)LevelExpression.Truncate(level.Evaluate(_on)) != 0
            : (bool?)null;
        var swap = RadioChatter.Switched(_chatter.IsOn, exploded, inUse);
        var hasVoice = _voice is not null;
        // IsAlive is read only when a clip is held, which keeps the dereference behind the
        // hasVoice check.
        var emit = _chatter.Step(swap, hasVoice, hasVoice && _voice!.IsAlive, Random);
        if (emit.Silence)
        {
            // Assumes a clip is held; the null-forgiving access throws if Silence comes with
            // _voice null.
            _voice!.Delete();
        }

        // Clears the reference without deleting the clip. Running this after Silence and before
        // Play means an old clip is deleted first and a new one is assigned afterwards.
        if (emit.Drop)
        {
            _voice = null;
        }

        if (emit.Play is { } track)
        {
            // Tracks 0 to 2 pick the matching sound, and every other value falls back to Sound3.
            // With no sound service, the result is null and no clip is held.
            _voice = Sounds?.New(
                track switch
                {
                    0 => Sound0,
                    1 => Sound1,
                    2 => Sound2,
                    _ => Sound3,
                },
                Position);
        }

        if (emit.Shutdown)
        {
            // The shutdown clip is not stored, so this task never deletes it and it plays through
            // to the end.
            Sounds?.New(ShutdownSound, Position);
        }
    }

    /// <inheritdoc />
    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        base.OnExportVars(variables);
        // A script write sets the state from the value's low byte, so 256 switches the radio off
        // and 1 switches it on.
        variables.BindInt(this, "isOn", () => _chatter.IsOn ? 1 : 0, value => _chatter.IsOn = (byte)value != 0, 1);
    }

    /// <inheritdoc />
    protected override void BindLevelServices(IServiceCatalog services)
    {
        ArgumentNullException.ThrowIfNull(services);
        base.BindLevelServices(services);
        // If the catalog has no sound service, any previously injected Sounds is left in place.
        if (services.TryGet<Igi2Sounds>(out var sounds))
        {
            Sounds = sounds;
        }
    }

    /// <inheritdoc />
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <inheritdoc />
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        // Values are positional: the six reads must follow the order of GeneratedScriptParameters.
        ArgumentNullException.ThrowIfNull(reader);
        Sound0 = reader.ReadString();
        Sound1 = reader.ReadString();
        Sound2 = reader.ReadString();
        Sound3 = reader.ReadString();
        ShutdownSound = reader.ReadString();
        OnScript = reader.ReadString();
    }

    /// <inheritdoc />
    public override bool TryGetScriptValue(string name, out object? value)
    {
        // Keys are the script display names; any other name is passed to the base task.
        switch (name)
        {
            case "Radio sound 0":
                value = Sound0;
                return true;
            case "Radio sound 1":
                value = Sound1;
                return true;
            case "Radio sound 2":
                value = Sound2;
                return true;
            case "Radio sound 3":
                value = Sound3;
                return true;
            case "Shutdown sound":
                value = ShutdownSound;
                return true;
            case "On expression":
                value = OnScript;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <inheritdoc />
    public override bool TrySetScriptValue(string name, object value)
    {
        // A known name given a value of the wrong type breaks out and returns false without
        // consulting the base task.
        switch (name)
        {
            case "Radio sound 0":
                if (value is string sound0)
                {
                    Sound0 = sound0;
                    return true;
                }

                break;
            case "Radio sound 1":
                if (value is string sound1)
                {
                    Sound1 = sound1;
                    return true;
                }

                break;
            case "Radio sound 2":
                if (value is string sound2)
                {
                    Sound2 = sound2;
                    return true;
                }

                break;
            case "Radio sound 3":
                if (value is string sound3)
                {
                    Sound3 = sound3;
                    return true;
                }

                break;
            case "Shutdown sound":
                if (value is string shutdown)
                {
                    ShutdownSound = shutdown;
                    return true;
                }

                break;
            case "On expression":
                if (value is string script)
                {
                    OnScript = script;
                    return true;
                }

                break;
            default:
                return base.TrySetScriptValue(name, value);
        }

        return false;
    }
}
