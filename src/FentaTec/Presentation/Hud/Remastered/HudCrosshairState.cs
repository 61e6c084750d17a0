using FentaTec.Game.Player;
using FentaTec.UI.Animation;
using FentaTec.UI.Layout;

namespace FentaTec.Presentation.Hud.Remastered;

/// <summary>
/// The crosshair's motion through a frame (CE's <c>CrosshairDrawableItem</c>), kept for as long as the gun
/// stays put so the spread and the colour ease rather than snap.
/// </summary>
/// <remarks>
/// One instance per soft HUD, fed each frame from the player's aim feedback; the legacy GUI crosshair
/// widget is separate and shares nothing with it.
/// </remarks>
public sealed class HudCrosshairState
{
    /// <summary>How long a hit flash stays, from CE's <c>DrawableCrosshair::DisplayHit</c>.</summary>
    public const float HitSeconds = 0.4f;

    /// <summary>How long a kill flash stays, from CE's <c>SHOWKILL_TIMER</c>.</summary>
    public const float KillSeconds = 0.7f;

    /// <summary>
    /// How much of the crosshair's own size the expanded hit bar covers (CE's <c>SCALE_SIZE</c>): the bar
    /// spans this wide and high around a crosshair that stays on screen rather than being replaced by it,
    /// which is why it is a scale of the normal size and not an enlargement of it.
    /// </summary>
    public const float HitScale = 0.5f;

    /// <summary>
    /// How big the skull is held at between its pop and its settle (CE's <c>SCALE_HIT_START</c>).
    /// </summary>
    public const float KillHeldScale = 0.75f;

    /// <summary>How big the skull pops to (CE's <c>SCALE_HIT_END</c>), on the kill frame only.</summary>
    public const float KillPunchScale = 1.1f;

    /// <summary>
    /// One shot's worth of spread, in radians, added to the crosshair while it is still there: the
    /// recoil is drawn rather than simulated, so each shot the crosshair opens and eases shut.
    /// </summary>
    public const float KickPerShot = 0.012f;

    /// <summary>The most the shooting alone may open the circle to, so a held trigger levels off.</summary>
    public const float MaximumKick = 0.05f;

    /// <summary>How fast the kick decays, per second.</summary>
    public const float KickSettle = 10f;

    /// <summary>Drives the spread between what the weapon is doing and what the crosshair is showing.</summary>
    /// <remarks>
    /// The travel speed matches the <c>0.07</c> the enemy colour below eases over.
    /// </remarks>
    private readonly Spring _spread = new(0, 0.07f);

    /// <summary>Likewise, so the colour change and the spread land together rather than one arriving first.</summary>
    private readonly Spring _enemy = new(0, 0.07f);

    /// <summary>What the last frame said, so a change of weapon is noticed before its spread arrives.</summary>
    /// <remarks>
    /// Stale-by-default: the first frame has nothing to compare against, so the new spread is taken as
    /// it stands rather than eased in from the spring's zero.
    /// </remarks>
    private CrosshairShape _shape = (CrosshairShape)(-1);

    /// <summary>
    /// The last counts seen, so that only increases since the previous frame fire a kick or a
    /// flash.
    /// </summary>
    private long _shots;
    private int _hits;
    private int _kills;

    /// <summary>
    /// The recoil: <see cref="KickPerShot"/> per shot since the last frame, decaying to nothing. Kept as
    /// well as the spring because the two answer different questions — the spring is where the weapon's
    /// spread <i>is</i>, and this is the recoil drawn on top of it.
    /// </summary>
    private float _kick;

    /// <summary>
    /// Negative infinity makes Remaining come out 0, so no flash shows before the first hit or
    /// kill.
    /// </summary>
    private float _hitAt = float.NegativeInfinity;
    private float _killAt = float.NegativeInfinity;

    /// <summary>
    /// Set when a kill lands while the previous skull is still showing; KillScale then starts from
    /// the pop size.
    /// </summary>
    private bool _punch;

    private float _seconds;

    /// <summary>Which crosshair to draw; the circle alone when nothing has been read yet.</summary>
    public CrosshairShape Shape => _shape < 0 ? CrosshairShape.Circle : _shape;

    /// <summary>
    /// How far the circle's markers sit from its centre, in radians off the aim line.
    /// </summary>
    /// <remarks>
    /// Kept in radians and not worked out to pixels here because what it is in pixels depends on the
    /// horizontal field of view, which this type has no reason to know.
    /// </remarks>
    public float Spread => _spread.Value + _kick;

    /// <summary>How close the colour has come to CE's enemy colour, 0 while between things.</summary>
    public float Enemy => _enemy.Value;

    /// <summary>
    /// How much of the hit flash survives, 1 the frame it fires and 0 once it has faded.
    /// </summary>
    public float Hit => Remaining(_hitAt, HitSeconds);

    /// <summary>Whether the hit that is flashing found the body's own head hit area.</summary>
    public bool HitHead { get; private set; }

    /// <summary>How much of the kill flash survives, 1 the frame it fires and 0 once it has faded.</summary>
    public float Kill => Remaining(_killAt, KillSeconds);

    /// <summary>Whether the kill that is flashing was a headshot.</summary>
    public bool KillHead { get; private set; }

    /// <summary>Whether the kill flash is showing.</summary>
    public bool KillShowing => Kill > 0f;

    /// <summary>
    /// Whether the hit flash is the one showing: distinct from <c>Hit &gt; 0</c> because a running kill
    /// flash takes precedence over it.
    /// </summary>
    public bool HitShowing => Hit > 0f && !KillShowing;

    /// <summary>
    /// How big the kill image is now: settling from the pop to the held size as the flash fades when the
    /// kill landed over a skull still showing, the held size otherwise.
    /// </summary>
    public float KillScale => _punch ? KillPunchScale - ((KillPunchScale - KillHeldScale) * (1f - Kill)) : KillHeldScale;

    /// <summary>Reads the weapon's aim and advances the spring toward it.</summary>
    /// <param name="aim">The player's aim feedback for this frame.</param>
    /// <param name="seconds">Where on the clock this frame is, as the hit flash needs an origin (<see cref="Hit"/>).</param>
    /// <param name="elapsed">The frame's own length, so the spring settles at the rate it was tuned for.</param>
    public void Update(in PlayerAimFeedback aim, float seconds, float elapsed)
    {
        // Stored before anything else so the Hit and Kill reads below, and the KillShowing check,
        // use this frame's clock.
        _seconds = seconds;
        if (aim.Shape != _shape)
        {
            // The very first frame is seen through the shape sentinel of −1, before it is
            // overwritten.
            var first = _shape < 0;
            _shape = aim.Shape;

            // No sweep between shapes: each has its own resting spread, so easing between them would
            // draw a circle passing through a size the weapon never has.
            _spread.SnapTo(aim.SpreadRadians);
            // Recoil belonging to the old weapon is dropped along with its spread.
            _kick = 0;
            if (first)
            {
                _enemy.SnapTo(aim.OnEnemy ? 1f : 0f);
                // The counts are adopted on the first frame, so shots, hits and kills that
                // happened before the HUD existed fire no kick or flash.
                _shots = aim.Shots;
                _hits = aim.Hits;
                _kills = aim.Kills;
            }
        }

        // One kick for each shot taken since the last frame.
        if (aim.Shots > _shots)
        {
            // Several shots in one frame add up, capped at MaximumKick; for example 5 shots give
            // 0.06, held at 0.05.
            _kick = MathF.Min(MaximumKick, _kick + (KickPerShot * (aim.Shots - _shots)));
        }

        // Always taken, even if the count went down, so a reset counter becomes the new baseline
        // instead of blocking future kicks.
        _shots = aim.Shots;

        // The kick eases shut on its own, leaving the spring to follow the weapon's spread exactly.
        _kick *= MathF.Exp(-KickSettle * elapsed);

        _spread.Target = aim.SpreadRadians;
        _spread.Update(elapsed);

        _enemy.Target = aim.OnEnemy ? 1f : 0f;
        _enemy.Update(elapsed);

        // Only a changed count fires the flash, so an unchanged aim does not restart it every frame.
        if (aim.Hits > _hits)
        {
            _hitAt = seconds;
            HitHead = aim.LastHitHead;
        }

        // Written back even when the count drops, for the same reason as the shot count.
        _hits = aim.Hits;
        if (aim.Kills > _kills)
        {
            // Whether the skull was still up when the kill landed decides whether it pops.
            _punch = KillShowing;
            _killAt = seconds;

            // A kill cancels the hit flash, so the skull replaces the hit bar rather than following it.
            _hitAt = float.NegativeInfinity;
            KillHead = aim.LastKillHead;
        }

        _kills = aim.Kills;
    }

    /// <summary>
    /// Fraction left of the flash, e.g. a hit 0.1 s ago with HitSeconds 0.4 gives 0.75; the clamp
    /// keeps it at 0 once it is over.
    /// </summary>
    private float Remaining(float at, float duration) => Math.Clamp(1f - ((_seconds - at) / duration), 0f, 1f);
}
