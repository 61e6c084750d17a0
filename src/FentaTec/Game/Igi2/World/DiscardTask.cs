using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi2.World;

/// <summary>A rectangular terrain-discard area placed by a mission script.</summary>
/// <remarks>
/// Parameter order is Position (vector), Width, Height (floats).
/// </remarks>
public sealed class DiscardTask : Igi2Task
{
    /// <summary>The script/qvm name of the built-in class.</summary>
    public const string TypeName = "DiscardTask";

    /// <summary>
    /// Order must match BindScriptParameters: Position, then Width, then Height.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Position", ScriptParamType.Real64x3),
        new("Width", ScriptParamType.Real32),
        new("Height", ScriptParamType.Real32),
    ];

    /// <summary>The window centre: X, Y, Z.</summary>
    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    /// <summary>Half-width of the window; scaled by 2048 around the centre X.</summary>
    [ScriptParam(ScriptParamType.Real32, "Width")]
    public float Width { get; set; }

    /// <summary>Half-height of the window; scaled by 2048 around the centre Y.</summary>
    [ScriptParam(ScriptParamType.Real32, "Height")]
    public float Height { get; set; }

    /// <summary>The discard window in the title's terrain XY plane.</summary>
    public Igi2TerrainDiscard Region => Igi2TerrainDiscard.From(this);

    /// <inheritdoc />
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <inheritdoc />
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // Reads follow the declared parameter order; reordering either list would shift values
        // into the wrong properties.
        Position = reader.ReadReal64x3();
        Width = reader.ReadReal32();
        Height = reader.ReadReal32();
    }

    /// <inheritdoc />
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Position": value = Position; return true;
            case "Width": value = Width; return true;
            case "Height": value = Height; return true;
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    /// <inheritdoc />
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Position":
                // Only an exact Vector3d matches; any other value breaks out and returns false
                // with Position unchanged.
                if (value is Vector3d position)
                {
                    Position = position; return true;
                }
                break;

            case "Width":
                // Pattern matching takes only a boxed float, so a boxed double or int is rejected
                // rather than converted.
                if (value is float width)
                {
                    Width = width; return true;
                }

                break;

            case "Height":
                if (value is float height)
                {
                    Height = height; return true;
                }

                break;

            default:
                return base.TrySetScriptValue(name, value);
        }

        // Reached only when a known name got a value of the wrong type.
        return false;
    }
}

/// <summary>
/// One terrain discard window as four plain doubles in the title's terrain coordinates, used for the
/// XY containment test.
/// </summary>
public readonly record struct Igi2TerrainDiscard(double MinX, double MinY, double MaxX, double MaxY)
{
    /// <summary>The region a placed discard task describes, in terrain coordinates.</summary>
    public static Igi2TerrainDiscard From(DiscardTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        // Width is a half-extent scaled by 2048, so Width 1 at X 100 gives MinX -1948 and MaxX
        // 2148.
        var halfWidth = task.Width * 2048d;
        var halfHeight = task.Height * 2048d;
        // A negative Width or Height makes Min greater than Max, and Contains then never returns
        // true.
        return new(
            task.Position.X - halfWidth, task.Position.Y - halfHeight,
            task.Position.X + halfWidth, task.Position.Y + halfHeight);
    }

    /// <summary>Both coordinates inside the window, edges included.</summary>
    public bool Contains(double x, double y)
        => x >= MinX && x <= MaxX && y >= MinY && y <= MaxY;

    /// <summary>Whether any of the regions contains the point.</summary>
    public static bool AnyContains(ReadOnlySpan<Igi2TerrainDiscard> regions, double x, double y)
    {
        // An empty span yields false.
        foreach (var region in regions)
        {
            if (region.Contains(x, y))
            {
                return true;
            }
        }

        return false;
    }

    /// <inheritdoc />
    public override string ToString() => $"terrain discard ({MinX}, {MinY})..({MaxX}, {MaxY})";
}

/// <summary>
/// One terrain discard window relative to a terrain origin, with its bounds kept in single storage
/// and computed through the x87 single-precision model.
/// </summary>
public readonly record struct Igi2DiscardBox(float MinX, float MinY, float MaxX, float MaxY)
{
    /// <summary>The discard window a placed terrain task describes, bounds kept in single storage.</summary>
    public static Igi2DiscardBox From(DiscardTask task, Vector3d terrain)
    {
        ArgumentNullException.ThrowIfNull(task);
        // X is narrowed to float here, while the Y centre stays in the x87 model until the
        // subtractions below.
        var centerX = ((X87Single)task.Position.X - (X87Single)terrain.X).F;
        var centerY = (X87Single)task.Position.Y - (X87Single)terrain.Y;
        // Chain evaluated through the x87 single-precision model.
        var halfWidthTerms = (X87Single)task.Width * (X87Single)2048f;
        var halfHeightTerms = (X87Single)task.Height * (X87Single)2048f;
        // Operand order in each sum is kept as written; with single-precision rounding a different
        // order can change the stored bound.
        float minX = ((X87Single)centerX - halfWidthTerms).F;
        float minY = (centerY - halfHeightTerms).F;
        // Max bounds add the half-extent to the centre, in the reverse operand order from the Min
        // subtractions.
        float maxX = (halfWidthTerms + (X87Single)centerX).F;
        float maxY = (halfHeightTerms + centerY).F;
        return new(minX, minY, maxX, maxY);
    }

    /// <summary>Both coordinates inside the window, edges included.</summary>
    public bool Contains(float x, float y)
        => x >= MinX && x <= MaxX && y >= MinY && y <= MaxY;

    /// <summary>Whether any of the boxes contains the point.</summary>
    public static bool AnyContains(ReadOnlySpan<Igi2DiscardBox> boxes, float x, float y)
    {
        // An empty span yields false; the first box that matches ends the scan.
        foreach (var box in boxes)
        {
            if (box.Contains(x, y))
            {
                return true;
            }
        }

        return false;
    }
}
