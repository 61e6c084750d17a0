using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Game.Player;
using FentaTec.Presentation.Hud.Remastered.Touch;
using FentaTec.Presentation.Hud.Remastered.Widgets;
using FentaTec.Presentation.Text;
using FentaTec.Rendering;
using FentaTec.UI;
using FentaTec.UI.Animation;
using FentaTec.UI.Layout;
using FentaTec.UI.Rhi;

namespace FentaTec.Presentation.Hud.Remastered;

/// <summary>
/// The remastered interface rendered as a HUD.
///
/// <para>One instance per window: it owns the fonts, the backdrop and the calm-over-time
/// readout state. The host calls <see cref="Load"/> once the UI font library is up,
/// <see cref="Draw"/> every frame, and <see cref="Dispose"/> when it is closed.</para>
/// </summary>
public sealed partial class RemasteredHud : IDisposable
{
    private readonly IGraphicsDevice _device;
    private readonly IFentaTecLogger _logger;
    private readonly HudReactiveState _reactive = new();
    private HudFonts? _fonts;
    private RhiBackdrop? _glass;
    private BackdropBlur? _blur;
    private HudSmoothSprites? _smooth;

    /// <summary>When the last full frame was drawn, for the marks' expiry; null until the first.</summary>
    private float? _marksAt;

    public RemasteredHud(IGraphicsDevice device, IFentaTecLogger logger)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>True when the HUD's fonts are ready and there is something to draw.</summary>
    public bool IsReady => _fonts is not null;

    /// <summary>The readout-level motion this HUD keeps between frames.</summary>
    public HudReactiveState Reactive => _reactive;

    /// <summary>
    /// Loads the HUD's fonts from the interface font library. True when ready; false when the
    /// fonts are missing or cannot be read.
    /// </summary>
    public bool Load()
    {
        // A second call is a no-op once the fonts exist, so the host may call Load repeatedly.
        if (_fonts is not null)
        {
            // Already loaded.
            return true;
        }

        if (!UiFontLibrary.TypographyAvailable)
        {
            _logger.Warning(
                "Hud",
                $"No interface font at {UiFontLibrary.FontsDirectory}; the remastered HUD cannot draw.");
            return false;
        }

        try
        {
            var type = UiFontLibrary.Typography(_device);
            _fonts = new HudFonts(type.Mono, type.Display, type.Heading, type.Body);
            return true;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException)
        {
            _logger.Warning("Hud", $"Could not load the remastered HUD's fonts: {exception.Message}");
            return false;
        }
    }

    /// <summary>
    /// Updates and draws the hit-confirm marks alone, for a host that does not draw the full HUD.
    /// </summary>
    public void DrawHitMarks(SpriteBatch batch, in PlayerAimFeedback aim, HudTheme theme, in HudFrame frame)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(theme);

        // The marks expire on the seconds between calls: zero on the first, the gap on every later one.
        var delta = _marksAt is { } at ? Math.Max(0f, frame.Seconds - at) : 0f;
        // The timestamp is taken before the size check, so a zero-sized frame still counts as time
        // passed. The next call's delta then does not span the skipped frame.
        _marksAt = frame.Seconds;
        _reactive.Crosshair.Update(aim, frame.Seconds, delta);

        if (frame.Width <= 0 || frame.Height <= 0)
        {
            return;
        }

        var scale = theme.ScaleFor(frame.RequestedScale, frame.Width, frame.Height);
        HudCrosshair.DrawMarks(
            RhiPainterExtensions.Create(batch, new LayoutContext(frame.Width, frame.Height)),
            frame.Width,
            frame.Height,
            scale * theme.AuthoredHeight / 720f,
            _reactive.Crosshair);
    }

    /// <summary>Draws the HUD for a frame; nothing while unloaded, zero-sized, or hidden outright.</summary>
    public void Draw(SpriteBatch batch, HudModel model, HudTheme theme, IHudIconSource icons, in HudFrame frame)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(theme);
        ArgumentNullException.ThrowIfNull(icons);

        // Advance the calm-over-time state whether or not a frame is drawn, so the
        // readouts' fades keep true time across a hidden frame.
        _reactive.Update(model, frame.Seconds);

        var fonts = _fonts;
        if (fonts is null || frame.Width <= 0 || frame.Height <= 0 || model.Show == HudParts.None)
        {
            return;
        }

        // The batch is closed before the blur, glint and layer calls so that device work does not
        // run inside an open batch. It is reopened once the HUD layer has been chosen.
        batch.End();
        var glass = Glass(frame.Width, frame.Height);
        DrawGlints(model, frame);

        // With effects on, the interface is drawn into its own layer, which is composed
        // with the shader effects at the end of the frame.
        var compose = frame.Effects && frame.Intensity > 0f && _device.BeginHudLayer();

        batch.Begin();
        var scale = theme.ScaleFor(frame.RequestedScale, frame.Width, frame.Height);
        var layout = new LayoutContext(frame.Width, frame.Height);
        var painter = RhiPainterExtensions.Create(batch, layout, glass);
        _smooth ??= new HudSmoothSprites(_device);

        // Everything but the wheel fades out as the wheel opens.
        var behind = 1f - model.Wheel.Openness;
        var context = new HudDrawContext(batch, painter, theme, fonts, icons, _reactive, frame.Width, frame.Height, scale)
        {
            Smooth = _smooth,
            Behind = behind,
            ShaderBackdrop = compose && glass is not null,
            Layout = frame.Layout,
        };

        // A full draw re-fills the box record, so the editor never shows a plate for a
        // widget drawn under a state that is no longer true.
        frame.Layout?.Boxes.Clear();
        // Both records are emptied before any widget draws. Boxes then holds only this frame's
        // widgets, and ReportUnshown can treat a missing key as "not drawn".
        frame.Layout?.Unshown.Clear();
        painter.PushOpacity(behind);
        context.BeginElement(HudElement.Vitals);
        // The lambdas are static, so drawing a part allocates no closure each frame.
        Part(context, HudParts.Status, frame.Density, model, static (c, m) => HudStatus.Draw(c, m));
        context.EndElement();
        context.BeginElement(HudElement.Inventory);
        Part(context, HudParts.Inventory, frame.Density, model, static (c, m) => HudInventory.Draw(c, m));
        context.EndElement();
        context.BeginElement(HudElement.Weapon);
        Part(context, HudParts.Weapon, frame.Density, model, static (c, m) => HudWeapon.Draw(c, m));
        context.EndElement();
        context.BeginElement(HudElement.Actions);
        HudActions.Draw(context, model);
        context.EndElement();
        // The waypoint needs both the setting and a projector. With no projector it is skipped
        // even when the setting is on.
        if (frame.WorldObjective && frame.Projector is { } projector)
        {
            HudObjective.Draw(context, model, projector);
        }

        if (frame.Threats)
        {
            HudAlertBanner.Draw(context);
        }

        context.BeginElement(HudElement.Progress);
        HudReadouts.DrawProgress(context, model);
        context.EndElement();
        context.BeginElement(HudElement.Timer);
        HudReadouts.DrawTimer(context, model);
        context.EndElement();
        context.BeginElement(HudElement.Messages);
        HudReadouts.DrawMessages(context, model);
        context.EndElement();
        ReportUnshown(context);

        // The remastered crosshair when its CVar is on; otherwise the plain cross, drawn
        // only while it has a spread.
        if (HudCVars.Crosshair.Value)
        {
            HudCrosshair.Draw(context, model, frame);
        }
        else if (frame.CrosshairSpread > 0f)
        {
            HudReadouts.DrawCrosshair(context, model, frame.CrosshairSpread);

            // The hit-confirm marks ride the plain cross too.
            if ((model.Show & HudParts.Crosshair) != 0)
            {
                // Px(1f) gives the same per-unit scale that DrawHitMarks computes by hand.
                HudCrosshair.DrawMarks(context.Painter, context.Width, context.Height, context.Px(1f), _reactive.Crosshair);
            }
        }

        painter.PopOpacity();
        // This comes after the opacity pop, so the wheel draws at full strength while everything
        // behind it fades.
        context.Behind = 1f;
        HudWheel.Draw(context, model);

        if (compose)
        {
            // The batch must be flushed into the HUD layer before the layer is composed. It is
            // reopened afterwards so the caller gets back an open batch, just as it handed one in.
            batch.End();
            var fx = Fx(theme.Fx, model, frame, context.DesignScale);
            _device.ComposeHudLayer(ref fx);
            batch.Begin();
        }
    }

    public void Dispose()
    {
        // Dropping the fonts makes IsReady false, and Draw then returns without drawing.
        _fonts = null;
        _smooth?.Dispose();
        _smooth = null;
    }

    /// <summary>
    /// While the HUD is being edited, records a nominal box for every addressable readout this
    /// frame did not draw, so the editor can still show and place it.
    /// </summary>
    private static void ReportUnshown(HudDrawContext context)
    {
        var layout = context.Layout;
        if (layout is null || !layout.Editing)
        {
            return;
        }

        foreach (var readout in TouchLayout.Readouts)
        {
            // A readout that already recorded a box this frame was drawn for real, so no nominal
            // box replaces it.
            if (layout.Boxes.ContainsKey(readout))
            {
                continue;
            }

            context.BeginElement(readout);
            // A readout with no placement is left out of both Boxes and Unshown.
            if (context.Place(readout) is { } point)
            {
                // A readout anchored on a centred edge gets its box centred on its point.
                var centred = context.Theme.Anchors.TryGetValue(readout, out var anchor)
                    && anchor.EdgeX == HudEdgeX.Centre;
                layout.Boxes[readout] = HudLayoutOverrides.NominalBox(readout, point, context.Px(1f), centred);
                layout.Unshown.Add(readout);
            }

            context.EndElement();
        }
    }

    /// <summary>Draws one part, faded by its presence; nothing while it is all but gone.</summary>
    private static void Part(
        HudDrawContext context, HudParts part, HudDensity density, HudModel model, Action<HudDrawContext, HudModel> draw)
    {
        var presence = context.Reactive.Presence(part, density, model);
        // Below one percent presence the part is skipped entirely, rather than drawn at an
        // invisible opacity.
        if (presence <= 0.01f)
        {
            return;
        }

        // Every push is matched by a pop, and PartOpacity is reset to 1. A widget drawn outside
        // Part therefore never inherits a fading part's opacity.
        context.PartOpacity = presence;
        context.Painter.PushOpacity(presence);
        draw(context, model);
        context.Painter.PopOpacity();
        context.PartOpacity = 1f;
    }

    private HudFxSettings Fx(
        in HudFxSettings look,
        HudModel model,
        in HudFrame frame,
        float scale)
    {
        // A jitter scaled by the reactive shake, plus the readouts' sway when it is on.
        var strength = _reactive.Shake;
        // At 2 seconds the jitter phase is 142 radians. The cosine runs 1.3 times faster, so the
        // two axes drift apart instead of tracing a line.
        var jitter = frame.Seconds * 71f;
        var (impulseX, impulseY) = frame.Sway ? _reactive.Sway : (0f, 0f);
        var damage = model.Damage;
        // The wheel factor is the fraction closed. At an openness of 0.25, curvature and fringe
        // keep 75% of their look.
        var wheel = 1f - model.Wheel.Openness;

        return look with
        {
            Intensity = Math.Clamp(frame.Intensity, 0f, 1f),

            // The curve fades out as the wheel opens.
            Curvature = look.Curvature * wheel,
            Wheel = Easing.Evaluate(Ease.InOutCubic, model.Wheel.Openness),

            // So does the fringe.
            FringePixels = look.FringePixels * wheel,
            Appear = _reactive.Appear,
            Seconds = frame.Seconds,

            // The shake and sway, in panel pixels rather than screen pixels.
            Shake = (
                MathF.Sin(jitter) * 6f * scale * strength + impulseX * scale,
                MathF.Cos(jitter * 1.3f) * 4f * scale * strength + impulseY * scale),
            Damage = (damage.TopLeft, damage.TopRight, damage.BottomLeft, damage.BottomRight),
        };
    }

    /// <summary>
    /// Hands the device the glints of the scopes trained on the player that stand in front of the
    /// eye, at their screen positions, while the glint is switched on and the frame has a
    /// projector; the device draws them over the frame.
    /// </summary>
    private void DrawGlints(HudModel model, in HudFrame frame)
    {
        if (model.Glints.Count == 0 || !HudCVars.ScopeGlint.Value || frame.Projector is not { } projector)
        {
            return;
        }

        // The glint's size follows the screen, not the distance: a far scope still has to read.
        float radius = frame.Height * GlintRadiusShare;
        var glints = new List<ScopeGlint>(model.Glints.Count);
        foreach ((var at, float strength) in model.Glints)
        {
            if (strength > 0f && projector.TryProject(at, out var screen))
            {
                glints.Add(new ScopeGlint(screen.X, screen.Y, radius, Math.Clamp(strength, 0f, 1f)));
            }
        }

        if (glints.Count > 0)
        {
            _device.DrawScopeGlints(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(glints), frame.Seconds);
        }
    }

    /// <summary>A scope glint's radius as a share of the screen's height.</summary>
    private const float GlintRadiusShare = 0.035f;

    /// <summary>The backdrop over the device's blurred frame, rebuilt when the blur changes.</summary>
    private RhiBackdrop? Glass(int width, int height)
    {
        var blur = _device.BlurFrameForBackdrop();
        // The backdrop is rebuilt only when the device returns a different blur object, or when
        // none has been built yet. Otherwise the cached one is reused.
        if (!ReferenceEquals(blur, _blur) || _glass is null)
        {
            _blur = blur;
            _glass = RhiBackdrop.From(blur, width, height);
        }

        return _glass;
    }
}
