namespace FentaTec.UI.Animation;

/// <summary>
/// The animated state a control draws from: how focused, how pressed and how far appeared it is,
/// each 0..1 and easing towards what the control was last told. A control advances it once per
/// update.
/// </summary>
public sealed class WidgetVisualStateMachine
{
    /// <summary>How long the appear fade runs once its delay is over.</summary>
    private const float AppearSeconds = 0.32f;

    private readonly Spring _focus = new(0f, 0.08f);
    private readonly Spring _press = new(0f, 0.04f);
    private readonly Tween _appear = new(1f, AppearSeconds, Ease.OutCubic);
    private float _appearDelay;
    private bool _appearPending;

    /// <summary>0 unfocused to 1 focused.</summary>
    public float Focus => Math.Clamp(_focus.Value, 0f, 1f);

    /// <summary>0 released to 1 held down.</summary>
    public float Press => Math.Clamp(_press.Value, 0f, 1f);

    /// <summary>
    /// 0 before the entrance to 1 fully present. A control that never plays an entrance is fully
    /// present from the start.
    /// </summary>
    public float Appear => Math.Clamp(_appear.Value, 0f, 1f);

    /// <summary>Sets whether the control is focused; <see cref="Focus"/> eases there.</summary>
    public void SetFocused(bool focused) => _focus.Target = focused ? 1f : 0f;

    /// <summary>Sets whether the control is held down; <see cref="Press"/> eases there.</summary>
    public void SetPressed(bool pressed) => _press.Target = pressed ? 1f : 0f;

    /// <summary>Hides the control and fades it in once <paramref name="delaySeconds"/> have passed.</summary>
    public void Enter(float delaySeconds)
    {
        _appear.SnapTo(0f);
        _appearDelay = MathF.Max(0f, delaySeconds);
        _appearPending = true;
    }

    /// <summary>Makes the control fully present at once, cancelling an entrance in progress.</summary>
    public void AppearInstantly()
    {
        _appearPending = false;
        _appearDelay = 0f;
        _appear.SnapTo(1f);
    }

    /// <summary>Advances every animation by <paramref name="elapsedSeconds"/>.</summary>
    public void Update(float elapsedSeconds)
    {
        _focus.Update(elapsedSeconds);
        _press.Update(elapsedSeconds);
        if (_appearPending)
        {
            _appearDelay -= elapsedSeconds;
            if (_appearDelay > 0f)
            {
                return;
            }
            _appearPending = false;
            _appear.Retarget(1f);
            // The time past the delay already counts towards the fade.
            _appear.Update(-_appearDelay);
            return;
        }
        _appear.Update(elapsedSeconds);
    }
}
