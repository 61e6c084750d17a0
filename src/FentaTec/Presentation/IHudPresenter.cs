using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation;

/// <summary>Retail shell HUD and ammo counters.</summary>
public interface IHudPresenter : IDisposable
{
    /// <summary>
    /// False until Load has succeeded; drawing depends on the loaded shell assets.
    /// </summary>
    bool IsReady { get; }

    /// <summary>
    /// Returns whether the HUD assets were found in the file system.
    /// </summary>
    bool Load(Engine.Vfs.VirtualFileSystem fileSystem);

    /// <summary>
    /// Advances the HUD's own animations by one tick.
    /// </summary>
    void Tick();

    /// <summary>
    /// Draws the gameplay HUD with ammo counters.
    /// <paramref name="scale"/> is the integer scale the HUD is drawn at.
    /// </summary>
    void Draw(
        SpriteBatch batch,
        WeaponType weapon,
        int roundsInClip,
        int reserve,
        int secondSubCounter,
        int m203Reserve,
        int screenWidth,
        int screenHeight,
        int scale = 1);

    /// <summary>Health bar, action progress and mission timer.</summary>
    /// <param name="healthFraction">0–1 player vitality</param>
    /// <param name="interactionProgress">Active action progress, 0–1</param>
    /// <param name="missionTimeRemainingTicks">Remaining mission time; null hides it</param>
    /// <param name="scale">The integer scale the HUD is drawn at.</param>
    void DrawPlayerStatus(
        SpriteBatch batch,
        float healthFraction,
        float? interactionProgress,
        int? missionTimeRemainingTicks,
        int screenWidth,
        int screenHeight,
        int scale = 1);

    /// <summary>
    /// Takes no scale; the scope covers the whole screen.
    /// </summary>
    void DrawSniperScope(SpriteBatch batch, int screenWidth, int screenHeight);

    /// <summary>
    /// Draws the binocular overlay over the zoom view.
    /// </summary>
    /// <param name="simulationTick">Mission simulation tick.</param>
    /// <param name="rangeMetres">The range the distance readout shows; null omits it.</param>
    void DrawBinocularOverlay(
        SpriteBatch batch,
        int screenWidth,
        int screenHeight,
        IReadOnlyList<EnemyOverlayBox>? targets = null,
        float headingRadians = 0f,
        int simulationTick = 0,
        float? rangeMetres = null);

    /// <summary>
    /// Draws one named action prompt. Unknown names draw nothing.
    /// </summary>
    void DrawAction(SpriteBatch batch, string spriteName, int screenWidth, int screenHeight,
        int scale = 1);

    /// <summary>
    /// Draws the informational status messages. <paramref name="scale"/> enlarges the
    /// glyphs on a larger surface.
    /// </summary>
    void DrawStatusMessages(
        SpriteBatch batch,
        IEnumerable<StatusMessageDisplay> messages,
        int screenWidth,
        int screenHeight,
        float scale = 1f);

    /// <summary>
    /// Draws the handicam timecode overlay for a cutscene frame.
    /// </summary>
    void DrawHandicamTimecode(
        SpriteBatch batch,
        CutsceneFrame frame,
        int screenWidth,
        int screenHeight);
}
