using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Game.Physics;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.World;

/// <summary>One game material cell (<c>CGameMaterial</c>).</summary>
public sealed class Igi2GameMaterial
{
    /// <summary>The physics transparency.</summary>
    public Igi2QMaterial QMaterial { get; init; }

    /// <summary>The material index.</summary>
    public required int Index { get; init; }

    /// <summary>The surface name.</summary>
    public required string Name { get; init; }

    /// <summary>The bullet penetration power.</summary>
    public float PenetrationPower { get; init; }

    /// <summary>The largest ricochet angle in degrees.</summary>
    public float MaxAngleForRicochet { get; init; }

    /// <summary>The minimum penetrable thickness.</summary>
    public float MinThickness { get; init; }

    /// <summary>Whether actors can walk through the surface.</summary>
    public bool IsWalkThrough { get; init; }

    /// <summary>The AI sound event range.</summary>
    public float AiEventRange { get; init; }

    /// <summary>The walking footstep sounds.</summary>
    public IReadOnlyList<string> WalkSounds { get; init; } = Array.Empty<string>();

    /// <summary>The running footstep sounds.</summary>
    public IReadOnlyList<string> RunSounds { get; init; } = Array.Empty<string>();

    /// <summary>The landing sound.</summary>
    public string LandSound { get; init; } = string.Empty;

    /// <summary>The dead-body landing sounds.</summary>
    public IReadOnlyList<string> DeadBodyLandSounds { get; init; } = Array.Empty<string>();

    /// <summary>The rain sound.</summary>
    public string RainSound { get; init; } = string.Empty;

    /// <summary>The bullet-hit sounds.</summary>
    public IReadOnlyList<string> BulletHitSounds { get; init; } = Array.Empty<string>();

    /// <summary>The grenade-hit sounds.</summary>
    public IReadOnlyList<string> GrenadeHitSounds { get; init; } = Array.Empty<string>();

    /// <summary>The knife-hit sound.</summary>
    public string KnifeHitSound { get; init; } = string.Empty;

    /// <summary>The bullet-entry effect.</summary>
    public Igi2MaterialEffect BulletEnterEffect { get; init; } = new(512, null);

    /// <summary>The bullet-exit effect.</summary>
    public Igi2MaterialEffect BulletLeaveEffect { get; init; } = new(512, null);
}

/// <summary>One described effect with optional gun-shot parameters.</summary>
public sealed record Igi2MaterialEffect(int TaskType,
    Igi2GunShotEffectParameters? Parameters);

/// <summary>The data carried by one gun-shot effect.</summary>
public sealed record Igi2GunShotEffectParameters(bool IsSmoke, bool IsParticle,
    string PenetratingBulletHole, string NonPenetratingBulletHole,
    float BulletHoleSize, string Model);

/// <summary>
/// The material table — what each surface is and the gun-shot effect it leaves.
/// The level's material script fills it.
/// </summary>
public sealed class Igi2GameMaterials : IWorldMaterialTransparency
{
    private const string LogCategory = "Material";
    private readonly IFentaTecLogger _logger;
    /// <summary>
    /// Both arrays have Rows entries; every index is checked as an unsigned value below Rows before
    /// use, so negative rows are rejected too.
    /// </summary>
    private readonly Igi2GameMaterial?[] _rows = new Igi2GameMaterial?[Rows];
    private readonly Igi2QMaterial[] _qMaterials = new Igi2QMaterial[Rows];

    /// <summary>The material table's script.</summary>
    public const string Script = "LOCAL:material/material.qvm";

    /// <summary>The table's fixed row count.</summary>
    public const int Rows = 64;

    /// <summary>The record name of a described gun-shot effect.</summary>
    public const string GunShotEffectTypeName = "GunShotEffect";

    /// <summary>
    /// The row that the next DefineQMaterial or DefineGameMaterial call fills; SetActiveMaterial
    /// sets it and nothing bounds it there.
    /// </summary>
    private int _active;
    /// <summary>
    /// Stays 512 until Register runs, which matches the default effect type on a material.
    /// </summary>
    private int _gunShotEffectType = 512;

    /// <summary>Initializes a new instance of the class.</summary>
    public Igi2GameMaterials(IFentaTecLogger? logger = null)
    {
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>Gets the material at an index or null.</summary>
    public Igi2GameMaterial? this[int row]
        => (uint)row < Rows ? _rows[row] : null;

    /// <inheritdoc />
    public float TransparencyOf(int material) => this[material]?.QMaterial.Transparency ?? 0f;

    /// <summary>Registers the material natives and the gun-shot effect type.</summary>
    public void Register(NativeRegistry natives, TaskTypeRegistry types)
    {
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentNullException.ThrowIfNull(types);

        // Reuses an existing GunShotEffect task type if there is one, so registering twice never
        // declares it a second time.
        _gunShotEffectType = types.TryGet(GunShotEffectTypeName, out var type)
            ? type.Id
            : types.Declare(GunShotEffectTypeName, Array.Empty<TaskParameter>()).Id;
        natives.RegisterConstant("TASKTYPE_GUNSHOTEFFECT", _gunShotEffectType);

        natives.RegisterFunction("SetActiveMaterial", SetActive);
        natives.RegisterFunction("DefineGameMaterial", Define);
        natives.RegisterFunction("DefineQMaterial", DefineQ);
    }

    /// <summary>Loads the loaded level's material script.</summary>
    public void Load(ResourceRegistry resources, NativeRegistry natives)
    {
        // Clears rows from any previous level so a script that leaves rows undefined doesn't
        // inherit old materials.
        Array.Clear(_rows);
        Array.Clear(_qMaterials);
        _active = 0;
        // The script fills the table through the natives bound in Register, so Register has to run
        // first.
        Igi2SessionScript.Run(resources, natives, Script);
        _logger.Information(LogCategory,
            $"{_rows.Count(r => r is not null)} materials read.");
    }

    private QvmValue SetActive(QvmCallContext call)
    {
        _active = call.GetInt32(0);
        return QvmValue.FromInt32(1);
    }

    private QvmValue DefineQ(QvmCallContext call)
    {
        // Colour channels come in as 20-bit fixed point: 1048576 maps to 1.0 and 524288 to 0.5.
        float Channel(int value) => ((X87Single)value * (X87Single)(1d / 1048576)).F;
        // An out-of-range active row is ignored silently; the script still gets 1.
        if ((uint)_active < Rows)
            _qMaterials[_active] = new Igi2QMaterial(
                call.GetSingle(0), call.GetSingle(1), call.GetSingle(2),
                new Vector3f(Channel(call.GetInt32(3)), Channel(call.GetInt32(4)),
                    Channel(call.GetInt32(5))));
        return QvmValue.FromInt32(1);
    }

    private QvmValue Define(QvmCallContext call)
    {
        // 0 name, 1..5 surface values, 6..13 walk + 14..21 run sounds, 22 land,
        // 23..25 dead-body landing, 26 rain, 27..32 bullet hits, 33..34 grenade
        // hits, 35 knife, then the bullet-in and bullet-out effects.
        var cursor = 6;
        // The cursor starts at argument 6 and every read moves it forward, so the read order has
        // to follow the argument layout exactly.
        var walk = Strings(call, ref cursor, 8);
        var run = Strings(call, ref cursor, 8);
        var land = Text(call, cursor++, 32);
        var deadBody = Strings(call, ref cursor, 3);
        var rain = Text(call, cursor++, 32);
        var bulletHits = Strings(call, ref cursor, 6);
        var grenadeHits = Strings(call, ref cursor, 2);
        var knife = Text(call, cursor++, 32);
        // Effects are variable length: a gun-shot effect takes 7 arguments and any other type
        // takes 1, so the leave effect's position depends on the enter effect.
        var enter = Effect(call, ref cursor);
        var leave = Effect(call, ref cursor);

        // All arguments are read before the range check, which keeps the reads in order even when
        // the row gets dropped.
        if ((uint)_active >= Rows)
        {
            _logger.Warning(LogCategory,
                $"Material row {_active} is outside the table's {Rows}.");
            return QvmValue.FromInt32(1);
        }
        // A QMaterial has to be defined for the same row beforehand; otherwise the row gets the
        // cleared all-zero physics material.
        _rows[_active] = new Igi2GameMaterial
        {
            QMaterial = _qMaterials[_active],
            Index = _active,
            Name = Text(call, 0, 32),
            PenetrationPower = call.GetSingle(1),
            MaxAngleForRicochet = call.GetSingle(2),
            MinThickness = call.GetSingle(3),
            IsWalkThrough = (sbyte)call.GetInt32(4) != 0,
            AiEventRange = call.GetSingle(5),
            WalkSounds = walk,
            RunSounds = run,
            LandSound = land,
            DeadBodyLandSounds = deadBody,
            RainSound = rain,
            BulletHitSounds = bulletHits,
            GrenadeHitSounds = grenadeHits,
            KnifeHitSound = knife,
            BulletEnterEffect = enter,
            BulletLeaveEffect = leave
        };
        return QvmValue.FromInt32(1);
    }

    private Igi2MaterialEffect Effect(QvmCallContext call, ref int cursor)
    {
        // The type is cut to 16 bits before it is compared with the registered id.
        var type = (ushort)call.GetInt32(cursor++);
        if (type != _gunShotEffectType)
            return new Igi2MaterialEffect(type, null);
        var isSmoke = (sbyte)call.GetInt32(cursor++) != 0;
        var isParticle = (sbyte)call.GetInt32(cursor++) != 0;
        var hole = Text(call, cursor++, 24);
        var noPenHole = Text(call, cursor++, 24);
        // The script supplies the size in units of 1/4096, so 0.5 becomes 2048.
        var size = ((X87Single)call.GetSingle(cursor++) * (X87Single)4096d).F;
        var model = Text(call, cursor++, 32);
        return new Igi2MaterialEffect(type,
            new Igi2GunShotEffectParameters(isSmoke, isParticle, hole, noPenHole,
                size, model));
    }

    private static string[] Strings(QvmCallContext call, ref int cursor, int count)
    {
        var values = new string[count];
        for (var index = 0; index < count; index++)
            values[index] = Text(call, cursor++, 32);
        return values;
    }

    private static string Text(QvmCallContext call, int index, int size)
    {
        var value = call.GetString(index);
        // Fits a fixed field with room for a terminator: with size 32, a string of 32 or more
        // characters keeps its first 31.
        return value.Length >= size ? value[..(size - 1)] : value;
    }
}
