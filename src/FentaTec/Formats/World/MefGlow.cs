using FentaTec.Core.Numerics;

namespace FentaTec.Formats.World;

/// <summary>
///     One world glow: an emitter position, a radius and an RGB colour.
/// </summary>
/// <param name="Position">The emitter’s position.</param>
/// <param name="Radius">The glow's radius.</param>
/// <param name="Colour">The RGB tint in its storage order.</param>
public readonly record struct MefGlow(Vector3f Position, float Radius, Vector3f Colour)
{
    /// <summary>The byte size of one glow record.</summary>
    public const int Stride = 32;

    /// <summary>The emitter's position.</summary>
    public Vector3f Position { get; init; } = Position;

    /// <summary>The glow's radius.</summary>
    public float Radius { get; init; } = Radius;

    /// <summary>The RGB tint in its storage order.</summary>
    public Vector3f Colour { get; init; } = Colour;

    /// <inheritdoc />
    public override string ToString() => $"glow at {this.Position} r={this.Radius:0.#} {this.Colour}";
}
