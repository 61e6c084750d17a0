using FentaTec.Core.Configuration;
using FentaTec.Core.Numerics;
using FentaTec.Game.Player;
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

    private static Vector3d ToDouble(Vector3f v) => new(v.X, v.Y, v.Z);

    private static readonly Vector3f FlashlightMount = new(0.16f, -0.14f, 0.1f);
}
