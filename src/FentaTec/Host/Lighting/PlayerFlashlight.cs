using FentaTec.Core.Configuration;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Host.Lighting;

/// <summary>
/// The player's flashlight: a light that joins the deferred point-light pass.
/// </summary>
internal sealed class PlayerFlashlight
{
    /// <summary>How far the positioning trace reaches out along the aim, in metres.</summary>
    private const double FlashlightProbeMetres = 20.0;

    /// <summary>The convergence distance, metres along the probe, a fresh state starts from.</summary>
    private const float FlashlightConvergeMetres = 12f;

    private const float FlashlightBounceAlbedo = 0.35f;

    private const float FlashlightLeak = 0.004f;

    private readonly IGraphicsDevice _device;

    /// <summary>Whether the flashlight is currently shown.</summary>
    private bool _flashlightShown;

    private int _flashlightMilliseconds;

    /// <summary>Where the body was last seen; null after a reset.</summary>
    private Vector3d? _flashlightLastBody;

    /// <summary>
    /// Holds the on/off state that the console command and Toggle both act on.
    /// </summary>
    private readonly FlashlightRig _flashlightRig = new();

    /// <summary>The current convergence distance, metres along the probe.</summary>
    private float _flashlightConverge = FlashlightConvergeMetres;

    /// <summary>
    /// The wall the beam is tucked against, metres along the probe (infinity on a clear line).
    /// </summary>
    private float _flashlightWallMetres = float.PositiveInfinity;

    public PlayerFlashlight(IGraphicsDevice device)
    {
        // The device is required; a null one throws at construction.
        _device = device ?? throw new ArgumentNullException(nameof(device));
    }

    /// <summary>True when the flashlight can exist: deferred lighting and the offscreen scene it injects into.</summary>
    public static bool FlashlightAvailable =>
        FlashlightCVars.Flashlight.Value && FrameCVars.OffscreenScene.Value && LightingCVars.Deferred.Value;

    /// <summary>Registers the console command that switches the flashlight from the keyboard.</summary>
    public void RegisterCommands(ConsoleSystem console)
    {
        console.Commands.Add(
            "flashlight",
            "Switches the player's flashlight: 1 on, 0 off, nothing to toggle. Not in the original.",
            context =>
            {
                if (!FlashlightAvailable)
                {
                    context.Warn("The flashlight needs a graphics preset above vanilla (r_flashlight and the deferred path).");
                    return;
                }

                // With an argument only "1", "on" or "true" switch on, and anything else switches
                // off; with none the current state is flipped.
                bool on = context.Count > 0
                    ? context[0] is "1" or "on" or "true"
                    : !_flashlightRig.IsOn;

                // The rig is toggled only when the state actually changes, so repeating
                // "flashlight 1" leaves it on, and wear is refreshed from its setting first.
                if (on != _flashlightRig.IsOn)
                {
                    _flashlightRig.ContactWear = FlashlightCVars.FlashlightWear.Value;
                    _flashlightRig.Toggle();
                }

                context.Print(on ? "Flashlight on." : "Flashlight off.");
            });
    }

    /// <summary>
    /// True when a flashlight toggle may happen now: the flashlight must be available, the
    /// player alive, no menu or console open, and the flashlight shown. An unavailable
    /// flashlight or a dead player forces it off.
    /// </summary>
    public bool CanSwitch(bool menuMode, bool consoleOpen, bool playerDead)
    {
        // Losing availability or dying turns the flashlight off as a side effect of this query.
        if (!FlashlightAvailable || playerDead)
        {
            _flashlightRig.ForceOff();
            return false;
        }

        return !menuMode && !consoleOpen && _flashlightShown;
    }

    /// <summary>Flips the flashlight on or off.</summary>
    public bool Toggle()
    {
        _flashlightRig.ContactWear = FlashlightCVars.FlashlightWear.Value;
        return _flashlightRig.Toggle();
    }

    /// <summary>
    /// Puts the aim, the last body position and the convergence and wall distances back to their
    /// fresh-state values, besides switching the flashlight off.
    /// </summary>
    public void Reset()
    {
        _flashlightRig.ForceOff();
        _flashlightRig.ResetAim();

        _flashlightLastBody = null;
        _flashlightConverge = FlashlightConvergeMetres;
        _flashlightWallMetres = float.PositiveInfinity;
    }

    /// <summary>
    /// Hands the device this frame's flashlight. The beam rides <see cref="FlashlightMount"/> on
    /// the body, aimed to meet the eye's line of sight where a probe along it finds the first wall
    /// (or <see cref="FlashlightConvergeMetres"/> out on a clear line), with the rig's lag, sway
    /// and switch. Light a near wall throws back fills the hands and gun; without one only a
    /// faint leak does. Not shown, unavailable or dark, the device gets
    /// <see cref="FlashlightLight.Off"/>. A paused frame holds the rig still.
    /// </summary>
    public void Submit(bool shown, bool paused, in Camera3D body, in Camera3D eye, bool thirdPerson, int milliseconds,
        Func<WorldWalls.Blocked?> walls)
    {
        // The first submit and a clock that stepped back count as no time; a long stall counts as
        // a quarter of a second.
        int elapsed = _flashlightMilliseconds == 0 ? 0 : Math.Clamp(milliseconds - _flashlightMilliseconds, 0, 250);
        _flashlightMilliseconds = milliseconds;
        float seconds = paused ? 0f : elapsed / 1000f;
        _flashlightShown = shown;
        if (!shown || !FlashlightAvailable)
        {
            _flashlightLastBody = null;
            _device.SetFlashlight(FlashlightLight.Off);
            return;
        }

        Matrix3f axes = body.Orientation;
        Vector3d mount = body.Position + ToDouble(axes.Transform(FlashlightMount));
        Vector3f eyeForward = eye.Orientation.Row3;

        // The probe runs along the eye's line of sight; in third person it starts at the body, so
        // a wall between the camera and the body does not count.
        Vector3d probeFrom = thirdPerson ? body.Position : eye.Position;
        Vector3d probeTo = probeFrom + ToDouble(eyeForward) * FlashlightProbeMetres;
        float wall = float.PositiveInfinity;
        if (walls() is { } blocked && blocked(probeFrom * UnitsPerMetre, probeTo * UnitsPerMetre, out Vector3d hitUnits))
        {
            wall = (float)(hitUnits / UnitsPerMetre - probeFrom).Length;
        }

        // The meeting distance eases toward the wall (or the clear-line default) with the aim's
        // own lag.
        float converge = float.IsPositiveInfinity(wall) ? FlashlightConvergeMetres : MathF.Max(wall, 0.5f);
        float lag = FlashlightCVars.FlashlightLag.Value;
        float keep = lag > 0f && seconds > 0f ? MathF.Pow(0.5f, seconds / lag) : 0f;
        _flashlightConverge = (_flashlightConverge * keep) + (converge * (1f - keep));
        _flashlightWallMetres = wall;

        Vector3d meet = probeFrom + ToDouble(eyeForward) * _flashlightConverge;
        Vector3d toMeet = meet - mount;
        Vector3f target = new((float)toMeet.X, (float)toMeet.Y, (float)toMeet.Z);
        float moved = _flashlightLastBody is { } last ? (float)(body.Position - last).Length : 0f;
        _flashlightLastBody = body.Position;
        float pace = seconds > 0f ? Math.Clamp(moved / seconds / RunMetresPerSecond, 0f, 1f) : 0f;
        _flashlightRig.ContactWear = FlashlightCVars.FlashlightWear.Value;
        _flashlightRig.Update(seconds, target, axes.Row1, axes.Row2, moved, pace, lag, FlashlightCVars.FlashlightSway.Value);
        if (_flashlightRig.Level <= 0f)
        {
            _device.SetFlashlight(FlashlightLight.Off);
            return;
        }

        // Into the deferred lights' frame: camera relative, along the eye's axes.
        Matrix3f toView = eye.Orientation.Transposed();
        Vector3d offset = mount - eye.Position;
        Vector3f colour = ColourTemperature.ToLinearRgb(FlashlightCVars.FlashlightKelvin.Value);
        float intensity = FlashlightCVars.FlashlightIntensity.Value * _flashlightRig.Level;
        float rig = FlashlightCVars.FlashlightRig.Value * _flashlightRig.Level;
        // A wall at arm's length throws the beam back onto the hands by the inverse square.
        float fill = float.IsPositiveInfinity(wall)
            ? FlashlightLeak
            : FlashlightBounceAlbedo / MathF.Max(wall * wall, 0.25f);
        _device.SetFlashlight(new FlashlightLight(
            toView.Transform(new Vector3f((float)offset.X, (float)offset.Y, (float)offset.Z)),
            toView.Transform(_flashlightRig.Aim),
            toView.Transform(axes.Row2),
            colour,
            intensity,
            FlashlightCVars.FlashlightRange.Value,
            FlashlightCVars.FlashlightInner.Value,
            FlashlightCVars.FlashlightOuter.Value,
            FlashlightCVars.FlashlightSpill.Value,
            FlashlightCVars.FlashlightSpillLevel.Value,
            FlashlightCVars.FlashlightLens.Value,
            MathF.Min(_flashlightConverge, (float)FlashlightProbeMetres),
            float.IsPositiveInfinity(wall) ? (float)FlashlightProbeMetres : wall,
            FlashlightCVars.FlashlightShadows.Value != 0,
            FlashlightCVars.FlashlightFog.Value,
            FlashlightCVars.FlashlightDust.Value,
            colour * (rig * fill),
            FlashlightCVars.FlashlightThrow.Value));
    }

    /// <summary>World units per metre, the units the wall trace takes.</summary>
    private const double UnitsPerMetre = 4096.0;

    /// <summary>The pace at which the sway is at its fullest: a run.</summary>
    private const float RunMetresPerSecond = 5f;

    private static Vector3d ToDouble(Vector3f v) => new(v.X, v.Y, v.Z);

    private static readonly Vector3f FlashlightMount = new(0.16f, -0.14f, 0.1f);
}
