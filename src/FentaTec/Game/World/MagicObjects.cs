using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Resources;
using FentaTec.Game.Config;
using FentaTec.Scripting.Qvm;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.World;

/// <summary>
/// Registry of the magic objects declared by <c>LOCAL:magicobj/magicobj.qvm</c> through <c>DefineMagicObj</c>: each named definition
/// carries its <c>TaskType</c> and the task-specific data read from the call's remaining arguments.
/// </summary>
public sealed class MagicObjectRegistry
{
    private const string LogCategory = "World";
    public const string DefineNative = "DefineMagicObj";
    public const string ScriptResource = "LOCAL:magicobj/magicobj.qvm";
    public const string TaskTypeConstantPrefix = "TASKTYPE_";

    // 4096 floor units per metre spread over the 30-Hz tick.
    private const float HeliDoorSpeedScale = 136.53334f;

    private readonly IFentaTecLogger _logger;

    public MagicObjectRegistry(IFentaTecLogger? logger = null)
    {
        _logger = logger ?? NullLogger.Instance;
    }

    private readonly Dictionary<string, MagicObjectDefinition> _byName = new(StringComparer.OrdinalIgnoreCase);
    private readonly TaskTypeConstants _taskTypes = new();

    public IReadOnlyDictionary<string, MagicObjectDefinition> Definitions => _byName;
    public int Count => _byName.Count;

    /// <summary>Exposes <see cref="DefineNative"/> and the rudder source selector constants.</summary>
    public void Register(NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(natives);
        // The registry's own Define handles the native, so every DefineMagicObj call adds to this
        // instance.
        natives.RegisterFunction(DefineNative, Define, 0);
        // These values are the rudder source kinds stored in MagicRudder.Kind.
        natives.RegisterConstant("RUDDER_AILERON", 0);
        natives.RegisterConstant("RUDDER_TAILERON_LEFT", 1);
        natives.RegisterConstant("RUDDER_TAILERON_RIGHT", 2);
        natives.RegisterConstant("RUDDER_GAMMA", 3);
    }

    /// <summary>Runs <c>LOCAL:magicobj/magicobj.qvm</c> (no-op when absent).</summary>
    public int Load(ResourceRegistry resources, NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(natives);
        // Both tables are cleared before anything else, so reloading never mixes definitions or
        // task-type names from an earlier script.
        _byName.Clear();
        _taskTypes.Clear();
        // A missing script is not an error: the registry stays empty and Load returns 0, so models
        // simply get no magic objects.
        if (!resources.TryLoad(ScriptResource, out var image))
        {
            _logger.Warning(LogCategory, $"No magic-object script at '{ScriptResource}'; models attach nothing.");
            return 0;
        }
        QvmProgram program;
        try { program = QvmProgram.Read(image); }
        catch (QvmFormatException ex) { throw new EngineFatalException($"Couldn't load script: {ScriptResource}", ex); }
        // The TASKTYPE_* names must be declared before the script runs, because Define resolves
        // each numeric task type to its name while the script executes.
        _taskTypes.Declare(program, natives);
        var vm = new QvmInterpreter(program, natives);
        var faulted = vm.Run();
        // Any interpreter fault is fatal, so a half-run script never leaves a partial registry in
        // use.
        if (faulted != QvmError.None) throw new EngineFatalException($"{ScriptResource} faulted with {faulted}: {vm.ErrorMessage}");
        _logger.Information(LogCategory, $"Registered {Count} magic object(s).");
        return Count;
    }

    public bool TryGet(string name, out MagicObjectDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(name);
        return _byName.TryGetValue(name, out definition!);
    }

    /// <summary>Names a numeric TaskType constant when the loaded script declares it (TASKTYPE_* opcodes).</summary>
    public string TaskTypeName(int taskType) => _taskTypes.NameOf(taskType);
    
    private QvmValue Define(QvmCallContext call)
    {
        // Argument 2 is the numeric task type, and its declared name selects how the remaining
        // arguments are read. A number the script never declared matches none of the names below,
        // so only name, type and task type are kept.
        var taskType = call.GetInt32(2);
        var taskTypeName = TaskTypeName(taskType);
        var exploding = string.Equals(taskTypeName, "TASKTYPE_EXPLODEMAGICOBJ", StringComparison.Ordinal);
        var radarDish = string.Equals(taskTypeName, "TASKTYPE_RADARDISH", StringComparison.Ordinal);
        // Each optional field is read only when the call supplies that argument; otherwise it
        // takes an empty or zero default, so short calls never read past the argument list.
        var mesh = exploding && call.ArgumentCount > 3 ? call.GetString(3) : string.Empty;
        var effect = exploding && call.ArgumentCount > 4 ? call.GetString(4) : string.Empty;
        var fireTimeSeconds = exploding && call.ArgumentCount > 5 ? call.GetSingle(5) : 0.0f;
        // The zero default is a float literal, so this value is a float even though the argument
        // is read as an integer.
        var wreckage = exploding && call.ArgumentCount > 6 ? call.GetInt32(6) : 0.0f;
        var soundFileName = exploding && call.ArgumentCount > 7 ? call.GetInt32(7) : 0;
        var wreckageLifetime = exploding && call.ArgumentCount > 9 ? call.GetSingle(9) : 0.0f;
        var clusterSpacing = exploding && call.ArgumentCount > 10 ? call.GetSingle(10) : 0.0f;
        var sparkColourIndex = exploding && call.ArgumentCount > 11 ? call.GetSingle(11) : 0.0f;
        var radarMesh = radarDish && call.ArgumentCount > 3 ? call.GetString(3) : string.Empty;
        var radarXOffsetMetres = radarDish && call.ArgumentCount > 4 ? call.GetSingle(4) : 0.0f;
        var radarYOffsetMetres = radarDish && call.ArgumentCount > 5 ? call.GetSingle(5) : 0.0f;

        var definition = new MagicObjectDefinition(
            call.GetString(0),
            call.GetString(1),
            taskType,
            mesh,
            effect,
            wreckage,
            soundFileName,
            0,
            clusterSpacing,
            wreckageLifetime,
            sparkColourIndex,
            fireTimeSeconds,
            radarMesh,
            radarXOffsetMetres,
            radarYOffsetMetres)
        {
            Gun = string.Equals(taskTypeName, "TASKTYPE_AISTATIONARYGUN", StringComparison.Ordinal) && call.ArgumentCount > 12
                ? ReadGunMount(call) : null,
            // TASKTYPE_HELIWHEEL (name, type, TASKTYPE_HELIWHEEL, pitchDegreesPerSecond, yawDegreesPerSecond): both axes scaled to floor units.
            HeliWheel = string.Equals(taskTypeName, "TASKTYPE_HELIWHEEL", StringComparison.Ordinal) && call.ArgumentCount > 4
                ? new(call.GetSingle(4) * 4096f, call.GetSingle(3) * 4096f) : null,
            // TASKTYPE_GEAR: foldDegrees, steering flag, then the three pose values.
            Gear = string.Equals(taskTypeName, "TASKTYPE_GEAR", StringComparison.Ordinal) && call.ArgumentCount > 7
                ? new(call.GetSingle(3), call.GetInt32(4) != 0, call.GetSingle(5), call.GetSingle(6), call.GetSingle(7)) : null,
            // TASKTYPE_HATCH: foldDegrees.
            HatchDegrees = string.Equals(taskTypeName, "TASKTYPE_HATCH", StringComparison.Ordinal) && call.ArgumentCount > 3 ? call.GetSingle(3) : null,
            // TASKTYPE_RUDDER: the rudder source (one of the RUDDER_* constants) and its maximum inclination in degrees.
            Rudder = string.Equals(taskTypeName, "TASKTYPE_RUDDER", StringComparison.Ordinal) && call.ArgumentCount > 4
                ? new(call.GetInt32(3), call.GetSingle(4)) : null,
            // TASKTYPE_COCKPITSHIELD: foldDegrees.
            CanopyDegrees = string.Equals(taskTypeName, "TASKTYPE_COCKPITSHIELD", StringComparison.Ordinal) && call.ArgumentCount > 3 ? call.GetSingle(3) : null,
            // TASKTYPE_ROCKETPOD: delay in seconds, converted to 30-Hz ticks.
            RocketPodDelayTicks = string.Equals(taskTypeName, "TASKTYPE_ROCKETPOD", StringComparison.Ordinal) && call.ArgumentCount > 3 ? call.GetInt32(3) * 30 : null,
            // TASKTYPE_HELIDOOR: (name, type, TASKTYPE_HELIDOOR, axis, speed, openPosition); speed becomes floor units per 30-Hz tick.
            HeliDoor = string.Equals(taskTypeName, "TASKTYPE_HELIDOOR", StringComparison.Ordinal) && call.ArgumentCount > 5
                ? new(call.GetInt32(3), call.GetSingle(4) * HeliDoorSpeedScale, call.GetSingle(5) * 4096f) : null,
        };
        // TryAdd keeps the first definition of a name, compared case-insensitively; later
        // duplicates are dropped silently.
        _byName.TryAdd(definition.Name, definition);
        // The script always gets 1 back, even when the name was a duplicate and nothing was added.
        return QvmValue.FromInt32(1);
    }

    /// <summary>
    /// This reads arguments 3 through 12, which is why the gun mount is built only when more than
    /// 12 arguments are present.
    /// </summary>
    private static MagicGunMount ReadGunMount(QvmCallContext call) => new(
        call.GetString(3), call.GetSingle(4), call.GetSingle(5), call.GetSingle(6),
        call.GetInt32(7), call.GetSingle(8), call.GetSingle(9), call.GetString(10), call.GetSingle(11), call.GetSingle(12));
}

/// <summary>Rudder object: the rudder source kind (RUDDER_* constants) and its maximum inclination.</summary>
public readonly record struct MagicRudder(int Kind, float Degrees);

/// <summary>Helicopter door: <c>TASKTYPE_HELIDOOR</c> axis, speed per tick and open position.</summary>
public readonly record struct MagicHeliDoor(int Axis, float SpeedUnitsPerTick, float OpenUnits);

/// <summary><c>MagicObjectDefinition.Gear</c>'s payload (TASKTYPE_GEAR; see the in-code note).</summary>
public readonly record struct MagicGear(float FoldDegrees, bool Steers, float Value8, float Value12, float Value16);
