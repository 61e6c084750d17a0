namespace FentaTec.Presentation.Hud.Remastered;

using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;
using FentaTec.Game.Player;
using FentaTec.Game.World;

/// <summary>
/// Composed state for the remastered frame. Classic <c>hpbar</c>,
/// <c>t_info</c>, <c>cursor</c>, <c>nvg</c> and <c>chuds</c> keep separate
/// namespaces and separate lifetimes in the original interface; this model is
/// the UI-only composition point for the shared-frame presentation.
/// </summary>
public sealed class HudModel
{
    /// <summary>Display frames over which a mission message fades in.</summary>
    public const float MissionMessageFadeTicks = 9f;

    /// <summary>
    /// These lists and the glints are per-frame collections; Reset clears them all, so a caller
    /// that skips Reset accumulates rows from earlier frames.
    /// </summary>
    private readonly List<HudSlotView> _slots = [];
    private readonly List<HudActionView> _actions = [];
    private readonly List<HudMessageView> _messages = [];
    private readonly List<HudThreat> _threats = [];

    /// <summary>
    /// Objective = classic T_INFO (directive, chrono, progress, heading);
    /// Reticle   = classic cursor (crosshair, threat memory, interaction);
    /// Weapon    = classic chuds magazine + stance slots;
    /// Status    = classic hpbar; Vision = classic nvg.
    /// </summary>
    public HudParts Show { get; set; }

    /// <summary>Scene-1 <c>CHUDS.gob</c>, independent of the classic HUD signs.</summary>
    public HudStance Stance { get; set; }
    /// <summary>
    /// Health is a 0..1 fraction; HudReactiveState clamps it before use, so values outside that
    /// range only reach views that read it directly.
    /// </summary>
    public float Health { get; set; } = 1f;

    /// <summary>Null = the visibility indicator is absent.</summary>
    public float? Visibility { get; set; }

    /// <summary>Visibility at or above which the alert cue is shown.</summary>
    public float VisibilityAlert { get; set; } = 0.75f;

    public HudWeaponView? Weapon { get; set; }
    public IReadOnlyList<HudSlotView> Slots => _slots;
    public IReadOnlyList<HudActionView> Actions => _actions;
    public IReadOnlyList<HudMessageView> Messages => _messages;
    public float? Progress { get; set; }
    public int? TimerSeconds { get; set; }

    /// <summary>Compass course in radians; null = heading sign absent.</summary>
    public float? HeadingRadians { get; set; }

    /// <summary>Tactical directive (<c>T_INFO.OBJ-&gt;OBJTEXT</c>); null omits the panel.</summary>
    public string? Objective { get; set; }

    /// <summary>World point for the classic BAT cursor; null leaves the dot absolute.</summary>
    public Vector3d? ObjectivePosition { get; set; }

    /// <summary>Body-to-objective distance for the classic formatted cursor text.</summary>
    public float ObjectiveDistanceMetres { get; set; }
    public HudDamage Damage { get; set; }

    /// <summary>Vertical look for the heading track (slct_bar); null = level.</summary>
    public float? PitchRadians { get; set; }

    /// <summary>Area alert rung; Unalerted = no notice shown.</summary>
    public PlayerAlertStatus AlertStatus { get; set; }
    public HudWheelView Wheel { get; } = new();

    /// <summary>
    /// World-positioned flashes with their strength, collected for the current frame.
    /// </summary>
    private readonly List<(Vector3d At, float Strength)> _glints = [];
    public IReadOnlyList<(Vector3d At, float Strength)> Glints => _glints;

    public void AddGlint(Vector3d at, float strength)
        => this._glints.Add((at, strength));

    /// <summary>
    /// Deliberate-shot feedback. The reticle, directional hit-mark and score
    /// notice share one shooter-owned value; no view reconstructs it from damage.
    /// </summary>
    public PlayerAimFeedback Aim { get; set; }
    public IReadOnlyList<HudThreat> Threats => _threats;
    /// <summary>
    /// Maximum awareness over the current threats, 0 with no threats; the idle policy treats above
    /// 0.2 as keeping the status part attended.
    /// </summary>
    public float ThreatLevel
    {
        get
        {
            float level = 0f;
            foreach (HudThreat threat in _threats)
            {
                level = float.Max(level, threat.Awareness);
            }

            return level;
        }
    }

    /// <summary>
    /// Restores every field to its initial value, including the 0.75 alert threshold and full
    /// health, so a frame built after Reset starts from a clean model.
    /// </summary>
    public void Reset()
    {
        this.Show = HudParts.None;
        this.Aim = default;
        this.Health = 1f;
        this.Stance = HudStance.None;
        this.Visibility = null;
        this.VisibilityAlert = 0.75f;
        this.Weapon = null;
        this._slots.Clear();
        this._actions.Clear();
        this._messages.Clear();
        this.Progress = null;
        this.TimerSeconds = null;
        this.HeadingRadians = null;
        this.Objective = null;
        this.ObjectivePosition = null;
        this.ObjectiveDistanceMetres = 0f;
        this.Damage = default;
        this.PitchRadians = null;
        this._threats.Clear();
        this._glints.Clear();
        this.AlertStatus = PlayerAlertStatus.None;
        this.Wheel.Reset();
    }

    public void AddSlot(in HudSlotView slot) => this._slots.Add(slot);
    public void AddAction(in HudActionView action) => this._actions.Add(action);
    public void AddThreat(in HudThreat threat) => this._threats.Add(threat);
    public void AddMessage(in HudMessageView message) => this._messages.Add(message);

    /// <summary>
    /// Copies queued Message Service rows into the retained toast layer in one
    /// pass, giving each row a key counted up from <paramref name="firstKey"/>.
    /// Coexists with the event feed; Remastered only.
    /// </summary>
    /// <param name="messages">Queued rows.</param>
    /// <param name="firstKey">Key preceding the first allocated one; each row increments it.</param>
    /// <returns>True when at least one row was added.</returns>
    public bool AddMissionMessages(
        IEnumerable<StatusMessageDisplay> messages,
        int firstKey = 0)
    {
        ArgumentNullException.ThrowIfNull(messages);
        int key = firstKey;
        bool added = false;
        foreach (StatusMessageDisplay message in messages)
        {
            // The key advances before the skip test, so skipped rows still consume a key and each
            // row keeps the same key across frames while the queue order holds.
            key++;
            // Cutscene narration rows are authored subtitle text with no HUD panel.
            if (message.IsCutscene || message.RevealedCharacters <= 0)
            {
                continue;
            }

            // Shows only the revealed prefix; a reveal count beyond the text length shows the
            // whole text rather than throwing.
            string text = message.RevealedCharacters >= message.Text.Length
                ? message.Text
                : message.Text[..message.RevealedCharacters];
            // Opacity reaches full after nine display frames: frame 0 gives 1/9, frame 4 gives
            // 5/9, frame 8 and later give 1.
            HudMessageView view = new(
                text,
                float.Clamp((message.DisplayFrame + 1f) / MissionMessageFadeTicks, 0f, 1f),
                key);
            this.AddMessage(view);
            added = true;
        }

        return added;
    }
}
