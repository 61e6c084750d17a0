using GarnoVik.Core.Graphics;
using GarnoVik.Rendering;

namespace GarnoVik.Presentation;

/// <summary>
/// The CC0-styled status chrome drawn alongside the original HUD.
/// </summary>
public interface IRemasteredHudPresenter : IDisposable
{
    /// <summary>Whether the remastered panels and icons are present.</summary>
    bool IsReady { get; }

    /// <summary>
    /// Read by the message panel as an extra top offset; only a value the remastered chrome
    /// reports, so nothing here fixes its units or range.
    /// </summary>
    float MessageTopInset { get; }

    /// <summary>
    /// Returns whether the remastered set loaded; a false result leaves IsReady false and the
    /// chrome degrades to nothing.
    /// </summary>
    bool Load();

    /// <summary>Draws over the raster-sized composite.</summary>
    void Draw(
        SpriteBatch batch,
        in RemasteredHudSnapshot snapshot,
        int screenWidth,
        int screenHeight);

    /// <summary>
    /// Draws the world-anchored press / hold hint at the object being used.
    /// </summary>
    void DrawInteractionPrompt(
        SpriteBatch batch,
        in InteractionPromptView view,
        in Camera3D eye,
        float horizontalTangent,
        float aspectRatio,
        int screenWidth,
        int screenHeight);

    /// <summary>
    /// Drives the hold-to-use ring from the engine's 0..1 progress.
    /// </summary>
    void DrawInteractionProgress(
        SpriteBatch batch,
        float progress,
        int screenWidth,
        int screenHeight);
}
