using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Level;
using FentaTec.Game.Saves;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.Flow;

/// <summary>
/// A trigger area: a box placed at <see cref="Position"/>, turned by <see cref="Orientation"/> and
/// sized by <see cref="Dimensions"/>. Each time the level runs it, it counts the occupants its
/// Criteria mask takes (through the level's <see cref="LevelRun.Areas"/>) into
/// <see cref="Active"/>, which scripts read as <c>nActive</c>.
/// </summary>
/// <remarks>
/// Occupancy is judged against the axis-aligned box that encloses the turned one, as the
/// original's collision-unit bounds are.
/// </remarks>
public class AreaActivateTask : TickedTask, IExchangedState
{
    public const string TypeName = "AreaActivate";

    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Position", ScriptParamType.Real64x3),
        new("Orientation", ScriptParamType.Real32x9),
        new("Dimensions", ScriptParamType.Real32x3),
        new("Criteria", ScriptParamType.LevelExpression),
    ];

    private Vector3d _minimum;
    private Vector3d _maximum;
    private LevelExpression? _criteria;

    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    /// <summary>The box's Euler angles.</summary>
    [ScriptParam(ScriptParamType.Real32x9, "Orientation")]
    public Vector3f Orientation { get; set; }

    /// <summary>The box's full size along each of its axes.</summary>
    [ScriptParam(ScriptParamType.Real32x3, "Dimensions")]
    public Vector3f Dimensions { get; set; }

    /// <summary>The <c>CRITERIA_*</c> mask of what the area counts.</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "Criteria")]
    public string Criteria { get; set; } = string.Empty;

    /// <summary>How many occupants the area held when it last counted.</summary>
    public int Active { get; set; }

    /// <summary>Builds the area's bounds from its placement; run once the parameters are bound.</summary>
    public virtual void Prepare()
    {
        Matrix3f orientation = Matrix3f.FromEngineEulerAngles(Orientation.X, Orientation.Y, Orientation.Z);
        Vector3f half = Dimensions * 0.5f;
        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
        // Bits 0, 1 and 2 of the corner index pick the sign on X, Y and Z, so the eight values
        // visit every corner once.
        for (int corner = 0; corner < 8; corner++)
        {
            Vector3f local = new(
                (corner & 1) == 0 ? half.X : -half.X,
                (corner & 2) == 0 ? half.Y : -half.Y,
                (corner & 4) == 0 ? half.Z : -half.Z);
            Vector3f turned = orientation.Transposed().Transform(local);
            Vector3d world = Position + new Vector3d(turned.X, turned.Y, turned.Z);
            minX = Math.Min(minX, world.X);
            minY = Math.Min(minY, world.Y);
            minZ = Math.Min(minZ, world.Z);
            maxX = Math.Max(maxX, world.X);
            maxY = Math.Max(maxY, world.Y);
            maxZ = Math.Max(maxZ, world.Z);
        }

        _minimum = new Vector3d(minX, minY, minZ);
        _maximum = new Vector3d(maxX, maxY, maxZ);
    }

    /// <summary>Whether <paramref name="point"/> stands in the area; the bounds include their faces.</summary>
    public virtual bool IsInside(Vector3d point) =>
        point.X >= _minimum.X && point.X <= _maximum.X
        && point.Y >= _minimum.Y && point.Y <= _maximum.Y
        && point.Z >= _minimum.Z && point.Z <= _maximum.Z;

    public override void Run(LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        level.RunChildren(this);
        if (!CountsUnder(level))
        {
            return;
        }

        // The mask is compiled once and evaluated on every run, so it may name level variables.
        _criteria ??= level.Compile(Criteria, this);
        int mask = _criteria.IsEmpty ? 0 : (int)LevelExpression.Truncate(level.Evaluate(_criteria));
        Count(level, mask);
    }

    /// <summary>Whether the area counts under <paramref name="level"/>; a replica takes the counts from the host.</summary>
    protected virtual bool CountsUnder(LevelRun level) => level.EvaluatesExpressions;

    /// <summary>Counts the occupants the <paramref name="mask"/> takes into <see cref="Active"/>.</summary>
    protected virtual void Count(LevelRun level, int mask) => Active = level.Areas.Count(this, mask);

    /// <summary>The saved state is the count.</summary>
    public void Exchange(StateExchange exchange)
    {
        ArgumentNullException.ThrowIfNull(exchange);
        Active = exchange.Int(Active);
    }

    protected override void OnParsed() => Prepare();

    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        variables.BindInt(this, "nActive", () => Active, value => Active = value, 4);
    }

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // Read in the order of GeneratedScriptParameters.
        Position = reader.ReadReal64x3();
        Orientation = reader.ReadReal32x9();
        Dimensions = reader.ReadReal32x3();
        Criteria = reader.ReadString();
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Position":
                value = Position;
                return true;
            case "Orientation":
                value = Orientation;
                return true;
            case "Dimensions":
                value = Dimensions;
                return true;
            case "Criteria":
                value = Criteria;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Position" when value is Vector3d position:
                Position = position;
                return true;
            case "Orientation" when value is Vector3f orientation:
                Orientation = orientation;
                return true;
            case "Dimensions" when value is Vector3f dimensions:
                Dimensions = dimensions;
                return true;
            case "Criteria" when value is string criteria:
                Criteria = criteria;
                return true;
            case "Position" or "Orientation" or "Dimensions" or "Criteria":
                // A value of the wrong type is refused and the property stays unchanged.
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }
}
