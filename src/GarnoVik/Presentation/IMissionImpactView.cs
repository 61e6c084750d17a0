using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Game.World;

namespace GarnoVik.Presentation;

/// <summary>
/// Bullet marks and particle bursts – everything struck in the world besides
/// the world itself.
/// </summary>
/// <remarks>
/// One presenter per mission, drawn by both <c>MissionScreen</c> and the test
/// host; a confirmed strike is never visible in one and missing from the
/// other.
/// </remarks>
public interface IMissionImpactView : IDisposable
{
    /// <summary>
    /// Seeds every pool the presenter draws from. <c>BULLETS.BRN</c> sits in
    /// the anchor (<c>01LEVELS.MIS</c>) regardless of which mission is
    /// active, so each mission is seeded from the same resource rather than
    /// only the mission the application opened.
    /// </summary>
    /// <returns>Total impact mist frames seeded from every resource file.</returns>
    int Load(LoadedMission mission);

    /// <summary>
    /// Draws the retained marks and the live impacts.
    /// </summary>
    /// <param name="camera">Camera to draw from.</param>
    /// <param name="projection">Projection matrix.</param>
    /// <param name="blend">Render-tick blend alpha, for interpolated motion.</param>
    void Draw(in Camera3D camera, in Matrix4f projection, float blend);

    /// <summary>Impact mist frames seeded from <c>*.WEP</c> resources.</summary>
    int MistFrameCount { get; }

    /// <summary>
    /// True when mist sprites were seeded; otherwise the presenter draws
    /// flat-shaded points instead.
    /// </summary>
    bool SpritesAvailable { get; }
}
