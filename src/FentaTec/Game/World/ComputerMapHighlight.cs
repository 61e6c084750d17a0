using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>
/// One highlighted marker on the in-game computer map: world position, title
/// resource, sprite and an optional title text.
/// </summary>
public readonly record struct ComputerMapHighlight(
    Vector3d Position,
    string TitleResource,
    string Sprite)
{
    /// <summary>
    /// The title is optional and is set separately from the positional members, so it stays null
    /// when not given.
    /// </summary>
    public string? Title { get; init; }
}
