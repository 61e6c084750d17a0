using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Presentation;

/// <summary>
/// The deployed player's own first-person arms.
/// </summary>
public interface IViewModelPresenter : IDisposable
{
    /// <summary>Decodes the model and its body material.</summary>
    bool Load(LoadedMission mission);

    /// <summary>Forces the next Draw to reload the viewmodel renderer.</summary>
    void Invalidate();

    /// <summary>The arms' own scene lighting when <see cref="System.Nullable{FixedFunctionSun}.HasValue" />.</summary>
    FixedFunctionSun? Sun { get; set; }

    /// <param name="originUnits">Optional per-frame translation of the pose origin.</param>
    /// <param name="previousPoseShare">Share of <paramref name="originUnits"/> carried by the previous pose.</param>
    /// <param name="orientation">Optional body/camera basis for the pose.</param>
    void Draw(
        HumanView view,
        in Camera3D camera,
        in Matrix4f projection,
        Vector3d? originUnits = null,
        float previousPoseShare = 0f,
        Matrix3f? orientation = null);
}
