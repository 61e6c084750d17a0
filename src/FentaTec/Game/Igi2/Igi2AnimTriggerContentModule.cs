/*
 * Registers the animation trigger natives and task types, and provides the whizz-by clock,
 * dead-body sound cycle, death-animation cycle and missile random services. LoadTables then loads
 * the trigger data through the Igi2AnimTriggers instance provided here.
 */
using FentaTec.Engine.Titles;
using FentaTec.Game.Igi2.Animation;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Player;
using FentaTec.Game.Igi2.Soldiers;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi2;

public sealed class Igi2AnimTriggerContentModule : IContentModule
{
    public string Name => "Anim triggers";

    public void Register(ContentRegistrationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        context.Services.GetOrProvide(() => new Igi2AnimTriggers(context.Logger))
            .Register(context.Natives, context.Types);
        context.Services.GetOrProvide(() => new Igi2WhizzbyClock());
        context.Services.GetOrProvide(() => new Igi2DeadBodySoundCycle());
        context.Services.GetOrProvide(() => new Igi2DeathAnimCycle());
        context.Services.GetOrProvide(() => new MissileRandom());
    }

    public void LoadTables(ContentLoadContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Require needs the instance provided in Register, so Register must come first.
        context.Services.Require<Igi2AnimTriggers>().Load(context.Resources, context.Natives);
    }
}
