using FentaTec.Core.Numerics;
using System;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>The ATTACK mode's direct-fire routine, after 0x059b80.
/// <para>
/// 0x0597c0 hands an ATTACK order here once the attack brain has one, and clears
/// nothing — so the order that followed the import's stop-aim stays in force and
/// the guard holds its ground while it aims, the way <c>NOTARGET</c> leaves the
/// task where the player left it.
/// </para>
/// <para>
/// It draws the decision only once the navigation finishes its own reaction.
/// Nothing reacts while <c>o[0x54] != 6</c>, and the guard is still Running
/// whenever the task is still standing — which is exactly every tick 0x0597c0
/// announced the leg. And while <c>o[0x54]</c> remains <c>5</c> the arbiter never
/// asks: 0x042f50 keeps returning <c>1</c>, zeroing the gait without declaring
/// the guard reached the end of the leg.
/// </para>
/// <para>
/// Both turns walk those branches until something returns. The first reaction
/// clears the leg when the attack has no burst controls left, returns <c>-1</c>;
/// the second, reached on the following tick after an ordinary aim window, draws
/// the random aimed or unaimed fire and returns <c>-5</c> once it has done so.
/// Only the <c>-5</c> clears the leg, and both hand the guard back to the solo
/// brain at once — the robe's seven-frame reload itself is played by that brain,
/// since the native idle behaviour branches on the reload bit.
/// </para>
/// </summary>
internal sealed class Igi1ScriptedFire
{
    /// <summary>Where the scripted shot aims, or <see langword="null"/> while there
    /// is no target — the leg the runtime granted names an enemy, so this holds.</summary>
    public required Func<Vector3d?> LocateTarget { get; init; }

    /// <summary>The attack in progress. The instance is this leg's own, so it is
    /// never shared with the brain's.</summary>
    public required AiGuardCombat Bursts { get; init; }

    /// <summary>Counts down between bursts — 0x0c be993 and the 0x0d 03ce0f pair it
    /// leaves on zero between bursts. During a burst the bytes stay whatever
    /// the aim window set them to.</summary>
    public required int RemainingTicks { get; set; }

    /// <summary>How long a fresh burst waits before firing — <c>0x73</c>
    /// (115) ticks, zeroed by the first shot.</summary>
    public required int BurstDelayTicks { get; init; }

    /// <summary>Whether the fire carries the reload display the running brain
    /// stops showing only at leg reaction <c>5</c>. The attack character
    /// (<c>0x8a</c>) writes it once when the leg begins, so <c>0x597c0</c>
    /// raises it from the same scratch byte the arbiter reads.</summary>
    public required bool ShowReload { get; init; }

    /// <summary>Whether the first burst sequence has already been completed.</summary>
    public bool BurstSetUp { get; set; }

    /// <summary>The original's inoffensive-mode bookkeeping at <c>0x0d03caa8</c>.
    /// <para>
    /// The ATTACK character's <c>0x597c0</c> brain continues after a character-modal
    /// write; <c>0x58167</c> may first change <c>0x0d03cabb</c> to <c>0x0d</c>,
    /// which makes this counter reach <c>0x14</c> and start the weapon. A move
    /// reaction stops the counter; a character-local change leaves the established
    /// state unchanged.
    /// </para>
    /// </summary>
    public int Wait { get; set; } = -1;
}
