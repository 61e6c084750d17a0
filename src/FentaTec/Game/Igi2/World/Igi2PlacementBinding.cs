namespace FentaTec.Game.Igi2.World;

/// <summary>
/// How an object is placed: its model and position, with an optional
/// orientation, an alternate model and the condition for it, a mounted model
/// with its angles, the enumerated items, and what it is mounted on.
/// </summary>
public readonly record struct Igi2PlacementBinding(
    string Model,
    string Position,
    string Orientation = "",
    string Gamma = "",
    string AlternateModel = "",
    string AlternateWhen = "",
    string MountedModel = "",
    string MountedAlpha = "",
    string MountedGamma = "",
    IReadOnlyList<string>? Enumerated = null,
    string MountedOn = "");
