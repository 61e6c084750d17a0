using FentaTec.Formats.Animation;

namespace FentaTec.Game.Igi2.Animation;

/// <summary>A task an animation trigger reaches out to.</summary>
public interface IIgi2AnimTriggerTarget
{
    /// <summary>Acts on one trigger the clip has fired this tick.</summary>
    void Trigger(in Igi2AnimationTrigger trigger);
}
