using System;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Player;

/// <summary>
/// The igi1 player as a human — the <see cref="IHumanEvents"/> host that routes weapon hits,
/// blasts, strikes, falls and electric-fence shocks into the damage rules shared with the AI
/// (<see cref="Igi1PlayerRules"/>).
/// </summary>
public sealed class Igi1HumanPlayer : IHumanEvents, IHarmedPlayer
{
    private readonly Igi1PlayerRules _rules;
    private readonly Igi1PlayerSenses _senses;


    /// <summary>The camera rig the body is driven through.</summary>
    public PlayerCamera Rig { get; }

    /// <summary>Per-body health the rules wound and kill.</summary>
    public Igi1PlayerLife Life { get; }

    /// <summary>
    /// Harm rules read health and the death flag through these members, so writing IsDead writes
    /// straight into the shared life state.
    /// </summary>
    PlayerCamera IHarmedPlayer.Rig => Rig;
    HumanHealth IHarmedPlayer.Health => Life.Health;
    bool IHarmedPlayer.IsDead { get => Life.IsDead; set => Life.IsDead = value; }
    IPlayerSenses IHarmedPlayer.Senses => _senses;

    /// <param name="rig">Camera rig this player moves through.</param>
    /// <param name="life">Health and death flag.</param>
    /// <param name="surroundings">Surroundings queries used by the rules and senses.</param>
    public Igi1HumanPlayer(PlayerCamera rig, Igi1PlayerLife life,
        IIgi1PlayerSurroundings surroundings)
    {
        // The surroundings null check comes first so the rules and senses below are never built
        // without it.
        _rules = new Igi1PlayerRules(surroundings ?? throw new ArgumentNullException(nameof(surroundings)));
        _senses = new Igi1PlayerSenses(() => rig, life, surroundings);
        // The rig is captured by the senses lambda above before this null check runs, so a null
        // rig throws here before the player can be used.
        Rig = rig ?? throw new ArgumentNullException(nameof(rig));
        Life = life ?? throw new ArgumentNullException(nameof(life));
    }

    /// <inheritdoc />
    public bool EvaluateWeaponCollision(HumanTask human, in WeaponCollisionQuery query) => true;

    /// <inheritdoc />
    public void WeaponHit(HumanTask human, in WeaponHit hit)
    {
        // Igi1 hits pass straight to the rules without rebuilding their geometry.
        if (hit.Context is Igi1WeaponHit igiHit)
        {
            TakeRound(igiHit);
            return;
        }
        // Generic hits are placed at the body position and read as coming along the facing
        // direction (-sin yaw, cos yaw, 0); at yaw 0 that is straight along +Y.
        TakeRound(Igi1WeaponHit.FromShared(in hit, Igi1WeaponHit.Meet(in hit, Rig.Body.Position,
            new Vector3f(-System.MathF.Sin(Rig.Body.Yaw), System.MathF.Cos(Rig.Body.Yaw), 0f))));
    }

    /// <inheritdoc />
    public void ExplosionHit(HumanTask human, in ExplosionHit hit)
    {
        // Shared blasts without igi1 context are converted so every explosion goes through the
        // same blast rule.
        var blast = hit.Context as Igi1ExplosionHit ?? Igi1ExplosionHit.FromShared(in hit);
        Blast(blast.Position, blast.RadiusUnits, blast.FalloffUnits, blast.DamageFactor, blast.KilledBy);
    }

    /// <summary>Applies an igi1 round to the player.</summary>
    public void TakeRound(Igi1WeaponHit round) => _rules.TakeRound(this, round);

    /// <summary>Applies an igi1 blast to the player.</summary>
    public void Blast(Vector3d position, float radiusUnits, float falloffUnits,
        float damageFactor, WeaponCategory killedBy)
        => _rules.Blast(this, position, radiusUnits, falloffUnits, damageFactor,
            killedBy, 2252.8f);

    /// <summary>Applies a strike from the given attacker position.</summary>
    public void Strike(Vector3d attacker, float damage) => _rules.Strike(this, attacker, damage);

    /// <summary>Applies fall damage for a landing impact.</summary>
    public void Land(HumanFallImpact impact) => _rules.Land(this, impact);

    /// <summary>An electric-fence shock with the player's fence dose.</summary>
    public void Shock(WorldInteraction fence) => _rules.Shock(this, fence, Life.ElectricFenceDose);

    /// <summary>Kills the player from the given direction, zone and bone.</summary>
    public void Die(Vector3d from, int zone, int bone,
        WeaponCategory category)
        => _rules.Die(this, from, zone, bone, category);

    /// <summary>
    /// Explicit members forward to the public methods so both routes behave the same.
    /// </summary>
    bool IHumanEvents.EvaluateWeaponCollision(HumanTask human, in WeaponCollisionQuery query)
        => EvaluateWeaponCollision(human, in query);

    void IHumanEvents.WeaponHit(HumanTask human, in WeaponHit hit) => WeaponHit(human, in hit);

    void IHumanEvents.ExplosionHit(HumanTask human, in ExplosionHit hit) => ExplosionHit(human, in hit);
}
