using System.Collections.Generic;
using GarnoVik.Game.Player;

namespace GarnoVik.Presentation;

/// <summary>
/// One mission-HUD frame's inputs, handed to either <see cref="IHudPresenter"/> or
/// <see cref="IRemasteredHudPresenter"/>. Every caller already holds exactly these
/// values in its own frame state — building the record is a re-bundling of values, not
/// a re-derivation of any game fact.
/// </summary>
/// <param name="Width">Backbuffer width, pixels.</param>
/// <param name="Height">Backbuffer height, pixels.</param>
/// <param name="SafeWidth">The 4:3-safe-area width.</param>
/// <param name="SafeHeight">The 4:3-safe-area height.</param>
/// <param name="UiScale">The HUD's integer scale.</param>
/// <param name="TickCount">The mission clock's wall-clock tick.</param>
/// <param name="BinocularSeconds">The binocular's own wall-clock phase.</param>
/// <param name="RemasterHud">The host's remastered-HUD option.</param>
/// <param name="RemasteredOptics">The host's remastered-optics option.</param>
/// <param name="ShowFirstPersonHud">The caller's own first-person gate.</param>
/// <param name="ShowPlayerHud">This tick's player-HUD flag.</param>
/// <param name="TacticalMessages">The mission's tactical-message channel.</param>
/// <param name="WorldInteractionPrompt">The mission's world-interaction prompt channel.</param>
/// <param name="BinocularTargets">The spotted enemies, mission coordinates.</param>
/// <param name="BinocularRangeMetres">The binocular's range (metres), <see langword="null"/> when no binocular is out.</param>
/// <param name="Hud">The machine-built HUD, or <see langword="null"/>.</param>
/// <param name="RemasteredHud">The remastered HUD, or <see langword="null"/>.</param>
public readonly record struct MissionHudFrame(
    int Width, int Height, int SafeWidth, int SafeHeight, int UiScale, int TickCount,
    float BinocularSeconds,
    bool RemasterHud, bool RemasteredOptics,
    bool ShowFirstPersonHud, bool ShowPlayerHud,
    bool TacticalMessages, bool WorldInteractionPrompt,
    IReadOnlyList<EnemyOverlayBox> BinocularTargets, float? BinocularRangeMetres,
    IHudPresenter? Hud,
    IRemasteredHudPresenter? RemasteredHud);
