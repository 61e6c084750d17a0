using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Engine.Audio;

/// <summary>
/// The interpreter side of the global sound definition table: the vm calls that define an entry,
/// the run that gathers one `sounds.qvm` file's calls into a `SoundDefinitionTable`, and the mission-start
/// load of the common and mission scripts.
/// </summary>
public sealed class SoundDefinitionRegistry : ISoundDefinitionLookup
{
    private const string LogCategory = "Audio";

    /// <summary>The common sound definition script</summary>
    public const string CommonScriptResource = "LOCAL:common/sounds/sounds.qvm";

    /// <summary>The mission sound definition script</summary>
    public const string MissionScriptResource = "MISSION:sounds/sounds.qvm";

    /// <summary>The native name of the sound definition call</summary>
    public const string DefineSoundNative = "DefineSound";

    /// <summary>The native name of the group definition call</summary>
    public const string DefineGroupNative = "DefineGroup";

    /// <summary>The native name of the graph definition call</summary>
    public const string DefineGraphNative = "DefineGraph";

    /// <summary>The native name of the trigger-once definition call</summary>
    public const string DefineTriggerOnceNative = "DefineTriggerOnce";

    private readonly IFentaTecLogger _logger;
    private readonly SoundDefinitionTable _table = new();

    /// <summary>Initializes a new instance of the <see cref="SoundDefinitionRegistry"/> class</summary>
    /// <param name="logger">The sink for load warnings and the registration count, `null` for <see cref="NullLogger"/></param>
    public SoundDefinitionRegistry(IFentaTecLogger? logger = null)
    {
        // The logger is never null after construction, so the warning and count logging need no
        // guards.
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>Gets the top-level definitions in registration order</summary>
    public IReadOnlyList<SoundDefinition> Roots => _table.Roots;

    /// <summary>Gets the number of named definitions in the table</summary>
    public int Count => _table.Count;

    /// <summary>Registers `DefineSound` / `DefineGraph` / `DefineTriggerOnce` and `DefineGroup` on <paramref name="natives"/></summary>
    /// <param name="natives">The native set a <see cref="QvmInterpreter"/> runs the file against</param>
    public void Register(NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(natives);

        // Each native is registered with argumentCount 0 and reads however many arguments the call
        // carries; missing trailing arguments fall back to defaults in Define.
        natives.RegisterFunction(
            DefineSoundNative,
            call => Define(call, SoundDefinitionKind.Sound),
            argumentCount: 0,
            returnType: QvmValueKind.Integer);

        natives.RegisterFunction(
            DefineGroupNative,
            call =>
            {
                // The group builder reads its own member arguments and the table manages the
                // open-scope stack, so the group native goes to the table rather than to Define.
                _table.DefineGroup(call);
                return QvmValue.FromInt32(1);
            },
            argumentCount: 0,
            returnType: QvmValueKind.Integer);
        natives.RegisterFunction(
            DefineGraphNative,
            call => Define(call, SoundDefinitionKind.Graph),
            argumentCount: 0,
            returnType: QvmValueKind.Integer);
        natives.RegisterFunction(
            DefineTriggerOnceNative,
            call => Define(call, SoundDefinitionKind.TriggerOnce),
            argumentCount: 0,
            returnType: QvmValueKind.Integer);
    }

    /// <summary>Discards every definition and open group</summary>
    public void Clear() => _table.Clear();

    /// <summary>Runs `resource`'s `sounds.qvm` program against the registered natives, appending its
    /// definitions to the table</summary>
    /// <returns>The number of definitions the run added (`0` when the file is missing)</returns>
    public int Load(ResourceRegistry resources, NativeRegistry natives, string resource)
    {
        // The count is of named entries, so a definition whose name is already taken is not
        // counted in the returned difference.
        var before = _table.Count;

        if (!_table.Run(resources, natives, resource))
        {
            // A missing file is logged and reported as 0 rather than thrown, so mission start goes
            // on without it. A malformed or faulting script still throws from Run.
            _logger.Warning(LogCategory, $"Sound_ParseConfigFile(): Couldn't load script: {resource}");

            return 0;
        }

        return _table.Count - before;
    }

    /// <summary>Replaces the table with the common sound definitions followed by the mission's</summary>
    /// <param name="resources">Resource source for <see cref="CommonScriptResource"/> and <see cref="MissionScriptResource"/></param>
    /// <param name="natives">The native set shared with <see cref="Register(NativeRegistry)"/></param>
    /// <returns>The size of the new table</returns>
    public int LoadForMission(ResourceRegistry resources, NativeRegistry natives)
    {
        // Clearing first makes the load a replacement rather than an append, and drops any group
        // scope left open.
        Clear();

        // The common script runs before the mission's, and the first definition of a name wins the
        // lookup. A mission entry that reuses a common name is appended but never resolved by
        // name.
        Load(resources, natives, CommonScriptResource);

        Load(resources, natives, MissionScriptResource);

        _logger.Information(LogCategory, $"{Count} sound definition(s) registered.");

        return Count;
    }

    /// <summary>Resolves a definition by its name</summary>
    public bool TryResolve(string name, out SoundDefinition? definition) =>
        _table.TryResolve(name, out definition);

    private QvmValue Define(QvmCallContext call, SoundDefinitionKind kind)
    {
        // Argument layout, zero-based. 0 name, 1 bank key, 2 to 4 offset, 5 volume, 6 and 7
        // min/max distance. A sound or graph then has 8 volume index, 9 pitch index and 10 bank
        // key index. A trigger-once has 8 duration and 9 trigger index, shifting those three to
        // 10, 11 and 12.
        var isGraph = kind == SoundDefinitionKind.Graph;
        var isTrigger = kind == SoundDefinitionKind.TriggerOnce;

        var name = call.GetString(0);
        var bankKey = call.GetString(1);
        var offset = new Vector3d(call.GetSingle(2), call.GetSingle(3), call.GetSingle(4));
        var volume = call.GetSingle(5);
        var minDistance = call.GetSingle(6);
        var maxDistance = call.GetSingle(7);
        // Optional indexes default to -1 when the call stops short of them, matching the record's
        // "none" value.
        var argVolume = Index(call, isTrigger ? 10 : 8);
        var argPitch = Index(call, isTrigger ? 11 : 9);

        var bankKeyIndex = Index(call, isTrigger ? 12 : 10);
        // Only a graph reads a pitch-add index at 11; the other kinds keep -1.
        var pitchAdd = isGraph ? Index(call, 11) : -1;
        var argTrigger = isTrigger ? Index(call, 9) : -1;
        // Only a trigger-once carries a duration; -1 means none, as on the record.
        var duration = isTrigger && call.ArgumentCount > 8
            ? call.GetSingle(8) : -1f;
        // Only a trigger-once reads an invert flag, from argument 14; any nonzero value counts as
        // set.
        var invert = isTrigger && call.ArgumentCount > 14 && call.GetInt32(14) != 0;

        // A sound reads its loop flag from the 13th argument, a trigger-once from the 14th; a graph always loops.
        var loop = kind switch
        {
            SoundDefinitionKind.Sound => call.ArgumentCount > 12 && call.GetInt32(12) != 0,
            SoundDefinitionKind.TriggerOnce => call.ArgumentCount > 13 && call.GetInt32(13) != 0,
            SoundDefinitionKind.Graph => true,
            _ => false,
        };
        // A graph's gain envelope occupies arguments 12 to 22 and its pitch envelope 23 to 33,
        // eleven values each.
        var gain = isGraph ? Curve(call, 12) : [];
        var pitch = isGraph ? Curve(call, 23) : [];

        var definition = new SoundDefinition
        {
            Name = name,
            BankKey = bankKey,
            Kind = kind,
            Offset = offset,
            Volume = volume,
            MinimumDistanceMetres = minDistance,
            MaximumDistanceMetres = maxDistance,
            VolumeParameterIndex = argVolume,
            PitchParameterIndex = argPitch,
            BankKeyParameterIndex = bankKeyIndex,
            Loop = loop,
            PitchAddParameterIndex = pitchAdd,
            TriggerParameterIndex = argTrigger,
            DurationSeconds = duration,
            Invert = invert,
            GainCurve = gain,
            PitchCurve = pitch,
        };

        // Goes through the table so the definition lands in any open group as well as in the name
        // lookup.
        _table.Add(definition);

        // Every define call returns 1 to the script.
        return QvmValue.FromInt32(1);
    }

    /// <summary>
    /// Reads an optional integer argument; absent means -1.
    /// </summary>
    private static int Index(QvmCallContext call, int argument) =>
        call.ArgumentCount > argument ? call.GetInt32(argument) : -1;

    private static float[] Curve(QvmCallContext call, int first)
    {
        // Always CurveSamples points long. Points past the end of the argument list are 0, not 1,
        // so a short graph fades to silence.
        var curve = new float[SoundDefinition.CurveSamples];

        for (var i = 0; i < curve.Length; i++)
        {
            curve[i] = call.ArgumentCount > first + i ? call.GetSingle(first + i) : 0f;
        }

        return curve;
    }
}
