namespace FentaTec.Game.Igi2.Vehicles;

/// <summary>
/// What one driver tick decided.
/// </summary>
enum Igi2CarAiStep
{
    /// <summary>
    /// The type is internal, and Drive at 0 is its default value.
    /// </summary>
    Drive,
    Stop,
    Skip,
}
