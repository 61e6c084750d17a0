namespace GarnoVik.Presentation;

/// <summary>
/// The pointer on a computer screen, in the computer's own units.
/// </summary>
public readonly record struct ComputerPointer(
    float X,
    float Y,
    bool Dragging,
    float Width);
