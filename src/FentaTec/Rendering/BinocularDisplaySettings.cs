/*
 * Holds binocular display options; only Amount decides IsActive, so Aberration and Seconds alone
 * never make it active.
 */
namespace FentaTec.Rendering;

public readonly record struct BinocularDisplaySettings(
    float Amount  = 0f,
    float Aberration = 0f,
    float Seconds = 0f)
{
    public float Amount { get; init; } = Amount;

    public float Aberration { get; init; } = Aberration;

    public float Seconds { get; init; } = Seconds;

    public bool IsActive => Amount > 0f;
}
