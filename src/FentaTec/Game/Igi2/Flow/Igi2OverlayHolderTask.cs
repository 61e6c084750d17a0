namespace FentaTec.Game.Igi2.Flow;

using FentaTec.Engine.Tasks;
using FentaTec.Scripting.Expressions;

/// <summary>A scripted overlay switch (<c>TScnOverlayHolder::RunNotInEditor</c>): while its <c>Visible</c> expression is nonzero it keeps
/// its <see cref="OverlayType"/> on the screen and follows the <c>Infrared</c> one, and the frame its expressions leave as zero takes it off.</summary>
public sealed partial class Igi2OverlayHolderTask : Igi2Task
{
    public const string TypeName = "OverlayHolder";

    private LevelExpression _visible;
    private LevelExpression _infrared;

    // Whether this holder has put its overlay up.
    private bool _isUp;

    [ScriptParam(ScriptParamType.LevelExpression, "Visible expression")]
    public string VisibleExpression { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.LevelExpression, "Infrared expression")]
    public string InfraredExpression { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.Int32, "Overlay type")]
    public int OverlayType { get; set; }

    [ScriptParam(ScriptParamType.Bool8, "Show Distance")]
    public bool ShowDistance { get; set; } = true;

    /// <summary>Whether the holder's <see cref="VisibleExpression"/> was true on the frame just stepped.</summary>
    public bool IsVisible { get; private set; }

    /// <summary>The screen the holder drives.</summary>
    public Igi2ScreenOverlay Screen { get; set; }

    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);

        _visible ??= Igi2LevelExpressions.Create(VisibleExpression, Name, level.Natives);
        // With an empty Visible expression, IsVisible keeps its last value, so the holder stays
        // off until the expression is set.
        if (!_visible.IsEmpty)
            IsVisible = LevelExpression.Truncate(level.Evaluate(_visible)) != 0;

        if (!IsVisible)
        {
            if (_isUp)
            {
                // Only the holder that put the overlay up takes it down, though Hide clears the
                // screen for every holder.
                Screen?.Hide();
                _isUp = false;
            }

            return;
        }

        // Infrared is followed every visible frame, not only when the overlay first goes up.
        _infrared ??= Igi2LevelExpressions.Create(InfraredExpression, Name, level.Natives);
        if (!_infrared.IsEmpty && Screen is not null)
            Screen.IsInfrared = LevelExpression.Truncate(level.Evaluate(_infrared)) != 0;

        if (!_isUp)
        {
            // Types outside 0 to 3 show with no overlay type, but the holder still counts itself
            // up.
            Screen?.Show(OverlayType is >= 0 and <= 3 ? (Igi2OverlayType)OverlayType : null, ShowDistance);
            _isUp = true;
        }
    }
}
