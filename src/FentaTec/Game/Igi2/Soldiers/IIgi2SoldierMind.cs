using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.Ai;

namespace FentaTec.Game.Igi2.Soldiers;

/// <summary>The puppeteer of an <see cref="Igi2HumanSoldier"/> body (<c>NTask::pMind</c> /
/// <c>CMind</c>): it reads the surroundings' perception, AI events and enemies, and drives
/// the body. <c>igi2.dll</c> @ 0x1004_298a/0x2c30, 0x10012c32/0x3635 (see
/// <c>Igi2/CAi_and_CAi_mind.md</c>).</summary>
public interface IIgi2SoldierMind
{
    /// <summary>Whether the mind has already picked an action to run — <c>CMind::Run</c>
    /// sets <c>ActionStarted</c> on the first call and leaves it alone afterwards.</summary>
    bool HasStarted { get; }

    /// <summary>One think step: reads the perception, may switch the action, and drives the
    /// body — anim-level set, gamma turn, fire request.</summary>
    void Run(Igi2HumanSoldier soldier);

    /// <summary>Whether the action is running immortal at the body's back — its
    /// <c>OnBeforeDamage</c> took the hit, which <c>CDetailedAi::TakeDamage</c> skips
    /// (Igi <c>0x10016587</c>/<c>0x1001536d</c>).</summary>
    bool IsInvulnerable => false;

    /// <summary>Whether the action has suspended one-shot deaths —
    /// <c>CDetailedAi::InstantDeath</c> (Igi <c>0x100176ff</c>/<c>0x10015597</c>).</summary>
    bool IsInstantDeathDisabled => false;

    /// <summary>Orders the body to say a sound — <c>CAi::SubOrderSay</c> on the invoking
    /// humans in <c>igi2.dll</c> @ 0x1003dade/0x3f20. Does nothing by default.</summary>
    public void Say(Igi2HumanSoldier soldier, string sound)
    {
    }

    /// <summary>A position the body turns to look at —
    /// <c>CTask::GetTargetWorldPosition</c>; <c>null</c> while the mind has none.</summary>
    Vector3d? TargetPosition => null;

    /// <summary>An AI event handed to the mind; ignored by default.</summary>
    void Perceive(Igi2HumanSoldier soldier, in FentaTec.Game.Igi2.Ai.Igi2AiEvent aiEvent)
    {
    }

    /// <summary>The head-look angle the body holds this frame — <c>CMovement::UseGamma(…,
    /// iGamma, …, 1, …)</c> with the bounded gamma difference from the turning head
    /// (<c>igi2.dll</c> @ 0x10036b30/0x3dc0, 0x10036a65/0x3d28, 0x10036660/0x3960):
    /// wrapped to ±π, clamped to ±2π/9 (40°). 0 while the mind looks nowhere.</summary>
    float HeadTurn => 0f;

    /// <summary>The grenade weapon the mind would throw — the running detail action's
    /// <c>GetGrenadesID</c> (<c>igi2.dll</c> @ 0x1004326b/0x64c0, 0x1004c479/0x51da); a
    /// null-or-empty string declines.</summary>
    string? GrenadeWeaponId => null;

    /// <summary>The point the mind's grenade case shoots at —
    /// <c>CMind::GetGrenadeTargetPoint</c> (<c>igi2.dll</c> @ 0x10043356/0x6595); null while
    /// the mind has none.</summary>
    Vector3d? GrenadeTargetPosition => null;

    /// <summary>The mind's grenade launch — its action's ballistic solve plus arm-node
    /// orientation (the grenade case's <c>TestThrowStatus</c>/<c>SetLaunchSpeed</c> block,
    /// <c>igi2.dll</c> @ 0x10043387/0x64e0, 0x1004450e/0x6640). False while it has no speed.</summary>
    bool TryAimGrenade(Igi2HumanSoldier soldier, Vector3d hand, out Vector3f speed, out float[] orientation, out int flyTime)
    {
        // The default declines a throw: no speed, an empty orientation and zero fly time, so
        // callers must check the return before reading the outputs.
        speed = default;
        // An empty array rather than null keeps callers that index or measure the orientation from
        // failing when the aim is declined.
        orientation = System.Array.Empty<float>();
        flyTime = 0;
        // False means no launch speed was solved; a mind without a grenade case always lands here.
        return false;
    }

    /// <summary>The body's fire-origin offset (<c>CWeapon::pFirePosition</c>).</summary>
    Vector3d FirePosition => Vector3d.Zero;

    /// <summary>The body's fire-orientation matrix (<c>CWeapon::pFireOrientation</c>) — what
    /// <c>CFireRequest::Init</c> reads as the direction.</summary>
    System.Collections.Generic.IReadOnlyList<float> FireOrientation =>
        new float[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 };

    /// <summary>The body's aim target position (<c>CWeapon::pAimTarget</c>) — what
    /// <c>CFireRequest::Init</c> reads as the target.</summary>
    Vector3d AimTarget => Vector3d.Zero;

    /// <summary>The animation level <c>igi2.dll</c> @ 0x100094aa/0x2da0 switches to after a
    /// weapon fire finishes: null while the gun is in hand (it stays at gun-ready), the
    /// level's stand-action animation once it is holstered — the fire-with-no-weapon stand
    /// case, <c>CAnimation::BranchSetStandAction</c>'s private body.</summary>
    string? StandActionAnimation => null;

    /// <summary>Orders the body to say a sound; the queueable flag is not read and the call
    /// goes on to <see cref="Say(Igi2HumanSoldier, string)"/>.</summary>
    void Say(Igi2HumanSoldier soldier, string sound, bool queueable)
        => Say(soldier, sound);
}
