using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Graphics;
using GarnoVik.Rendering;

namespace GarnoVik.Host.Services;

/// <summary>
/// Renderer switch service: takes a switch request, captures the current frame while the
/// request is pending, and holds that capture on screen while the switch loads.
/// </summary>
/// <remarks>
/// The loop posts a target; after a few frames, with the shell and HUD drawn, the request is
/// consumed together with the captured frame.
/// </remarks>
internal sealed class RendererSwitchService : IHostService
{
    /// <summary>
    /// How many frames a posted request is captured before it is consumed.
    /// </summary>
    private const int CaptureFrames = 3;

    /// <summary>
    /// The pending target, cleared when it is consumed.
    /// </summary>
    private RendererSwitch? _pending;

    /// <summary>The graphics device the pixel handoff captures and replays.</summary>
    private readonly IGraphicsDevice device;

    /// <summary>The process logger.</summary>
    private readonly IGarnoVikLogger logger;

    /// <summary>Frames left to capture before the pending request is consumed, re-armed per post.</summary>
    private int _captureFramesLeft;

    /// <summary>The held capture's texture, or none while nothing is held.</summary>
    private TextureHandle _resumeFrame;

    /// <summary>Where the pre-switch frame hold stands.</summary>
    private Hold _hold;

    /// <summary>Creates the service over the display device and the process logger.</summary>
    public RendererSwitchService(IGraphicsDevice device, IGarnoVikLogger logger)
    {
        this.device = device;
        this.logger = logger;
        _resumeFrame = TextureHandle.None;
    }

    /// <summary>
    /// Whether a switch request is waiting to be consumed.
    /// </summary>
    public bool IsPending => _pending is not null;

    /// <summary>
    /// Whether the pre-switch frame is being held on screen instead of a live present
    /// (<see cref="HoldResumeFrame" />).
    /// </summary>
    public bool IsHolding => _hold == Hold.Holding;

    public string Name => "Renderer switch";

    /// <summary>
    /// Posts the target. A later post replaces the pending one.
    /// </summary>
    public void Request(RendererSwitch request)
    {
        ArgumentNullException.ThrowIfNull(request);
        _pending = request;
        // Each post restarts the three-frame capture, so a replacement request pushes the consume
        // back.
        _captureFramesLeft = CaptureFrames;
        IGarnoVikLogger logger = this.logger;
        logger.Information("Renderer", $"Switching renderer from {Describe(request)}.");
    }

    /// <summary>
    /// Runs the switch's continuation at the frame boundary: captures the drawn frame and,
    /// once the capture frames have run out, returns the request with that frame.
    /// </summary>
    public RendererSwitch? Advance(int width, int height)
    {
        RendererSwitch? request = _pending;
        if (request is null)
        {
            return null;
        }
        // Math.Max keeps a negative product from reaching the array size; a zero-area window
        // captures nothing and returns a null Frame.
        Bgra32[] pixels = new Bgra32[Math.Max(width * height, 0)];
        if (pixels.Length > 0)
        {
            device.CaptureFrame(width, height, pixels);
        }
        // The capture runs every frame, but only the last frame's pixels go out with the request,
        // after HUD and shell have been drawn over it; earlier buffers are discarded.
        if (--_captureFramesLeft > 0)
        {
            // Held over into the next frame.
            return null;
        }
        // The pending request is cleared before returning, so the next Advance returns null until
        // another Request.
        _pending = null;
        return request with { Frame = pixels.Length > 0 ? new RendererSwitchFrame(width, height, pixels) : null };
    }

    /// <summary>
    /// Arms the pre-switch frame hold: uploads the captured frame as a texture and presents
    /// it full-window over a black clear. Skipped when the window size changed since the capture.
    /// </summary>
    public void HoldResumeFrame(RendererSwitchFrame frame, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // Pixels are laid out at the capture size, so a size mismatch would misread them; in that
        // case no hold starts and IsHolding stays false.
        if (frame.Width != width || frame.Height != height)
        {
            return;
        }
        TextureDescription description = new(
            frame.Width,
            frame.Height,
            1,
            TextureFilter.Nearest,
            TextureAddressMode.Clamp);
        _resumeFrame = device.CreateTexture(ref description, frame.Pixels);
        _hold = Hold.Holding;
        // The capture is presented at once, so the first frame after the switch shows the old
        // picture rather than a blank buffer.
        device.Clear(Bgra32.Black);
        PaintResumeFrame(width, height);
        device.SwapBuffers();
    }

    /// <summary>Paints the held capture full-window while the hold is live; reports whether a hold is live.</summary>
    public bool PaintResumeFrame(int width, int height)
    {
        switch (_hold)
        {
            case Hold.Holding:
                LoadingBackdropSettings settings = new(
                    0f, 0f, 0f, 0f, 1f, 0f, 0f, 1f, -0.01f, true,
                    height > 0 ? width / (float)height : 1.777f, 0f);
                device.DrawLoadingBackdrop(_resumeFrame, ref settings);
                break;
            // Once revealed, nothing is painted, but true is still returned so the caller still
            // treats the hold as live until the load ends.
            case Hold.Revealed:
                break;
            default:
                return false;
        }
        return true;
    }

    /// <summary>
    /// Advances the hold once per frame: it is revealed when the switch reports so, and
    /// released, with its texture, once no load is active any more.
    /// </summary>
    public void AdvanceHold(bool revealed, bool loadActive)
    {
        // Both checks run in one call, so a reveal and an idle load on the same frame go from
        // Holding to None at once.
        if (_hold == Hold.Holding && revealed)
        {
            _hold = Hold.Revealed;
        }
        if (_hold == Hold.Revealed && !loadActive)
        {
            _hold = Hold.None;
            device.DestroyTexture(_resumeFrame);
            _resumeFrame = TextureHandle.None;
        }
    }

    /// <summary>One-line log subject naming what the request switches to, for the apply log.</summary>
    public static string Describe(RendererSwitch request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.Pose is not { } pose)
        {
            if (request.MissionId <= 0)
            {
                return "the menu";
            }
            return FormattableString.Invariant($"mission {request.MissionId} at hour {request.TimeHours:F2}");
        }
        return FormattableString.Invariant(
            $"mission {request.MissionId} at hour {request.TimeHours:F2} {(pose.Flying ? "flying" : "standing")} at ({pose.Position.X:F2}, {pose.Position.Y:F2}, {pose.Position.Z:F2}) yaw {pose.Yaw:F3} pitch {pose.Pitch:F3}");
    }

    /// <summary>Does nothing; the held capture is released by <see cref="AdvanceHold" />.</summary>
    public void Dispose()
    {
    }

    /// <summary>
    /// The pre-switch frame hold's lifecycle.
    /// </summary>
    private enum Hold
    {
        None,
        /// <summary>The capture is on screen.</summary>
        Holding,
        /// <summary>
        /// The switch has been revealed; the capture stays until no load is active.
        /// </summary>
        Revealed,
    }
}
