using System;
using System.Numerics;
using FentaTec.Game.Player;
using FentaTec.UI.Animation;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// Fade and pop motion for the interaction prompt, advanced by the elapsed time of each frame.
/// </summary>
public sealed class InteractionPromptAnimation
{
    /// <summary>Fade-in, fade-out and pop durations; the fade and the pop run together.</summary>
    public const float FadeInSeconds = 0.11f;
    public const float FadeOutSeconds = 0.08f;
    public const float PopSeconds = 0.22f;

    /// <summary>Per-frame Δt clamp so a hitch cannot teleport the prompt.</summary>
    private const float MaxStepSeconds = 0.1f;

    private InteractionPromptTarget? _target;
    private float _opacity;
    private float _pop;

    /// <summary>The prompt target while any opacity remains (including retained fade-out).</summary>
    public InteractionPromptTarget? Visible => _opacity > 0f ? _target : null;

    public float Opacity => _opacity;

    /// <summary>Eased mark/badge pop progress.</summary>
    public float Pop => Easing.Evaluate(Ease.Back, _pop);

    public void Update(InteractionPromptTarget? target, float elapsedSeconds)
    {
        // A negative elapsed time clamps to 0, and a hitch advances at most 0.1 s, which is less
        // than the pop duration.
        float step = Math.Clamp(elapsedSeconds, 0f, MaxStepSeconds);

        if (target is { } next)
        {
            // The pop restarts only when the target's Id changes; a new value with the same Id
            // keeps animating.
            if (_target is not { } current || current.Id != next.Id)
            {
                _pop = 0f;
            }

            _target = next;
            // Fade-in always starts from the current opacity, so switching targets mid-fade does
            // not flash back to zero.
            _opacity = MathF.Min(1f, _opacity + step / FadeInSeconds);
            _pop = MathF.Min(1f, _pop + step / PopSeconds);
            return;
        }

        // The target is kept during fade-out, so Visible still shows the last prompt until the
        // opacity reaches 0.
        _opacity = MathF.Max(0f, _opacity - step / FadeOutSeconds);

        if (_opacity <= 0f)
        {
            _target = null;
            _pop = 0f;
        }
    }

    public void Reset()
    {
        _target = null;
        _opacity = 0f;
        _pop = 0f;
    }
}
