using FentaTec.Core.Numerics;

namespace FentaTec.Game.Physics;

/// <summary>
/// A batch of bounded traces through one world mesh.
/// </summary>
/// <remarks>
/// <see cref="Count" /> caps how many lines are traced and may not exceed the length of the
/// parallel arrays it reads back.
/// </remarks>
public sealed class WorldLineTrace {
    /// <summary>
    /// The material number of air.
    /// </summary>
    public const int AirMaterial = 0;

    /// <summary>
    /// Zero lines is allowed and gives empty arrays with Count zero.
    /// </summary>
    public WorldLineTrace(int lineCount) {
        ArgumentOutOfRangeException.ThrowIfNegative(lineCount);

        // The three arrays share one length, so index i in each describes the same segment.
        Starts = new Vector3d[lineCount];
        Ends = new Vector3d[lineCount];
        Intersections = new WorldIntersection[lineCount];
        Count = lineCount;

        // Each slot gets its own intersection instance, so results never alias between lines.
        for (var i = 0; i < lineCount; i++) {
            Intersections[i] = new WorldIntersection();
        }
    }

    /// <summary>
    /// Count is kept in a field so the setter can check it against the array length.
    /// </summary>
    private int _count;

    /// <summary>
    /// The number of segments to trace, at most the length of each array.
    /// </summary>
    public int Count {
        get => _count;
        set {
            ArgumentOutOfRangeException.ThrowIfNegative(value);
            // Checked against Starts alone, which holds because all three arrays are allocated
            // with the same length and never replaced.
            ArgumentOutOfRangeException.ThrowIfGreaterThan(value, Starts.Length);
            _count = value;
        }
    }

    public Vector3d[] Starts { get; }
    public Vector3d[] Ends { get; }
    public WorldIntersection[] Intersections { get; }

    /// <summary>
    /// The mesh every segment is traced against.
    /// </summary>
    public int Mesh { get; set; }

    /// <summary>
    /// Whether a hit on a portal material steps the trace through to the far region.
    /// </summary>
    public bool TracePortals { get; set; }

    /// <summary>
    /// A material left out of the accounting, such as air passed through.
    /// </summary>
    public int IgnoreMaterial { get; set; }

    /// <summary>
    /// The predicate tile candidates are filtered through, <see langword="null"/> to accept them all.
    /// </summary>
    public Func<object, bool>? Includes { get; set; }

    /// <summary>
    /// The scene light each traced surface is evaluated against, <c>null</c> when there is none.
    /// </summary>
    public IWorldSceneLighting? Lighting { get; set; }

    /// <summary>
    /// The opaque value handed to the evaluator.
    /// </summary>
    public object? Evaluator { get; set; }
}
