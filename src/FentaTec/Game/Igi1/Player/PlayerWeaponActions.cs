using FentaTec.Core.Numerics;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi1.Player;

/// <summary>
/// Weapon animation playback: one-shot actions (reload, fire) rendered from
/// the clips <see cref="WeaponAnimationTable"/> names, plus the per-tick
/// update that advances the in-hand weapon and plays its requested action.
/// </summary>
internal sealed class PlayerWeaponActions
{
    private readonly IgiRandom _random;

    /// <summary>
    /// Whether the selected upper-body continuation loops.
    /// </summary>
    private bool _upperBodyLoops;

    // The blend time of the selected upper-body continuation.
    private float _upperBodyBlendSeconds;

    // Advances each time an upper-body continuation is selected or cleared.
    private int _upperBodySequence;

    // Negative means no upper-body continuation has been selected.
    private int _upperBodyAnimation = -1;

    /// <summary>
    /// Creates the player-view policy around the game-context random seam.
    /// </summary>
    /// <param name="random">Game-context random source supplied by the player controller.</param>
    internal PlayerWeaponActions(IgiRandom random)
    {
        _random = random;
    }

    /// <summary>
    /// Gets the selected upper-body continuation. Negative means none.
    /// </summary>
    internal int UpperBodyAnimation => _upperBodyAnimation;

    /// <summary>
    /// Gets whether the selected upper-body continuation loops.
    /// </summary>
    internal bool UpperBodyAnimationLoops => _upperBodyLoops;

    /// <summary>
    /// Gets the blend seconds of the selected upper-body continuation.
    /// </summary>
    internal float UpperBodyBlendSeconds => _upperBodyBlendSeconds;

    /// <summary>
    /// Gets the monotonic upper-body selection sequence consumed by the world-view bridge.
    /// </summary>
    internal int UpperBodySequence => _upperBodySequence;

    /// <summary>
    /// Dispatches one weapon action to the clips that realize it.
    /// Returns whether the full-body clip played (bundles without the slot are inert).
    /// </summary>
    /// <param name="view">The player view, or null when no body is loaded.</param>
    /// <param name="weapon">The animated weapon type whose bundle clips realize the action.</param>
    /// <param name="action">The bundle role to play (fire, reload, draw, ...).</param>
    /// <param name="fireVariant">Which fire row to play (see
    /// <see cref="WeaponAnimationTable.Select"/>).</param>
    /// <returns>Whether any clip played.</returns>
    internal bool Play(HumanView? view, WeaponType weapon, WeaponAction action, int fireVariant = 0)
    {
        ArgumentNullException.ThrowIfNull(weapon);

        if (view is null)
        {
            return false;
        }

        WeaponAnimations animations = WeaponAnimationTable.Select(weapon, action, fireVariant);
        int fullBody = animations.FullBody;
        bool fullBodyLoops = animations.LoopFullBody;

        // A negative UpperBody leaves the earlier continuation in place; only a real selection
        // replaces it and bumps the sequence, which is how the bridge sees a change even when the
        // same clip is picked again.
        if (animations.UpperBody >= 0)
        {
            _upperBodyAnimation = animations.UpperBody;
            _upperBodyLoops = animations.LoopUpperBody;
            _upperBodyBlendSeconds = animations.UpperBodyBlendSeconds;
            _upperBodySequence++;
        }

        // The upper-body selection above is kept even when there is no full-body clip, or the clip
        // fails to play, so those paths still return false after changing state.
        if (fullBody < 0)
        {
            return false;
        }

        if (view.PlayWeaponAnimation(
            fullBody,
            fullBodyLoops,
            animations.FullBodyBlendSeconds) is null)
        {
            return false;
        }

        // A shot starts the fire clip at a random point of its timed range.
        if (action == WeaponAction.Fire)
        {
            // The random draw is taken only after the clip has actually started, so a failed play
            // uses no number from the shared random source.
            view.SkipTo(WeaponAnimationTable.TimedFireStart(_random.NextSingle()));
        }

        return true;
    }

    /// <summary>
    /// Advances the in-hand weapon's state machine from the per-tick gameplay
    /// tail (player command, clip, grounded, and arm action), then plays back its
    /// requested animation. Returns whether an animation was played this tick.
    /// </summary>
    internal bool Tick(
        PlayerWeapons weapons,
        PlayerInputState input,
        HumanView? view,
        PlayerBody body,
        int locomotionState)
    {
        bool played = false;

        // A missing view reads as no clip ended and no crossed event, so the weapon state machine
        // still advances with no body loaded.
        weapons.Tick(
            input,
            view?.ClipEnded == true,
            body.IsGrounded,
            HumanLocomotionWeaponActions.TryGet(locomotionState, out WeaponAction locomotionAction)
                ? locomotionAction
                : WeaponAction.Walk,
            view is null ? null : view.CrossedEvent);

        // While a medipack is in use, its heal is tried against the clip's progress.
        if (weapons.State == HumanWeaponState.Medipack)
        {
            // With no view, progress reads as zero, so the heal is tried at the start of the clip.
            float clipProgress = view?.ClipProgress ?? 0;
            weapons.TryUseMedipack(body.Health, clipProgress);
        }

        if (weapons.InHand is { } carried && weapons.RequestedAction is { } action)
        {
            // Play runs only on ticks with a requested action; a missing view makes it return
            // false without touching the upper-body state.
            played = Play(view, carried.Weapon, action, weapons.RequestedFireVariant);
        }
        else if (weapons.InHand is null && _upperBodyAnimation >= 0)
        {
            // With no weapon in hand, the upper-body continuation is dropped
            // and the sequence advances once for the transition.
            _upperBodyAnimation = -1;
            // The sequence is bumped only when a continuation was active, so an empty hand does
            // not bump it every tick.
            _upperBodySequence++;
        }

        return played;
    }
}
