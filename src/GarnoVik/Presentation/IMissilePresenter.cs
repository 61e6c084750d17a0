using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Game.Weapons;
using GarnoVik.Game.World;

namespace GarnoVik.Presentation;

/// <summary>
/// Presenter for rocket projectiles and their smoke trail.
/// </summary>
public interface IMissilePresenter : IDisposable
{
    /// <summary>Optional Level.wlt lighting for rendered projectile models.</summary>
    FixedFunctionSun? Sun { get; set; }

    /// <summary>
    /// Loads the simulated projectile model and its retail smoke sprites.
    /// </summary>
    /// <param name="mission">Loaded mission owning resource keys and WPN data.</param>
    void Load(LoadedMission mission);

    /// <summary>
    /// Draws live missiles, confirmed impact fires, the residual blast
    /// sprite, and retained smoke trail sprites.
    /// </summary>
    /// <param name="missiles">Missile simulation owning motion and trails.</param>
    /// <param name="camera">Active camera.</param>
    /// <param name="projection">World projection.</param>
    /// <param name="alpha">Tick interpolation blend.</param>
    void Draw(
        MissileSimulation missiles,
        in Camera3D camera,
        in Matrix4f projection,
        float alpha);

    /// <summary>
    /// Draws the M203 grenade family onto the same fire and smoke sprite
    /// path used by rockets but with grenade-sized radii and burn times.
    /// </summary>
    void Draw(
        M203Simulation projectiles,
        in Camera3D camera,
        in Matrix4f projection,
        float alpha);
}
