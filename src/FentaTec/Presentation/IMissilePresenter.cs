using FentaTec.Core.Graphics;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;

namespace FentaTec.Presentation;

/// <summary>Adds live in-flight missiles to the first-person scene.</summary>
public interface IMissilePresenter : IDisposable
{
    /// <summary>The scene lighting used when <see cref="System.Nullable{FixedFunctionSun}.HasValue" />.</summary>
    FixedFunctionSun? Sun { get; set; }

    /// <summary>
    /// Load comes before any Draw overload; alpha blends between simulation ticks.
    /// </summary>
    void Load(LoadedMission mission);
    void Draw(
        MissileSimulation missiles,
        in Camera3D camera,
        in Core.Numerics.Matrix4f projection,
        float alpha);

    /// <summary>The grenade launcher's projectiles.</summary>
    void Draw(
        M203Simulation projectiles,
        in Camera3D camera,
        in Core.Numerics.Matrix4f projection,
        float alpha);

    /// <summary>
    /// Draws an explicit list of shown projectiles.
    /// </summary>
    void Draw(
        IReadOnlyList<ShownProjectile> shown,
        in Camera3D camera,
        in Core.Numerics.Matrix4f projection,
        float alpha);
}
