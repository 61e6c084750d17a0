namespace FentaTec.Presentation.Hud.Remastered;

using FentaTec.Game.Ai;
using FentaTec.Rendering;
using FentaTec.UI.Animation;

/// <summary>
/// Time-dependent HUD reactions, every one derived from state changes this
/// class observes in supplied models; none requires a new gameplay event:
///
/// - Health drain trail: the full-strength bar chases its value behind a
///   pale ghost instead of snapping.
/// - Hit shake: health decreases flick the diegetic eye brackets a
///   few pixels, decaying over a third of a second.
/// - Weapon readout: a magazine or state change (reload/switch) draws attention.
/// - Weapon switch: a newly equipped weapon fades the readout in.
/// - Alert pulse: while visibility sits at or above the alert threshold the
///   cue eye breathes outward.
/// </summary>
public sealed class HudReactiveState
{
    public const float ShakeSeconds = 0.35f;
    public const float SwitchSeconds = 0.32f;
    public const float AppearSeconds = 0.45f;
    public const float PulseSeconds = 0.9f;
    public const float AttentionSeconds = 3.5f;
    public const float DimSeconds = 0.6f;
    public const float BannerInSeconds = 0.25f;
    public const float BannerOutSeconds = 1.4f;
    public const float MaximumSway = 4f;

    /// <summary>
    /// The value spring is fast and the trail spring slow, so the gap between them shows recent
    /// damage.
    /// </summary>
    private readonly Spring _health = new(1f, 0.08f);
    private readonly Spring _healthTrail = new(1f, 0.55f);
    private readonly Spring _rounds = new(0f, 0.09f);
    /// <summary>
    /// Null until the first Update; that first call uses a zero time step and snaps health instead
    /// of animating.
    /// </summary>
    private float? _seconds;
    private float _lastHealth = 1f;
    private float _hitAt = float.NegativeInfinity;
    private float _hitStrength;
    private float _switchAt = float.NegativeInfinity;
    private float _shownAt = float.NegativeInfinity;
    private float _alertAt = float.NegativeInfinity;
    private float _actionAt = float.NegativeInfinity;
    private float _bannerAt = float.NegativeInfinity;
    private float _bannerGoneAt = float.NegativeInfinity;
    private string? _weaponKey;
    private float _weaponAt = float.NegativeInfinity;
    private bool _wasShown;
    private float _statusAt = float.NegativeInfinity;
    private readonly Spring _threat = new(0f, 0.25f);
    private readonly Spring _swayX = new(0f, 0.12f);
    private readonly Spring _swayY = new(0f, 0.12f);
    private bool _wasAlert;
    private string? _firstActionKey;
    public HudCrosshairState Crosshair { get; } = new();

    private PlayerAlertStatus _alert;
    private PlayerAlertStatus _banner; // what the popup announces

    // Previous-frame observations for the derived reactions.
    private int? _lastMagazine;
    private HudWeaponState _lastState;
    private float? _lastHeading;
    private float? _lastPitch;
    public float Seconds { get; private set; }

    /// <summary>Drained percentage, chasing the supplied health.</summary>
    public float Health => this._health.Value;

    /// <summary>Pale ghost above the drained value: the recent DAMAGE. The
    /// pale span is exactly [Health, HealthTrail], trailing slower.</summary>
    public float HealthTrail => float.Max(this._healthTrail.Value, this._health.Value);

    /// <summary>Displayed magazine count, rolling toward the current count.</summary>
    public float Rounds => this._rounds.Value;

    /// <summary>Brief bracket flick, scaled by the size of the last health drop.</summary>
    public float Shake => this.Remaining(this._hitAt, ShakeSeconds) * this._hitStrength;

    /// <summary>Fade-in opacity multiplier: 1 = fully shown.</summary>
    public float Switch => 1f - this.Remaining(this._switchAt, SwitchSeconds);

    /// <summary>Fade-in opacity multiplier: 1 = fully shown.</summary>
    public float Appear => 1f - this.Remaining(this._shownAt, AppearSeconds);

    /// <summary>Fade-in opacity multiplier for a newly arrived objective.</summary>
    public float ActionAppear => 1f - this.Remaining(this._actionAt, AppearSeconds);

    /// <summary>The rung the banner is currently announcing.</summary>
    public PlayerAlertStatus Banner => this._banner;

    /// <summary>Popup opacity: eases in on a rung change, holds at full for
    /// the whole alert, then fades once the old rung has cleared.</summary>
    public float BannerOpacity => this._alert == PlayerAlertStatus.None
        ? this.Remaining(this._bannerGoneAt, BannerOutSeconds)
        : 1f - this.Remaining(this._bannerAt, BannerInSeconds);

    /// <summary>White flash leading each fade-in, so the colours change.</summary>
    public float BannerFlash => this._alert == PlayerAlertStatus.None
        ? 0f
        : this.Remaining(this._bannerAt, BannerInSeconds * 3f);

    /// <summary>0..1 sawtooth phase while visibility sits at or above the alert
    /// threshold: it jumps to full each period, then falls away. The source has
    /// no bracket brightness cycle, so the remastered layer adds this restrained
    /// attention without changing the panel's scale or vertical position.</summary>
    public float AlertPulse
    {
        get
        {
            if (!this._wasAlert)
            {
                return 0f;
            }

            // Sawtooth at one 0.9 s period: 0.45 s after the alert starts the pulse is 0.5.
            float phase = (this.Seconds - this._alertAt) % PulseSeconds;
            return 1f - (phase / PulseSeconds);
        }
    }

    /// <summary>Eased aggregate threat level; rises near, falls away far.</summary>
    public float Threat => this._threat.Value;

    /// <summary>Eased sway offset, targets clamped to +/-4px.</summary>
    public (float X, float Y) Sway => (this._swayX.Value, this._swayY.Value);

    /// <summary>
    /// Per-part presence multiplier for the remastered idle policy. An attended item
    /// stays full-strength for <see cref="AttentionSeconds"/> after its event
    /// (hit, equip, alert, action), then eases down to the density's resting
    /// value over <see cref="DimSeconds"/>.
    /// </summary>
    public float Presence(HudParts part, HudDensity density, HudModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (density == HudDensity.Full)
        {
            return 1f;
        }

        (float since, bool attended, float resting) = part switch
        {
            HudParts.Status => (
                this._statusAt,
                model.Health < 0.5f || model.Visibility is { } v && v >= model.VisibilityAlert
                    || model.ThreatLevel > 0.2f,
                density == HudDensity.Minimal ? 0f : 0.55f),
            HudParts.Weapon => (
                this._weaponAt,
                model.Weapon is { } w
                    && (w.State == HudWeaponState.Reloading || w.State == HudWeaponState.Empty)
                    || LowRounds(model.Weapon),
                density == HudDensity.Minimal ? 0f : 0.4f),
            _ => (this.Seconds, true, 1f),
        };
        if (attended)
        {
            // Active, low on ammo, reloading or empty: always attended so the low-round warning stays present.
            return 1f;
        }

        float elapsed = this.Seconds - since;
        if (elapsed <= AttentionSeconds)
        {
            return 1f;
        }

        // Dimming starts after the 3.5 s hold and takes 0.6 s: at 3.8 s the eased factor is 0.5,
        // halfway to the resting value.
        float t = System.Math.Clamp((elapsed - AttentionSeconds) / DimSeconds, 0f, 1f);
        return 1f + ((resting - 1f) * FentaTec.UI.Animation.Easing.Evaluate(FentaTec.UI.Animation.Ease.InOutCubic, t));
    }

    /// <summary>Low-ammo warning: the magazine holds at most a fifth of its
    /// capacity, floored at one round. Single authority for the Remastered
    /// idle policy's Weapon part and the crosshair's reload tone.</summary>
    public static bool LowRounds(HudWeaponView? weapon) => weapon is { Magazine: int magazine }
        && weapon.Value.Capacity > 0
        && magazine <= Math.Max(1, weapon.Value.Capacity / 5);
    public void Update(HudModel model, float seconds)
    {
        ArgumentNullException.ThrowIfNull(model);
        // The step is clamped to 0..0.25 s, so a clock going backwards or a long stall never makes
        // the springs jump.
        float dt = this._seconds is float previous
            ? Math.Clamp(seconds - previous, 0f, 0.25f)
            : 0f;
        bool first = this._seconds is null;
        this._seconds = seconds;
        this.Seconds = seconds;

        bool shown = model.Show != HudParts.None;
        // Becoming visible restarts the fade-in and the attention timers of both dimmable parts.
        if (shown && !this._wasShown)
        {
            this._shownAt = seconds;
            this._weaponAt = seconds;
            this._statusAt = seconds;
        }

        this._wasShown = shown;
        this.Crosshair.Update(model.Aim, seconds, dt);

        float health = Math.Clamp(model.Health, 0f, 1f);
        if (first)
        {
            this._health.SnapTo(health);
            this._healthTrail.SnapTo(health);
        }
        else if (health < this._lastHealth - 0.001f)
        {
            this._hitAt = seconds;
            this._hitStrength = Math.Clamp((this._lastHealth - health) * 4f, 0.35f, 1f);
            this._statusAt = seconds;
        }
        else if (health > this._lastHealth)
        {
            // Healing (pickups, ghost recovery): the trail jumps up with it
            // rather than chasing a bar that is no longer depleting.
            this._healthTrail.SnapTo(health);
        }

        // Both targets follow the same value; the springs' different rates alone produce the
        // trail.
        this._lastHealth = health;
        this._health.Target = health;
        this._healthTrail.Target = health;
        this._health.Update(dt);
        this._healthTrail.Update(dt);

        string? weaponKey = model.Weapon?.Key;
        int magazine = model.Weapon?.Magazine ?? 0;
        if (!string.Equals(weaponKey, this._weaponKey, StringComparison.Ordinal))
        {
            // The first frame of a weapon does not fade in, but a change after the first frame,
            // including to or from no weapon, does.
            if (this._weaponKey is not null || !first)
            {
                this._switchAt = seconds;
            }

            this._weaponAt = seconds;
            this._weaponKey = weaponKey;
            // Snapping on a switch keeps the count from rolling from the previous weapon's
            // magazine.
            this._rounds.SnapTo(magazine);
        }

        this._rounds.Target = magazine;
        this._rounds.Update(dt);
        // A magazine or state change announces itself: reload, chamber cycle
        // or depletion deserves a glance.
        if (model.Weapon?.Magazine != this._lastMagazine
            || (model.Weapon?.State ?? HudWeaponState.Ready) != this._lastState)
        {
            this._weaponAt = seconds;
        }

        this._lastMagazine = model.Weapon?.Magazine;
        this._lastState = model.Weapon?.State ?? HudWeaponState.Ready;

        this._threat.Target = model.ThreatLevel;

        // Only rung changes act; a repeated rung neither restarts the banner nor the fade.
        if (model.AlertStatus != this._alert)
        {
            if (model.AlertStatus != PlayerAlertStatus.None)
            {
                // A new rung announces itself; dropping to clear stays quiet.
                this._banner = model.AlertStatus;
                this._bannerAt = seconds;
            }
            else
            {
                this._bannerGoneAt = seconds;
            }

            this._alert = model.AlertStatus;
        }

        this._threat.Update(dt);

        // Look motion = heading delta per second.
        float turn = 0f;
        if (dt > 0f && model.HeadingRadians is float heading && this._lastHeading is float previous2)
        {
            // Shortest signed arc: headings live in [0, 2π) and may cross 0.
            float delta = heading - previous2;
            // Wraps the difference into -π..π: from 6.2 to 0.1 rad the raw delta is about -6.1,
            // corrected to about 0.18.
            delta -= MathF.Round(delta / (2f * MathF.PI)) * (2f * MathF.PI);
            turn = delta / dt;
        }

        float look = 0f;
        if (dt > 0f && model.PitchRadians is float pitch && this._lastPitch is float previousPitch)
        {
            // Pitch gets no wrapping, so it is assumed to stay within a range that does not cross
            // a seam.
            look = (pitch - previousPitch) / dt;
        }

        this._lastHeading = model.HeadingRadians;
        this._lastPitch = model.PitchRadians;

        // Opposite signs make the layer lean against the turn. The limit
        // keeps seam crossings and fast flicks from throwing the panel.
        this._swayX.Target = Math.Clamp(-turn * 1.2f, -MaximumSway, MaximumSway);
        this._swayY.Target = Math.Clamp(look * 1.2f, -MaximumSway, MaximumSway);
        this._swayX.Update(dt);
        this._swayY.Update(dt);

        bool alert = model.Visibility is { } visibility && visibility >= model.VisibilityAlert;
        // The pulse phase restarts only on entering the alert, so it runs continuously while
        // visibility stays high.
        if (alert && !this._wasAlert)
        {
            this._alertAt = seconds;
            this._statusAt = seconds;
        }

        this._wasAlert = alert;

        string? actionKey = model.Actions.Count > 0 ? model.Actions[0].Key : null;
        // Only the first action is tracked; changes further down the list do not restart the fade,
        // and an emptied list clears the key without a fade.
        if (!string.Equals(actionKey, this._firstActionKey, StringComparison.Ordinal))
        {
            this._firstActionKey = actionKey;
            if (actionKey is not null)
            {
                this._actionAt = seconds;
            }
        }
    }

    private float Remaining(float start, float length)
    {
        // Zero before the start and once the length has passed, so timers set to negative infinity
        // read as finished; between those, it falls linearly from 1 to 0.
        if (this.Seconds < start || this.Seconds >= start + length)
        {
            return 0f;
        }

        return 1f - ((this.Seconds - start) / length);
    }
}
