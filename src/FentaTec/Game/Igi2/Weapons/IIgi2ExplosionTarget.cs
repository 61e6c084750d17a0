using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// A target an explosion reaches with the full IGI 2 payload (<see cref="Igi2ExplosionHit"/>):
/// its world, explosion time, weapon type and falloff. A shared hit is handed on in the same form.
/// </summary>
public interface IIgi2ExplosionTarget : IExplosionHitTarget
{
    void ExplosionHit(in Igi2ExplosionHit hit);

    void IExplosionHitTarget.ExplosionHit(in ExplosionHit hit)
    {
        // A hit that started as a typed hit is passed through intact; any other hit is rebuilt
        // from the shared fields.
        var typed = hit.Context is Igi2ExplosionHit own ? own : Igi2ExplosionHit.FromShared(in hit);
        ExplosionHit(in typed);
    }
}
