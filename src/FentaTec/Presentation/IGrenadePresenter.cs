using FentaTec.Core.Graphics;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;

namespace FentaTec.Presentation;

/// <summary>Adds live grenades to the first-person scene.</summary>
public interface IGrenadePresenter : IDisposable
{
    /// <summary>The scene lighting used when <see cref="System.Nullable{FixedFunctionSun}.HasValue" />.</summary>
    FixedFunctionSun? Sun { get; set; }

    /// <summary>
    /// Load comes before Draw for the mission; alpha is the interpolation fraction between
    /// simulation ticks.
    /// </summary>
    void Load(LoadedMission mission);
    void Draw(
        GrenadeSimulation grenades,
        in Camera3D camera,
        in Core.Numerics.Matrix4f projection,
        float alpha);
}
