/*
 * Two adapters pass animation triggers to one player: body triggers go to TriggerFromBody and view
 * triggers go to TriggerFromView.
 */
using FentaTec.Game.Igi2.Animation;
using FentaTec.Formats.Animation;

namespace FentaTec.Game.Igi2.Player;

internal sealed class Igi2PlayerBodyTriggers(Igi2HumanPlayer player) : IIgi2AnimTriggerTarget
{
    public void Trigger(in Igi2AnimationTrigger trigger) => player.TriggerFromBody(in trigger);
    /// <summary>
    /// Whether called through the interface or directly, the trigger ends in the same player
    /// method.
    /// </summary>
    void IIgi2AnimTriggerTarget.Trigger(in Igi2AnimationTrigger trigger) => Trigger(in trigger);
}

internal sealed class Igi2PlayerViewTriggers(Igi2HumanPlayer player) : IIgi2AnimTriggerTarget
{
    public void Trigger(in Igi2AnimationTrigger trigger) => player.TriggerFromView(in trigger);
    void IIgi2AnimTriggerTarget.Trigger(in Igi2AnimationTrigger trigger) => Trigger(in trigger);
}
