/*
 * Runs a fence placed by position and a yaw angle, with its ends taken from magic vertices 0 and 1
 * of its model. Each Run re-evaluates the electric expression, creates or removes a humming
 * ambient area to match, then runs child tasks and the hum. While electric, Notify shocks people
 * inside a box around the fence line. While not electric and climbable, EvaluateActivate offers
 * the fence for climbing to a viewer standing near it and facing it. Prepare must run after
 * parsing, because every fence-space test uses the frame it builds from Gamma.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Titles;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.Audio;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.World;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.Igi2.Interaction;

/// <summary>OBJECT_FENCE: a climbable fence that shocks nearby people and hums while its electric
/// expression holds.</summary>
public sealed class Igi2FenceTask : Igi2Task, IIgi2PlacedTask, IIgi2Fence, IIgi2Activatable, IIgi2Notified
{
    public const string TypeName = "Fence";
    public const string HumSound = "elfence_loop";
    public const float ActivateTime = 6.0F;
    /// <summary>
    /// Compiled on the first Run and reused afterwards, so changing ElectricExpression later has no
    /// effect.
    /// </summary>
    private LevelExpression? _electric;
    private Igi2AmbientAreaTask? _hum;

    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Gamma")]
    public float Gamma { get; set; }

    [ScriptParam(ScriptParamType.VarString, "Model")]
    public string Model { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.Bool8, "Climbable")]
    public bool IsClimbable { get; set; } = true;

    [ScriptParam(ScriptParamType.LevelExpression, "Electric Expression")]
    public string ElectricExpression { get; set; } = string.Empty;

    /// <summary>
    /// Row-major 3x3 rotation; Local applies its transpose to bring world points into fence space,
    /// and MakeHum applies it directly to go back.
    /// </summary>
    private float[] _frame = EngineEuler.Rotation(0.0F, 0.0F, 0.0F);
    public bool IsElectric { get; private set; }
    public Igi2AmbientAreaTask? Hum => _hum;

    public IReadOnlyList<float> Frame => _frame;
    [LevelService] public Func<string, MefModel?>? Models { get; set; }
    /// <summary>
    /// Called on each new hum before its Prepare.
    /// </summary>
    public Action<Igi2AmbientAreaTask>? EquipHum { get; set; }

    public Vector3d Centre => Position;
    // zero while the model is not loaded.
    public float Radius => Models?.Invoke(Model)?.NativeMarkerBound ?? 0.0F;
    public Igi2ActivateKind Kind => Igi2ActivateKind.Fence;

    public void Prepare()
    {
        // A rotation about the vertical axis; e.g. Gamma 0 gives the identity, so fence x runs
        // along world x.
        var sinGamma = X87Single.Sin((X87Single)Gamma).F;
        var cosGamma = X87Single.Cos((X87Single)Gamma).F;
        _frame = [cosGamma, -sinGamma, 0.0F, sinGamma, cosGamma, 0.0F, 0.0F, 0.0F, 1.0F];
    }

    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        _electric ??= Igi2LevelExpressions.Create(ElectricExpression, Name, level.Natives);
        // An empty expression means not electric; otherwise the truncated result is cast to a
        // byte, and any nonzero byte means electric.
        IsElectric = !_electric.IsEmpty && (byte)LevelExpression.Truncate(level.Evaluate(_electric)) != 0;
        // The hum exists exactly while the fence is electric: it is removed from the world when
        // power goes off and rebuilt when power comes back.
        if (_hum is not null)
        {
            if (!IsElectric)
            { _hum.RemoveFromWorld(); _hum = null; }
        }
        else if (IsElectric)
        {
            _hum = MakeHum();
        }
        // Children run before the hum, and a new hum already runs on the pass that created it.
        level.RunChildren(this);
        _hum?.Run(level);
    }

    public void Notify(Igi2Human human, Vector3d position, float radius)
    {
        ArgumentNullException.ThrowIfNull(human);
        if (!IsElectric)
            return;
        // The box in fence space spans x from 2457.6 units before the first end to 2457.6 past the
        // second, |y| below 2457.6, and z between -4096 and 12288. At 4096 units per metre, that
        // is 0.6 m around the line, from 1 m below to 3 m above the origin.
        var (x, y, z) = Local(position);
        var (begin, end) = Ends();
        const float Half = 2457.6F;
        if (((X87Single)begin.X - (X87Single)Half).Value < x && ((X87Single)end.X + (X87Single)Half).Value > x
            && Math.Abs(y) < Half && z < 12288.0D && z > -4096.0D)
            (human as IIgi2ElectricTarget)?.ElectricDamage();
    }

    public void EvaluateActivate(Igi2EvaluateActivate context)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (IsElectric || !IsClimbable)
            return;
        // The viewer is brought into fence space with the same transpose as Local, but only x and
        // y are computed, so height plays no part.
        var f = _frame;
        var view = context.ViewPosition;
        var dx = (X87Single)view.X - (X87Single)Position.X;
        var dy = (X87Single)view.Y - (X87Single)Position.Y;
        var dz = (X87Single)view.Z - (X87Single)Position.Z;
        var x = ((X87Single)f[6] * dz + (X87Single)f[3] * dy + (X87Single)f[0] * dx).Value;
        var y = ((X87Single)f[7] * dz + (X87Single)f[1] * dx + (X87Single)f[4] * dy).Value;
        var (begin, end) = Ends();
        // The viewer must be within 8192 units (2 m) of the line sideways and strictly between the
        // ends, with no margin past them as Notify has.
        if (!(Math.Abs(y) < 8192.0D) || !(begin.X < x) || !(end.X > x))
            return;
        var viewer = context.ViewOrientation;
        // The eye vector is column 1 of the viewer orientation. Delta is the fence's local y axis,
        // flipped to point from the viewer's side toward the fence, and the fence is offered only
        // when they are under about 60 degrees apart.
        var eye = new Vector3f(viewer[1], viewer[4], viewer[7]);
        var sign = y > 0.0D ? -1.0F : 1.0F;
        var delta = new Vector3f(f[1] * sign, f[4] * sign, f[7] * sign);
        if (Igi2Pose.Angle(eye, delta) < 1.0471975803375244D)
            context.Take(this);
    }

    /// <summary>
    /// Only Position, Model and Gamma are reported; any other name, including Climbable, gives
    /// false and null.
    /// </summary>
    public bool TryGetValue(string name, out object? value) => (value = name switch
    {
        "Position" => Position,
        "Model" => Model,
        "Gamma" => Gamma,
        _ => null,
    }) is not null;

    protected override void OnParsed() => Prepare();

    private (Vector3f Begin, Vector3f End) Ends()
    {
        // When the model is not loaded, both ends stay at the zero vector.
        var model = Models?.Invoke(Model);
        var begin = new Vector3f();
        var end = new Vector3f();
        model?.TryGetMagicVertex(0, out begin);
        model?.TryGetMagicVertex(1, out end);
        return (begin, end);
    }

    /// <summary>
    /// Subtracts Position, then multiplies by the transpose of the frame to undo the rotation, all
    /// in x87 single precision.
    /// </summary>
    private (double X, double Y, double Z) Local(Vector3d point)
    {
        var f = _frame;
        var x = (X87Single)point.X - (X87Single)Position.X;
        var y = (X87Single)point.Y - (X87Single)Position.Y;
        var z = (X87Single)point.Z - (X87Single)Position.Z;
        return (((X87Single)f[6] * z + (X87Single)f[3] * y + (X87Single)f[0] * x).Value,
            ((X87Single)f[7] * z + (X87Single)f[4] * y + (X87Single)f[1] * x).Value,
            ((X87Single)f[8] * z + (X87Single)f[5] * y + (X87Single)f[2] * x).Value);
    }

    private Igi2AmbientAreaTask MakeHum()
    {
        var (begin, end) = Ends();
        var f = _frame;
        // The hum centre is the frame applied to (midpoint of the ends, 0, 8192) plus Position,
        // i.e. 2 m above the middle of the fence.
        var mid = ((X87Single)end.X + (X87Single)begin.X) * (X87Single)0.5D;
        Vector3d worldHalf = new(((X87Single)f[0] * mid + (X87Single)f[2] * (X87Single)8192.0D + (X87Single)f[1] * (X87Single)0.0D + (X87Single)Position.X).Value,
            ((X87Single)f[3] * mid + (X87Single)f[5] * (X87Single)8192.0D + (X87Single)f[4] * (X87Single)0.0D + (X87Single)Position.Y).Value,
            ((X87Single)f[6] * mid + (X87Single)f[8] * (X87Single)8192.0D + (X87Single)f[7] * (X87Single)0.0D + (X87Single)Position.Z).Value);
        // 0.0001220703125 is 1/8192, so ends at -8192 and 8192 give 16384/8192 + 1.5 = 3.5.
        var length = (((X87Single)end.X - (X87Single)begin.X) * (X87Single)0.0001220703125D + (X87Single)1.5D).Value;
        Igi2AmbientAreaTask hum = new();
        hum.SetParameters(worldHalf, f, new(length, 1.75D, 2.0D), 10.0D, HumSound);
        // EquipHum runs before Prepare, so whatever it sets on the hum is in place when the area
        // prepares.
        EquipHum?.Invoke(hum);
        hum.Prepare();
        return hum;
    }

    /// <summary>
    /// The order matches BindScriptParameters, which reads the values in this sequence.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters = [new("Position", ScriptParamType.Real64x3), new("Gamma", ScriptParamType.Real32), new("Model", ScriptParamType.VarString), new("Climbable", ScriptParamType.Bool8), new("Electric Expression", ScriptParamType.LevelExpression)];
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;
    protected override void BindLevelServices(IServiceCatalog services)
    {
        ArgumentNullException.ThrowIfNull(services);
        base.BindLevelServices(services);
        // If the catalog has no model lookup, Models keeps its current value.
        if (services.TryGet<Func<string, MefModel?>>(out var models))
            Models = models;
    }

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        Position = reader.ReadReal64x3();
        Gamma = reader.ReadReal32();
        Model = reader.ReadString();
        IsClimbable = reader.ReadBool8();
        ElectricExpression = reader.ReadString();
    }

    /// <summary>
    /// A wrong-typed value returns false and leaves the property unchanged. Setting Gamma here does
    /// not rebuild the frame; only Prepare does.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Position":
                if (value is not Vector3d position)
                    return false;
                Position = position;
                return true;
            case "Gamma":
                if (value is not float gamma)
                    return false;
                Gamma = gamma;
                return true;
            case "Model":
                if (value is not string model)
                    return false;
                Model = model;
                return true;
            case "Climbable":
                if (value is not bool climbable)
                    return false;
                IsClimbable = climbable;
                return true;
            case "Electric Expression":
                if (value is not string expression)
                    return false;
                ElectricExpression = expression;
                return true;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }

    /// <summary>
    /// Unlike TryGetValue, this also reports Climbable and Electric Expression, and unknown names
    /// fall through to the base task.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Position":
                value = Position;
                return true;
            case "Gamma":
                value = Gamma;
                return true;
            case "Model":
                value = Model;
                return true;
            case "Climbable":
                value = IsClimbable;
                return true;
            case "Electric Expression":
                value = ElectricExpression;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }
}
