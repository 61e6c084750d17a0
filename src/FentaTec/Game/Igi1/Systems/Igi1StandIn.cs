using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi1.Systems;

// IGI-1: What an IGI-1 soldier shows the host of another title: a hostile that
// can be located, detected and hit, whose damage is scaled before it reaches
// the soldier, and that passes the host's AI events on to it.
public sealed class Igi1StandIn(HumanSoldierTask soldier, float damageScale) : IAiHuman, IAiDetectable, IWeaponHitTarget, IExplosionHitTarget, IHumanAiEventTarget
{
    /// <summary>
    /// Applied to weapon and explosion hits only; AI events pass through unscaled.
    /// </summary>
    private float _damageScale = damageScale;

    /// <summary>
    /// Refuses a null soldier at construction, so every member can use it without checking.
    /// </summary>
    public HumanSoldierTask Soldier { get; } = soldier ?? throw new System.ArgumentNullException(nameof(soldier));

    public Vector3d Position => Soldier.Position;

    public int Team => Soldier.Team;

    public bool IsDead => Soldier.IsDead;

    public Vector3d OriginalViewPosition => Soldier.OriginalViewPosition;

    public Vector3d DetectablePosition => ((IAiDetectable)Soldier).DetectablePosition;

    public float DetectableRadius => ((IAiDetectable)Soldier).DetectableRadius;

    public float? VisibilityFactor => Soldier.VisibilityFactor;

    public bool IsGone => ((IAiDetectable)Soldier).IsGone;

    public AiDetectionInfo DetectionInfo() => Soldier.DetectionInfo();

    public void WeaponHit(in WeaponHit hit)
    {
        // Works on a copy because the hit comes in read-only; a scale of 0.5 turns 40 damage into
        // 20.
        WeaponHit strike = hit with { Damage = hit.Damage * _damageScale };
        Soldier.WeaponHit(ref strike);
    }

    public void ExplosionHit(in ExplosionHit hit)
    {
        // Explosions are scaled by the same factor as weapon hits.
        ExplosionHit strike = hit with { Damage = hit.Damage * _damageScale };
        Soldier.ExplosionHit(ref strike);
    }

    public void SendEvent(in HumanAiEvent aiEvent) => Soldier.SendEvent(in aiEvent);

    void IWeaponHitTarget.WeaponHit(in WeaponHit hit) => WeaponHit(in hit);

    void IExplosionHitTarget.ExplosionHit(in ExplosionHit hit) => ExplosionHit(in hit);

    void IHumanAiEventTarget.SendEvent(in HumanAiEvent aiEvent) => SendEvent(in aiEvent);
}
