using FentaTec.Rendering;
using FentaTec.UI;
using FentaTec.UI.Animation;
using FentaTec.UI.Layout;
using FentaTec.Core.Graphics;
using FentaTec.Game.World;
namespace FentaTec.Host.Services;

/// <summary>
/// The main menu's choreography: over, through and back out of the level that
/// serves as its backdrop.
/// </summary>
/// <remarks>
/// Tracks which menus are up, the showcase level behind them, and a frame held
/// across a transition that dissolves over the new picture.
/// </remarks>
internal sealed class MenuFlow : IHostService, IDisposable
{
    private readonly IGraphicsDevice _device;
    private TextureHandle _heldFrame;
    private (int Width, int Height) _heldFrameSize;

    public MenuFlow(IGraphicsDevice device)
    {
        _device = device;
        // The dissolve runs from 0 over 0.42 with ease-in-out.
        Dissolve = new Tween(0f, 0.42f, Ease.InOut);
    }

    /// <inheritdoc />
    public string Name => "Menu flow";

    /// <summary>Whether the menus are up at all.</summary>
    public bool MenuMode { get; set; }

    /// <summary>Whether the pause menu is what is up.</summary>
    public bool PauseMenu { get; set; }

    /// <summary>
    /// Whether the menus are up with the backdrop's showcase in charge of the world.
    /// The pause menu keeps the mission itself in charge, so it is excluded.
    /// </summary>
    public bool OverShowcase => MenuMode && !PauseMenu;

    /// <summary>
    /// A showcase load is owed.
    /// </summary>
    public bool ShowcasePending { get; set; }

    /// <summary>
    /// The showcase level on screen right now.
    /// </summary>
    public int CurrentShowcaseMissionId { get; set; }

    /// <summary>
    /// The mission whose backdrop preview has been requested but not yet staged.
    /// </summary>
    public int? PendingPreviewMissionId { get; set; }

    /// <summary>When the staging request went out (ms), for the menu's own log.</summary>
    public int PreviewRequestedAtMs { get; set; }

    /// <summary>
    /// A frame is owed for a mode entry that cannot be taken here and now.
    /// </summary>
    public bool HoldFrameWanted { get; set; }

    /// <summary>
    /// The frame has been grabbed.
    /// </summary>
    public bool HeldFrameReady { get; set; }

    /// <summary>Whether the held frame is a picture.</summary>
    public bool HeldFrameIsPicture { get; set; }

    /// <summary>
    /// The reveal after the dissolve is still to be acted on.
    /// </summary>
    public bool DissolveRevealPending { get; set; }

    /// <summary>
    /// The missions have been swept. Cleared on <see cref="Reset"/>.
    /// </summary>
    public bool MissionsSwept { get; set; }

    /// <summary>
    /// How many times the backdrop has been swapped since the last reset.
    /// </summary>
    public int BackdropSwaps { get; set; }

    /// <summary>
    /// The level's distance-field bake, kept for the backdrop.
    /// </summary>
    public DistanceFieldBake.Result? BakedFieldForBackdrop { get; set; }

    /// <summary>
    /// The backdrop's cycle row, or -1 when none is set.
    /// </summary>
    public long BackdropCycleRow { get; set; } = -1;

    /// <summary>
    /// The preset cycle step, or -1 when none is set.
    /// </summary>
    public long PresetCycleStep { get; set; } = -1;

    /// <summary>
    /// The held frame's dissolve over the new picture.
    /// </summary>
    public Tween Dissolve { get; }

    /// <summary>The frame kept through the trip, if one was taken.</summary>
    public TextureHandle HeldFrame => _heldFrame;

    /// <summary>Puts the choreography back to the start.</summary>
    /// <param name="showcaseMissionId">The level whose scene is up, or the sentinel
    /// of an act with none.</param>
    public void Reset(int showcaseMissionId)
    {
        // The held frame texture is not released here; it stays for ReleaseHeldFrame or Dispose.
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
        BakedFieldForBackdrop = null;
    }

    /// <summary>Records the frame the hold composition drew, as the menu uses it.</summary>
    public void CompleteHold(bool picture)
    {
        HoldFrameWanted = false;
        HeldFrameReady = true;
        HeldFrameIsPicture = picture;
    }

    /// <summary>Keeps a copy of the last frame for the trip through the menus.</summary>
    public void HoldFrame(int width, int height)
    {
        // A zero or negative size, such as a minimised window, takes no copy and keeps any
        // existing texture.
        if (width <= 0 || height <= 0)
        {
            return;
        }

        // The texture is rebuilt only when the size changes, so repeated holds at one size reuse
        // it.
        if (_heldFrameSize != (width, height))
        {
            ReleaseHeldFrame();
            // The zeroed pixel array only gives the texture its initial contents; the frame copy
            // below fills it.
            _heldFrame = _device.CreateTexture(new TextureDescription(width, height, 1, TextureFilter.Linear, TextureAddressMode.Clamp), new Bgra32[width * height]);
            _heldFrameSize = (width, height);
        }

        _device.CopyFrameToTexture(_heldFrame, width, height);
    }

    /// <summary>The picture dissolving over the new frame.</summary>
    public void DrawDissolve(UiPainter painter, int width, int height)
    {
        float alpha = Dissolve.Value;
        // Below 0.002 the alpha would round to 0 of 255, so nothing is drawn; an invalid handle
        // means no frame was held.
        if (alpha <= 0.002f || !_heldFrame.IsValid)
        {
            return;
        }

        painter.DrawSprite(
            _heldFrame,
            new UiRect(0f, 0f, width, height),
            RectF.Unit,
            Bgra32.White.WithAlpha((byte)(255f * Math.Clamp(alpha, 0f, 1f))),
            BlendMode.AlphaBlend);
    }

    /// <summary>Takes back the held frame if one was taken.</summary>
    public void ReleaseHeldFrame()
    {
        if (_heldFrame.IsValid)
        {
            _device.DestroyTexture(_heldFrame);
        }

        // Reset even when nothing was held, so the next HoldFrame always sees a size mismatch and
        // creates a new texture.
        _heldFrame = default;
        _heldFrameSize = default;
    }

    /// <inheritdoc />
    public void Dispose() => ReleaseHeldFrame();
}
