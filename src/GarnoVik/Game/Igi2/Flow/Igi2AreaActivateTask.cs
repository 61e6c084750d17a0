/*
 * Counts how many objects of selected kinds stand inside an oriented box and exposes the count as
 * nActive. The Criteria expression is evaluated once into a bit mask, using the bit layout and
 * script constants from Igi2AreaCriteria. Each Run sums Count over the set bits. The host supplies
 * the candidates through Humans, Player, CameraPosition and VehiclePositions. Prepare, called
 * after parsing, builds the rotation frame and half-extents that IsInside tests against.
 */
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Tasks;
using GarnoVik.Scripting.Expressions;
using GarnoVik.Scripting.Runtime;

namespace GarnoVik.Game.Igi2.Flow;

/// <summary>
/// IsSideKick defaults to false and SideKickPosition defaults to the root position, so implementers
/// override them only for sidekicks.
/// </summary>
public interface IIgi2AreaOccupant
{
    int Team { get; }
    bool IsDead { get; }
    bool IsActive { get; }
    bool IsAi { get; }
    Vector3d RootPosition { get; }
    bool IsSideKick => false;
    Vector3d SideKickPosition => RootPosition;
}

public static class Igi2AreaCriteria
{
    public const int Vehicle = 1 << 0;
    public const int Camera = 1 << 1;
    public const int Human = 1 << 2;
    public const int FirstTeam = 1 << 3;
    public const int Teams = 8;
    public const int HumanPlayer = 1 << 11;
    public const int SideKick = 1 << 12;
    public const int Count = 13;
    /// <summary>
    /// Team bits occupy 3..10. For example, team 2 gives 8 &lt;&lt; 2 = 32. Out-of-range teams give
    /// 0, which matches no mask.
    /// </summary>
    public static int Team(int team) => team is >= 0 and < Teams ? FirstTeam << team : 0;
    /// <summary>Registers the criteria selector bits as script constants.</summary>
    public static void Register(NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(natives);
        natives.RegisterConstant("CRITERIA_VEHICLE", Vehicle);
        natives.RegisterConstant("CRITERIA_CAMERA", Camera);
        natives.RegisterConstant("CRITERIA_HUMAN", Human);
        // Produces CRITERIA_HUMAN0 through CRITERIA_HUMAN7, for example CRITERIA_HUMAN0 = 8.
        for (int i = 0; i < Teams; i++) natives.RegisterConstant("CRITERIA_HUMAN" + i, Team(i));
        natives.RegisterConstant("CRITERIA_HUMANPLAYER", HumanPlayer); natives.RegisterConstant("CRITERIA_HUMANAI_SIDEKICK", SideKick);
    }
}

/// <summary>Inner OBB area.</summary>
public sealed partial class Igi2AreaActivateTask : Igi2Task
{
    public const string TypeName = "AreaActivate";
    /// <summary>
    /// Zero-angle frame until Prepare replaces it.
    /// </summary>
    private float[] _frame = EngineEuler.Rotation(0f, 0f, 0f);
    private Vector3f _half;
    /// <summary>
    /// Null until the first Run; an empty Criteria string gives 0, and then nothing is counted.
    /// </summary>
    private int? _mask;
    private int _active;
    private int _clientId;

    [ScriptParam(ScriptParamType.Real64x3, "Position")] public Vector3d Position { get; set; }
    [ScriptParam(ScriptParamType.Real32x9, "Orientation")] public Vector3f Orientation { get; set; }
    [ScriptParam(ScriptParamType.Real32x3, "Dimensions")] public Vector3f Dimensions { get; set; }
    [ScriptParam(ScriptParamType.String, "Criteria")] public string Criteria { get; set; } = string.Empty;
    public int Active => _active;
    public int Mask => _mask.GetValueOrDefault();
    public bool IsDetectionDisabled { get; set; }
    public IReadOnlyList<IIgi2AreaOccupant> Humans { get; set; } = [];
    public Func<Vector3d?> CameraPosition { get; set; } = () => null;
    public Func<IEnumerable<Vector3d>> VehiclePositions { get; set; } = () => [];
    public IIgi2AreaOccupant? Player { get; set; }

    public void Prepare()
    {
        var orientation = Orientation;
        _frame = EngineEuler.Rotation(orientation.X, orientation.Y, orientation.Z);
        var dimensions = Dimensions;
        // The half-extents are computed in X87Single arithmetic and then narrowed to float.
        _half = new Vector3f(((X87Single)dimensions.X * (X87Single)0.5).F, ((X87Single)dimensions.Y * (X87Single)0.5).F, ((X87Single)dimensions.Z * (X87Single)0.5).F);
    }

    public bool IsInside(Vector3d point)
    {
        var f = _frame;
        // Subtracts the box position, then rotates the offset into the box's axes: elements 0,3,6
        // give local X, 1,4,7 give Y, and 2,5,8 give Z. Terms are summed z, then y, then x, and
        // reordering them can change the rounding.
        X87Single x = (X87Single)point.X - (X87Single)Position.X, y = (X87Single)point.Y - (X87Single)Position.Y, z = (X87Single)point.Z - (X87Single)Position.Z;
        float ox = (z * (X87Single)f[6] + y * (X87Single)f[3] + x * (X87Single)f[0]).F;
        float oy = (z * (X87Single)f[7] + y * (X87Single)f[4] + x * (X87Single)f[1]).F;
        float oz = (z * (X87Single)f[8] + y * (X87Single)f[5] + x * (X87Single)f[2]).F;
        // The comparisons are negated, so faces count as inside, and a NaN coordinate makes every
        // test false and is reported as inside.
        return !(ox > _half.X) && !(oy > _half.Y) && !(oz > _half.Z) && !(-_half.X > ox) && !(-_half.Y > oy) && !(-_half.Z > oz);
    }

    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        // Evaluated only once; later edits to Criteria have no effect.
        _mask ??= Criteria.Length == 0 ? 0 : (int)LevelExpression.Truncate(level.Evaluate(Igi2LevelExpressions.Create(Criteria, Name, level.Natives)));
        int mask = _mask.Value, total = 0;
        for (int bit = 0; bit < Igi2AreaCriteria.Count; bit++)
        {
            int criterion = 1 << bit;
            if ((mask & criterion) != 0) total += Count(criterion, mask);
        }
        // While detection is disabled, nActive keeps its last value, but children still run below.
        if (!IsDetectionDisabled) _active = total;
        level.RunChildren(this);
    }

    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        variables.BindInt(this, "nActive", () => _active, value => _active = value);
        variables.BindInt(this, "nClientID", () => _clientId, value => _clientId = value);
    }

    protected override void OnParsed() => Prepare();

    private int Count(int criterion, int mask)
    {
        int count = 0;
        if (criterion == Igi2AreaCriteria.HumanPlayer)
        {
            var human = Player;
            // The player counts as 0 or 1, with no active or dead check.
            return human is not null && IsInside(human.RootPosition) ? 1 : 0;
        }
        if (criterion == Igi2AreaCriteria.Camera)
        {
            var position = CameraPosition();
            return position is not null && IsInside(position.Value) ? 1 : 0;
        }
        if (criterion == Igi2AreaCriteria.Vehicle)
        {
            foreach (var position in VehiclePositions()) if (IsInside(position)) count++;
            return count;
        }
        if (criterion == Igi2AreaCriteria.SideKick)
        {
            // Sidekicks are tested at SideKickPosition, not at their root position.
            foreach (var human in Humans) if (human.IsSideKick && IsInside(human.SideKickPosition)) count++;
            return count;
        }
        if (criterion == Igi2AreaCriteria.Human)
        {
            // Counts active humans of any team, with no death check.
            foreach (var human in Humans) if (human.IsActive && IsInside(human.RootPosition)) count++;
            return count;
        }
        // A human matches when its team bit appears anywhere in the mask. Dead AI are skipped,
        // while dead non-AI humans still count.
        if (criterion is >= Igi2AreaCriteria.FirstTeam and < Igi2AreaCriteria.HumanPlayer)
            foreach (var human in Humans)
                if ((Igi2AreaCriteria.Team(human.Team) & mask) != 0 && (!human.IsAi || !human.IsDead) && IsInside(human.RootPosition))
                    count++;
        return count;
    }
}
