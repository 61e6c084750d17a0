/*
 * Hands each animation trigger fired against a soldier's body straight on to that soldier's
 * TriggerFromBody, so the animation system reaches the soldier only through the trigger-target
 * interface.
 */
using FentaTec.Formats.Animation;
using FentaTec.Game.Igi2.Animation;

namespace FentaTec.Game.Igi2.Soldiers;

/// <summary>The soldier's animation-trigger target (<c>Igi2DefineTriggersSetter</c> against
/// the soldier, <c>Igi</c> <c>0xa4de</c>).</summary>
internal sealed class Igi2SoldierBodyTriggers : IIgi2AnimTriggerTarget
{
    private readonly Igi2HumanSoldier _soldier;

    public Igi2SoldierBodyTriggers(Igi2HumanSoldier soldier) => _soldier = soldier;

    public void Trigger(in Igi2AnimationTrigger trigger) => _soldier.TriggerFromBody(in trigger);
}
