using FentaTec.Core.Numerics;

namespace FentaTec.Formats.Animation;

/// <summary>Timed trigger event from <c>ANIMATION/Triggers/TRIGGERS_TIME/TIME_*</c>.</summary>
public readonly record struct Igi2AnimationTrigger(
    int Time,
    int Bone,
    int TriggerId,
    Vector3f Position)
{
    /// <summary>Sentinel value meaning the trigger isn't tied to a specific bone vertex.</summary>
    public const int NoBone = -1;
}
