using FentaTec.Formats.Animation;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Player;

/// <summary>
/// The sealed player's walk/run state and move step: first-person body motion, clocked by
/// the locomotion animator once one is bound.
/// </summary>
/// <remarks>
/// Running is a toggle flipped by the run-toggle input, defaulting to running.
/// </remarks>
internal sealed class PlayerLocomotion
{
    private readonly PlayerBody _body;
    /// <summary>
    /// Stays null until Use binds a set. Every reader below falls back to a default while it is
    /// null.
    /// </summary>
    private HumanLocomotionAnimator? _animator;
    private bool _running = true;

    internal PlayerLocomotion(PlayerBody body)
    {
        _body = body;
    }

    /// <summary>The walk/run animator, once its animation set has bound.</summary>
    internal HumanLocomotionAnimator? Animator => _animator;

    /// <summary>True while running; the run toggle flips it.</summary>
    internal bool Running => _running;

    /// <summary>The bound animator's locomotion state; 0 while no animator is bound.</summary>
    internal int State => _animator?.State ?? 0;

    /// <summary>The bound animator's animation id; 0 while no animator is bound.</summary>
    internal int Animation => _animator?.AnimationId ?? 0;

    /// <summary>The locomotion loop flag; true while no animator is bound.</summary>
    internal bool AnimationLoops => _animator?.Loops ?? true;

    /// <summary>
    /// Binds the locomotion animator from a parsed animation set.
    /// </summary>
    internal void Use(BoneAnimationSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        // Binding again replaces the animator, so its state starts over.
        _animator = new HumanLocomotionAnimator(set);
    }

    /// <summary>
    /// Takes the run toggle's rising edge from the player input and flips running.
    /// </summary>
    internal void TakeToggle(PlayerInputState input)
    {
        // Acts only on the rising edge, so holding the key flips running once, not every frame.
        if (input.IsRisingEdge(PlayerInputSlot.ToggleWalkRun))
            _running = !_running;
    }

    /// <summary>
    /// One move step of the player's body; when a locomotion animator is bound the step
    /// runs through it.
    /// </summary>
    internal void Move(PlayerCommand command, IGroundHeightField terrain)
    {
        // Without an animator the body ticks with a zero vector instead of animation-driven
        // motion.
        if (_animator is null)
        {
            // No animation set bound yet: the body still moves, without the animator.
            _body.Tick(ref command, terrain, Core.Numerics.Vector3f.Zero);
            return;
        }

        // The command is passed by ref, so the body may change it during the step.
        _body.TickAnimated(ref command, terrain, _animator);
    }
}
