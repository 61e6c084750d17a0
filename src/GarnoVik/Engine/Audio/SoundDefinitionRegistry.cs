using GarnoVik.Core.Diagnostics;
using GarnoVik.Engine.Resources;
using GarnoVik.Scripting.Qvm;
using GarnoVik.Scripting.Runtime;

namespace GarnoVik.Engine.Audio;

/// <summary>
/// The mission's <c>DefineSound</c> table: one registry for the whole installation, filled the way
/// the engine fills it — by running <c>common/sounds/sounds.qvm</c> and then the mission's
/// <c>sounds/sounds.qvm</c> through the script VM with the sound natives registered.
/// </summary>
/// <remarks>
/// <c>Sound_ParseConfigFile</c> reads the common script first, then the mission script,
/// and both write the one table; that is what "one registry" means here. A sound defined by the
/// common script is therefore visible to every mission. The registry registers the four natives
/// itself, because the script calls them and nothing else does.
/// </remarks>
public sealed class SoundDefinitionRegistry(IGarnoVikLogger? logger = null) : ISoundDefinitionLookup
{
    const string LogCategory = "Audio";

    /// <summary>The shared file: <c>Sound_ParseConfigFile</c> runs it first, for every mission.</summary>
    public const string CommonScriptResource = "LOCAL:common/sounds/sounds.qvm";

    /// <summary>The mission's own file, run after the shared one.</summary>
    public const string MissionScriptResource = "MISSION:sounds/sounds.qvm";

    /// <summary>The native that defines one plain sound, without curves.</summary>
    public const string DefineSoundNative = "DefineSound";

    /// <summary>The native that defines a group of elements.</summary>
    public const string DefineGroupNative = "DefineGroup";

    /// <summary>The native that defines a graph: a gain curve and a pitch curve of eleven samples each.</summary>
    public const string DefineGraphNative = "DefineGraph";

    /// <summary>The native that defines a one-shot.</summary>
    public const string DefineTriggerOnceNative = "DefineTriggerOnce";

    readonly IGarnoVikLogger _logger = logger ?? NullLogger.Instance;
    readonly SoundDefinitionTable _table = new();

    /// <summary>The roots, in the order they were defined.</summary>
    public IReadOnlyList<SoundDefinition> Roots => _table.Roots;

    /// <summary>How many definitions the registry holds, roots and group elements together.</summary>
    public int Count => _table.Count;

    /// <summary>Registers the four natives the sound scripts call.</summary>
    public void Register(NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(natives);

        // Each native returns 1 to the script; the definition itself goes to the table, not back
        // to the caller.
        natives.RegisterFunction(DefineSoundNative, call => Define(call, SoundDefinitionKind.Sound));

        natives.RegisterFunction(DefineGroupNative, call =>
        {
            // A group reads its own arguments through the table, because the table has to keep the
            // group's element list open while they are read.
            _table.DefineGroup(call);
            return QvmValue.FromInt32(1);
        });

        natives.RegisterFunction(DefineGraphNative, call => Define(call, SoundDefinitionKind.Graph));

        natives.RegisterFunction(DefineTriggerOnceNative, call => Define(call, SoundDefinitionKind.TriggerOnce));
    }

    /// <summary>Forgets the table, so a new mission starts from an empty one.</summary>
    public void Clear() => _table.Clear();

    /// <summary>
    /// Runs a script resource through the registered natives and adds what it defines to the
    /// table. A resource that does not resolve adds nothing — a mission without a
    /// <c>sounds.qvm</c> has none of its own.
    /// </summary>
    public int Load(ResourceRegistry resources, NativeRegistry natives, string resource)
    {
        // The count before the run lets the return value be only what this resource added, even
        // though both scripts write the same table.
        int before = _table.Count;

        if (!_table.Run(resources, natives, resource))
        {
            _logger.Warning(LogCategory, $"Sound_ParseConfigFile(): Couldn't load script: {resource}");

            // A missing resource is only warned about and adds nothing, but a resource that loads
            // and then faults throws from the table instead.
            return 0;
        }

        return _table.Count - before;
    }

    /// <summary>
    /// The whole load: clears the table and runs the common script, then the mission script.
    /// </summary>
    public int LoadForMission(ResourceRegistry resources, NativeRegistry natives)
    {
        // Clearing first keeps the previous mission's definitions out, and the common script runs
        // before the mission one so its names are indexed first and win any duplicate.
        Clear();
        Load(resources, natives, CommonScriptResource);
        Load(resources, natives, MissionScriptResource);

        _logger.Information(LogCategory, $"{Count} sound definition(s) registered.");

        return Count;
    }

    /// <summary>Finds the definition a name refers to.</summary>
    public bool TryResolve(string name, out SoundDefinition? definition) => _table.TryResolve(name, out definition);

    /// <summary>
    /// Plain sounds, graphs and one-shots share this builder, and the kind decides which argument
    /// positions are read.
    /// </summary>
    QvmValue Define(QvmCallContext call, SoundDefinitionKind kind)
    {
        // Optional trailing arguments are checked against ArgumentCount, so a shorter call leaves
        // a field at its sentinel or default instead of failing.
        bool graph = kind == SoundDefinitionKind.Graph;
        bool trigger = kind == SoundDefinitionKind.TriggerOnce;

        var definition = new SoundDefinition
        {
            Name = call.GetString(0),
            BankKey = call.GetString(1),
            Kind = kind,
            Offset = new Core.Numerics.Vector3d(call.GetSingle(2), call.GetSingle(3), call.GetSingle(4)),
            Volume = call.GetSingle(5),
            MinimumDistanceMetres = call.GetSingle(6),
            MaximumDistanceMetres = call.GetSingle(7),

            // DefineTriggerOnce puts its duration and trigger index before the three parameter
            // indices, so the layout decides the offsets
            VolumeParameterIndex = Index(call, trigger ? 10 : 8),
            PitchParameterIndex = Index(call, trigger ? 11 : 9),
            BankKeyParameterIndex = Index(call, trigger ? 12 : 10),

            // A graph has no loop flag and always loops
            Loop = kind switch
            {
                SoundDefinitionKind.Sound => call.ArgumentCount > 12 && call.GetInt32(12) != 0,
                SoundDefinitionKind.TriggerOnce => call.ArgumentCount > 13 && call.GetInt32(13) != 0,
                SoundDefinitionKind.Graph => true,
                _ => false
            },

            PitchAddParameterIndex = graph ? Index(call, 11) : -1,
            TriggerParameterIndex = trigger ? Index(call, 9) : -1,
            DurationSeconds = trigger && call.ArgumentCount > 8 ? call.GetSingle(8) : -1f,
            Invert = trigger && call.ArgumentCount > 14 && call.GetInt32(14) != 0,

            // The curves sit after the twelve leading DefineGraph arguments
            GainCurve = graph ? Curve(call, 12) : [],
            PitchCurve = graph ? Curve(call, 23) : []
        };

        // Returning 1 is the same success value the group native gives.
        _table.Add(definition);
        return QvmValue.FromInt32(1);
    }

    /// <summary>The <c>-1</c> sentinel for an argument the call does not pass.</summary>
    static int Index(QvmCallContext call, int argument) => call.ArgumentCount <= argument ? -1 : call.GetInt32(argument);

    /// <summary>
    /// A graph call that stops early gets zeros for its missing samples, so the curve always has
    /// exactly CurveSamples entries and Sample can interpolate over a fixed length.
    /// </summary>
    static float[] Curve(QvmCallContext call, int first)
    {
        var result = new float[SoundDefinition.CurveSamples];

        for (int i = 0; i < result.Length; i++)
        {
            result[i] = call.ArgumentCount > first + i ? call.GetSingle(first + i) : 0f;
        }

        return result;
    }
}
