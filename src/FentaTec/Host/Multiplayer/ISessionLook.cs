namespace FentaTec.Host.Multiplayer;

/// <summary>
/// How the host decides what a distant body walks in: the world model's own, or this
/// player's uploaded skin. A view property, never captured: the body's form changes whenever
/// the player's own change.
/// </summary>
public interface ISessionLook
{
    /// <summary>
    /// The player's uploaded skin; null falls back to the world model's own.
    /// </summary>
    string? OwnSkin { get; }
}
