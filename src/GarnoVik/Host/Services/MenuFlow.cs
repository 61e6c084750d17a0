using GarnoVik.Core.Graphics;
using GarnoVik.Rendering;
using GarnoVik.UI;
using GarnoVik.UI.Animation;
using GarnoVik.UI.Layout;

namespace GarnoVik.Host.Services;

/// <summary>
/// The menu shell's navigation state: whether the menu is shown over the game, the showcase
/// flags, the idle clock, and the one overlay transition the shell owns — the last frame
/// frozen into a texture and dissolved away as the menu comes up. The backdrop selection
/// and preset stay in <see cref="MenuBackdrop"/>.
/// </summary>
internal sealed class MenuFlow : IHostService
{
    private readonly IGraphicsDevice device;
    private TextureHandle _heldFrame;
    private (int Width, int Height) _heldFrameSize;

    /// <summary>Creates the flow over the display device the frozen frame is copied on.</summary>
    public MenuFlow(IGraphicsDevice device)
    {
        this.device = device;
        // Minus one marks "not set yet" for both cycle counters; Reset does not restore them.
        BackdropCycleRow = -1;
        PresetCycleStep = -1;
    }

    public string Name => "Menu flow";

    /// <summary>
    /// Whether the menu is shown.
    /// </summary>
    public bool MenuMode { get; set; }

    /// <summary>
    /// Whether the menu was opened from inside a level rather than the start flow.
    /// </summary>
    public bool PauseMenu { get; set; }

    /// <summary>Whether the menu is up outside of a pause menu.</summary>
    public bool OverShowcase => MenuMode && !PauseMenu;

    /// <summary>
    /// Whether the showcase is waiting to start.
    /// </summary>
    public bool ShowcasePending { get; set; }

    /// <summary>
    /// The mission whose page the shell is currently opened on.
    /// </summary>
    public int CurrentShowcaseMissionId { get; set; }

    /// <summary>
    /// The mission chosen from the in-level pause menu, parked until it is consumed.
    /// </summary>
    public int? PendingPreviewMissionId { get; set; }

    /// <summary>
    /// When the preview was last requested, in milliseconds; zero when none is.
    /// </summary>
    public int PreviewRequestedAtMs { get; set; }

    /// <summary>
    /// One freeze requested, not yet taken at the frame boundary.
    /// </summary>
    public bool HoldFrameWanted { get; set; }

    /// <summary>
    /// Whether a frozen frame is available to draw.
    /// </summary>
    public bool HeldFrameReady { get; set; }

    /// <summary>
    /// Whether the held frame is kept as the showcase picture.
    /// </summary>
    public bool HeldFrameIsPicture { get; set; }

    /// <summary>Whether the held frame owes a dissolve.</summary>
    public bool DissolveRevealPending { get; set; }

    /// <summary>Whether the opened level's missions have been swept.</summary>
    public bool MissionsSwept { get; set; }

    /// <summary>How many times the backdrop has been swapped.</summary>
    public int BackdropSwaps { get; set; }

    /// <summary>
    /// The distance-field bake result held for the backdrop, or null when none is.
    /// </summary>
    public GarnoVik.Game.World.DistanceFieldBake.Result? BakedFieldForBackdrop { get; set; }

    /// <summary>
    /// The backdrop cycle's next row; -1 until one is set.
    /// </summary>
    public long BackdropCycleRow { get; set; }

    /// <summary>
    /// The atmosphere-preset cycle's next step; -1 until one is set.
    /// </summary>
    public long PresetCycleStep { get; set; }

    /// <summary>
    /// The overlay fade: a frozen copy of the last level frame drawn over the menu while the
    /// tween runs. Idle at zero.
    /// </summary>
    public Tween Dissolve { get; } = new(0f, 0.42f, Ease.In);

    /// <summary>The frozen frame the overlay draws, invalid until the first hold completes.</summary>
    public TextureHandle HeldFrame => _heldFrame;

    /// <summary>Returns the flow to its starting state on the given showcase mission.</summary>
    public void Reset(int showcaseMissionId)
    {
        MenuMode = false;
        PauseMenu = false;
        ShowcasePending = false;
        CurrentShowcaseMissionId = showcaseMissionId;
        PendingPreviewMissionId = null;
        PreviewRequestedAtMs = 0;
        HoldFrameWanted = false;
        HeldFrameReady = false;
        MissionsSwept = false;
        BackdropSwaps = 0;
        HeldFrameIsPicture = false;
        DissolveRevealPending = false;
        // The held texture is kept across Reset; only ReleaseHeldFrame or Dispose frees it.
        BakedFieldForBackdrop = null;
    }

    /// <summary>
    /// Marks the requested freeze as taken and the held frame as ready.
    /// </summary>
    public void CompleteHold(bool picture)
    {
        HoldFrameWanted = false;
        HeldFrameReady = true;
        HeldFrameIsPicture = picture;
    }

    /// <summary>
    /// Copies the last presented frame into the overlay texture. The texture is matched to
    /// the window size; a resize between holds rebuilds it.
    /// </summary>
    public void HoldFrame(int width, int height)
    {
        // A minimized or zero-sized window skips the copy and leaves any earlier held frame as it
        // was.
        if (width <= 0 || height <= 0)
        {
            return;
        }
        (int Width, int Height) size = _heldFrameSize;
        // The texture is rebuilt only when the size changes, so repeated holds at one size reuse
        // it; e.g. 1920x1080 allocates 2,073,600 blank pixels once.
        if (size.Width != width || size.Height != height)
        {
            ReleaseHeldFrame();
            TextureDescription description = new(width, height, 1, TextureFilter.Linear, TextureAddressMode.Clamp);
            _heldFrame = device.CreateTexture(ref description, new Bgra32[width * height]);
            _heldFrameSize = (width, height);
        }
        device.CopyFrameToTexture(_heldFrame, width, height);
    }

    /// <summary>
    /// Draws the shell overlay for the current <see cref="Dissolve"/> sample: the frozen
    /// frame at the sampled alpha, nothing once the tween has rested at zero.
    /// </summary>
    public void DrawDissolve(UiPainter painter, int width, int height)
    {
        float amount = Dissolve.Value;
        // Alpha below about half a step of 255 would draw nothing visible, so the draw is skipped;
        // an invalid handle means no hold has completed yet.
        if (amount <= 0.002f || !_heldFrame.IsValid)
        {
            return;
        }
        // The alpha is clamped before scaling; at amount 0.5 it becomes 127 after truncation.
        painter.DrawSprite(
            _heldFrame,
            new UiRect(0, 0, width, height),
            RectF.Unit,
            Bgra32.White.WithAlpha((byte)(255f * Math.Clamp(amount, 0f, 1f))),
            BlendMode.Alpha);
    }

    /// <summary>
    /// Frees the held overlay texture and clears its handle and size.
    /// </summary>
    public void ReleaseHeldFrame()
    {
        if (_heldFrame.IsValid)
        {
            device.DestroyTexture(_heldFrame);
        }
        // Size is cleared together with the handle so the next HoldFrame always allocates a new
        // texture.
        _heldFrame = default;
        _heldFrameSize = default;
    }

    public void Dispose() => ReleaseHeldFrame();
}
