/*
 * Draws the player's heads-up display each frame from the live game state, choosing between a
 * full-screen computer terminal and the normal view. The normal view stacks lensflares, cutscene
 * filters and letterbox bars, zoom optics, then either the remastered HUD (fed by Build into a
 * HudModel) or the legacy panels, the sight and damage effects. Legacy layout works in authored
 * 1280x720 units multiplied by _scale, and the terminal in 480-line units multiplied by
 * _computerScale; Draw recomputes both scales every frame before anything else. Load must run
 * first so the sprite resources exist, and Dispose releases them along with the band textures.
 * Shared state between frames includes cached label strings, the band filter's tick-driven noise,
 * and two random generators.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using FentaTec.Core.Configuration;
using FentaTec.Core.Configuration.Presets;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Sprites;
using FentaTec.Game.Computer;
using FentaTec.Game.Igi2.Computer;
using FentaTec.Game.Igi2.Config;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Pickups;
using FentaTec.Game.Igi2.Player;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Flow;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Vfs;
using FentaTec.Presentation.Igi2.World;
using FentaTec.Presentation.Rendering;
using FentaTec.Presentation.Hud.Remastered;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi2.Hud;

/// <summary>Draws the Game.dll HUD over the title with engine-owned GPU assets. It owns textures and sprite resources, while Game.dll owns values and rules.</summary>
public sealed partial class Igi2HudRenderer : IComputerFonts, ITitleHudPresenter, IDisposable, ITouchHudSource
{
    /// <summary>
    /// Created on first request by Font and reset by Dispose; until then requests for these fonts
    /// fall back to _font.
    /// </summary>
    private BitmapTextRenderer? _textFont;
    private BitmapTextRenderer? _logFont;
    /// <summary>
    /// _filterFrame alternates 0 and 1 every computer frame to pick between two line-filter
    /// textures; _filterGlitch counts the glitch frames still to show.
    /// </summary>
    private int _filterFrame;
    private int _filterGlitch;
    /// <summary>
    /// Flips after each glitch so the two broken-screen sounds alternate.
    /// </summary>
    private bool _brokenSound;
    private string _range = string.Empty;
    /// <summary>
    /// Starts at long.MinValue, a value RangeText never computes, so the first call always builds
    /// the label.
    /// </summary>
    private long _rangeMetres = long.MinValue;
    public const string BinocularSprite = "binoculars.spr";
    public const string InfraredSprite = "infravision.spr";
    public const string RangeKey = "weapons/strings/Binoculars/range";
    public const string ScopeCornerSprite = "snipersight.spr";
    public const string DragunovOpticsSprite = "dragunovAIM.spr";
    public const string G11AimSprite = "g11sight.spr";
    public const string Psg1MilDotSprite = "psg1dot.spr";
    public const string ThrowAwaySprite = "action_throwaway.spr";

    private readonly IGraphicsDevice _device;
    private readonly IFentaTecLogger? _logger;
    private Igi2SpriteResources? _assets;
    private BitmapTextRenderer? _font;

    /// <summary>
    /// Reused each frame by DrawComputerMarks to collect the wrapped map labels, so no list is
    /// allocated per frame.
    /// </summary>
    private readonly List<Igi2ComputerObjectiveLine> _markWords = [];
    public const float ComputerLines = 480f;
    /// <summary>
    /// Filled by the display's log layout with the (x, y) start of each separator rule, then drawn
    /// by DrawLog; cleared before every layout.
    /// </summary>
    private readonly List<(int, int)> _logRules = [];
    /// <summary>
    /// Screen height divided by ComputerLines; every computer coordinate is multiplied by it at
    /// draw time.
    /// </summary>
    private float _computerScale = 1f;
    /// <summary>
    /// The line filter tiles its texture as a 40 by 30 grid over the whole screen.
    /// </summary>
    public const int FilterColumns = 40;
    public const int FilterRows = 30;
    private readonly IgiRandom _drawRandom = IgiRandom.Seeded();
    /// <summary>
    /// The filter generator has a fixed seed, so its sequence repeats from run to run; it drives
    /// the terminal glitch, the cutscene noise specks and the band filter noise.
    /// </summary>
    private readonly IgiRandom _filterRandom = new(277206966, 1200274863, 2120272633);
    private IReadOnlyList<StatusMessageDisplay> _missionMessages = [];
/// <summary>
/// Five corners with the first repeated, so walking consecutive pairs draws the four edges of a
/// closed box.
/// </summary>
private static readonly (float X, float Y)[] MarkBox = [(-1, -1), (1, -1), (1, 1), (-1, 1), (-1, -1)];
/// <summary>
/// Indexed by turn &gt;&gt; 4 in DrawCompass, so ticks 0, 16, 32 and 48 carry W, N, E and S in that
/// order.
/// </summary>
private static readonly string[] CompassLetters = ["W", "N", "E", "S"];
private static readonly Bgra32 CompassGreen = Bgra32.FromRgb(0, 128, 0);
private static readonly Bgra32 FriendlyMark = Bgra32.FromRgb(0, 255, 0);
private static readonly Bgra32 EnemyMark = Bgra32.FromRgb(128, 0, 0);

    /// <summary>
    /// Measures with the named font when it loads; otherwise assumes eight units a character, so
    /// "AMMO" counts as 32.
    /// </summary>
    public int StringWidth(string font, string text)
    {
        BitmapTextRenderer? bitmap = Font(font);
        if (bitmap is not null)
        {
            return (int)bitmap.Measure(text.AsSpan()).Width;
        }

        return text.Length * 8;
    }
    /// <summary>
    /// Without a loaded font each line is taken as 16 units tall.
    /// </summary>
    public int LineHeight(string font) => Font(font)?.LineHeight ?? 16;
/// <summary>Turns a unit box corner scaled by the half sizes through the given angle.</summary>
private static (float X, float Y) Rotate((float X, float Y) point, float sx, float sy, float cos, float sin)
{
    // Scales before turning, so the box keeps its aspect: corner (1, -1) with half sizes 10 and 5
    // turned by a quarter turn (cos 0, sin 1) gives (10, -5) then (5, 10).
    float x = point.X * sx, y = point.Y * sy;
    return (x * cos - y * sin, x * sin + y * cos);
}
    private static readonly Bgra32 Black = Bgra32.FromRgb(0, 0, 0);
    private static readonly Bgra32 DesignatorGreen = Bgra32.FromRgb(0x4D, 0xCC, 0x4D);
    // The light blue of the weapon label, the ammunition figures and the timer.
    private static readonly Bgra32 Blue = Bgra32.FromRgb(102, 153, 255);
    /// <summary>
    /// DrawStatus rebuilds the weapon label only when the name or fire mode changes, avoiding a
    /// string concatenation every frame.
    /// </summary>
    private string _weaponName = string.Empty, _fireMode = string.Empty, _weaponLabel = string.Empty;
    /// <summary>
    /// Start at -1 so the first frame with a weapon always formats the ammunition text.
    /// </summary>
    private int _loadedRounds = -1, _availableRounds = -1;
    private string _ammunition = string.Empty;
    /// <summary>
    /// Same caching for the mission timer: -1 forces the first format.
    /// </summary>
    private int _timerSeconds = -1;
    private string _timer = string.Empty;
    /// <summary>
    /// The legacy HUD scale from UiScale.Resolve; authored coordinates times this give screen
    /// pixels.
    /// </summary>
    private float _scale = 1f;
    /// <summary>
    /// One 16 by 16 texel buffer reused to build both band textures before each upload.
    /// </summary>
    private readonly Bgra32[] _bandTexels = new Bgra32[BandTexture * BandTexture];
    /// <summary>
    /// Band filter state advanced by RunBand; _bandTick of -1 means no tick has been seen yet,
    /// which forces a reset on first use.
    /// </summary>
    private int _bandNoiseTimer = BandNoiseLoop, _bandNoiseLoop = BandNoiseLoop, _bandTick = -1;
    /// <summary>
    /// The layout size the legacy HUD positions were written for; the drawing width and height are
    /// the screen divided by _scale.
    /// </summary>
    public const int AuthoredWidth = 1280;
    public const int AuthoredHeight = 720;
    private const int MissionMessageKeys = 1000;
    public const byte LineAlphaLeft = 25;
    public const byte LineAlphaRight = 127;
    public const byte HandiCamAlpha = 76;
    public const int LineSpacing = 4;
    public const int BandMoveLoop = 60;
    public const int BandNoiseLoop = 90;
    public const int BandTexture = 16;
    /// <summary>
    /// Index in InventorySlots of the first of the three grenade entries, where DrawInventory moves
    /// the held grenade.
    /// </summary>
    private const int GrenadeSlot = 3;
    /// <summary>
    /// Created on the first noisy band frame and destroyed in Dispose; TextureHandle.None means not
    /// created.
    /// </summary>
    private TextureHandle _bandStripes, _bandPlain;
    private float _bandNoise;
    private int _bandMove;
    private readonly HudModel _model = new();



    /// <summary>The remastered HUD theme.</summary>
    public HudTheme Theme => Igi2HudTheme.Theme;
    public IHudIconSource? Icons => _icons;
    private string _lock = string.Empty;

    public HudModel Model => _model;
    /// <summary>
    /// Reading this creates and loads the remastered HUD on first use, and only when the remastered
    /// setting is on, because the &amp;&amp; stops before the ??= otherwise.
    /// </summary>
    private bool RemasteredChosen => HudCVars.RemasteredHud.Value && (_remastered ??= CreateRemastered()).IsReady;

    private RemasteredHud? _remastered;
    private Igi2HudIcons? _icons;

    /// <summary>
    /// Loads the remastered HUD's own resources immediately; readiness is checked by callers
    /// through IsReady.
    /// </summary>
    private RemasteredHud CreateRemastered()
    {
        RemasteredHud hud = new(_device, _logger);
        hud.Load();
        return hud;
    }

    private void DrawRemastered(SpriteBatch batch, Igi2TitlePlayer title, int screenWidth, int screenHeight, int requestedScale)
    {
        // Reads the field without creating it; Draw only reaches here after RemasteredChosen has
        // built and checked it.
        RemasteredHud? hud = _remastered;
        if (hud is null || !hud.IsReady)
        {
            return;
        }

        // Build resets and refills the model from the title each frame, then the mission messages
        // are appended after the status slot messages.
        Build(title, _model);
        _model.AddMissionMessages(_missionMessages, MissionMessageKeys);
        // The icon source reads _assets through a lambda, so it sees the current resources after a
        // later Load rather than the set that existed when it was made.
        _icons ??= new Igi2HudIcons(() => _assets);
        // Thirty human ticks make a second, so 90 ticks give 3 seconds of HUD time.
        float seconds = title.Human.Ticks / 30f;
        Matrix3f orientation = title.ViewOrientation;
        // The projector uses the eye position, the three rows of the view orientation and the
        // widescreen lens so the remastered HUD can place world markers on screen.
        HudProjector projector = new(title.EyePosition, orientation.Row1, orientation.Row2, orientation.Row3, WidescreenLens.HorizontalTangent(title.FieldOfViewScale, screenWidth, screenHeight), screenWidth, screenHeight);
        hud.Draw(batch, _model, Igi2HudTheme.Theme, _icons, HudFrame.FromSettings(screenWidth, screenHeight, requestedScale, seconds, 0f) with { Projector = projector });
    }
    /// <summary>
    /// Fills the model for the remastered HUD from one frame of the title; it reads state but draws
    /// nothing, and throws on a null title or model.
    /// </summary>
    internal static void Build(Igi2TitlePlayer title, HudModel model)
    {
        ArgumentNullException.ThrowIfNull(title);
        ArgumentNullException.ThrowIfNull(model);
        // Starts from an empty model so nothing from the previous frame survives.
        model.Reset();
        Igi2HumanPlayer human = title.Human;
        // During a cutscene or after death only messages are shown; status, weapon and compass
        // need a living player in control.
        bool interactive = !title.IsCutscenePlaying && !human.IsDead;
        model.Show = interactive ? HudParts.Status | HudParts.Weapon | HudParts.Compass | HudParts.Messages : HudParts.Messages;
        // Health is the share of damage not yet taken: Damage 30 of MaxDamage 100 gives 0.7; a
        // MaxDamage of zero gives 0 instead of dividing by zero.
        model.Health = human.Damage.MaxDamage > 0f ? Math.Clamp(1f - human.Damage.Damage / human.Damage.MaxDamage, 0f, 1f) : 0f;

        // Crouching and lying flat win over running; any other pose shows running or standing by
        // IsRunning.
        model.Stance = human.Pose switch { Igi2HumanPose.Crouching => HudStance.Crouching, Igi2HumanPose.LyingFlat => HudStance.Prone, _ => human.IsRunning ? HudStance.Running : HudStance.Standing };
        model.Visibility = Math.Clamp(human.VisibilityFactor, 0f, 1f);
        IReadOnlyList<float> flash = human.DamageFlash;
        // The flash list is reordered so the values land as top-left, top-right, bottom-left,
        // bottom-right, matching the corners DrawEffects paints them at.
        model.Damage = new HudDamage(flash[0], flash[3], flash[1], flash[2]);
        Matrix3f orientation = human.View.Orientation;
        // M12 and M22 are the horizontal parts of the view direction, so Atan2 gives the heading:
        // facing along +Y gives 0.
        float sine = orientation.M12, cosine = orientation.M22;
        model.HeadingRadians = MathF.Atan2(sine, cosine);
        model.PitchRadians = human.View.IdealPitch;
        if (interactive)
        {
            model.AlertStatus = title.AlertStatus();
            foreach ((Vector3d glint, float intensity) in title.ScopeGlints())
            {
                model.AddGlint(glint, intensity);
            }

            foreach ((Vector3d source, float volume) in title.Threats())
            {
                // Each threat is turned into the player's frame: forward is its distance along the
                // heading, side across it, so a source straight ahead has a bearing of 0.
                double x = source.X - human.Position.X, y = source.Y - human.Position.Y;
                float forward = (float)(x * sine + y * cosine), side = (float)(x * orientation.M11 + y * orientation.M21);
                HudThreat threat = new(MathF.Atan2(side, forward), volume, source);
                model.AddThreat(in threat);
            }
        }

        // The crosshair and aim feedback follow the same rules as the legacy sight in SightShown.
        if (SightShown(title))
        {
            model.Show |= HudParts.Crosshair;
            model.Aim = title.AimFeedback();
        }

        Igi2Inventory? inventory = title.Inventory;
        if (inventory is not null)
        {
            BuildWeapon(title, inventory, model);
            BuildWheel(title, inventory, model);
        }

        BuildActions(human, model);
        if (human.IsProgressBar)
        {
            // Progress is the timed action's elapsed share: timer 45 of 90 gives 0.5; an action
            // time of zero shows the bar full.
            model.Progress = human.TimedActionTime > 0 ? Math.Clamp(human.TimedActionTimer / (float)human.TimedActionTime, 0f, 1f) : 1f;
        }

        // Only an objective that has a world position sets the marker; Item1 is the objective
        // shown with it.
        if (interactive && title.CurrentObjective() is { Item2: { } objective } at)
        {
            model.Objective = at.Item1;
            model.ObjectivePosition = objective;
            double x = objective.X - human.Position.X, y = objective.Y - human.Position.Y, z = objective.Z - human.Position.Z;
            // World units are divided by 4096 to give metres, so an objective 8192 units away
            // reads 2.
            model.ObjectiveDistanceMetres = (float)(Math.Sqrt(x * x + y * y + z * z) / 4096d);
        }

        Igi2LevelFlowTask? flow = title.Level?.LevelFlow;
        if (flow is not null && flow.InterfaceTimerEnabled && flow.MaxPlayTime > 0f)
        {
            // The level ticks 30 times a second, so a 300-second limit at tick 4500 leaves 150
            // seconds; the count never goes below zero.
            model.TimerSeconds = Math.Max(0, (int)flow.MaxPlayTime - flow.Tick / 30);
        }

        // The index counts every slot, used or not, so each message keeps its slot's one-based
        // position.
        int index = 0;
        foreach (Igi2StatusMessageSlot slot in title.StatusMessages.Slots)
        {
            index++;
            // Only used slots that have printed something and belong to the current mode pass:
            // cutscene messages during cutscenes, others outside them.
            if (slot.IsUsed && slot.Printed > 0 && slot.Message?.IsCutsceneMessage == title.IsCutscenePlaying)
            {
                // Shows the typed-out prefix, capped at the text length in case Printed runs past
                // it.
                HudMessageView shown = new(slot.Text[..Math.Min(slot.Printed, slot.Text.Length)], slot.Fade, index);
                model.AddMessage(in shown);
            }
        }
    }

    /// <summary>
    /// Describes the held weapon for the remastered HUD; nothing is set when no weapon is held.
    /// </summary>
    private static void BuildWeapon(Igi2TitlePlayer title, Igi2Inventory inventory, HudModel model)
    {
        Igi2WeaponItem? item = inventory.Current;
        if (item is null)
        {
            return;
        }

        Igi2WeaponTypeTask type = item.WeaponType;
        // Fire modes 1 and 2 have their own names; any other value uses the base name.
        string mode = item.ActiveFireMode switch { 1 => type.FiremodeName1, 2 => type.FiremodeName2, _ => type.FiremodeName };
        Igi2FireTypeRounds loaded = inventory.FireTypeRounds(item, 0);
        // A weapon without an ammunition type has no counted rounds, so its figures stay null and
        // its gauge is None.
        bool measured = loaded.AmmoType is not null;

        // The M16A2 prints a second, reserve figure beside the magazine's.
        int? reserve = type.WeaponId == "WEAPON_ID_M16A2" ? inventory.FireTypeRounds(item, 1).Available : null;
        // Action state 6 shows switching and 5 reloading; otherwise a counted weapon with nothing
        // loaded shows empty.
        HudWeaponState state = title.Human.ActionState switch { 6 => HudWeaponState.Switching, 5 => HudWeaponState.Reloading, _ => measured && loaded.Loaded == 0 ? HudWeaponState.Empty : HudWeaponState.Ready };
        model.Weapon = new HudWeaponView(type.WeaponId, type.WeaponName, mode, new HudIcon(type.WeaponSprite), measured ? loaded.Loaded : null, measured ? loaded.RoundsPerClip : 0, measured ? loaded.Available : null, reserve, measured ? HudGauge.Clip : HudGauge.None, state);
    }

    /// <summary>Fills the quick-switch wheel with each choice's icon, short name and rounds.</summary>
    private static void BuildWheel(Igi2TitlePlayer title, Igi2Inventory inventory, HudModel model)
    {
        WeaponWheel? wheel = title.Wheel;
        if (wheel is null || wheel.Openness <= 0f)
        {
            return;
        }

        // Skipped while the wheel is fully closed; otherwise its layout is copied before the
        // entries are added in choice order.
        model.Wheel.From(wheel);
        (IReadOnlyList<string>, int) choices = title.WheelChoices();
        // Each choice key is a weapon number as invariant text; the first weapon whose number
        // matches fills the entry.
        foreach (string key in choices.Item1)
        {
            Igi2WeaponItem? item = null;
            foreach (Igi2WeaponItem weapon in inventory.Weapons)
            {
                if (string.Equals(weapon.Number.ToString(CultureInfo.InvariantCulture), key, StringComparison.Ordinal))
                {
                    item = weapon;
                    break;
                }
            }

            if (item is null)
            {
                // A key with no matching weapon still adds a blank entry, so the remaining entries
                // keep their positions on the wheel.
                model.Wheel.Add(new HudWheelEntry(HudIcon.None, string.Empty, string.Empty));
                continue;
            }

            Igi2FireTypeRounds rounds = inventory.FireTypeRounds(item, 0);
            // Reads "loaded/available" such as "12/48"; weapons without ammunition show no count.
            string ammo = rounds.AmmoType is not null ? string.Create(CultureInfo.InvariantCulture, $"{rounds.Loaded}/{rounds.Available}") : string.Empty;
            string name = title.Strings?.WeaponShortName(item.WeaponType.WeaponName) ?? item.WeaponType.WeaponName;
            model.Wheel.Add(new HudWheelEntry(new HudIcon(item.WeaponType.WeaponSprite), name, ammo));
        }
    }

    /// <summary>
    /// Lists the action menu for the remastered HUD in the menu's order; nothing is listed while
    /// the menu is held hidden.
    /// </summary>
    private static void BuildActions(Igi2HumanPlayer human, HudModel model)
    {
        if (human.ActionMenu.NoDrawTimeout != 0)
        {
            return;
        }

        // Targets that are neither a gun pickup nor an interaction with an icon are left out.
        foreach ((object Target, object Item) in human.ActionMenu.Items)
        {
            // a gun offered in exchange for the wielded weapon carries that weapon's pickup sprite and the throwaway marker
            if (Target is Igi2GunPickup weapon)
            {
                Igi2WeaponTypeTask? wielded = Item as Igi2WeaponTypeTask;
                HudIcon overlay = wielded is not null ? new HudIcon(wielded.PickupSprite) : HudIcon.None;
                HudActionView choice = new(new HudIcon(weapon.WeaponType.PickupSprite), overlay, overlay.IsSome ? new HudIcon(Igi2HudRenderer.ThrowAwaySprite) : HudIcon.None, weapon.WeaponType.WeaponId);
                model.AddAction(in choice);
            }
            else if (Target is IIgi2Activatable action && InteractionIcon(action) is { } icon)
            {
                // The icon name doubles as the option's identifier, since an interaction has no
                // weapon id.
                HudActionView choice = new(new HudIcon(icon), HudIcon.None, HudIcon.None, icon);
                model.AddAction(in choice);
            }
        }
    }

    public Igi2HudRenderer(IGraphicsDevice device, IFentaTecLogger? logger)
    {
        _device = device;
        _logger = logger;
    }
    /// <summary>
    /// Replaces any earlier resources: Dispose runs first so textures from a previous load are
    /// released before new ones are made.
    /// </summary>
    public void Load(VirtualFileSystem files)
    {
        Dispose();
        _files = files;
        _assets = new Igi2SpriteResources(_device, files, _logger);
        if (_assets.Get("font1.fnt") is { IsFont: true } font)
        {
            // The default font; every text draw in the legacy HUD goes through it and is skipped
            // when it is absent.
            _font = new BitmapTextRenderer(font);
        }

        // prefetch the HUD sprites so the first draw does not load them one by one
        foreach (string name in new[] { "stance_standing.spr", "stance_crouching.spr", "stance_lying.spr", "stance_flying.spr", "stance_running.spr", "powerbarbackground.spr", "powerbar.spr", "visibilitymeter.spr", "visibilitybar.spr", "visibilityalert.spr", "progressbar.spr", "action_picklock.spr", "action_searchcab.spr", "action_comput.spr", "action_pressbutton.spr", BinocularSprite, InfraredSprite, ScopeCornerSprite, DragunovOpticsSprite, G11AimSprite, Psg1MilDotSprite, "a_door.spr", "a_fence.spr", "a_ladder.spr", "a_wire.spr", "a_gun.spr", "a_codepad.spr" })
        {
            _assets.Get(name);
        }
    }
    /// <summary>
    /// Can run more than once: each handle and reference is cleared after release, so a second call
    /// finds nothing to free.
    /// </summary>
    public void Dispose()
    {
        _remastered?.Dispose();
        _remastered = null;
        _font = null;
        _textFont = null;
        if (_bandStripes != TextureHandle.None)
        {
            _device.DestroyTexture(_bandStripes);
            _bandStripes = TextureHandle.None;
        }

        if (_bandPlain != TextureHandle.None)
        {
            _device.DestroyTexture(_bandPlain);
            _bandPlain = TextureHandle.None;
        }

        _logFont = null;
        _assets?.Dispose();
        _assets = null;
        // Drops the lensflare loader so the next draw builds a new one from the current files.
        ReleaseLensflares();
    }

    /// <summary>
    /// Nothing is drawn for a dead player; otherwise the title's zoom overlay name picks the
    /// optics.
    /// </summary>
    private void DrawZoomOverlay(SpriteBatch batch, Igi2TitlePlayer title, float width, float height)
    {
        if (title.Human.IsDead)
        {
            return;
        }

        // A null overlay name matches no case and draws nothing.
        switch (title.ZoomOverlay)
        {
            // With remastered optics the binocular view is left to the remastered HUD.
            case "BinocularOverlay"
                when RemasteredHudPresentation.UsesRemasteredTitleOptics:
                return;
            case "BinocularOverlay": DrawBinoculars(batch, title, width, height); break;
            case "LaserDesignatorOverlay": DrawLaserDesignator(batch, title, width, height); break;
            // Any other overlay name is treated as a sniper scope, which picks its reticle from
            // the name.
            case { } zoom: DrawScope(batch, title, zoom, width, height); break;
        }
    }

    private void DrawBinoculars(SpriteBatch batch, Igi2TitlePlayer title, float width, float height)
    {
        // A thermal screen overlay swaps the frame sprite for the infrared one.
        bool infrared = title.ScreenOverlay?.IsInfrared ?? false;
        DrawBinocularFrame(batch, infrared ? InfraredSprite : BinocularSprite, width, height);
        if (infrared)
        {
            // the thermal screen shows no range or mission-prop symbology
            return;
        }
        DrawRange(batch, title, width, height);
        DrawCompass(batch, title, width, height);
        DrawMarks(batch, title, width, height);
    }

    /// <summary>Draws the binocular frame in two mirrored halves, stretched so it spills past the screen edges.</summary>
    private void DrawBinocularFrame(SpriteBatch batch, string name, float width, float height)
    {
        SpriteResource? resource = _assets?.Get(name);
        if (resource is null)
        {
            return;
        }

        // The spill past each edge is the screen width over the sprite width: a 1280-unit screen
        // and a 128-pixel frame spill 10 units.
        SpriteFrame frame = resource.Asset.Frames[0];
        float distance = width / frame.Width;
        float centre = width * 0.5f;
        TextureHandle texture = resource.Textures[frame.TextureIndex];
        Bgra32 white = Bgra32.White;
        // The left half stretches the sprite from the left spill to the centre.
        batch.DrawQuad(texture, new Vertex2D(-distance * _scale, -distance * _scale, frame.U0, frame.V0, white), new Vertex2D(centre * _scale, -distance * _scale, frame.U1, frame.V0, white), new Vertex2D(centre * _scale, (height + distance) * _scale, frame.U1, frame.V1, white), new Vertex2D(-distance * _scale, (height + distance) * _scale, frame.U0, frame.V1, white), BlendMode.AlphaBlend);
        // The right half runs U1 back to U0, mirroring the sprite so both halves meet at its U1
        // edge in the centre.
        batch.DrawQuad(texture, new Vertex2D(centre * _scale, -distance * _scale, frame.U1, frame.V0, white), new Vertex2D((width + distance) * _scale, -distance * _scale, frame.U0, frame.V0, white), new Vertex2D((width + distance) * _scale, (height + distance) * _scale, frame.U0, frame.V1, white), new Vertex2D(centre * _scale, (height + distance) * _scale, frame.U1, frame.V1, white), BlendMode.AlphaBlend);
    }

    /// <summary>Draws the 'Range: N m' readout, 1000 metres and more shown as '1000+'.</summary>
    private void DrawRange(SpriteBatch batch, Igi2TitlePlayer title, float width, float height)
    {
        // The readout sits one line above 72.9% of the height; at 720 units with 16-unit lines
        // that is y 509, starting at x 600 of 1280.
        float row = _font?.LineHeight ?? 0;
        Text(batch, RangeText(title), MathF.Floor(width * 0.46875f), MathF.Floor(height * 0.7291667f - row), Bgra32.White);
    }

    /// <summary>The range label in whole metres, '1000+' once out of range; recomputed only when the metres change.</summary>
    private string RangeText(Igi2TitlePlayer title)
    {
        // The focused distance is rounded to whole metres at 4096 units each, so 40960 gives 10;
        // no focus gives -1, shown as 1000+.
        long metres = title.ZoomRange is { } focus ? (long)Math.Round(focus / 4096d) : -1;
        if (metres != _rangeMetres)
        {
            _rangeMetres = metres;
            // The localised label falls back to the key itself when no strings are loaded.
            string label = title.Strings?.Get(RangeKey) ?? RangeKey;
            _range = metres >= 0 ? string.Create(CultureInfo.InvariantCulture, $"{label}: {metres}m") : string.Create(CultureInfo.InvariantCulture, $"{label}: 1000+m");
        }

        return _range;
    }

/// <summary>Draws the heading strip: ticks turned with the view's heading, a triangle at each end, and the cardinal letters above and below.</summary>
private void DrawCompass(SpriteBatch batch, Igi2TitlePlayer title, float width, float height)
{
    // At 1280 by 720 units the strip starts at x 800, y 570 and spans 360 units.
    DrawCompass(batch, title, width * 0.625f, height * 0.7916667f, width * 0.28125f, CompassGreen, Bgra32.White);
}

private void DrawCompass(SpriteBatch batch, Igi2TitlePlayer title, float left, float top, float span, Bgra32 ticks, Bgra32 letters)
{
    Matrix3f orientation = title.Human.View.Orientation;
    // The heading angle is wrapped into zero to two pi so the tick offset below is never negative.
    float gamma = Igi2Pose.DirectionGamma(new Vector3f(orientation.M12, orientation.M22, orientation.M32));
    if (gamma < 0f)
    {
        gamma += MathF.PI * 2f;
    }

    float row = _font?.LineHeight ?? 0;
    // The strip is two text rows plus 26 units tall, leaving room for letters above and below the
    // ticks.
    float height = row * 2 + 26;
    float centre = top + height * 0.5f;
    float spacing = span * 0.015625f;
    // The first tick is shifted by the heading's share of the span: with a 360-unit span and a
    // quarter turn, W sits 90 units in and N, 16 ticks later at 5.625 each, lands at 180, the
    // centre.
    float offset = span * gamma * (1f / (MathF.PI * 2f));
    for (int turn = 0; turn < 64; turn++)
    {
        // Every 16th tick is 12 long, every 8th 8 long, the rest 4.
        float length = (turn & 0xF) == 0 ? 12 : (turn & 7) == 0 ? 8 : 4;
        float x = offset + left;
        Line(batch, x, centre - length * 0.5f, x, centre + length * 0.5f, ticks);
        if ((turn & 0xF) == 0)
        {
            // Each cardinal letter is centred on its tick and printed once above and once below
            // it.
            string word = CompassLetters[turn >> 4];
            float width = _font?.Measure(word.AsSpan()).Width ?? 0;
            float lead = MathF.Floor(x - width * 0.5f);
            Text(batch, word, lead, MathF.Floor(centre - length * 0.5f - row - 2), letters);
            Text(batch, word, lead, MathF.Floor(centre + length * 0.5f + 2), letters);
        }

        offset += spacing;
        // Ticks that pass the right end wrap to the left, so all 64 always fill the span.
        if (offset >= span)
        {
            offset -= span;
        }
    }

    // The two triangles point inward at the strip's centre, marking the current heading.
    float mark = left + span * 0.5f;
    Triangle(batch, (mark, top + 4), (mark - 4, top), (mark + 4, top), ticks);
    Triangle(batch, (mark, top + height - 4), (mark - 4, top + height), (mark + 4, top + height), ticks);
}
    
    /// <summary>Draws a turning box around each visible binocular mark, closing onto it over the selection delay; friendlies green, the dead blue, the rest dark red.</summary>
 private void DrawMarks(SpriteBatch batch, Igi2TitlePlayer title, float width, float height)
{
    Vector3d view = title.Human.View.Position;
    Matrix3f orientation = title.Human.View.Orientation;
    // The vertical tangent follows the screen's shape; a non-positive tangent would make the
    // projection below meaningless, so nothing is drawn.
    float tangent = WidescreenLens.HorizontalTangent(title.Human.View.FieldOfView, width, height);
    float verticalTangent = tangent * height / width;
    if (tangent <= 0f)
    {
        return;
    }
    // Projection factors: at width 1280 and tangent 1, cx is 640, so a point with up/right of 0.5
    // lands at x 960.
    float cx = width * 0.5f / tangent;
    float cy = height * 0.5f / verticalTangent;
    long tick = title.BinocularClock;
    foreach (Igi2BinocularMark mark in title.BinocularMarks)
    {
        if (mark is null || !mark.IsActive || mark.IsOccluded)
        {
            continue;
        }
        Vector3d position = mark.Body.Position;
        double fx = position.X - view.X, fy = position.Y - view.Y, fz = position.Z - view.Z;
        // Distance along the view direction; marks at or behind the eye are skipped, which also
        // avoids dividing by zero.
        double right = fx * orientation.M12 + fy * orientation.M22 + fz * orientation.M32;
        if (right <= 0d)
        {
            continue;
        }
        double up = fx * orientation.M11 + fy * orientation.M21 + fz * orientation.M31;
        double roll = fx * orientation.M13 + fy * orientation.M23 + fz * orientation.M33;
        // Screen x grows with the up component and screen y falls with the roll component, each
        // divided by depth.
        float markX = width * 0.5f + (float)(up / right * cx), markY = height * 0.5f - (float)(roll / right * cy);
        // Time since first seen, capped at 250 ticks, becomes 0..1: after 125 ticks the box is 6
        // times the body's projected size and turned by an eighth of a turn; at 250 it settles at
        // 1 times, a quarter turn.
        float seen = Math.Clamp(tick - mark.FirstSeen, 0L, 250L) * 0.004f;
        float size = (1f - seen) * 10f + 1f;
        float turn = MathF.PI * 0.5f * seen;
        float radius = mark.Body.ModelRadius;
        // The half sizes are the body's model radius projected at its depth, then multiplied by
        // the shrinking factor.
        float halfX = (float)(cx * radius / right) * size, halfY = (float)(cy * radius / right) * size;
        float cos = MathF.Cos(turn), sin = MathF.Sin(turn);
        // Dead bodies are blue whatever their side.
        Bgra32 colour = mark.Body.IsDead ? Bgra32.FromRgb(0, 0, 255) : mark.IsFriendly ? FriendlyMark : EnemyMark;
        for (int corner = 0; corner + 1 < MarkBox.Length; corner++)
        {
            (float x1, float y1) = Rotate(MarkBox[corner], halfX, halfY, cos, sin);
            (float x2, float y2) = Rotate(MarkBox[corner + 1], halfX, halfY, cos, sin);
            Line(batch, markX + x1, markY + y1, markX + x2, markY + y2, colour);
        }
    }
}
    /// <summary>
    /// Takes authored coordinates and scales them; the thickness never drops below one pixel.
    /// </summary>
    private void Line(SpriteBatch batch, float x1, float y1, float x2, float y2, Bgra32 colour, float thickness = 1f)
    {
        Stroke(batch, new Igi2SightLine(x1 * _scale, y1 * _scale, x2 * _scale, y2 * _scale, 1f), MathF.Max(1f, thickness * _scale), colour);
    }
    /// <summary>
    /// A triangle is drawn as a quad whose last two corners coincide.
    /// </summary>
    private void Triangle(SpriteBatch batch, (float X, float Y) a, (float X, float Y) b, (float X, float Y) c, Bgra32 colour)
    {
        batch.DrawQuad(TextureHandle.None, new Vertex2D(a.X * _scale, a.Y * _scale, 0f, 0f, colour), new Vertex2D(b.X * _scale, b.Y * _scale, 0f, 0f, colour), new Vertex2D(c.X * _scale, c.Y * _scale, 0f, 0f, colour), new Vertex2D(c.X * _scale, c.Y * _scale, 0f, 0f, colour), BlendMode.AlphaBlend);
    }

    /// <summary>Draws a line as a quad of the given thickness across it.</summary>
    private static void Stroke(SpriteBatch batch, Igi2SightLine line, float thickness, Bgra32 colour)
    {
        // The stroke's corners sit half the thickness either side of the line along its normal.
        float dx = line.X2 - line.X1, dy = line.Y2 - line.Y1;
        float length = MathF.Sqrt(dx * dx + dy * dy);
        // A zero-length line has no direction, so it is skipped rather than dividing by zero.
        if (length <= 0f)
        {
            return;
        }

        float nx = -dy / length * thickness * 0.5f, ny = dx / length * thickness * 0.5f;
        batch.DrawQuad(TextureHandle.None, new Vertex2D(line.X1 + nx, line.Y1 + ny, 0f, 0f, colour), new Vertex2D(line.X2 + nx, line.Y2 + ny, 1f, 0f, colour), new Vertex2D(line.X2 - nx, line.Y2 - ny, 1f, 1f, colour), new Vertex2D(line.X1 - nx, line.Y1 - ny, 0f, 1f, colour), BlendMode.AlphaBlend);
    }

    /// <summary>The font for a name: the log and text fonts load on first use and fall back to the default font.</summary>
    private BitmapTextRenderer? Font(string font)
    {
        // Names compare without case; any name other than these two gets the default font.
        if (string.Equals(font, "font1.fnt", StringComparison.OrdinalIgnoreCase))
        {
            if (_logFont is null && _assets?.Get("font1.fnt") is { IsFont: true } log)
            {
                _logFont = new BitmapTextRenderer(log);
            }

            return _logFont ?? _font;
        }

        if (string.Equals(font, "font4.fnt", StringComparison.OrdinalIgnoreCase))
        {
            if (_textFont is null && _assets?.Get("font4.fnt") is { IsFont: true } text)
            {
                _textFont = new BitmapTextRenderer(text);
            }

            return _textFont ?? _font;
        }

        return _font;
    }

    /// <summary>Draws the computer hand terminal from Game.dll's already-resolved display: the plan picture, the line filter, the current page, the menu items, the pointer, then the overlay and its flickering glow.</summary>
    private void DrawComputer(SpriteBatch batch, Igi2TitlePlayer title, int screenWidth, int screenHeight)
    {
        // Nothing is drawn unless the terminal is open; Draw has already set its width, height and
        // fonts in MeasureComputer.
        Igi2ComputerDisplay? display = title.ComputerDisplay;
        if (display is null || !display.IsOpen)
        {
            return;
        }

        float width = display.Width, height = display.Height;
        // Without the map the screen is first cleared to black, since nothing of the world should
        // show behind the pages.
        if (!display.IsMapShown)
        {
            batch.FillRect(new RectF(0f, 0f, screenWidth, screenHeight), Bgra32.FromRgb(0, 0, 0));
        }

        // A non-empty plan picture that loads is stretched over the whole screen.
        if (display.PlanPicture is { Length: > 0 } archive && _assets?.GetTexture(archive) is { } plan && plan != TextureHandle.None)
        {
            batch.Draw(plan, new RectF(0f, 0f, screenWidth, screenHeight), RectF.Unit, Bgra32.FromRgb(255, 255, 255));
        }

        // Draw order sets the layering: filter, shaded panel, page content, menu items, pointer,
        // then the overlay and glow on top.
        DrawComputerFilter(batch, display, screenWidth, screenHeight);
        // A grey rectangle multiplied into the picture beneath, darkening that region.
        ComputerRect(batch, width * 0.14375f, height * 0.675f, width * 0.15625f, height * 0.125f, Bgra32.FromRgb(80, 80, 80), BlendMode.Modulate);
        if (display.IsMapShown)
        {
            DrawComputerMarks(batch, title, display, width, height);
            DrawComputerMap(batch, width, height);
        }
        else if (display.Screen == Igi2ComputerMenu.Objectives)
        {
            DrawObjectives(batch, display, width, height);
        }
        else if (display.Screen == Igi2ComputerMenu.Log)
        {
            DrawLog(batch, display, width, height);
        }
        else if (display.Screen == Igi2ComputerMenu.Save)
        {
            DrawSave(batch, display, width, height);
        }

        DrawComputerItems(batch, display);
        // The pointer sprite changes while the pointer is locked and is centred on the pointer
        // position.
        string cursor = display.IsPointerLocked ? "COMPUTER:pointer_hand.spr" : "COMPUTER:pointer.spr";
        if (_assets?.Get(cursor) is not null)
        {
            SpriteFrame frame = _assets.Get(cursor)!.Asset.Frames[0];
            ComputerSprite(batch, cursor, display.PointerX - frame.Width * 0.5f, display.PointerY - frame.Height * 0.5f, Colour128(128, 128, 128));
        }

        ComputerStretch(batch, display.IsBroken ? "COMPUTER:overlay_broken.spr" : "COMPUTER:overlay.spr", 0f, 0f, width, height, Colour128(128, 128, 128), BlendMode.AlphaBlend);
        // A random value 0..11 is folded to 0..6 (9 becomes 3), so the glow rises and falls: 0
        // gives 38.4 out of 128 and 6 gives about 48.6.
        int twelve = (int)(DrawRandom() % 12) % 12;
        if (twelve >= 6)
        {
            twelve = 12 - twelve;
        }

        float glow = (twelve * (1 / 75f) + 0.3f) * 128f;
        ComputerStretch(batch, "COMPUTER:glowsprite.spr", width * 0.21875f, height * 0.8f, width * 0.31875f, height * 0.93333334f, Colour128(glow, glow, glow), BlendMode.Additive);
    }

    /// <summary>The scan-line filter over the computer screen: a broken display glitches for five frames two times in a hundred, alternating its broken sounds, and the filter texture flips every frame.</summary>
    private void DrawComputerFilter(SpriteBatch batch, Igi2ComputerDisplay display, int screenWidth, int screenHeight)
    {
        // A broken display starts a glitch when the roll lands on 0 or 1 of 100; a new glitch
        // restarts the count even mid-glitch.
        bool glitch = false;
        if (display.IsBroken && FilterRandom() % 100 < 2)
        {
            _filterGlitch = 5;
            glitch = true;
        }

        // During a glitch the second pair of filter textures is used: frame 1 normally loads
        // linefilter2, while glitching linefilter4.
        int first = _filterGlitch != 0 ? _filterFrame + 2 : _filterFrame;
        if (_filterGlitch > 0)
        {
            // The count was set to 5 before this decrement, so the glitch covers this frame and
            // four more.
            _filterGlitch--;
        }

        // Flips every frame, so the filter alternates between its two textures.
        _filterFrame = 1 - _filterFrame;
        if (glitch)
        {
            display.PlaySound?.Invoke(_brokenSound ? "mcbroken_02" : "mcbroken_01");
            _brokenSound = !_brokenSound;
        }

        // Without the texture no filter is drawn, but the frame and glitch state above still
        // advance.
        TextureHandle texture = _assets?.GetTexture($"LOCAL:common/textures/linefilter{first + 1}.tga") ?? TextureHandle.None;
        if (texture == TextureHandle.None)
        {
            return;
        }

        // At 1920 by 1080 each cell is 48 by 36 pixels.
        float length = screenWidth / (float)FilterColumns, height = screenHeight / (float)FilterRows;
        Bgra32 colour = Bgra32.White;
        for (int row = 0; row < FilterRows; row++)
        {
            for (int column = 0; column < FilterColumns; column++)
            {
                batch.Draw(texture, new RectF(column * length, row * height, length, height), RectF.Unit, colour, BlendMode.Modulate);
            }
        }
    }

    /// <summary>
    /// Places the compass sprite at 520, 50 of a 640 by 480 layout, scaled to the display's units
    /// and truncated to whole units.
    /// </summary>
    private void DrawComputerMap(SpriteBatch batch, float w, float h)
    {
        SpriteResource? compass = _assets?.Get("COMPUTER:compass.spr");
        if (compass is null)
        {
            return;
        }

        SpriteFrame frame = compass.Asset.Frames[0];
        float left = (int)(520f * w * (1 / 640f));
        float top = (int)(50f * h * (1 / 480f));
        float right = (int)(frame.Width * w * (1 / 640f) + 520f * w * (1 / 640f));
        float bottom = (int)(frame.Height * h * (1 / 480f) + 50f * h * (1 / 480f));
        ComputerStretch(batch, "COMPUTER:compass.spr", left, top, right, bottom, Colour128(128, 128, 128), BlendMode.AlphaBlend);
    }

    private void DrawComputerMarks(SpriteBatch batch, Igi2TitlePlayer title, Igi2ComputerDisplay display, float w, float h)
    {
        Igi2ComputerMap? map = display.Map;
        if (map is null)
        {
            return;
        }

        // Level ticks drive the markers' pulse; without a level flow the pulse stays at tick 0.
        int ticks = title.Level?.LevelFlow?.Tick ?? 0;
        _markWords.Clear();
        float lens = WidescreenLens.HorizontalTangent(map.FieldOfView, w, h);
        foreach (Igi2ComputerMapMark mark in title.ComputerMapMarks())
        {
            // The map camera looks down: depth is its height above the mark, kept at least 1 so
            // marks level with or above the camera do not blow up the scale.
            double depth = map.Position.Z - mark.Position.Z;
            // Units per world unit at that depth: with w 640, lens 1 and depth 320, each world
            // unit is one unit on screen.
            double perUnit = w * 0.5 / ((depth > 1d ? depth : 1d) * lens);
            float x = (float)((mark.Position.X - map.Position.X) * perUnit + w * 0.5);
            float y = (float)(-(mark.Position.Y - map.Position.Y) * perUnit + h * 0.5);
            switch (mark.Kind)
            {
                case Igi2ComputerMarkKind.Sprite:
                    // Sprite and text marks are held inside 15% to 85% of the width and 10% to 80%
                    // of the height so they stay visible at the screen's edges.
                    float clampedX = Math.Clamp(x, w * 0.15f, w * 0.85f);
                    y = Math.Clamp(y, h * 0.1f, h * 0.8f);
                    x = clampedX;
                    if (_assets?.Get("COMPUTER:" + mark.Name + ".spr") is { } pic)
                    {
                        SpriteFrame frame = pic.Asset.Frames[0];
                        (float r, float g, float b) half = Igi2ComputerMapMark.Colours[5];
                        // Map sprites are tinted with palette entry 5 at half strength.
                        ComputerSprite(batch, "COMPUTER:" + mark.Name + ".spr", x - frame.Width * 0.5f, y - frame.Height * 0.5f, Colour128(half.r * 0.5f, half.g * 0.5f, half.b * 0.5f));
                    }

                    break;
                case Igi2ComputerMarkKind.Text:
                    float labelX = Math.Clamp(x, w * 0.15f, w * 0.85f);
                    y = Math.Clamp(y, h * 0.1f, h * 0.8f);
                    x = labelX;
                    // Labels are wrapped into _markWords rather than drawn at once.
                    display.Wrap((int)x + 10, (int)y, mark.Name, "font4.fnt", 128, Igi2ComputerColour.DarkRed, _markWords);
                    break;
                default:
                    // Marker shapes get the scale as a per-unit factor, the same value as perUnit
                    // above.
                    DrawMarker(batch, mark, x, y, (float)(w * 0.5 / lens / (depth > 1d ? depth : 1d)), ticks);
                    break;
            }
        }

        // Labels are drawn after every mark so they sit on top of the markers.
        foreach (Igi2ComputerObjectiveLine line in _markWords)
        {
            ComputerText(batch, line.Font, line.Text, line.X, line.Y, Colour(line.Colour));
        }
    }

    private void DrawMarker(SpriteBatch batch, Igi2ComputerMapMark mark, float x, float y, float perUnit, int ticks)
    {
        // A mark with no marker shape or no colour draws nothing.
        if (mark.Marker == Igi2ComputerMarker.None || mark.Colour == Igi2ComputerMarkerColour.None)
        {
            return;
        }

        // Marks are at least 3072 world units across, so small objects stay visible on the map.
        float size = Math.Max(mark.Radius, 3072f);
        float across = perUnit * size, down = perUnit * size;
        (float r, float g, float b) colour = Igi2ComputerMapMark.Colours[(int)mark.Colour];
        float sine = MathF.Sin(mark.Gamma), cosine = MathF.Cos(mark.Gamma);
        if (mark.Marker is Igi2ComputerMarker.LargeTriangle or Igi2ComputerMarker.Triangle or Igi2ComputerMarker.Diamond)
        {
            // Picture sizes are pulled 10% toward 128: 200 becomes 192.8; a large triangle is then
            // half as big again.
            float pictureAcross = (across - 128f) * 0.9f + 128f;
            float pictureDown = (down - 128f) * 0.9f + 128f;
            if (mark.Marker == Igi2ComputerMarker.LargeTriangle)
            {
                pictureAcross *= 1.5f;
                pictureDown *= 1.5f;
            }

            // The centre is moved back a third of the picture's length along the mark's heading.
            float centreX = x - sine * pictureDown * (1f / 3f);
            float centreY = y - cosine * pictureDown * (1f / 3f);
            float dx = cosine * pictureAcross, dy = sine * pictureAcross;
            float ax = sine * pictureDown, ay = cosine * pictureDown;
            // Alpha pulses between 0.3 and 0.7 at 0.1 radians per tick, about 63 ticks a cycle.
            float pulse = (float)(Math.Sin(ticks * 0.1) * 0.2 + 0.5);
            string picture = mark.Marker == Igi2ComputerMarker.Diamond ? "diamond.spr" : "triangle.spr";
            if (_assets?.Get(picture) is not { } sprite)
            {
                return;
            }

            SpriteFrame frame = sprite.Asset.Frames[0];
            Bgra32 tint = Bgra32.FromRgba(Channel(colour.r / 255f), Channel(colour.g / 255f), Channel(colour.b / 255f), Channel(pulse));
            float factor = _computerScale;
            batch.DrawQuad(sprite.Textures[frame.TextureIndex], new Vertex2D((centreX - dx - ax) * factor, (centreY + dy - ay) * factor, frame.U0, frame.V0, tint), new Vertex2D((dx + centreX - ax) * factor, (centreY - dy - ay) * factor, frame.U1, frame.V0, tint), new Vertex2D((dx + centreX + ax) * factor, (centreY - dy + ay) * factor, frame.U1, frame.V1, tint), new Vertex2D((centreX - dx + ax) * factor, (centreY + dy + ay) * factor, frame.U0, frame.V1, tint));
            return;
        }

        // Other markers draw a box outline at three-quarter alpha, turned by the mark's heading.
        Bgra32 outline = Bgra32.FromRgba(Channel(colour.r / 255f), Channel(colour.g / 255f), Channel(colour.b / 255f), Channel(0.75f));
        IReadOnlyList<(float X, float Y)> box = Igi2ComputerMapMark.BoxOutline;
        for (int corner = 1; corner < box.Count; corner++)
        {
            (float x1, float y1) = Turn(box[corner - 1], across, down, sine, cosine);
            (float x2, float y2) = Turn(box[corner], across, down, sine, cosine);
            Stroke(batch, new Igi2SightLine((x + x1) * _computerScale, (y + y1) * _computerScale, (x + x2) * _computerScale, (y + y2) * _computerScale, 1f), 1f, outline);
        }
    }

/// <summary>
/// Turns the other way from Rotate: with s 1 and c 0, (1, 0) scaled by 10 becomes (0, -10).
/// </summary>
private static (float X, float Y) Turn((float X, float Y) point, float sx, float sy, float s, float c)
{
    float x = point.X * sx, y = point.Y * sy;
    return (x * c + y * s, y * c - x * s);
}

/// <summary>The objectives page: its title, then each laid-out line in its colour.</summary>
private void DrawObjectives(SpriteBatch batch, Igi2ComputerDisplay display, float w, float h)
{
    string title = display.Text("computer/OBJECTIVES");
    ComputerText(batch, "font3.fnt", title, w * 0.5f - StringWidth("font3.fnt", title), h * 0.078125f, Colour128(128, 128, 128));
    foreach (Igi2ComputerObjectiveLine line in display.LayoutObjectives())
    {
        ComputerText(batch, line.Font, line.Text, line.X, line.Y, Colour(line.Colour));
    }
}

private void DrawLog(SpriteBatch batch, Igi2ComputerDisplay display, float w, float h)
{
    // The log layout writes its text lines and also fills _logRules with where separator rules go.
    string title = display.Text("computer/LOG");
    ComputerText(batch, "font3.fnt", title, w * 0.5f - StringWidth("font3.fnt", title), h * 0.078125f, Colour128(128, 128, 128));
    _logRules.Clear();
    foreach (Igi2ComputerObjectiveLine line in display.LayoutLog(_logRules))
    {
        ComputerText(batch, line.Font, line.Text, line.X, line.Y, Colour(line.Colour));
    }

    Bgra32 bright = Colour128(48, 96, 48);
    Bgra32 dark = Colour128(0, 16, 0);
    // Each rule is 100 layout units long, fading from brighter green at its start to near black at
    // its end.
    foreach ((int across, int down) in _logRules)
    {
        float left = across * _computerScale;
        float right = (across + 100) * _computerScale;
        float topY = down * _computerScale;
        // A rule is at least one pixel tall even when the terminal scale is below 1.
        float bottomY = topY + Math.Max(1f, _computerScale);
        batch.DrawQuad(TextureHandle.None, new Vertex2D(left, topY, 0f, 0f, bright), new Vertex2D(right, topY, 1f, 0f, dark), new Vertex2D(right, bottomY, 1f, 1f, dark), new Vertex2D(left, bottomY, 0f, 1f, bright), BlendMode.AlphaBlend);
    }
}

/// <summary>The screen's menu items: sprite buttons by their state, text items in their colour, the save slots holding one extra line each.</summary>
private void DrawComputerItems(SpriteBatch batch, Igi2ComputerDisplay display)
{
    foreach (Igi2ComputerMenuItem item in display.Items.Items)
    {
        if (item.Sprites is { } sprites)
        {
            // Sprite buttons use sprites[0] when idle, sprites[1] when active and sprites[2] when
            // active and pressed.
            string picture = item.IsActive ? item.IsPressed ? sprites[2] : sprites[1] : sprites[0];
            ComputerSprite(batch, "COMPUTER:" + picture, item.X, item.Y, Colour128(128, 128, 128));
            continue;
        }

        // Active items that are not disabled use their highlight colour.
        Bgra32 colour = Colour(item.IsActive && !item.IsDisabled ? item.HighlightColour : item.Colour);
        ComputerText(batch, item.Font, item.Text, item.X, item.Y, colour);
        if (display.Screen == Igi2ComputerMenu.Save)
        {
            // Items with ids 10 to 14 are save slots 0 to 4; a slot with a saved time gets that
            // time one line below its name.
            int slot = item.Id - 10;
            if (slot is >= 0 and < 5 && display.SaveSlotLabels[slot].When is { Length: > 0 } when)
            {
                ComputerText(batch, item.Font, when, (int)item.X, (int)(item.Y + LineHeight(item.Font)), colour);
            }
        }
    }
}

private void DrawSave(SpriteBatch batch, Igi2ComputerDisplay display, float w, float h)
{
    const string Font = "font3.fnt";
    const string Body = "font4.fnt";
    string title = display.Text("computer/IGI HQ");
    ComputerText(batch, Font, title, (int)((w - StringWidth(Font, title)) * 0.5f), (int)(h * 0.104166664f), Colour128(128, 128, 128));
    ComputerText(batch, Font, display.SaveSubtitle, (int)(w * 0.15625f), (int)(h * 0.1875f), Colour128(128, 128, 128));

    // The low warning shows only when the battery is exactly empty.
    bool low = display.Battery == 0f;
    string label = display.Text(low ? "computer/BATTERY LOW" : "computer/Battery Level");
    ComputerText(batch, Body, label, (int)(w * 0.78125f - StringWidth(Body, label)), (int)(h * 0.6458333f + 64f - LineHeight(Body)), Colour(low ? Igi2ComputerColour.DarkRed : Igi2ComputerColour.Green));
    if (display.SaveState == ComputerSaveState.Overwrite)
    {
        ComputerText(batch, Body, display.Text("computer/Overwrite?"), display.OverwriteX, display.OverwriteY, Colour(Igi2ComputerColour.DarkRed));
        ComputerText(batch, Body, " / ", display.SlashX, display.OverwriteY, Colour(Igi2ComputerColour.Green));
    }

    float charge = display.Battery;
    // The battery bar grows up from the bottom of its 64-unit box: a charge of 0.25 starts 48
    // units down and is 16 tall.
    float barLeft = w * 0.78125f, barTop = (1f - charge) * 64f + h * 0.6458333f, bar = charge * 64f;
    // The top stays yellow while the bottom loses green as the charge drops, turning toward red.
    Bgra32 yellow = Colour128(128, 128, 0), orange = Colour128(128, 128 * charge, 0);
    ComputerGradient(batch, barLeft, barTop, 64, bar, yellow, yellow, orange, orange);
    ComputerStretch(batch, "COMPUTER:battery.spr", barLeft, h * 0.6458333f, barLeft + 64f, h * 0.6458333f + 64f, Colour(Igi2ComputerColour.Green), BlendMode.AlphaBlend);

    if (display.SaveState is ComputerSaveState.Uploading or ComputerSaveState.Complete)
    {
        float progress = display.UploadProgress;
        Bgra32 bright = Colour128(0, progress * 128f, 128), edges = Colour128(0, 128, 128);
        // The upload bar spans up to 65.6% of the width as progress nears 1, its colour
        // brightening with progress.
        ComputerGradient(batch, w * 0.15625f, h * 0.7916667f, progress * 0.65625f * w, h * 0.016666668f, bright, edges, bright, edges);
        const string uploading = "computer/Uploading";
        string message = display.Text(uploading) + ":";
        float rowY = (int)(h * 0.7916667f - LineHeight(Body) - 2f), messageX = (int)(w * 0.15625f);
        ComputerText(batch, Body, message, messageX, rowY, Colour(Igi2ComputerColour.Green));
        // Progress is truncated to a whole percent, so 0.427 shows "42%".
        string code = display.SaveState == ComputerSaveState.Complete ? display.Text("computer/Complete") : ((int)(progress * 100f)).ToString(CultureInfo.InvariantCulture) + "%";
        ComputerText(batch, Body, code, (int)(StringWidth(Body, message) + messageX), rowY, Colour(Igi2ComputerColour.White));
    }
}

/// <summary>One quad shaded by four colours, the four corners top-left, top-right, bottom-left, bottom-right.</summary>
private void ComputerGradient(SpriteBatch batch, float x, float y, float width, float height, Bgra32 topLeft, Bgra32 topRight, Bgra32 bottomLeft, Bgra32 bottomRight)
{
    float scale = _computerScale;
    batch.DrawQuad(TextureHandle.None, new Vertex2D(x * scale, y * scale, 0f, 0f, topLeft), new Vertex2D((x + width) * scale, y * scale, 1f, 0f, topRight), new Vertex2D((x + width) * scale, (y + height) * scale, 1f, 1f, bottomRight), new Vertex2D(x * scale, (y + height) * scale, 0f, 1f, bottomLeft), BlendMode.AlphaBlend);
}

/// <summary>The computer's colour names as tints, each channel out of 128.</summary>
private static Bgra32 Colour(Igi2ComputerColour colour) => colour switch
{
    Igi2ComputerColour.DarkRed => Colour128(128, 16, 16),
    Igi2ComputerColour.Green => Colour128(51.2f, 76.8f, 128),
    Igi2ComputerColour.LightGreen => Colour128(115.2f, 115.2f, 128),
    Igi2ComputerColour.White => Colour128(128, 128, 128),
    _ => Colour128(89.6f, 89.6f, 89.6f),
};

/// <summary>
/// Each value out of 128 becomes a share of one and then a byte: (128, 16, 16) gives (255, 31, 31).
/// </summary>
private static Bgra32 Colour128(float r, float g, float b) => Bgra32.FromRgb(Channel(r / 128), Channel(g / 128), Channel(b / 128));

/// <summary>Scales the computer's 480-line layout to the screen height and lays its width out against the screen's shape.</summary>
private void MeasureComputer(Igi2TitlePlayer title, int screenWidth, int screenHeight)
{
    // The terminal keeps 480 lines high at any resolution: a 1080-pixel screen gives a scale of
    // 2.25 and a display width of about 853 units, while 1440 by 1080 gives exactly 640.
    _computerScale = screenHeight / ComputerLines;
    Igi2ComputerDisplay? display = title.ComputerDisplay;
    if (display is not null)
    {
        display.Width = screenWidth / _computerScale;
        display.Height = ComputerLines;
        // The display measures its text through StringWidth and LineHeight here, so layout and
        // drawing share the same fonts.
        display.Fonts = this;
    }
}

private void ComputerRect(SpriteBatch batch, float x, float y, float width, float height, Bgra32 colour, BlendMode blend) => batch.FillRect(new RectF(x * _computerScale, y * _computerScale, width * _computerScale, height * _computerScale), colour, blend);

/// <summary>
/// Text is scaled with the terminal; a name with no loaded font draws nothing.
/// </summary>
private void ComputerText(SpriteBatch batch, string font, string text, float x, float y, Bgra32 colour) => Font(font)?.Draw(batch, text.AsSpan(), x * _computerScale, y * _computerScale, colour, _computerScale, _computerScale);

private void ComputerSprite(SpriteBatch batch, string name, float x, float y, Bgra32 colour)
{
    if (_assets?.Get(name) is not { } sprite)
    {
        return;
    }

    // Only the sprite's first frame is drawn, at its natural size times the terminal scale.
    sprite.DrawFrame(batch, sprite.Asset.Frames[0], x * _computerScale, y * _computerScale, _computerScale, _computerScale, colour);
}

private void ComputerStretch(SpriteBatch batch, string name, float left, float top, float right, float bottom, Bgra32 colour, BlendMode blend)
{
    if (_assets?.Get(name) is not { } sprite)
    {
        return;
    }

    SpriteFrame frame = sprite.Asset.Frames[0];
    // Stretches the first frame between the given edges, sampling just that frame's area of the
    // texture.
    batch.Draw(sprite.Textures[frame.TextureIndex], new RectF(left * _computerScale, top * _computerScale, (right - left) * _computerScale, (bottom - top) * _computerScale), RectF.FromEdges(frame.U0, frame.V0, frame.U1, frame.V1), colour, blend);
}

/// <summary>Raw draws for the glow flicker and, from a fixed seed, for the filter glitch.</summary>
private uint DrawRandom() => _drawRandom.NextRaw();
private uint FilterRandom() => _filterRandom.NextRaw();

    /// <summary>Gives the HUD the mission / freeform messages for this frame, drawn after the status slots.</summary>
    public void ShowMissionMessages(IReadOnlyList<StatusMessageDisplay> messages) => _missionMessages = messages ?? Array.Empty<StatusMessageDisplay>();

    /// <summary>
    /// Throws on a null batch; any other player type or an empty screen draws nothing.
    /// </summary>
    public void Draw(SpriteBatch batch, ITitlePlayer player, int screenWidth, int screenHeight, int requestedScale = 0)
    {
        ArgumentNullException.ThrowIfNull(batch);
        if (player is not Igi2TitlePlayer title || screenWidth <= 0 || screenHeight <= 0)
        {
            return;
        }
        // Recomputed every frame, so a resize or a new requested scale takes effect at once.
        _scale = UiScale.Resolve(requestedScale, screenWidth, screenHeight, AuthoredWidth, AuthoredHeight);
        float width = screenWidth / _scale, height = screenHeight / _scale;
        // Runs before the terminal draws so its layout matches this frame's screen size.
        MeasureComputer(title, screenWidth, screenHeight);
        // The open terminal replaces the rest of the HUD entirely.
        if (title.IsComputerShown)
        {
            DrawComputer(batch, title, screenWidth, screenHeight);
        }
        else
        {
            // Lensflares and cutscene framing draw first so the optics and HUD sit over them.
            DrawLensflares(batch, title, screenWidth, screenHeight);
            DrawCutsceneFraming(batch, title, screenWidth, screenHeight);
            if (!title.IsCutscenePlaying)
            {
                DrawZoomOverlay(batch, title, width, height);
            }
            // With remastered optics and binoculars open, neither HUD draws its panels over the
            // binocular view.
            bool remastered = RemasteredChosen;
            bool remasteredOptics = title.IsBinocularsOpen && RemasteredHudPresentation.UsesRemasteredTitleOptics;
            if (remastered && !remasteredOptics)
            {
                DrawRemastered(batch, title, screenWidth, screenHeight, requestedScale);
            }
            else if (!remasteredOptics)
            {
                DrawMessages(batch, title, width, height);
                if (!title.IsCutscenePlaying && !title.Human.IsDead)
                {
                    DrawStatus(batch, title, width, height);
                    DrawInventory(batch, title);
                    DrawInteraction(batch, title.Human, width, height);
                }
            }
            // The legacy sight stays unless the remastered HUD is active with its own crosshair
            // turned on.
            if (!remastered || !HudCVars.Crosshair.Value)
            {
                DrawSight(batch, title, screenWidth, screenHeight);
            }
            if (!title.IsCutscenePlaying)
            {
                // The damage flash is skipped when the remastered HUD shows its own effects; the
                // flash-bang glare is always drawn.
                DrawEffects(batch, title.Human, screenWidth, screenHeight, !remastered || !HudCVars.HudFx.Value);
            }
        }
    }

    /// <summary>Whether the sight shows: a living first-person player in a normal view, holding a weapon that is not in a zoom fire mode, outside cutscenes and timed actions.</summary>
    internal static bool SightShown(Igi2TitlePlayer title)
    {
        // CameraMode 1 is the first-person camera; any override view, third person, timed action
        // or empty hand hides the sight.
        if (title.IsCutscenePlaying || title.Human.IsDead || title.Human.IsProgressBar || title.Human.IsThirdPerson || title.Human.View.IsOverride || title.Human.CameraMode != 1 || title.Weapons?.Inventory?.Current is null)
        {
            return false;
        }

        return !title.Weapons.IsZoomFireModeActive;
    }

    /// <summary>
    /// The legacy sight around the screen's centre: the held weapon's sight lines, spread by the
    /// player's precision over the field of view, in the active profile's crosshair colour and
    /// alpha, thicker when the profile asks for the thick crosshair.
    /// </summary>
    private void DrawSight(SpriteBatch batch, Igi2TitlePlayer title, int screenWidth, int screenHeight)
    {
        if (!SightShown(title) || title.Human.Weapon.Inventory?.Current is not { } item)
        {
            return;
        }

        // With no active profile the sight is thin, orange (1, 0.25, 0) and fully opaque.
        Igi2PlayerProfile? profile = title.GameConfig?.Active;
        bool thick = profile?.ThickCrossHair ?? false;
        // The spread is the weapon's precision and the modifiers on it, in degrees.
        float precision = title.Human.ActualWeaponPrecision + title.Human.ActualModifiedPrecision;
        // The buffer holds Igi2WeaponSight.MaximumLines entries on the stack; only the first count
        // entries returned by Write are drawn.
        Span<Igi2SightLine> lines = stackalloc Igi2SightLine[Igi2WeaponSight.MaximumLines];
        int count = Igi2WeaponSight.Write(lines, item.WeaponType.SightDisplayType, precision, title.Human.View.FieldOfView, screenWidth, screenHeight, thick);
        (float red, float green, float blue) = profile?.CrossHairColour ?? (1f, 0.25f, 0f);
        float alpha = profile?.CrossHairAlpha ?? 1f;
        for (int i = 0; i < count; i++)
        {
            Igi2SightLine line = lines[i];
            // Sight lines come in screen pixels, and Stroke applies no scale, so the thickness is
            // 2 or 3 pixels at any resolution; each line's alpha is multiplied by the profile's.
            Stroke(batch, line, thick ? 3f : 2f, Bgra32.FromRgba(Channel(red), Channel(green), Channel(blue), Channel(line.Alpha * alpha)));
        }
    }

    /// <summary>
    /// Truncates to a byte and clamps: 0.5 gives 127, 1.2 gives 255 and any negative gives 0.
    /// </summary>
    private static byte Channel(float value) => (byte)Math.Clamp((int)(value * 255), 0, 255);

    /// <summary>Draws the cutscene's camera filter, then black bars top and bottom for a viewport shorter than the screen.</summary>
    private void DrawCutsceneFraming(SpriteBatch batch, Igi2TitlePlayer title, int width, int height)
    {
        if (!title.IsCutscenePlaying || title.Level?.CutsceneView is not { } view)
        {
            return;
        }

        // Filter 1 draws scan lines with noise, 2 and 3 the band filter, 4 faint lines with corner
        // brackets; other ids add no filter.
        switch (view.FilterId)
        {
            case 1: DrawLines(batch, view, LineAlphaLeft, LineAlphaRight, view.FilterNoise, width, height); break;
            case 2 or 3: DrawBand(batch, title, view, width, height); break;
            case 4:
                DrawLines(batch, view, HandiCamAlpha, HandiCamAlpha, 0f, width, height);
                DrawHandiCam(batch, width, height);
                break;
        }

        // The viewport height is a share of the screen; below 1 the rest is covered by equal bars.
        float ratio = Math.Clamp(view.ViewportHeight, 0f, 1f);
        if (ratio < 1f)
        {
            // At 720 pixels and a 0.75 viewport each bar is 0.25 times 721 halved plus 1, about 91
            // pixels.
            float depth = (1f - ratio) * (height + 1f) * 0.5f + 1f;
            Bgra32 black = Bgra32.FromRgb(0, 0, 0);
            Rectangle(batch, 0, 0, width, depth, black);
            Rectangle(batch, 0, height - depth, width, height, black);
        }
    }

    /// <summary>Scan lines two pixels high every four, their alpha running from left to right, with random grey specks for the filter's noise.</summary>
    private void DrawLines(SpriteBatch batch, Igi2CutsceneView view, byte alphaLeft, byte alphaRight, float noise, int width, int height)
    {
        Bgra32 left = Bgra32.FromRgba(Channel(view.FilterColor.X), Channel(view.FilterColor.Y), Channel(view.FilterColor.Z), alphaLeft);
        Bgra32 right = Bgra32.FromRgba(Channel(view.FilterColor.X), Channel(view.FilterColor.Y), Channel(view.FilterColor.Z), alphaRight);
        // Every 4 pixels two one-pixel rows are drawn; a last step that would pass the bottom is
        // left out.
        for (float top = 0f; height >= top + LineSpacing; top += LineSpacing)
        {
            for (int text = 0; text < 2; text++)
            {
                float line = (int)top + text;
                batch.DrawQuad(TextureHandle.None, new Vertex2D(0f, line, 0f, 0f, left), new Vertex2D(width, line, 1f, 0f, right), new Vertex2D(width, line + 1f, 1f, 1f, right), new Vertex2D(0f, line + 1f, 0f, 1f, left));
            }
        }

        if (noise <= 0f)
        {
            return;
        }

        // Ten specks per row at full noise; below one speck a row, rows are spaced out instead:
        // noise 0.05 gives one speck every 2 rows, noise 0.3 three specks per row.
        float step = 1f;
        float specks = noise * 10f;
        if (specks < 1f)
        {
            step = 1f / specks;
            specks = 1f;
        }

        // Speck alpha follows the noise level, while each speck gets its own random grey.
        byte grey = (byte)(int)(noise * 255f);
        float row = 0f;
        for (float next = step; height >= next; next += step)
        {
            for (int speck = 0; speck < (int)specks; speck++)
            {
                float from = (float)(_filterRandom.NextDouble() * width);
                byte shade = (byte)(int)(255 * _filterRandom.NextDouble());
                // Each speck is a random run up to 50 pixels long, cut off at the right edge.
                float to = Math.Min(width, (float)(_filterRandom.NextDouble() * 50) + from);
                Rectangle(batch, from, (int)row, to, (int)row + 1, Bgra32.FromRgba(shade, shade, shade, grey));
            }

            row = next;
        }
    }

    /// <summary>The band filter: alternating rows of plain and striped tiles in the filter colour, both redrawn with noise each frame; without noise, a flat tint.</summary>
    private void DrawBand(SpriteBatch batch, Igi2TitlePlayer title, Igi2CutsceneView view, int width, int height)
    {
        // bring the noise and drift up to the level tick first
        RunBand(title, view);
        // Without noise the band filter is a flat tint at half strength multiplied into the
        // picture: colour (1, 0.5, 0) gives (127, 63, 0).
        if (view.FilterNoise == 0f)
        {
            Vector3f light = view.FilterColor;
            batch.FillRect(new RectF(0f, 0f, width, height), Bgra32.FromRgb(Half(light.X), Half(light.Y), Half(light.Z)), BlendMode.Modulate);
            return;
        }

        // Both textures are made together on the first noisy frame and then only updated.
        if (_bandStripes == TextureHandle.None)
        {
            // nearest filtering keeps the stripes and specks sharp
            _bandStripes = _device.CreateTexture(new TextureDescription(BandTexture, BandTexture, 1, TextureFilter.Point, TextureAddressMode.Repeat), _bandTexels);
            _bandPlain = _device.CreateTexture(new TextureDescription(BandTexture, BandTexture, 1, TextureFilter.Point, TextureAddressMode.Repeat), _bandTexels);
        }

        Vector3f stripe = view.FilterColor;
        float stripeR = Math.Clamp(stripe.X, 0f, 1f);
        float stripeG = Math.Clamp(stripe.Y, 0f, 1f);
        float stripeB = Math.Clamp(stripe.Z, 0f, 1f);
        for (int row = 0; row < BandTexture; row++)
        {
            // Rows alternate in pairs: rows 0, 1, 4, 5 and so on use level 0x80, the others 0xFF;
            // for colour (1, 0.5, 0) that gives (191, 159, 127) and (255, 191, 127).
            float level = (row & 2) == 0 ? 0x80 : 0xFF;
            Bgra32 across = Texel(stripeR * level, stripeG * level, stripeB * level);
            for (int column = 0; column < BandTexture; column++)
            {
                _bandTexels[row * BandTexture + column] = across;
            }
        }

        // The shared buffer is noised and uploaded as stripes, then refilled plain, noised again
        // and uploaded, so the two textures get different noise.
        AddBandNoise();
        _device.UpdateTexture(_bandStripes, 0, _bandTexels);
        Array.Fill(_bandTexels, Texel(stripeR * 0xFF, stripeG * 0xFF, stripeB * 0xFF));
        AddBandNoise();
        _device.UpdateTexture(_bandPlain, 0, _bandTexels);
        // Each band is 5% of the height: 36 pixels at 720.
        float extent = height * 0.05f;
        int bands = 2;
        List<float> rows = new(bands);
        // The list is given two entries so they can be written through a span; the span is only
        // used before the Adds below, since adding can move the list's storage.
        CollectionsMarshal.SetCount(rows, bands);
        Span<float> seam = CollectionsMarshal.AsSpan(rows);
        seam[0] = 0f;
        // For the last 15 ticks of each 61-tick drift cycle the bands shift down by half a band.
        seam[1] = _bandMove > 45 ? extent * 0.5f : 0f;
        float tail = seam[1] + extent;
        while (tail < height)
        {
            rows.Add(tail);
            tail += extent;
        }

        // The final edge is the screen bottom, so the last band may be shorter than the rest.
        rows.Add(height);
        for (int band = 0; band + 1 < rows.Count; band++)
        {
            // Bands alternate plain and striped; with no shift the first band runs from 0 to 0 and
            // draws nothing.
            Tile(batch, band % 2 == 1 ? _bandStripes : _bandPlain, rows[band], rows[band + 1], width);
        }
    }

    /// <summary>A share of one as a byte at half strength.</summary>
    private static byte Half(float share) => (byte)Math.Clamp((int)(Math.Clamp(share, 0f, 1f) * 127.5f), 0, 255);

    /// <summary>A band texel: each channel raised halfway toward white.</summary>
    private static Bgra32 Texel(float r, float g, float b) => Bgra32.FromRgb((byte)((255 + (int)r) / 2), (byte)((255 + (int)g) / 2), (byte)((255 + (int)b) / 2));

    /// <summary>
    /// Tiles a region with 16-pixel squares of the repeating texture; partial tiles at the right
    /// and bottom sample only part of it so texels keep their size.
    /// </summary>
    private static void Tile(SpriteBatch batch, TextureHandle texture, float top, float bottom, int width)
    {
        Bgra32 opaque = Bgra32.FromRgb(255, 255, 255);
        for (float y = top; y < bottom; y += BandTexture)
        {
            float depth = Math.Min(bottom, y + BandTexture);
            float fraction = (depth - y) / BandTexture;
            for (float x = 0f; x < width; x += BandTexture)
            {
                float to = Math.Min(width, x + BandTexture);
                // At width 1000 the last tile spans 992 to 1000 and samples half the texture
                // across.
                float factor = (to - x) / BandTexture;
                batch.Draw(texture, new RectF(x, y, to - x, depth - y), new RectF(0f, 0f, factor, fraction), opaque, BlendMode.Modulate);
            }
        }
    }

    /// <summary>Dims random texels toward mid grey, as many as the current noise times 256.</summary>
    private void AddBandNoise()
    {
        // Full noise gives 256 specks, as many as the texture has texels, though texels can be
        // picked more than once.
        int specks = (int)(_bandNoise * 256);
        for (int speck = 0; speck < specks; speck++)
        {
            // A random share scaled by 256 picks the texel; keep is how much of its distance from
            // mid grey survives: 255 with keep 0.5 becomes 191, and keep 0 gives 127.
            int texel = (int)(_filterRandom.NextDouble() * 256);
            double keep = _filterRandom.NextDouble();
            Bgra32 dark = _bandTexels[texel];
            _bandTexels[texel] = Bgra32.FromRgb(Dim(dark.R, keep), Dim(dark.G, keep), Dim(dark.B, keep));
        }
    }

    /// <summary>Pulls a channel toward mid grey, keeping the given share of its distance from it.</summary>
    private static byte Dim(byte half, double keep) => (byte)((255 + (int)((half * 2 - 255) * keep)) / 2);

    /// <summary>Advances the band's noise and drift tick by tick up to the level tick, restarting them when the camera changes or the tick goes back.</summary>
    private void RunBand(Igi2TitlePlayer title, Igi2CutsceneView view)
    {
        // Without a level flow the tick stays 0, so the state only changes on a reset.
        int tick = title.Level?.LevelFlow?.Tick ?? 0;
        // A camera change, the first use, or a tick that went backwards restarts the noise and
        // drift from rest.
        if (view.IsCameraJustChanged || _bandTick < 0 || tick < _bandTick)
        {
            _bandNoise = 0f;
            _bandMove = 0;
            // The timer starts equal to the loop, so the first tick after a reset draws a fresh
            // burst at once.
            _bandNoiseTimer = _bandNoiseLoop = BandNoiseLoop;
            _bandTick = tick;
        }

        while (_bandTick < tick)
        {
            // Noise fades by one fifteenth a tick and stops at zero: a burst of 1 is gone after 15
            // ticks.
            _bandNoise += Math.Max(-_bandNoise, -1f / 15f);
            // Drift counts 0 to 60 and wraps, a 61-tick cycle.
            _bandMove = _bandMove >= BandMoveLoop ? 0 : _bandMove + 1;
            if (_bandNoiseTimer >= _bandNoiseLoop)
            {
                // After a burst the timer restarts somewhere below 63, so the next burst comes 27
                // to 90 ticks later, at a random share of the filter's noise level.
                _bandNoiseTimer = (int)(_filterRandom.NextDouble() * _bandNoiseLoop * 0.7f);
                _bandNoise = (float)(_filterRandom.NextDouble() * view.FilterNoise);
            }
            else
            {
                _bandNoiseTimer++;
            }

            _bandTick++;
        }
    }

    /// <summary>The handi-cam's four white corner brackets.</summary>
    private static void DrawHandiCam(SpriteBatch batch, int width, int height)
    {
        // Brackets sit at 10% and 90% of the width and 20% and 80% of the height, each arm 50
        // pixels long and 2 thick.
        const float Offset = 0.1f;
        float left = width * Offset, right = width * (1 - Offset), top = height * 0.2f, bottom = height * 0.8f;
        Bgra32 white = Bgra32.White;
        Rectangle(batch, left, top, left + 50f, top + 2, white);
        Rectangle(batch, left, top, left + 2, top + 50f, white);
        Rectangle(batch, right - 50f, top, right, top + 2, white);
        Rectangle(batch, right - 2, top, right, top + 50f, white);
        Rectangle(batch, left, bottom - 2, left + 50f, bottom, white);
        Rectangle(batch, left, bottom - 50f, left + 2, bottom, white);
        Rectangle(batch, right - 50f, bottom - 2, right, bottom, white);
        Rectangle(batch, right - 2, bottom - 50f, right, bottom, white);
    }
    /// <summary>
    /// Takes edges, not a size; coordinates are screen pixels, not scaled.
    /// </summary>
    private static void Rectangle(SpriteBatch batch, float left, float top, float right, float bottom, Bgra32 colour)
    {
        batch.DrawQuad(TextureHandle.None, new Vertex2D(left, top, 0f, 0f, colour), new Vertex2D(right, top, 1f, 0f, colour), new Vertex2D(right, bottom, 1f, 1f, colour), new Vertex2D(left, bottom, 0f, 1f, colour));
    }
    /// <summary>
    /// These three categories are the ones sharing the key-4 panel in InventorySlots.
    /// </summary>
    private static bool IsGrenade(int category) => category == 4 || category is 6 or 7;

    /// <summary>The weapon panels in order: the category, whether its rounds are counted, whether loaded rounds are left out of the count, the panel width and its key label.</summary>
    private static readonly InventorySlot[] InventorySlots = [new(3, true, false, 120, "1"), new(2, true, false, 72, "2"), new(1, false, false, 64, "3"), new(4, true, true, 64, "4"), new(6, true, true, 64, "4"), new(7, true, true, 64, "4"), new(9, false, false, 64, "5"), new(5, true, true, 64, "6"), new(10, false, false, 64, "7"), new(8, true, true, 64, "9")];

    /// <summary>One weapon panel's layout; the three grenade categories share one panel.</summary>
    private readonly record struct InventorySlot(int Category, bool CountsRounds, bool LeavesOutLoaded, int Width, string Key);

    /// <summary>The carried weapons along the top of the screen: one panel per category with its key, sprite and round count, then the short names, the held weapon highlighted.</summary>
    private void DrawInventory(SpriteBatch batch, Igi2TitlePlayer title)
    {
        // Nothing is drawn without an inventory or the default font, since every panel holds text.
        Igi2Inventory? inventory = title.Inventory;
        BitmapTextRenderer? font = _font;
        if (inventory is null || font is null)
        {
            return;
        }

        Igi2WeaponItem? held = inventory.Current;
        // A copy, so the swap below never reorders the shared table.
        InventorySlot[] slots = InventorySlots.ToArray();
        if (held is not null && IsGrenade(held.WeaponType.WeaponCategory))
        {
            // The held grenade's entry is looked up among indexes 3 to 5 and swapped to the front,
            // so the shared panel shows its sprite and count; a held category 4 is already first.
            int found = Array.FindIndex(slots, 3, 3, s => s.Category == held.WeaponType.WeaponCategory);
            if (found > GrenadeSlot)
            {
                (slots[GrenadeSlot], slots[found]) = (slots[found], slots[GrenadeSlot]);
            }
        }

        float row = font.LineHeight;
        // Panels run left to right from x 5; baseline tracks the next free row inside the current
        // panel.
        float cursor = 5f, baseline = 5f;
        int panel = -1;
        bool grenadePanel = false;
        for (int index = 0; index < slots.Length; index++)
        {
            InventorySlot slot = slots[index];
            Igi2WeaponItem? one = null;
            foreach (Igi2WeaponItem weapon in inventory.Weapons)
            {
                if (weapon.IsActive && weapon.WeaponType.WeaponCategory == slot.Category)
                {
                    one = weapon;
                    break;
                }
            }
            if (one is null)
            {
                continue;
            }
            // the grenade categories add their names to one shared panel
            bool grenades = index is >= 3 and < 6;
            // A grenade entry opens a panel only when the previous drawn entry was not a grenade;
            // categories the player lacks are skipped before this flag changes, so they never
            // split the shared panel.
            bool fresh = !grenades || !grenadePanel;
            grenadePanel = grenades;
            if (fresh)
            {
                if (panel >= 0)
                {
                    // The cursor moves past the previous panel plus a one-unit gap: a 120-wide
                    // panel at 5 puts the next at 126.
                    cursor += panel + 1;
                }

                baseline = 5f;
                panel = slot.Width;

                // The panel background is 56 units tall behind the key, the centred sprite and the
                // count.
                Fill(batch, new RectF(cursor, 5f, slot.Width, 56f), Bgra32.FromRgba(0, 0, 0, 128));
                Text(batch, slot.Key, cursor + 1f, baseline + 1f, Blue);
                Igi2WeaponTypeTask type = one.WeaponType;
                SpriteResource? image = _assets?.Get(type.WeaponSprite);
                if (image is not null)
                {
                    SpriteFrame picture = image.Asset.Frames[0];
                    Sprite(batch, type.WeaponSprite, cursor + slot.Width * 0.5f - picture.Width * 0.5f, baseline + row, Bgra32.White);
                }

                if (slot.CountsRounds)
                {
                    Igi2FireTypeRounds measured = inventory.FireTypeRounds(one, 0);
                    // Counted panels add loaded rounds unless told not to: 30 loaded with 90
                    // available shows 120, while a grenade panel with 2 available and 1 in hand
                    // shows 2.
                    int rounds = measured.Available + (slot.LeavesOutLoaded ? 0 : measured.Loaded);
                    string countText = type.WeaponId == "WEAPON_ID_M16A2" ? string.Create(CultureInfo.InvariantCulture, $"{measured.Available + measured.Loaded}/{inventory.FireTypeRounds(one, 1).Available}") : rounds.ToString(CultureInfo.InvariantCulture);
                    float countWidth = font.Measure(countText.AsSpan()).Width;
                    Text(batch, countText, cursor + slot.Width - countWidth - 1f, baseline + 56f - 1f - row, Blue);
                }

                // Names stack below the 56-unit block, one row plus a unit each.
                baseline += 57f;
            }

            string weaponText = title.Strings?.WeaponShortName(one.WeaponType.WeaponName) ?? one.WeaponType.WeaponName;
            Fill(batch, new RectF(cursor, baseline, slot.Width, row), Bgra32.FromRgba(0, 0, 0, 128));
            // The held weapon's name is drawn near white, the rest in the HUD blue.
            Bgra32 colour = ReferenceEquals(one, held) ? Bgra32.FromRgb(230, 230, 255) : Blue;
            Text(batch, weaponText, cursor + 1f, baseline + 1f, colour);
            baseline += row + 1f;
        }
    }

    /// <summary>The title's lensflare quads, each textured with its flare sprite in its colour.</summary>
    private void DrawLensflares(SpriteBatch batch, Igi2TitlePlayer title, int screenWidth, int screenHeight)
    {
        // A local copy of the byte conversion, with the same truncate-and-clamp rule.
        static byte Channel(float value) => (byte)Math.Clamp((int)(value * 255), 0, 255);
        // lensflares draw only under the original graphics preset, and only when enabled
        if (GraphicsPresetRegistry.Default.Current != GraphicsPreset.Vanilla || title.GameConfig?.Gfx.LensFlares == false)
        {
            return;
        }
        IReadOnlyList<Igi2LensflareQuad> flares = title.Lensflares(screenWidth, screenHeight);
        // A frame with no flares returns before the loader is built; a missing loader also skips
        // them.
        if (flares.Count == 0 || FlareTextures() is not { } loader)
        {
            return;
        }
        foreach (Igi2LensflareQuad flare in flares)
        {
            // A flare whose texture does not resolve is skipped and the rest still draw.
            TextureHandle texture = loader.Resolve(Igi2LensflareItemTask.SpriteFile(flare.Sprite));
            if (texture == TextureHandle.None)
            {
                continue;
            }
            Bgra32 colour = Bgra32.FromRgb(Channel(flare.Colour.X), Channel(flare.Colour.Y), Channel(flare.Colour.Z));
            // Texture coordinates run 0.01 to 0.99, leaving a thin border of each flare texture
            // unsampled; flares add light.
            batch.DrawQuad(texture, new Vertex2D(flare.X0, flare.Y0, 0.01f, 0.01f, colour), new Vertex2D(flare.X1, flare.Y0, 0.99f, 0.01f, colour), new Vertex2D(flare.X1, flare.Y1, 0.99f, 0.99f, colour), new Vertex2D(flare.X0, flare.Y1, 0.01f, 0.99f, colour), BlendMode.Additive);
        }
    }

    /// <summary>The common textures, resolved through a resource registry the first draw builds on the engine files.</summary>
    private Igi2TextureLoader? _flareTextures;
    /// <summary>
    /// Set by Load; the lensflare loader reads its archive from here.
    /// </summary>
    private VirtualFileSystem? _files;
    private const string FlareArchive = "LOCAL:common/textures/textures.res";

    private Igi2TextureLoader? FlareTextures()
    {
        // Built once when the archive exists; while it is absent this returns null and checks
        // again on the next draw.
        if (_flareTextures is null && _files is { } src && src.Exists(FlareArchive))
        {
            ResourceRegistry registry = new(src);
            registry.Register(FlareArchive, src.ReadAllBytes(FlareArchive));
            _flareTextures = new Igi2TextureLoader(_device, registry, _logger);
        }

        return _flareTextures;
    }

    private void ReleaseLensflares() => _flareTextures = null;

    /// <summary>Draws a sniper scope: the dark corners, the ring, then the reticle of the weapon's overlay.</summary>
    private void DrawScope(SpriteBatch batch, Igi2TitlePlayer title, string scope, float width, float height)
    {
        // Every scope draws the dark corners and a black ring at 40% of the height before its
        // reticle.
        DrawCorners(batch, width, height);
        float cx = MathF.Floor(width * 0.5f), cy = MathF.Floor(height * 0.5f);
        // 48 straight segments make the ring, 0.3% of the height thick.
        DrawRing(batch, cx, cy, height * 0.4f, 48, height * 0.003f);
        switch (scope)
        {
            case "AugSniperOverlay":
                DrawAugReticle(batch, cx, cy, height);
                break;
            case "DragunovSniperOverlay":
            {
                // The optics sprite spans 40% of the width and hangs from the centre line down by
                // half that width.
                float half = width * 0.2f;
                Quad(batch, DragunovOpticsSprite, (cx - half, height * 0.5f), (cx + half, height * 0.5f), (cx - half, cy + half), (cx + half, cy + half));
                break;
            }
            case "G11SniperOverlay":
                DrawG11Reticle(batch, width, height);
                break;
            case "Psg1SniperOverlay":
                DrawPsg1Reticle(batch, width, height, cx, cy);
                break;
            default:
                DrawSniperReticle(batch, title, width, height, cx, cy);
                break;
        }
    }

    /// <summary>The plain sniper reticle: three thick posts, a thin crosshair, the range and a black heading strip.</summary>
    private void DrawSniperReticle(SpriteBatch batch, Igi2TitlePlayer title, float width, float height, float cx, float cy)
    {
        // At 720 units the posts are 10 thick and 144 long, ending half a thickness inside the
        // ring at 288.
        float thick = MathF.Floor(height * 0.015f);
        float length = MathF.Floor(height * 0.2f);
        float reach = height * 0.4f;
        float right = reach + cx - thick * 0.5f;
        Line(batch, right - length, cy, right, cy, Black, thick);
        float left = cx - reach + thick * 0.5f;
        Line(batch, length + left, cy, left, cy, Black, thick);
        float bottom = reach + cy - thick * 0.5f;
        float post = bottom - length;
        Line(batch, cx, post, cx, bottom, Black, thick);
        Line(batch, cx, post - MathF.Floor(height * 0.075f), cx, post, Black, MathF.Floor(height * 0.007f));
        float bar = MathF.Floor(width * 0.2f);
        float midX = width * 0.5f, midY = height * 0.5f;
        // The thin horizontal bar spans 40% of the width; the vertical one runs only 5% of the
        // height downward.
        Line(batch, midX - bar, midY, bar + midX, midY, Black);
        Line(batch, midX, midY, midX, MathF.Floor(height * 0.05f) + midY, Black);
        Text(batch, RangeText(title), MathF.Floor(width * 0.365f), MathF.Floor(height * 0.52f), Black);
        DrawCompass(batch, title, width * 0.325f, height * 0.56f, width * 0.35f, Black, Black);
        // On an infrared screen the thermal frame is laid over the reticle.
        if (title.ScreenOverlay?.IsInfrared ?? false)
        {
            DrawBinocularFrame(batch, InfraredSprite, width, height);
        }
    }

    /// <summary>The AUG reticle: three thick posts, each continued by a thin line to a small centre ring.</summary>
    private void DrawAugReticle(SpriteBatch batch, float cx, float cy, float height)
    {
        float thick = MathF.Floor(height * 0.015f);
        float length = MathF.Floor(height * 0.2f);
        float reach = height * 0.4f;
        // The centre ring's radius is 4% of the height.
        float ring = height * 0.04f;
        float rightEnd = reach + cx - thick * 0.5f;
        float rightStart = rightEnd - length;
        Line(batch, rightStart, cy, rightEnd, cy, Black, thick);
        // Each thin line runs from the post's inner end to the centre ring, its length rounded
        // down.
        Line(batch, rightStart - MathF.Floor(rightStart - cx - ring), cy, rightStart, cy, Black);
        float leftEnd = cx - reach + thick * 0.5f;
        float leftStart = length + leftEnd;
        Line(batch, leftStart, cy, leftEnd, cy, Black, thick);
        Line(batch, MathF.Floor(cx - ring - leftStart) + leftStart, cy, leftStart, cy, Black);
        float bottomEnd = reach + cy - thick * 0.5f;
        float bottomStart = bottomEnd - length;
        Line(batch, cx, bottomStart, cx, bottomEnd, Black, thick);
        Line(batch, cx, bottomStart - MathF.Floor(bottomStart - cy - ring), cx, bottomStart, Black);
        DrawRing(batch, cx, cy, ring, 32, MathF.Max(1f, height * 0.004f));
    }

    /// <summary>The G11 reticle: four sprite posts, thin crosshair arms and a diamond around the centre.</summary>
    private void DrawG11Reticle(SpriteBatch batch, float width, float height)
    {
        float centreX = MathF.Floor(width * 0.5f);
        float midX = width * 0.5f, midY = height * 0.5f;
        float reach = height * 0.4f;
        float length = width * 0.2f;
        // Each post sprite is 20% of the width long and 6% of that across.
        float half = 0.03f * length;
        float left = centreX - reach, leftEnd = left + length;
        Quad(batch, G11AimSprite, (left, midY - half), (leftEnd, midY - half), (left, midY + half), (leftEnd, midY + half));
        float right = reach + centreX, rightEnd = right - length;
        Quad(batch, G11AimSprite, (right, midY - half), (rightEnd, midY - half), (right, midY + half), (rightEnd, midY + half));
        float top = midY - reach, topEnd = top + length;
        Quad(batch, G11AimSprite, (midX - half, top), (midX - half, topEnd), (midX + half, top), (midX + half, topEnd));
        float bottom = reach + midY, bottomEnd = bottom - length;
        Quad(batch, G11AimSprite, (midX - half, bottom), (midX - half, bottomEnd), (midX + half, bottom), (midX + half, bottomEnd));
        float gap = height * 0.05f, arm = height * 0.15f;
        Line(batch, midX, gap + midY, midX, arm + gap + midY, Black);
        Line(batch, midX, midY - gap, midX, midY - gap - arm, Black);
        Line(batch, midX - gap, midY, midX - gap - arm, midY, Black);
        Line(batch, gap + midX, midY, arm + gap + midX, midY, Black);
        // The last four lines join the gap points into a diamond around the centre.
        Line(batch, midX - gap, midY, midX, midY + gap, Black);
        Line(batch, midX, midY + gap, midX + gap, midY, Black);
        Line(batch, midX + gap, midY, midX, midY - gap, Black);
        Line(batch, midX, midY - gap, midX - gap, midY, Black);
    }

    /// <summary>The PSG1 reticle: four thick posts, a thin full crosshair and mil dots along it.</summary>
    private void DrawPsg1Reticle(SpriteBatch batch, float width, float height, float cx, float cy)
    {
        // Posts are thicker and slightly shorter than the plain reticle's; the thin lines span 80%
        // of the height across and down.
        float length = MathF.Floor(height * 0.18f);
        float thick = MathF.Floor(height * 0.025f);
        float reach = height * 0.4f;
        float half = thick * 0.5f;
        float right = reach + cx - half;
        Line(batch, right - length, cy, right, cy, Black, thick);
        float left = cx - reach + half;
        Line(batch, length + left, cy, left, cy, Black, thick);
        float bottom = reach + cy - half;
        Line(batch, cx, bottom - length, cx, bottom, Black, thick);
        float top = cy - reach + half;
        Line(batch, cx, length + top, cx, top, Black, thick);
        float span = MathF.Floor(height * 0.8f);
        float midX = width * 0.5f;
        Line(batch, midX - reach, cy, span + midX - reach, cy, Black);
        Line(batch, cx, height * 0.1f, cx, span + height * 0.1f, Black);
        float dot = width * 0.01f * 0.5f;
        // Dots are one fifth of a post length apart: at 720 units, 28.8, so four dots sit out to
        // 115.2 in each direction.
        float step = MathF.Floor(height * 0.2f) * 0.2f;
        for (int mark = 1; mark < 5; mark++)
        {
            float offset = mark * step;
            Dot(batch, midX - offset, cy, dot);
            Dot(batch, midX + offset, cy, dot);
            Dot(batch, midX, cy - offset, dot);
            Dot(batch, midX, cy + offset, dot);
        }
    }

    /// <summary>The laser designator view: the binocular frame, the range, the lock status or countdown, and green brackets at the centre.</summary>
    private void DrawLaserDesignator(SpriteBatch batch, Igi2TitlePlayer title, float width, float height)
    {
        DrawBinocularFrame(batch, BinocularSprite, width, height);
        float cx = width * 0.5f, cy = height * 0.5f;
        float row = _font?.LineHeight ?? 0;
        float left = MathF.Floor(cx - width * 0.16f);
        float rangeY = row + cy;
        Text(batch, RangeText(title), left, MathF.Floor(rangeY), Bgra32.White);
        Igi2LaserDesignatorState? designator = title.Weapons?.Firing.LaserDesignator;
        string status;
        // Locked shows the lock string, a hit starts a countdown, and otherwise no lock.
        if (designator?.IsLockedOn == true)
        {
            status = title.Strings?.Get("BOMB_LOCKED_ON") ?? "BOMB_LOCKED_ON";
        }
        else if (designator is not null && designator.TickFirstHit != 0)
        {
            // Counts down 20 seconds from the first hit at 30 ticks a second: 150 ticks in shows
            // "L: 15.000"; it stops at zero.
            double remaining = Math.Max(0d, 20d - (designator.LevelTick() - designator.TickFirstHit) * (double)(1f / 30f));
            status = string.Create(CultureInfo.InvariantCulture, $"L: {remaining:0.000}");
        }
        else
        {
            status = title.Strings?.Get("NO_LOCK") ?? "NO_LOCK";
        }

        if (_lock != status)
        {
            _lock = status;
        }

        Text(batch, _lock, left, MathF.Floor(row + rangeY), Bgra32.White);
        // Two green brackets, one either side of the centre, each with an arm of 15% of the width.
        float gap = width * 0.01f, arm = width * 0.15f;
        float inner = cx - gap, outer = gap + cx;
        Line(batch, inner, cy, inner - arm, cy, DesignatorGreen);
        Line(batch, inner, gap + cy, inner, cy - gap, DesignatorGreen);
        Line(batch, outer, cy, arm + outer, cy, DesignatorGreen);
        Line(batch, outer, gap + cy, outer, cy - gap, DesignatorGreen);
    }

    /// <summary>The scope's four dark corners, one sprite mirrored into each quarter and spilling past the edges.</summary>
    private void DrawCorners(SpriteBatch batch, float width, float height)
    {
        if (_assets?.Get(ScopeCornerSprite) is not { } corner)
        {
            return;
        }

        // The spill past the edges is the screen width over the sprite width, as for the binocular
        // frame.
        float bleed = width / corner.Asset.Frames[0].Width;
        float cx = width * 0.5f, cy = height * 0.5f;
        // Each quarter puts the sprite's first corner at the outer screen corner, mirroring it
        // across the centre lines.
        Quad(batch, ScopeCornerSprite, (-bleed, -bleed), (cx, -bleed), (-bleed, cy), (cx, cy));
        Quad(batch, ScopeCornerSprite, (width + bleed, -bleed), (cx, -bleed), (width + bleed, cy), (cx, cy));
        Quad(batch, ScopeCornerSprite, (-bleed, height + bleed), (cx, height + bleed), (-bleed, cy), (cx, cy));
        Quad(batch, ScopeCornerSprite, (width + bleed, height + bleed), (cx, height + bleed), (width + bleed, cy), (cx, cy));
    }

    private void DrawRing(SpriteBatch batch, float cx, float cy, float radius, int segments, float thickness)
    {
        // Consecutive points around the circle are joined, the last back to angle two pi.
        float step = MathF.PI * 2f / segments;
        for (int segment = 1; segment <= segments; segment++)
        {
            float from = (segment - 1) * step, to = segment * step;
            Line(batch, MathF.Cos(from) * radius + cx, MathF.Sin(from) * radius + cy, MathF.Cos(to) * radius + cx, MathF.Sin(to) * radius + cy, Black, thickness);
        }
    }

    /// <summary>
    /// A square mil-dot sprite, half the given size either side of the point.
    /// </summary>
    private void Dot(SpriteBatch batch, float x, float y, float half)
    {
        Quad(batch, Psg1MilDotSprite, (x - half, y - half), (x + half, y - half), (x - half, y + half), (x + half, y + half));
    }

    /// <summary>Draws a sprite's first frame onto four corners: top-left, top-right, bottom-left, bottom-right.</summary>
    private void Quad(SpriteBatch batch, string name, (float X, float Y) a, (float X, float Y) b, (float X, float Y) c, (float X, float Y) d)
    {
        if (_assets?.Get(name) is not { } sprite)
        {
            return;
        }

        SpriteFrame frame = sprite.Asset.Frames[0];
        Bgra32 white = Bgra32.White;
        // Corners go a, b, d, c so the quad winds around its edge rather than crossing.
        batch.DrawQuad(sprite.Textures[frame.TextureIndex], new Vertex2D(a.X * _scale, a.Y * _scale, frame.U0, frame.V0, white), new Vertex2D(b.X * _scale, b.Y * _scale, frame.U1, frame.V0, white), new Vertex2D(d.X * _scale, d.Y * _scale, frame.U1, frame.V1, white), new Vertex2D(c.X * _scale, c.Y * _scale, frame.U0, frame.V1, white), BlendMode.AlphaBlend);
    }

    /// <summary>The red damage flash from each screen corner and the white flash-bang glare, in first person only.</summary>
    private static void DrawEffects(SpriteBatch batch, Igi2HumanPlayer human, int width, int height, bool damage = true)
    {
        // Only the first-person camera shows the flash.
        if (human.CameraMode != 1)
        {
            return;
        }

        IReadOnlyList<float> flash = human.DamageFlash;
        // Each corner's red alpha comes from one flash value.
        Bgra32 Corner(int index) => Bgra32.FromRgba(255, 0, 0, Channel(flash[index]));
        if (damage && (flash[0] != 0f || flash[1] != 0f || flash[2] != 0f || flash[3] != 0f))
        {
            batch.DrawQuad(TextureHandle.None, new Vertex2D(0f, 0f, 0f, 0f, Corner(0)), new Vertex2D(width, 0f, 1f, 0f, Corner(3)), new Vertex2D(width, height, 1f, 1f, Corner(2)), new Vertex2D(0f, height, 0f, 1f, Corner(1)), BlendMode.AlphaBlend);
        }

        if (human.FlashBangFlash > 0f)
        {
            // The glare is capped just below full, so the scene never goes completely white.
            batch.FillRect(new RectF(0f, 0f, width, height), Bgra32.FromRgba(255, 255, 255, Channel(MathF.Min(human.FlashBangFlash, 0.99f))), BlendMode.AlphaBlend);
        }
    }

    /// <summary>
    /// Draws the lower-left health, visibility and stance meters, the lower-right weapon label and
    /// ammunition, and the mission timer.
    /// </summary>
    private void DrawStatus(SpriteBatch batch, Igi2TitlePlayer title, float width, float height)
    {
        Igi2HumanPlayer human = title.Human;
        string stance = human.Pose == Igi2HumanPose.Crouching ? "stance_crouching.spr" : human.Pose == Igi2HumanPose.LyingFlat ? "stance_lying.spr" : human.IsRunning ? "stance_running.spr" : "stance_standing.spr";
        float max = human.Damage.MaxDamage;
        float health = max > 0 ? Math.Clamp(1f - human.Damage.Damage / max, 0f, 1f) : 0f;
        // The meters are drawn only when both health sprites load.
        if (_assets?.Get("powerbarbackground.spr") is { } meterPlate && _assets.Get("powerbar.spr") is { } meterFill)
        {
            SpriteFrame plateFrame = meterPlate.Asset.Frames[0];
            float plateX = 40f - plateFrame.Width * 0.5f, plateY = height - 50f - plateFrame.Height * 0.5f;
            Sprite(batch, "powerbarbackground.spr", plateX, plateY, Blue);
            SpriteFrame fillFrame = meterFill.Asset.Frames[0];
            // Full health gives (71, 107, 229), blue; none gives (204, 51, 51), red.
            Bgra32 healthColour = Bgra32.FromRgb(Channel(0.8f - health * 0.52f), Channel(health * 0.22f + 0.2f), Channel(health * 0.7f + 0.2f));
            Bar(batch, "powerbar.spr", 38f - fillFrame.Width * 0.5f, height - 52f - fillFrame.Height * 0.5f, health, healthColour, true);
            float eyeX = plateX + plateFrame.Width + 5f, eyeY = plateY + 10f;
            Sprite(batch, "visibilitymeter.spr", eyeX, eyeY, Blue);
            Sprite(batch, "visibilityalert.spr", eyeX + 10f, plateY, Blue);
            float visibility = Math.Clamp(human.VisibilityFactor, 0f, 1f);
            // Visibility up to half shows the calm blue (102, 153, 255); above half it moves
            // toward red, reaching (204, 51, 51) at full.
            float alert = Math.Clamp(visibility - 0.5f, 0f, 0.5f) * 2f;
            Bgra32 visibilityColour = Bgra32.FromRgb(Channel((alert + 1f) * 0.4f), Channel(0.6f - alert * 0.4f), Channel(1f - alert * 0.8f));
            Bar(batch, "visibilitybar.spr", eyeX + 7f, eyeY, visibility, visibilityColour, true);
            if (_assets.Get(stance) is { } pose)
            {
                Sprite(batch, stance, eyeX + 11f, height - 21f - pose.Asset.Frames[0].Height, Blue);
            }
        }

        if (title.Inventory?.Current is { } item)
        {
            // the label is the weapon's name, plus the fire mode only when it has one
            string name = item.WeaponType.WeaponName;
            string mode = item.ActiveFireMode switch { 1 => item.WeaponType.FiremodeName1, 2 => item.WeaponType.FiremodeName2, _ => item.WeaponType.FiremodeName };
            if (_weaponName != name || _fireMode != mode)
            {
                _weaponName = name;
                _fireMode = mode;
                _weaponLabel = mode.Length > 0 ? _weaponName + " : " + mode : _weaponName;
            }

            // The right and bottom edges sit near the screen's corner: 1260 and 690 on a 1280 by
            // 720 layout.
            float right = ((X87Single)width * (X87Single)0.984375).F, bottom = ((X87Single)height * (X87Single)0.9583333134651184).F;
            float labelWidth = _font?.Measure(_weaponLabel.AsSpan()).Width ?? 0;
            float rowHeight = _font?.LineHeight ?? 0, picture = 0;
            Text(batch, _weaponLabel, right - labelWidth, bottom - 2 - rowHeight, Blue);
            if (_assets?.Get(item.WeaponType.WeaponSprite) is { } weapon)
            {
                SpriteFrame frame = weapon.Asset.Frames[0];
                picture = frame.Width;
                Sprite(batch, item.WeaponType.WeaponSprite, right - picture, bottom - 4 - rowHeight - frame.Height, Bgra32.White);
            }

            // the underline grows to the left, past the picture's width only once the label overruns it
            float underline = MathF.Max(picture, labelWidth + 3);
            Fill(batch, new RectF(right - underline, bottom, underline, 1f), Bgra32.FromRgba(0x66, 0x99, 0xFF, 0x80));
            Igi2FireTypeRounds rounds = title.Inventory.FireTypeRounds(item, 0);
            // The text is rebuilt only when either count changes.
            if (_loadedRounds != rounds.Loaded || _availableRounds != rounds.Available)
            {
                _loadedRounds = rounds.Loaded;
                _availableRounds = rounds.Available;
                // Each figure is padded to four characters: 30 and 90 give "  30/  90".
                _ammunition = string.Create(CultureInfo.InvariantCulture, $"{rounds.Loaded,4}/{rounds.Available,4}");
            }

            float ammunitionWidth = _font?.Measure(_ammunition.AsSpan()).Width ?? 0;
            Text(batch, _ammunition, right - 10 - ammunitionWidth, bottom + 4, Blue);
        }

        if (title.Level?.LevelFlow is { InterfaceTimerEnabled: true, MaxPlayTime: > 0 } flow)
        {
            // Counts down from the limit in whole seconds at 30 ticks a second: 150 left shows
            // "02:30".
            int seconds = Math.Max(0, (int)flow.MaxPlayTime - flow.Tick / 30);
            if (_timerSeconds != seconds)
            {
                _timerSeconds = seconds;
                _timer = string.Create(CultureInfo.InvariantCulture, $"{seconds / 60:00}:{seconds % 60:00}");
            }

            Text(batch, _timer, width * 0.5f - 30, 24, Blue);
        }
    }

    private void DrawInteraction(SpriteBatch batch, Igi2HumanPlayer human, float width, float height)
    {
        if (human.IsProgressBar)
        {
            // the progress bar of a timed action
            float percent = human.TimedActionTime > 0 ? Math.Clamp(human.TimedActionTimer / (float)human.TimedActionTime, 0f, 1f) : 1f;
            // The white fill starts just inside the frame and grows to 36.9% of the width as the
            // action completes.
            RectF fill = new(width * 0.315625f, height * 0.8375f, width * 0.36875f * percent, height * 0.010416667f);
            Fill(batch, fill, Bgra32.White);
            // The translucent frame is drawn after the fill, so it tints over it.
            Fill(batch, new RectF(width * 0.3125f, height * 0.8333333f, width * 0.375f, height * 0.01875f), Bgra32.FromRgba(0x33, 0x80, 0xFF, 0x80));
        }

        DrawActionMenu(batch, human, height);
    }

    /// <summary>The action menu of nearby pickups and interactions: each option's icon, guns offered in exchange topped with the wielded weapon and the throwaway marker, the first option highlighted by a pulsing band.</summary>
    private void DrawActionMenu(SpriteBatch batch, Igi2HumanPlayer human, float height)
    {
        if (human.ActionMenu.NoDrawTimeout != 0)
        {
            return;
        }

        // Options run from x 175, 90 units above the bottom, 64 units apart.
        float x = 175, y = height - 90;
        bool first = true;
        foreach ((object target, object item) in human.ActionMenu.Items)
        {
            float advance;
            if (target is Igi2GunPickup weapon)
            {
                advance = ActionItem(batch, weapon.WeaponType.PickupSprite, null, x, y);
                if (item is Igi2WeaponTypeTask wielded)
                {
                    // An exchange stacks the wielded weapon below the offered one with a 10-unit
                    // gap, or at the same spot when the first icon did not load.
                    float lead = advance > 0 ? advance + 10 : 0;
                    advance = lead + ActionItem(batch, wielded.PickupSprite, ThrowAwaySprite, x, y + lead);
                }
            }
            else if (target is IIgi2Activatable action && InteractionIcon(action) is { } icon)
            {
                advance = ActionItem(batch, icon, null, x, y);
            }
            else
            {
                continue;
            }
            if (first)
            {
                // the highlight pulses over a 17-tick cycle
                float phase = Math.Abs((human.Ticks % 17 + 17) % 17 - 8) * 0.125f;
                // The phase peaks at tick 0 and 16 of the cycle and is 0 at tick 8: tick 4 gives
                // 0.5. The band is 68 units wide and covers the option's stacked height.
                Fill(batch, new RectF(x - 2f - 32, y - 2, 48 + 20, advance + 4), Bgra32.FromRgba(Channel(0.12f * phase), Channel(0.28f * phase), Channel(0.77f * phase), Channel(phase)));
                first = false;
            }

            // Skipped options do not advance, so the remaining ones close up.
            x += 64;
        }
    }

    /// <summary>One menu option's icon centred on x, returning the sprite's height.</summary>
    private float ActionItem(SpriteBatch batch, string name, string? overlay, float x, float y)
    {
        // An empty name or an unloaded sprite draws nothing and reports zero height.
        if (name.Length == 0 || _assets?.Get(name) is not { } sprite)
        {
            return 0;
        }

        SpriteFrame frame = sprite.Asset.Frames[0];
        // The overlay is drawn first, so the option's own sprite sits on top of it.
        float left = x - frame.Width / 2;
        if (overlay is not null)
        {
            Sprite(batch, overlay, left, y, Bgra32.White);
        }

        Sprite(batch, name, left, y, Bgra32.White);
        return frame.Height;
    }

    /// <summary>The action icon for an interaction target: locked doors that can be picked show the picklock, generic tasks their own sprite, the rest an icon by kind; null leaves the option out.</summary>
    public static string? InteractionIcon(IIgi2Activatable target)
    {
        // A locked pickable door shows the picklock; any other door falls through to the door icon
        // by kind.
        if (target is IIgi2Door door)
        {
            if (door.IsLocked && door.IsPickable)
            {
                return "action_picklock.spr";
            }
        }
        else if (target is Igi2GenericTbaTask { Sprite.Length: > 0 } generic)
        {
            return generic.Sprite;
        }
        else if (target is null)
        {
            return null;
        }

        // Kinds not listed give null, which leaves the option out of the menu.
        return target.Kind switch
        {
            Igi2ActivateKind.Door => "a_door.spr",
            Igi2ActivateKind.Cabinet => "action_searchcab.spr",
            Igi2ActivateKind.Terminal => "action_comput.spr",
            Igi2ActivateKind.Switch => "action_pressbutton.spr",
            Igi2ActivateKind.GenericTba => "a_codepad.spr",
            Igi2ActivateKind.Ladder => "a_ladder.spr",
            Igi2ActivateKind.Wire => "a_wire.spr",
            Igi2ActivateKind.Fence => "a_fence.spr",
            Igi2ActivateKind.StationaryGun => "a_gun.spr",
            Igi2ActivateKind.SilentKill => "a_silent.spr",
            _ => null,
        };
    }

    private void DrawMessages(SpriteBatch batch, Igi2TitlePlayer title, float width, float height)
    {
        // Cutscene messages sit 100 units above the bottom, others from 36 down; each takes 28
        // units.
        float y = title.IsCutscenePlaying ? height - 100 : 36;

        foreach (Igi2StatusMessageSlot slot in title.StatusMessages.Slots)
        {
            // The same filter as Build: only used slots with printed text in the current mode.
            if (slot.IsUsed && slot.Printed > 0 && slot.Message?.IsCutsceneMessage == title.IsCutscenePlaying)
            {
                _font?.DrawCentered(batch, slot.Text.AsSpan(0, Math.Min(slot.Printed, slot.Text.Length)), width * 0.5f * _scale, y * _scale, Bgra32.FromRgba(255, 255, 255, Channel(slot.Fade)), _scale, _scale);
                y += 28;
            }
        }

        // the mission messages wait for the cutscene to end and brighten over their first frames
        if (title.IsCutscenePlaying)
        {
            return;
        }
        foreach (StatusMessageDisplay message in _missionMessages)
        {
            if (message.IsCutscene || message.RevealedCharacters <= 0)
            {
                continue;
            }

            // Each mission message fades in over its first nine frames: frame 0 is a ninth opaque,
            // frame 8 fully opaque.
            float alpha = Math.Clamp((message.DisplayFrame + 1) / 9f, 0f, 1f);
            _font?.DrawCentered(batch, message.Text.AsSpan(0, Math.Min(message.RevealedCharacters, message.Text.Length)), width * 0.5f * _scale, y * _scale, Bgra32.FromRgba(255, 255, 255, Channel(alpha)), _scale, _scale);
            y += 28;
        }
    }

    private void Sprite(SpriteBatch batch, string name, float x, float y, Bgra32 colour)
    {
        if (_assets?.Get(name) is not { } sprite)
        {
            return;
        }
        // Positions are authored units, scaled along with the sprite.
        sprite.DrawFrame(batch, sprite.Asset.Frames[0], x * _scale, y * _scale, _scale, _scale, colour);
    }

    /// <summary>
    /// Without the default font no legacy text is drawn.
    /// </summary>
    private void Text(SpriteBatch batch, string text, float x, float y, Bgra32 colour) => _font?.Draw(batch, text.AsSpan(), x * _scale, y * _scale, colour, _scale, _scale);

    /// <summary>
    /// The rectangle is given in authored units and scaled whole.
    /// </summary>
    private void Fill(SpriteBatch batch, RectF rectangle, Bgra32 colour) => batch.FillRect(new RectF(rectangle.X * _scale, rectangle.Y * _scale, rectangle.Width * _scale, rectangle.Height * _scale), colour);

    /// <summary>Draws a fraction of a sprite as a bar; a vertical bar fills from the bottom.</summary>
    private void Bar(SpriteBatch batch, string name, float x, float y, float fraction, Bgra32 colour, bool vertical)
    {
        // An empty or negative fraction, or an unloaded sprite, draws nothing.
        if (fraction <= 0 || _assets?.Get(name) is not { } sprite)
        {
            return;
        }

        SpriteFrame frame = sprite.Asset.Frames[0];
        // A vertical bar keeps the bottom part: a 40-high frame at 0.25 draws 10 high, placed 30
        // down and sampling from three quarters down the frame.
        float height = vertical ? frame.Height * fraction : frame.Height;
        float width = vertical ? frame.Width : frame.Width * fraction;
        float vertexTop = vertical ? 1f - fraction : 0f;
        batch.Draw(sprite.Textures[frame.TextureIndex], new RectF(x * _scale, (y + (frame.Height - height)) * _scale, width * _scale, height * _scale), new RectF(frame.U0, frame.V0 + (frame.V1 - frame.V0) * vertexTop, (frame.U1 - frame.U0) * (vertical ? 1f : fraction), (frame.V1 - frame.V0) * (vertical ? fraction : 1f)), colour);
    }
}
