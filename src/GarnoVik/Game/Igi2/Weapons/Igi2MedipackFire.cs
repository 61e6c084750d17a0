using GarnoVik.Core.Numerics;
using GarnoVik.Game.Igi2.Humans;

namespace GarnoVik.Game.Igi2.Weapons;

/// <summary>
/// Handler for the medipack "gun" (<c>igi2sp.exe</c> <c>0x499B20</c>).
/// </summary>
internal sealed class Igi2MedipackFire : IIgi2FireHandler
{
    internal const float Kick = 0.01f;
    internal const float KickDamping = 0.1f;

    public bool HasRelease => true;

    public Igi2FireResult Fire(in Igi2FireRequest request)
    {
        var parameters = (Igi2MedipackTask)request.FireTypeParameters;
        var fired = 0;

        // 0x437DE0: heal the wielder by a fixed fraction of their maximum per use, clamped to [0, MaxDamage].
        if (request.Operator is Igi2Human wielder && wielder.Damage is { Damage: not 0f } damage)
        {
            // Damage falls by the factor times MaxDamage; damage 80, MaxDamage 100 and factor 0.25
            // give 55.
            var healed = ((X87Single)damage.Damage - (X87Single)parameters.FactorOfHumanMaxDamageToAddForEachRound * (X87Single)damage.MaxDamage).F;
            // Negative results clamp to 0 and results above MaxDamage clamp to MaxDamage.
            damage.Damage = healed >= 0f ? healed > damage.MaxDamage ? damage.MaxDamage : healed : 0f;
            fired = 1;
        }

        // Ticks between uses at 30 Hz: 120 rounds per minute gives 0.5 s, so 15 ticks.
        var cooldown = X87Single.ToInt32((X87Single)60d / (X87Single)(double)parameters.RoundsPerMinute * 30d);   // (0x4A9BC4) ticks at 30 Hz
        // Without a heal, the cooldown still applies but no kick is returned.
        return fired <= 0
            ? new Igi2FireResult(0, cooldown, 0f, 1f, 0f, 0f)
            : new Igi2FireResult(fired, cooldown, KickDamping, 1f, Kick, Kick);
    }

    public Igi2FireResult Release(in Igi2FireRequest request) => Igi2FireResult.Nothing;
}
