using GarnoVik.Rendering;

namespace GarnoVik.Presentation;

/// <summary>
/// The player's 2D chrome: the weapon HUD, the status column, the screen
/// tint washes, and the remastered overlay.
/// </summary>
/// <remarks>
/// Every pass is a screen-space overlay and degrades to nothing with its
/// missing art, never to a draw call of the wrong kind; the test host calls
/// the four separately, from the matching arms of its frame switch, where
/// <see cref="MissionScreen"/> calls them together. One sink and one snapshot
/// feed all four, so the two hosts cannot disagree about what the player
/// sees.
/// </remarks>
public interface IMissionHudOverlay
{
    /// <summary>
    /// Draws the weapon HUD anchor art over a square screen.
    /// </summary>
    /// <remarks>Skipped on a wide screen, where it is not authored to sit.</remarks>
    void DrawWeaponHud(
        SpriteBatch batch,
        in MissionHudFrame frame);

    /// <summary>
    /// Draws the retail status readout: the bullet count, item counts,
    /// pickup notice, `TimeToDisplay` timer, install watermark, and the
    /// minefield-plant tally.
    /// </summary>
    void DrawRetailStatus(
        SpriteBatch batch,
        in MissionHudFrame frame);

    /// <summary>
    /// Draws the colour washes that sit over everything else.
    /// </summary>
    void DrawWashes(
        SpriteBatch batch,
        in MissionHudFrame frame);

    /// <summary>
    /// Draws the remastered status chrome from the same snapshot. Degrades to
    /// nothing while the CC0 set is absent from the working tree.
    /// </summary>
    void DrawRemasteredHud(
        SpriteBatch batch,
        in MissionHudFrame frame);
}
