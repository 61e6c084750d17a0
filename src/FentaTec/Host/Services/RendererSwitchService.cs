using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Rendering;

namespace FentaTec.Host.Services;

/// <summary>
/// The renderer switch: the pending request, the frames captured before it is acted
/// on, and the captured frame held on screen while the new renderer brings the level
/// back up.
/// </summary>
internal sealed class RendererSwitchService : IHostService
{
    private readonly IGraphicsDevice _device;
    private readonly IFentaTecLogger _logger;
    private const int CaptureFrames = 3;

    private RendererSwitch? _pending;
    private int _captureFramesLeft;
    private TextureHandle _resumeFrame;
    private Hold _hold;

    public RendererSwitchService(IGraphicsDevice device, IFentaTecLogger logger)
    {
        _device = device;
        _logger = logger;
        _resumeFrame = TextureHandle.None;
    }

    /// <summary>Where <see cref="HoldResumeFrame"/> is in the life of a raised hold.</summary>
    private enum Hold
    {
        /// <summary>No hold: the frame's draw takes its course.</summary>
        None,

        /// <summary>
        /// Raised and owning the frame until the level has come up.
        /// </summary>
        Holding,

        /// <summary>
        /// The level came up; the hold ends once its load is no longer active.
        /// </summary>
        Revealed,
    }

    /// <summary>Whether a switch has been requested and not yet handed out.</summary>
    public bool IsPending => _pending is not null;

    /// <summary>Whether the captured frame is being held on screen.</summary>
    public bool IsHolding => _hold == Hold.Holding;

    /// <inheritdoc />
    public string Name => "Renderer switch";

    /// <summary>
    /// Records a switch request, acted on by <see cref="Advance"/> once the frame
    /// capture has run.
    /// </summary>
    public void Request(RendererSwitch request)
    {
        ArgumentNullException.ThrowIfNull(request);

        _pending = request;
        // A new request restarts the capture count, replacing any switch still pending.
        _captureFramesLeft = CaptureFrames;

        _logger.Information("Renderer", $"Switching renderer from {Describe(request)}.");
    }

    /// <summary>
    /// Hands out the pending switch with a copy of the last displayed frame, so the
    /// fresh renderer can keep it on screen while the level loads.
    /// </summary>
    /// <remarks>
    /// The frame is captured on each of <see cref="CaptureFrames"/> frames, and the
    /// switch is handed out with the last capture.
    /// </remarks>
    public RendererSwitch? Advance(int width, int height)
    {
        RendererSwitch? pending = _pending;
        if (pending is null)
        {
            return null;
        }

        // A zero or negative size gives an empty buffer, which is not captured and hands out no
        // frame.
        Bgra32[] pixels = new Bgra32[Math.Max(width * height, 0)];
        if (pixels.Length != 0)
        {
            _device.CaptureFrame(width, height, pixels);
        }

        // With CaptureFrames at 3, the switch is handed out on the third call, carrying that
        // call's capture.
        _captureFramesLeft--;
        if (_captureFramesLeft > 0)
        {
            return null;
        }

        _pending = null;
        // A copy of the request with the frame attached; the request as it was recorded is left
        // unchanged.
        return pending with { Frame = pixels.Length == 0 ? null : new RendererSwitchFrame(width, height, pixels) };
    }

    /// <summary>
    /// Uploads the captured frame and keeps it on screen until the level has come up.
    /// A frame whose size does not match the current one is ignored. The caller ends
    /// the hold with <see cref="AdvanceHold"/>.
    /// </summary>
    public void HoldResumeFrame(RendererSwitchFrame frame, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // A size mismatch raises no hold, so PaintResumeFrame returns false and the normal draw
        // runs.
        if (frame.Width != width || frame.Height != height)
        {
            return;
        }

        _resumeFrame = _device.CreateTexture(new TextureDescription(frame.Width, frame.Height, 1, TextureFilter.Point, TextureAddressMode.Clamp), frame.Pixels);
        _hold = Hold.Holding;

        // The frame is presented at once, so the captured picture is on screen before the level
        // starts to load.
        _device.Clear(Bgra32.Black);
        PaintResumeFrame(width, height);
        _device.SwapBuffers();
    }

    /// <summary>
    /// Paints the resume frame as a full-screen backdrop while a captured frame still
    /// owns the frame. True while a hold is raised.
    /// </summary>
    public bool PaintResumeFrame(int width, int height)
    {
        switch (_hold)
        {
            case Hold.Holding:
                _device.DrawLoadingBackdrop(
                    _resumeFrame,
                    new LoadingBackdropSettings(
                        0f,
                        0f,
                        0f,
                        0f,
                        1f,
                        0f,
                        0f,
                        1f,
                        -0.01f,
                        true,
                        height > 0 ? (float)width / height : 1.777f,
                        0f));
                return true;

            case Hold.Revealed:
                // The level is already on screen, so the frame stays off.
                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// Steps a raised hold: it moves on once the resumed level has come up, and ends
    /// once the level's load is no longer active, releasing the captured frame.
    /// </summary>
    public void AdvanceHold(bool revealed, bool loadActive)
    {
        // Both steps can happen in one call: revealed with no load active ends the hold at once.
        if (_hold == Hold.Holding && revealed)
        {
            _hold = Hold.Revealed;
        }

        if (_hold == Hold.Revealed && !loadActive)
        {
            _hold = Hold.None;
            // The texture is destroyed only when the hold ends, never while it is still being
            // painted.
            _device.DestroyTexture(_resumeFrame);
            _resumeFrame = TextureHandle.None;
        }
    }

    /// <summary>
    /// The switch as it reads in the log: the menu, or the mission and hour, with the
    /// pose when one was recorded.
    /// </summary>
    public static string Describe(RendererSwitch request)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (request.Pose is not { } pose)
        {
            // A mission id of zero or less is read as the menu.
            return request.MissionId <= 0
                ? "the menu"
                : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"mission {request.MissionId} at hour {request.TimeHours:F2}");
        }

        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"mission {request.MissionId} at hour {request.TimeHours:F2} {(pose.Flying ? "flying" : "standing")} at ({pose.Position.X:F2}, {pose.Position.Y:F2}, {pose.Position.Z:F2}) yaw {pose.Yaw:F3} pitch {pose.Pitch:F3}");
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // A value holder holds no OS handle.
    }
}
