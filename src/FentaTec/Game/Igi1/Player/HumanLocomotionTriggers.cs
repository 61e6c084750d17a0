using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi1.Player;

/// <summary>
/// The locomotion trigger table: double-taps of the quick-duck and leap keys, each a
/// press, release, press, release sequence within the tap window.
/// </summary>
public static class HumanLocomotionTriggers
{
    public const int Count = 2;

    /// <summary>Quick-duck key, bit 9.</summary>
    public const uint FirstMask = 1u << 9;

    /// <summary>Leap key, bit 19.</summary>
    public const uint SecondMask = 1u << 19;

    /// <summary>The tick span each following step of a double-tap must land within.</summary>
    public const byte WindowTicks = 6;

    /// <summary>
    /// Steps alternate pressed and released for the masked key; the first has no window and each
    /// later step must follow within WindowTicks.
    /// </summary>
    public static TaskStateTrigger DoubleTap(uint mask) => new(
    [
        new TaskStateStep(true, 0, mask),
        new TaskStateStep(false, WindowTicks, mask),
        new TaskStateStep(true, WindowTicks, mask),
        new TaskStateStep(false, WindowTicks, mask),
    ]);

    /// <summary>
    /// Order matters: index 0 is the quick-duck trigger, index 1 the leap trigger, matching Count.
    /// </summary>
    public static IReadOnlyList<TaskStateTrigger> Create() =>
    [
        DoubleTap(FirstMask),
        DoubleTap(SecondMask),
    ];
}
