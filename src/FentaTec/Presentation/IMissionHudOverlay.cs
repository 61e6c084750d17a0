using FentaTec.Rendering;

namespace FentaTec.Presentation;

/// <summary>
/// The HUD drawn over the running mission: the weapon readout, the retail status,
/// the flash washes and the remastered HUD.
/// </summary>
public interface IMissionHudOverlay
{
    /// <summary>
    /// Every pass reads the same frame; the call order sets which pass lands on top.
    /// </summary>
    void DrawWeaponHud(SpriteBatch batch, in MissionHudFrame frame);
    void DrawRetailStatus(SpriteBatch batch, in MissionHudFrame frame);
    void DrawWashes(SpriteBatch batch, in MissionHudFrame frame);
    void DrawRemasteredHud(SpriteBatch batch, in MissionHudFrame frame);
}
