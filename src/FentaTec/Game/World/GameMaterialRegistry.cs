using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Resources;
using FentaTec.Scripting.Qvm;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.World;

/// <summary>
/// The material natives <c>material/material.qvm</c> calls, and the table they build.
/// </summary>
public sealed class GameMaterialRegistry
{
    /// <summary>The <c>.qvm</c> table.</summary>
    public const string ScriptResource = "LOCAL:material/material.qvm";

    /// <summary>The native that selects the index the next define fills.</summary>
    public const string SetActiveNative = "SetActiveMaterial";

    /// <summary>The quick define, which is accepted and ignored.</summary>
    public const string DefineQNative = "DefineQMaterial";

    /// <summary>The define itself.</summary>
    public const string DefineNative = "DefineGameMaterial";

    /// <summary>The task-type constant registered where the scripts lack it.</summary>
    public const string EffectTaskType = "TASKTYPE_GUNSHOTEFFECT";

    /// <summary>The number of arguments one effect takes.</summary>
    public const int EffectArgumentCount = 7;

    /// <summary>The number of walk sounds a define names.</summary>
    public const int WalkSoundCount = 6;

    /// <summary>The number of bullet sounds a define names.</summary>
    public const int BulletSoundCount = 6;

    private readonly IFentaTecLogger _logger;

    private int _active;

    /// <param name="logger"><c>null</c> logs nothing.</param>
    public GameMaterialRegistry(IFentaTecLogger? logger = null)
    {
        _logger = logger ?? NullLogger.Instance;
    }

    private readonly Dictionary<int, GameMaterial> _byIndex = new();

    /// <summary>The materials by index.</summary>
    public IReadOnlyDictionary<int, GameMaterial> ByIndex => _byIndex;

    /// <summary>The number of materials defined.</summary>
    public int Count => _byIndex.Count;

    /// <summary>Registers the natives and the constants the script uses.</summary>
    /// <remarks>A constant that is already registered is kept rather than overwritten.</remarks>
    public void Register(NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(natives);

        natives.RegisterFunction(
            SetActiveNative,
            SetActive,
            argumentCount: 0,
            returnType: QvmValueKind.Integer);
        natives.RegisterFunction(
            DefineNative,
            Define,
            argumentCount: 0,
            returnType: QvmValueKind.Integer);

        natives.RegisterFunction(
            DefineQNative,
            _ => QvmValue.FromInt32(0),
            argumentCount: 0,
            returnType: QvmValueKind.Integer);

        // Registered only where absent, so a value the scripts already supply is kept.
        if (!natives.Contains(EffectTaskType))
        {
            natives.RegisterConstant(EffectTaskType, 1);
        }

        foreach (var (name, value) in
            new (string Name, int Value)[] { ("TRUE", 1), ("FALSE", 0) })
        {
            if (!natives.Contains(name))
            {
                natives.RegisterConstant(name, value);
            }
        }
    }

    /// <summary>
    /// Runs the material script and fills the table. An absent script leaves the table
    /// empty. Returns the number of materials defined.
    /// </summary>
    public int Load(ResourceRegistry resources, NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(natives);

        // Clearing and resetting the active index first makes a reload start from an empty table
        // even when the script is absent.
        _byIndex.Clear();
        _active = 0;

        if (!resources.TryLoad(ScriptResource, out ReadOnlyMemory<byte> image))
        {
            _logger.Warning("Material", $"No material table at {ScriptResource}; no surface leaves a mark.");
            return 0;
        }

        var program = QvmProgram.Read(image);
        var interpreter = new QvmInterpreter(program, natives);
        // The table is filled during Run, by the natives registered in Register; without that
        // registration Run defines nothing here.
        interpreter.Run();

        return _byIndex.Count;
    }

    /// <summary>Adds a material under its index, replacing one already there.</summary>
    public void Add(GameMaterial material)
    {
        ArgumentNullException.ThrowIfNull(material);
        _byIndex[material.Index] = material;
    }

    /// <summary>Looks a material up by index.</summary>
    public bool TryGet(int index, out GameMaterial material)
        => _byIndex.TryGetValue(index, out material!);

    /// <summary>Looks a material up by name, compared ordinally.</summary>
    public bool TryGetByName(string name, out GameMaterial material)
    {
        ArgumentNullException.ThrowIfNull(name);
        foreach (var candidate in _byIndex.Values)
        {
            if (string.Equals(candidate.Name, name, StringComparison.Ordinal))
            {
                material = candidate;
                return true;
            }
        }

        material = null!;
        return false;
    }

    private QvmValue SetActive(QvmCallContext call)
    {
        _active = call.GetInt32(0);
        return QvmValue.FromInt32(0);
    }

    /// <summary>
    /// The define's handler: name and five values, then the walk sounds, the landing and
    /// rain sounds, the bullet sounds, two extra sounds and the entry and exit effects.
    /// The material is stored under the active index.
    /// </summary>
    private QvmValue Define(QvmCallContext call)
    {
        // Arguments 0 to 5 are the name and five values read below, so the strings start at 6;
        // each read advances the shared cursor, so the order of these reads fixes the argument
        // layout.
        var index = 6;
        var walkSounds = ReadStrings(call, ref index, WalkSoundCount);
        var landSound = call.GetString(index++);
        var rainSound = call.GetString(index++);
        var bulletSounds = ReadStrings(call, ref index, BulletSoundCount);
        // After the extra sounds the cursor is at 6 + 6 + 2 + 6 + 2 = 22, and the two effects take
        // 7 arguments each, ending at 36.
        var extraSounds = ReadStrings(call, ref index, 2);

        var entry = ReadEffect(call, ref index);
        var exit = ReadEffect(call, ref index);

        var material = new GameMaterial
        {
            Index = _active,

            Name = call.GetString(0),
            BulletResistance = call.GetSingle(1),
            RicochetAngleDegrees = call.GetSingle(2),
            Value3 = call.GetSingle(3),
            Flag4 = call.GetInt32(4) != 0,
            HearingRadiusMetres = call.GetSingle(5),

            WalkSounds = walkSounds,
            LandSound = landSound,
            RainSound = rainSound,
            BulletSounds = bulletSounds,
            ExtraSounds = extraSounds,

            Entry = entry,
            Exit = exit,
        };

        // A second define under the same index replaces the earlier one.
        _byIndex[_active] = material;
        return QvmValue.FromInt32(0);
    }

    /// <summary>One of the two material effects, which share this argument layout.</summary>
    private static GunShotEffect ReadEffect(QvmCallContext call, ref int cursor)
    {
        // Each effect opens with one argument that is skipped, then six that are read, which
        // matches EffectArgumentCount of 7.
        cursor += 1;

        var effect = new GunShotEffect(
            SpawnsParticles: call.GetInt32(cursor) != 0,
            LeavesMark: call.GetInt32(cursor + 1) != 0,
            EntryTexture: call.GetString(cursor + 2),
            ExitTexture: call.GetString(cursor + 3),
            SizeInMetres: call.GetSingle(cursor + 4),
            Model: call.GetString(cursor + 5));

        cursor += 6;
        return effect;
    }

    private static string[] ReadStrings(QvmCallContext call, ref int cursor, int count)
    {
        var result = new string[count];
        for (var index = 0; index < count; index++)
        {
            result[index] = call.GetString(cursor++);
        }

        return result;
    }
}
