using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Audio;
using FentaTec.Engine.Resources;
using FentaTec.Game.World;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.Audio;

/// <summary>sounds.qvm sound/trigger-table compatibility</summary>
public sealed class Igi2SoundDefinitions : ISoundDefinitionLookup
{
    /// <summary>The pack's mirror of the game-wide wrapper script</summary>
    public const string CommonDirectory = "LOCAL:common/sounds";

    /// <summary>The loaded mission's own script, loaded after the common one</summary>
    public const string MissionDirectory = "MISSION:sounds";

    /// <summary>IGI 2's name for the script inside MODEL.pak</summary>
    public const string ScriptName = "sounds.qvm";

    public const string DefineGroupNative = "DefineGroup";
    public const string DefineSoundNative = "DefineSound";
    public const string DefineGraphNative = "DefineGraph";
    public const string DefineTriggerOnceNative = "DefineTriggerOnce";

    /// <summary>Bank folder used by every shipped sound script</summary>
    public const string DefaultLanguage = "ENGLISH";

    /// <summary>The share of the farthest distance used when a sound leaves its nearest distance at zero</summary>
    public const float NearestOfFarthest = 0.02f;

    const string LogCategory = "Sound";

    readonly IFentaTecLogger _logger;
    readonly SoundDefinitionTable _table = new();

    public Igi2SoundDefinitions(IFentaTecLogger? logger = null)
        => _logger = logger ?? NullLogger.Instance;

    /// <summary>Definitions that resolution finds without walking a group</summary>
    public IReadOnlyList<SoundDefinition> Roots => _table.Roots;

    /// <summary>Top-level definition records read from the loaded scripts</summary>
    public int Count => _table.Count;

    /// <summary>
    /// The places a mission's sound scripts are read from, weakest first
    /// </summary>
    public static IReadOnlyList<string> Directories(MissionDescriptor mission)
    {
        ArgumentNullException.ThrowIfNull(mission);
        return
        [
            CommonDirectory,
            $"LOCAL:{mission.CommonPackDirectory}/sounds",
            MissionDirectory
        ];
    }

    /// <summary>Every place sound data and its bank waveforms resolve from, weakest first</summary>
    /// <remarks>Each directory also supplies its language subfolder</remarks>
    public static IReadOnlyList<string> BankDirectories(
        MissionDescriptor mission,
        string language = DefaultLanguage)
    {
        ArgumentException.ThrowIfNullOrEmpty(language);
        // Each directory is followed immediately by its own language subfolder, giving six entries
        // for the three script directories.
        var roots = new List<string>();
        roots.AddRange(
            Directories(mission).SelectMany(
                directory => new[] { directory, $"{directory}/{language}" }));
        return roots;
    }

    public void Register(NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(natives);
        natives.RegisterFunction(
            DefineGroupNative,
            call => QvmValue.FromInt32(_table.DefineGroup(call)));
        natives.RegisterFunction(DefineSoundNative, DefineSound);
        natives.RegisterFunction(DefineGraphNative, DefineGraph);
        natives.RegisterFunction(DefineTriggerOnceNative, DefineTriggerOnce);
    }

    /// <summary>Drops every definition, ready for another mission's scripts</summary>
    /// <remarks>
    /// The tables are mission-session state: a second load must not append a
    /// duplicate copy of the first one's definitions.
    /// </remarks>
    public void Clear() => _table.Clear();

    /// <summary>Loads and runs the given scripts in order, returning how many records exist</summary>
    /// <remarks>
    /// A missing script is normal (not every mission has sound data) and
    /// contributes nothing.
    /// </remarks>
    public int Load(ResourceRegistry resources, IReadOnlyList<string> directories)
    {
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(directories);
        // Clearing first keeps a second load from stacking its definitions on top of the previous
        // mission's.
        Clear();
        var natives = new NativeRegistry();
        // TRUE and FALSE are registered as constants before the natives, so scripts can use them
        // as 1 and 0.
        natives.RegisterConstant("TRUE", 1);
        natives.RegisterConstant("FALSE", 0);
        Register(natives);
        // Directories run weakest first, so a later script can override what an earlier one
        // defined.
        foreach (var directory in directories)
            Run(resources, natives, $"{directory}/{ScriptName}");
        _logger.Information(LogCategory, $"{Count} sound definition(s) registered.");
        return Count;
    }

    /// <summary>The definition a name resolves to, following group handles</summary>
    public bool TryResolve(string name, out SoundDefinition? definition) => _table.TryResolve(name, out definition);

    /// <remarks>
    /// A missing script is normal: not every mission ships sound data.
    /// </remarks>
    void Run(ResourceRegistry resources, NativeRegistry natives, string resource)
    {
        if (!_table.Run(resources, natives, resource))
            _logger.Debug(LogCategory, $"No sound definitions at {resource}.");
    }

    QvmValue DefineSound(QvmCallContext call)
    {
        var farthest = call.GetSingle(7);
        var nearest = call.GetSingle(6);
        // A zero nearest distance is replaced by a share of the farthest, so a farthest of 50
        // gives a nearest of 1.
        if (nearest == 0f)
            nearest = farthest * NearestOfFarthest;
        // Argument 11 is read and discarded; the record's layout still places the loop flag at 12.
        _ = call.GetSingle(11);
        _table.Add(Common(call, SoundDefinitionKind.Sound, nearest, farthest) with
        {
            VolumeParameterIndex = call.GetInt32(8),
            PitchParameterIndex = call.GetInt32(9),
            BankKeyParameterIndex = call.GetInt32(10),
            Loop = Byte(call, 12)
        });
        // The return value is the number of arguments this record consumes, 13 here, so the caller
        // can step past it.
        return QvmValue.FromInt32(13);
    }

    QvmValue DefineGraph(QvmCallContext call)
    {
        // The two 11-point curves follow the twelve fixed arguments: gain takes 12 to 22 and pitch
        // takes 23 to 33.
        var at = 12;
        var gain = new float[11];
        for (var index = 0; index < gain.Length; index++)
            gain[index] = call.GetSingle(at++);
        var pitch = new float[11];
        for (var index = 0; index < pitch.Length; index++)
            pitch[index] = call.GetSingle(at++);
        _table.Add(Common(
            call,
            SoundDefinitionKind.Graph,
            call.GetSingle(6),
            call.GetSingle(7)) with
        {
            VolumeParameterIndex = call.GetInt32(8),
            PitchParameterIndex = call.GetInt32(9),
            BankKeyParameterIndex = call.GetInt32(10),
            PitchAddParameterIndex = call.GetInt32(11),
            Loop = true,
            GainCurve = gain,
            PitchCurve = pitch
        });
        // After both curves have been read, at is 34, which is the record's full argument count.
        return QvmValue.FromInt32(at);
    }

    QvmValue DefineTriggerOnce(QvmCallContext call)
    {
        // The trigger record carries duration, trigger index and invert flag, so its parameter
        // indices sit two slots later than a sound's.
        _table.Add(Common(call, SoundDefinitionKind.TriggerOnce, call.GetSingle(6), call.GetSingle(7)) with
        {
            DurationSeconds = call.GetSingle(8),
            TriggerParameterIndex = call.GetInt32(9),
            VolumeParameterIndex = call.GetInt32(10),
            PitchParameterIndex = call.GetInt32(11),
            BankKeyParameterIndex = call.GetInt32(12),
            Loop = Byte(call, 13),
            Invert = Byte(call, 14)
        });
        return QvmValue.FromInt32(15);
    }

    static SoundDefinition Common(
        QvmCallContext call,
        SoundDefinitionKind kind,
        float nearest,
        float farthest) => new()
    {
        Name = call.GetString(0),
        BankKey = call.GetString(1),
        Kind = kind,
        Offset = new Vector3d(call.GetSingle(2), call.GetSingle(3), call.GetSingle(4)),
        Volume = call.GetSingle(5),
        MinimumDistanceMetres = nearest,
        MaximumDistanceMetres = farthest,
    };

    /// <remarks>Only the low byte of the argument counts</remarks>
    static bool Byte(QvmCallContext call, int argument) => (call.GetInt32(argument) & 0xff) != 0;
}
