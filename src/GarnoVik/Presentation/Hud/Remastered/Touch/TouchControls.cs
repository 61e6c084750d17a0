/*
 * Turns raw touch points into game input: a floating movement stick, look deltas, held buttons and
 * a single cursor pointer. It also runs an editing mode where the player drags and pinches
 * controls to move and resize them. Opacity, sensitivity, the editing flag and per-element configs
 * are static, so every instance shares them, and they persist to a colon-separated text file.
 * Update is the per-frame entry: it re-lays out when the viewport size changes, and while
 * customizing it hands off to UpdateCustomization. Otherwise it gives each new finger a role once
 * through Assign and keeps that role until the finger lifts. LayOut places elements through GetPos
 * and GetScale, and GetPos writes defaults back into the shared configs, so SaveLayout records
 * every placed element.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using GarnoVik.Core.Configuration;
using GarnoVik.Input;
using GarnoVik.UI.Layout;

namespace GarnoVik.Presentation.Hud.Remastered.Touch;

public sealed class TouchControls
{
    /// <summary>
    /// Loaded unclamped from the file, cycled by the opacity toggle in the editing bar, and
    /// restored to 0.75 by ResetLayout.
    /// </summary>
    public static float GlobalOpacity { get; set; } = 0.75f;
    /// <summary>
    /// Clamped to 0.2..3.0 on load. Update narrows it to 0.5..2.0 for stick reach but multiplies
    /// look by the raw value.
    /// </summary>
    public static float TouchSensitivity { get; set; } = 1.0f;

    /// <summary>
    /// While true, Update skips gameplay input and runs the editor. Tapping Done clears it.
    /// </summary>
    public static bool IsCustomizing { get; set; } = false;
    /// <summary>
    /// Target of the plus, minus and pinch edits. When null, plus and minus fall back to FireRight.
    /// </summary>
    public static TouchElementId? SelectedElement { get; set; } = null;

    private static string LayoutFilePath => SettingsPaths.GetFilePath("touch_layout.json");
    /// <summary>
    /// Set before the file is read, so a read that throws is never retried and keeps whatever lines
    /// parsed before the failure.
    /// </summary>
    private static bool s_loaded = false;
    /// <summary>
    /// Per-element positions stored as fractions of the viewport, plus a scale factor.
    /// </summary>
    private static readonly Dictionary<TouchElementId, TouchElementConfig> s_configs = new();

    public static void EnsureLoaded()
    {
        if (s_loaded) return;
        s_loaded = true;
        // Any I/O or parse exception is swallowed, leaving the defaults and any entries already
        // read.
        try
        {
            if (File.Exists(LayoutFilePath))
            {
                var lines = File.ReadAllLines(LayoutFilePath);
                foreach (var line in lines)
                {
                    // Lines with any other part count, or with unknown keys, are skipped silently.
                    var parts = line.Split(':');
                    if (parts.Length == 2 && parts[0] == "Opacity" && float.TryParse(parts[1], CultureInfo.InvariantCulture, out var op))
                    {
                        GlobalOpacity = op;
                        continue;
                    }
                    if (parts.Length == 2 && parts[0] == "Sensitivity" && float.TryParse(parts[1], CultureInfo.InvariantCulture, out var sens))
                    {
                        TouchSensitivity = Math.Clamp(sens, 0.2f, 3.0f);
                        continue;
                    }
                    // An element line has the form name:x:y:scale, for example
                    // Jump:0.8000:0.7000:1.00. Scale is not clamped here because GetScale clamps
                    // it on use.
                    if (parts.Length == 4)
                    {
                        if (Enum.TryParse<TouchElementId>(parts[0], out var id) &&
                            float.TryParse(parts[1], CultureInfo.InvariantCulture, out var x) &&
                            float.TryParse(parts[2], CultureInfo.InvariantCulture, out var y) &&
                            float.TryParse(parts[3], CultureInfo.InvariantCulture, out var scale))
                        {
                            // A later line for the same element overwrites an earlier one.
                            s_configs[id] = new TouchElementConfig
                            {
                                NormalizedX = x,
                                NormalizedY = y,
                                Scale = scale
                            };
                        }
                    }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Writes the same format EnsureLoaded reads. The invariant culture keeps '.' as the decimal
    /// mark, which the invariant parse on load expects. Opacity and scale are rounded to two
    /// decimals and positions to four.
    /// </summary>
    public static void SaveLayout()
    {
        try
        {
            var sb = new StringBuilder();
            sb.AppendLine(FormattableString.Invariant($"Opacity:{GlobalOpacity:0.00}"));
            sb.AppendLine(FormattableString.Invariant($"Sensitivity:{TouchSensitivity:0.00}"));
            foreach (var kvp in s_configs)
            {
                sb.AppendLine(FormattableString.Invariant($"{kvp.Key}:{kvp.Value.NormalizedX:0.0000}:{kvp.Value.NormalizedY:0.0000}:{kvp.Value.Scale:0.00}"));
            }
            var path = LayoutFilePath;
            var dir = Path.GetDirectoryName(path);
            // A bare file name gives no directory part, so the directory is only created when the
            // path has one.
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            // A failed write is swallowed, so the in-memory layout stays as edited but is not
            // persisted.
            File.WriteAllText(path, sb.ToString());
        }
        catch
        {
        }
    }

    /// <summary>
    /// Clears every saved placement and deletes the file. The next LayOut refills the configs with
    /// default positions through GetPos.
    /// </summary>
    public static void ResetLayout()
    {
        s_configs.Clear();
        GlobalOpacity = 0.75f;
        TouchSensitivity = 1.0f;
        SelectedElement = null;
        try
        {
            if (File.Exists(LayoutFilePath))
            {
                File.Delete(LayoutFilePath);
            }
        }
        catch
        {
        }
    }
    /// <summary>
    /// Look counts per pixel of smoothed finger motion. At sensitivity 1, a 5 px smoothed delta
    /// gives 22.5 counts.
    /// </summary>
    public const float LookCountsPerPixel = 4.5f;
    public const float StickDeadZone = 0.35f;
    public const float StickReleaseZone = 0.22f;
    /// <summary>
    /// Design-unit stick radius. LayOut converts it with Px and multiplies it by the MovementStick
    /// scale.
    /// </summary>
    public const float StickReach = 120.0f;

    // Design-resolution radii; LayOut scales these by the context's pixels-per-design factor
    // so the controls keep their physical size at any resolution.
    private const float FireRadius = 110.0f;
    private const float LeftFireRadius = 68.0f;
    private const float ButtonRadius = 62.0f;
    private const float SmallRadius = 50.0f;
    private const float CornerRadius = 36.0f;

    /// <summary>
    /// Maps finger id to role. A role is fixed when the finger first appears, so sliding onto a
    /// button later does not press it.
    /// </summary>
    private readonly Dictionary<int, Role> _roles = new();
    private readonly List<TouchButtonSpot> _layout = new();
    private readonly List<TouchButtonSpot> _computerLayout = new();
    /// <summary>
    /// Rebuilt from scratch on every Update.
    /// </summary>
    private readonly HashSet<TouchButton> _held = new();
    /// <summary>
    /// Viewport size at the last LayOut. It starts at (0,0), so the first Update with a real
    /// viewport lays out. GetPos also normalizes against it.
    /// </summary>
    private (float Width, float Height) _laidOutFor;
    private TouchControlMode _mode;
    /// <summary>
    /// Raw look sum from the previous frame, used for two-frame averaging. Reset on mode change.
    /// </summary>
    private UiVec2 _lastLook;

    /// <summary>
    /// Computer mode exposes only the overlay. Every other mode, including Customizing, exposes the
    /// play layout.
    /// </summary>
    public IReadOnlyList<TouchButtonSpot> Layout
        => _mode == TouchControlMode.Computer ? _computerLayout : _layout;

    public IReadOnlySet<TouchButton> Held => _held;
    public UiVec2 Stick { get; private set; }
    public UiVec2? StickOrigin { get; private set; }
    public UiVec2 StickRest { get; private set; }
    public float StickReachPixels { get; private set; }
    public UiVec2 Look { get; private set; }
    public TouchPointer? Pointer { get; private set; }
    public TouchControlMode Mode => _mode;

    /// <summary>
    /// Finger currently dragging an element in the editor, or null.
    /// </summary>
    private int? _dragFingerId;
    private TouchElementId? _draggedElement;
    /// <summary>
    /// Zero means there is no pinch baseline yet.
    /// </summary>
    private float _lastPinchDistance;

    public void Update(TouchState touch, TouchControlMode mode, LayoutContext context)
    {
        ArgumentNullException.ThrowIfNull(touch);
        ArgumentNullException.ThrowIfNull(context);

        // Exact comparison, so any change in viewport size rebuilds both layouts.
        if (context.Viewport.X != _laidOutFor.Width || context.Viewport.Y != _laidOutFor.Height)
        {
            LayOut(context);
        }

        // Clearing the outputs means nothing fires or moves while the player edits the layout.
        if (IsCustomizing)
        {
            _mode = TouchControlMode.Customizing;
            _held.Clear();
            Stick = default;
            StickOrigin = null;
            Look = default;
            Pointer = null;
            UpdateCustomization(touch, context);
            return;
        }

        // Fingers already down across a mode switch become Ignored, so only fresh touches act in
        // the new mode.
        if (mode != _mode)
        {
            _mode = mode;
            _lastLook = default;
            _roles.Clear();
            foreach (var point in touch.Points)
                _roles[point.Id] = new Role(RoleKind.Ignored);
        }

        // Lifted fingers are collected first because removing entries while enumerating Keys would
        // throw.
        List<int>? gone = null;
        foreach (int finger in _roles.Keys)
            if (!Contains(touch, finger))
                (gone ??= new List<int>()).Add(finger);
        if (gone is not null)
            foreach (int finger in gone)
                _roles.Remove(finger);

        _held.Clear();
        UiVec2 look = default;
        UiVec2 stick = default;
        UiVec2? stickOrigin = null;
        TouchPointer? pointer = null;
        foreach (var point in touch.Points)
        {
            if (!_roles.TryGetValue(point.Id, out var role))
            {
                // Assign decides from the finger's start position, not its current one.
                role = Assign(in point, mode, context);
                _roles[point.Id] = role;
            }

            switch (role.Kind)
            {
                case RoleKind.Stick:
                    // The base floats to wherever the finger first touched.
                    var origin = new UiVec2(point.StartX, point.StartY);
                    float dx = point.X - origin.X;
                    float dy = point.Y - origin.Y;
                    float distance = MathF.Sqrt(dx * dx + dy * dy);
                    // Higher sensitivity shortens the reach. With StickReachPixels 240 and
                    // sensitivity 1.5, reach is 160. A 320 px drag gives scale 0.5 and stick
                    // (1,0), and an 80 px drag gives (0.5,0).
                    float reach = StickReachPixels / Math.Clamp(TouchSensitivity, 0.5f, 2.0f);
                    float scale = distance > reach ? reach / distance : 1.0f;
                    stick = new UiVec2(dx * scale / reach, dy * scale / reach);
                    stickOrigin = origin;
                    break;

                case RoleKind.Look:
                    look += new UiVec2(point.DeltaX, point.DeltaY);
                    break;

                // Aiming buttons also feed look, so one thumb can fire and steer at the same time.
                case RoleKind.Button:
                    if (role.Button is { } button)
                    {
                        _held.Add(button);
                        if (role.Aims)
                            look += new UiVec2(point.DeltaX, point.DeltaY);
                    }
                    break;

                case RoleKind.Pointer:
                    pointer = new TouchPointer(new UiVec2(point.X, point.Y),
                        new UiVec2(point.DeltaX, point.DeltaY), point.Began);
                    break;
            }
        }

        Stick = stick;
        StickOrigin = stickOrigin;
        // Mean of this step and the last: an odd-frame hitch otherwise shows up as a hard turn.
        var smoothed = new UiVec2((look.X + _lastLook.X) * 0.5f, (look.Y + _lastLook.Y) * 0.5f);
        // Deltas of 0, 10, 0 over three frames come out as 5, 5.
        _lastLook = look;
        Look = new UiVec2(
            smoothed.X * LookCountsPerPixel * TouchSensitivity,
            smoothed.Y * LookCountsPerPixel * TouchSensitivity);
        Pointer = pointer;
    }

    /// <summary>
    /// Draws an editing bar right-aligned at the top of the safe rect, ordered left to right as
    /// opacity toggle, minus, plus, reset and done. Below it, fingers drag elements and two fingers
    /// pinch-resize them.
    /// </summary>
    private void UpdateCustomization(TouchState touch, LayoutContext context)
    {
        // Layout controls
        var safe = context.SafeRect;
        float barTop = safe.Y + Px(10);
        float barH = Px(48);
        var doneRect = new UiRect(safe.Right - Px(210), barTop, Px(200), barH);
        var resetRect = new UiRect(safe.Right - Px(390), barTop, Px(170), barH);
        var minusRect = new UiRect(safe.Right - Px(590), barTop, Px(90), barH);
        var plusRect = new UiRect(safe.Right - Px(490), barTop, Px(90), barH);
        var toggleRect = new UiRect(safe.Right - Px(760), barTop, Px(160), barH);

        // Handle fingers
        bool anyDraggingFinger = false;

        // Multi-touch scaling/pinch
        if (touch.Points.Count >= 2)
        {
            // The pinch uses the first two points in list order, whichever fingers those are.
            var p1 = touch.Points[0];
            var p2 = touch.Points[1];
            if (!p1.Ended && !p2.Ended)
            {
                float dx = p2.X - p1.X;
                float dy = p2.Y - p1.Y;
                float currentDist = MathF.Sqrt(dx * dx + dy * dy);

                // Both distances must exceed 10 px to avoid dividing by a tiny baseline. The first
                // pinch frame only records the baseline.
                if (_lastPinchDistance > 10.0f && currentDist > 10.0f)
                {
                    float ratio = currentDist / _lastPinchDistance;
                    // Ratio changes under 0.5% are treated as jitter.
                    if (MathF.Abs(ratio - 1.0f) > 0.005f)
                    {
                        // Targets the selected element, then the dragged one, and otherwise the
                        // enum's zero value.
                        var selectedIdPinch = SelectedElement ?? _draggedElement.GetValueOrDefault();
                        if (!s_configs.TryGetValue(selectedIdPinch, out var pConfig))
                        {
                            pConfig = new TouchElementConfig { Scale = 1.0f };
                            s_configs[selectedIdPinch] = pConfig;
                        }
                        pConfig.Scale *= ratio;
                        // The stored value may range over 0.4..2.5, but GetScale narrows it to
                        // 0.5..2.0 when laid out.
                        pConfig.Scale = Math.Clamp(pConfig.Scale, 0.4f, 2.5f);
                        LayOut(context);
                    }
                }
                _lastPinchDistance = currentDist;
                _dragFingerId = null; // disable single-finger drag during multi-touch gesture
            }
            else
            {
                _lastPinchDistance = 0.0f;
            }
        }
        else
        {
            _lastPinchDistance = 0.0f;
        }

        // Handle single dragging finger
        foreach (var point in touch.Points)
        {
            // The finger's position becomes the element's center, clamped to 5%..95% of the
            // viewport. On a 2000x1000 viewport, a finger at (1900,20) stores (0.95,0.05).
            if (point.Id == _dragFingerId)
            {
                anyDraggingFinger = true;
                if (_draggedElement is { } element)
                {
                    float normX = Math.Clamp(point.X / context.Viewport.X, 0.05f, 0.95f);
                    float normY = Math.Clamp(point.Y / context.Viewport.Y, 0.05f, 0.95f);
                    if (!s_configs.TryGetValue(element, out var config))
                    {
                        config = new TouchElementConfig { Scale = 1.0f };
                        s_configs[element] = config;
                    }
                    config.NormalizedX = normX;
                    config.NormalizedY = normY;
                    LayOut(context);
                }
            }

            // Each bar tap returns at once, skipping the remaining fingers and the drag cleanup
            // for this frame.
            if (point.Began)
            {
                // Check bar taps
                if (doneRect.Contains(point.X, point.Y))
                {
                    SaveLayout();
                    // The next Update sees a mode different from Customizing, so it resets all
                    // finger roles.
                    IsCustomizing = false;
                    _dragFingerId = null;
                    _draggedElement = null;
                    return;
                }
                if (resetRect.Contains(point.X, point.Y))
                {
                    ResetLayout();
                    LayOut(context);
                    return;
                }
                if (minusRect.Contains(point.X, point.Y))
                {
                    var selectedIdMinus = SelectedElement ?? TouchElementId.FireRight;
                    if (!s_configs.TryGetValue(selectedIdMinus, out var config))
                    {
                        config = new TouchElementConfig { Scale = 1.0f };
                        s_configs[selectedIdMinus] = config;
                    }
                    // Steps of 0.1 clamped to 0.5..2.0. Three minus taps take 1.0 to 0.7.
                    config.Scale = Math.Clamp(config.Scale - 0.1f, 0.5f, 2.0f);
                    LayOut(context);
                    return;
                }
                if (plusRect.Contains(point.X, point.Y))
                {
                    var selectedIdPlus = SelectedElement ?? TouchElementId.FireRight;
                    if (!s_configs.TryGetValue(selectedIdPlus, out var config))
                    {
                        config = new TouchElementConfig { Scale = 1.0f };
                        s_configs[selectedIdPlus] = config;
                    }
                    config.Scale = Math.Clamp(config.Scale + 0.1f, 0.5f, 2.0f);
                    LayOut(context);
                    return;
                }
                if (toggleRect.Contains(point.X, point.Y))
                {
                    // Cycles 1.0, 0.7, 0.45, 0.25 and back to 1.0. From the default 0.75 the first
                    // tap gives 0.45. The value is saved only when Done is tapped.
                    GlobalOpacity = GlobalOpacity switch
                    {
                        >= 0.9f => 0.7f,
                        >= 0.65f => 0.45f,
                        >= 0.4f => 0.25f,
                        _ => 1.0f
                    };
                    return;
                }

                // Hit test buttons
                bool hitAnything = false;
                // The first matching spot wins. The computer overlay is not editable here.
                foreach (var spot in _layout)
                {
                    if (spot.Hit(point.X, point.Y))
                    {
                        SelectedElement = spot.ElementId;
                        _draggedElement = spot.ElementId;
                        _dragFingerId = point.Id;
                        anyDraggingFinger = true;
                        hitAnything = true;
                        break;
                    }
                }

                // If no button hit, check if hit movement stick
                if (!hitAnything)
                {
                    // The stick has no spot, so it is selected by distance from its rest point,
                    // within about 1.22 times its reach.
                    float dx = point.X - StickRest.X;
                    float dy = point.Y - StickRest.Y;
                    if ((dx * dx + dy * dy) <= StickReachPixels * StickReachPixels * 1.50f)
                    {
                        SelectedElement = TouchElementId.MovementStick;
                        _draggedElement = TouchElementId.MovementStick;
                        _dragFingerId = point.Id;
                        anyDraggingFinger = true;
                    }
                }
            }
        }

        // Drag state clears once the dragging finger lifts or a touch starts away from every
        // element.
        if (!anyDraggingFinger)
        {
            _dragFingerId = null;
            _draggedElement = null;
        }

        float Px(float d) => context.Px(d);
    }
    /// <summary>
    /// Linear scan, which is enough for a handful of fingers.
    /// </summary>
    private static bool Contains(TouchState touch, int id)
    {
        foreach (var point in touch.Points)
            if (point.Id == id)
                return true;
        return false;
    }

    /// <summary>
    /// Precedence by mode: Computer checks overlay buttons, then the pointer. Pointer mode gives
    /// the first finger the pointer. Play checks the layout buttons, then the stick, then look. Any
    /// other mode ignores the finger.
    /// </summary>
    private Role Assign(in TouchPoint point, TouchControlMode mode, LayoutContext context)
    {
        if (mode == TouchControlMode.Computer)
        {
            foreach (var spot in _computerLayout)
                if (spot.Hit(point.StartX, point.StartY))
                    return new Role(RoleKind.Button, spot.Button);
        }

        if (mode == TouchControlMode.Pointer || mode == TouchControlMode.Computer)
        {
            // Only the first finger drives the cursor; later ones are ignored.
            foreach (var owned in _roles.Values)
                if (owned.Kind == RoleKind.Pointer)
                    return new Role(RoleKind.Ignored);
            // Ignored roles left over from a mode switch do not block this, so a fresh finger can
            // still take the pointer.
            return new Role(RoleKind.Pointer);
        }

        if (mode != TouchControlMode.Play)
            return new Role(RoleKind.Ignored);

        foreach (var spot in _layout)
            if (spot.Hit(point.StartX, point.StartY))
                return new Role(RoleKind.Button, spot.Button, spot.Aims);
        float dx = point.StartX - StickRest.X;
        float dy = point.StartY - StickRest.Y;
        // A finger counts as near the stick within 2.8 times its reach of the rest point. On a
        // 2000x1000 viewport, the left zone is x below 840 and y above 300.
        bool nearRest = dx * dx + dy * dy <= (StickReachPixels * 2.8f) * (StickReachPixels * 2.8f);
        bool leftHalf = point.StartX < context.Viewport.X * 0.42f && point.StartY > context.Viewport.Y * 0.30f;
        bool stickFree = true;
        // Only one finger may hold the stick. A second finger that qualifies gets Look instead.
        foreach (var owned in _roles.Values)
            stickFree &= owned.Kind != RoleKind.Stick;
        return new Role((nearRest || leftHalf) && stickFree ? RoleKind.Stick : RoleKind.Look);
    }

    private void LayOut(LayoutContext context)
    {
        EnsureLoaded();
        // Must be set before any GetPos call, which normalizes defaults against this size.
        _laidOutFor = (context.Viewport.X, context.Viewport.Y);
        _layout.Clear();
        var safe = context.SafeRect;

        // Movement — floating base at bottom-left
        var stickDefaultRest = new UiVec2(safe.X + Px(250), safe.Bottom - Px(230));
        StickRest = GetPos(TouchElementId.MovementStick, stickDefaultRest);
        StickReachPixels = Px(StickReach) * GetScale(TouchElementId.MovementStick);

        // Mirror-cluster primary combat at bottom-right
        AddDesign(TouchElementId.FireRight, TouchButton.Fire, 300, 230, FireRadius, aims: true);
        AddDesign(TouchElementId.Scope, TouchButton.Scope, 470, 400, ButtonRadius);
        AddDesign(TouchElementId.Reload, TouchButton.Reload, 505, 190, ButtonRadius);
        AddDesign(TouchElementId.Jump, TouchButton.Jump, 300, 430, ButtonRadius);
        AddDesign(TouchElementId.Crouch, TouchButton.Crouch, 110, 170, SmallRadius);
        AddDesign(TouchElementId.Peek, TouchButton.Peek, 110, 315, SmallRadius);
        AddDesign(TouchElementId.ZoomIn, TouchButton.ZoomIn, 110, 600, CornerRadius);
        AddDesign(TouchElementId.ZoomOut, TouchButton.ZoomOut, 110, 495, CornerRadius);

        // Left Fire button
        var fireLeftDefaultCenter = new UiVec2(safe.X + Px(250), safe.Bottom - Px(540));
        var fireLeftCenter = GetPos(TouchElementId.FireLeft, fireLeftDefaultCenter);
        // FireLeft also maps to Fire. Because Held is a set, two fingers on both fire spots count
        // as one press.
        _layout.Add(new TouchButtonSpot(TouchButton.Fire, fireLeftCenter, Px(LeftFireRadius) * GetScale(TouchElementId.FireLeft), TouchElementId.FireLeft, false, false));

        // Util actions
        float weaponRadius = Px(52);
        // Already converted to pixels, so it is not passed through Px again below.
        var weaponDefaultCenter = new UiVec2(safe.X + safe.Width * 0.5f, safe.Bottom - Px(90));
        var weaponCenter = GetPos(TouchElementId.WeaponCard, weaponDefaultCenter);
        _layout.Add(new TouchButtonSpot(TouchButton.Weapon, weaponCenter, weaponRadius * GetScale(TouchElementId.WeaponCard), TouchElementId.WeaponCard, true, false));

        var useDefaultCenter = new UiVec2(safe.X + safe.Width * 0.5f, safe.Bottom - Px(250));
        var useCenter = GetPos(TouchElementId.Use, useDefaultCenter);
        _layout.Add(new TouchButtonSpot(TouchButton.Use, useCenter, Px(SmallRadius) * GetScale(TouchElementId.Use), TouchElementId.Use, false, false));

        // Computer mode overlay — top right
        _computerLayout.Clear();
        // The Close spot is fixed in place, unscaled, and tagged with the FireRight id.
        _computerLayout.Add(new TouchButtonSpot(TouchButton.Close, new UiVec2(safe.Right - Px(90), safe.Y + Px(90)), Px(ButtonRadius), TouchElementId.FireRight, false, false));

        float topY = safe.Y + Px(80);
        // These three go into the play layout, spaced 93.6 design units apart leftward from
        // Right-80: Right-80, Right-173.6 and Right-267.2.
        var allowed = new TouchElementId[] { TouchElementId.Pause, TouchElementId.Map, TouchElementId.Binoculars };
        var btns = new TouchButton[] { TouchButton.Pause, TouchButton.Map, TouchButton.Binoculars };
        for (int i = 0; i < btns.Length; i++)
        {
            var defaultCenter = new UiVec2(safe.Right - Px(80) - i * Px(78 + 15.6f), topY);
            var center = GetPos(allowed[i], defaultCenter);
            _layout.Add(new TouchButtonSpot(btns[i], center, Px(CornerRadius) * GetScale(allowed[i]), allowed[i], false, false));
        }

        float Px(float design) => context.Px(design);

        // The right and bottom arguments are design-unit distances from the safe rect's right and
        // bottom edges.
        void AddDesign(TouchElementId id, TouchButton button,
            float right, float bottom, float radius, bool aims = false)
        {
            var defaultCenter = new UiVec2(safe.Right - Px(right), safe.Bottom - Px(bottom));
            var center = GetPos(id, defaultCenter);
            _layout.Add(new TouchButtonSpot(button, center, Px(radius) * GetScale(id), id, false, aims));
        }
    }

    /// <summary>
    /// Returns the saved position when both fractions are positive. Otherwise it replaces the whole
    /// entry, scale included, with the default at scale 1. On a 2000x1000 viewport, a default of
    /// (1700,770) is stored as (0.85,0.77).
    /// </summary>
    private UiVec2 GetPos(TouchElementId id, UiVec2 defaultPos)
    {
        if (s_configs.TryGetValue(id, out var config) && config.NormalizedX > 0 && config.NormalizedY > 0)
        {
            return new UiVec2(config.NormalizedX * _laidOutFor.Width, config.NormalizedY * _laidOutFor.Height);
        }
        else
        {
            s_configs[id] = new TouchElementConfig
            {
                NormalizedX = defaultPos.X / _laidOutFor.Width,
                NormalizedY = defaultPos.Y / _laidOutFor.Height,
                Scale = 1.0f
            };
            return defaultPos;
        }
    }

    /// <summary>
    /// Missing elements use scale 1. Stored scales are clamped to 0.5..2.0 on read.
    /// </summary>
    internal static float GetScale(TouchElementId id)
    {
        if (!s_configs.TryGetValue(id, out var config)) return 1.0f;
        return Math.Clamp(config.Scale, 0.5f, 2.0f);
    }

    /// <summary>
    /// Button is set only for the Button kind, and Aims is copied from the spot.
    /// </summary>
    private readonly record struct Role(RoleKind Kind, TouchButton? Button = null, bool Aims = false);

    private enum RoleKind { Stick, Look, Button, Pointer, Ignored }
}
