namespace FentaTec.Game.Igi2.Collision;

/// <summary>
/// What the collision build knows about a collider's owner: its class name, the level object it came from,
/// its model, and its depth in the owner's hierarchy.
/// </summary>
/// <param name="TypeName">The owner's class name.</param>
public sealed record Igi2CollisionOwner(string TypeName, int LevelId, string Model, int Depth)
{
    /// <summary>
    /// The glass key of the owner, when it has one.
    /// </summary>
    public string? GlassKey { get; init; }

    /// <summary>
    /// Whether the owner is a sector.
    /// </summary>
    public bool IsSector { get; init; }
}
