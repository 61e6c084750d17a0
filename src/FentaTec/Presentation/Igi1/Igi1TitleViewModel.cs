/*
 * Draws first-person hands and the held weapon over an already rendered title scene. The
 * constructor builds an arms renderer, a held-weapon renderer and a first-person view that reads
 * the player's rig through a delegate on each draw. Load sets the mission and loads the arms, and
 * Draw then passes that mission to the view as the weapon's source. Each Draw packs the title
 * view's field of view and pose blend into one frame with a fixed 4:3 aspect.
 */
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Presentation.Igi1.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi1;

public sealed class Igi1TitleViewModel : ITitleViewModelPresenter, IDisposable
{
    private readonly ViewModelRenderer _arms;
    private readonly HeldWeaponRenderer _held;
    private readonly Igi1FirstPersonView _view;
    /// <summary>
    /// Set only at construction; when present it overrides every mission passed to Load.
    /// </summary>
    private readonly LoadedMission? _own;
    private LoadedMission? _mission;

    public ObjectShading? Shading { get; set; } = ObjectShading.Default;

    public Igi1TitleViewModel(IGraphicsDevice device, ResourceRegistry resources,
        MagicObjectRegistry magic, Func<Igi1TitlePlayer?> player, FentaTec.Core.Diagnostics.IFentaTecLogger logger,
        LoadedMission? own = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(magic);
        ArgumentNullException.ThrowIfNull(player);
        _arms = new ViewModelRenderer(device, resources, logger);
        _held = new HeldWeaponRenderer(device, resources, magic, logger);
        // The rig is read through the delegate at draw time, so a missing player gives a null rig.
        _view = new Igi1FirstPersonView(device, () => player()?.Human.Rig, () => null, logger);
        _own = own;
    }

    /// <summary>Load the hands for a mission; the mission given at construction,
    /// if any, is used instead.</summary>
    public bool Load(LoadedMission mission)
    {
        ArgumentNullException.ThrowIfNull(mission);
        // The constructor's mission wins: built with mission A, Load(B) loads A.
        _mission = _own ?? mission;
        return _arms.Load(_mission);
    }

    /// <summary>Draw the hands over the rendered scene.</summary>
    public void Draw(TitleFirstPersonView view, in Camera3D camera, in Matrix4f projection)
    {
        ArgumentNullException.ThrowIfNull(view);
        // Smoothing is on only when PoseInterpolation is below 1. For example, 0.4 blends the
        // poses, while 1 uses the latest pose as it is.
        _view.Draw(camera, new FirstPersonFrame(
            ShowViewModel: true,
            ViewModelTanX: view.ObjectFieldOfView,
            Smooth: view.PoseInterpolation < 1f,
            TickBlend: view.PoseInterpolation,
            // The projection is given, so no far plane is needed to build one.
            FarPlane: 0f,
            Terrain: null, Arms: _arms, Held: _held, LoadedForWeapon: _mission, Sun: Shading?.Sun,
            AspectRatio: 4f / 3f, Projection: projection));
    }

    public void Dispose()
    {
        _held.Dispose();
        _arms.Dispose();
    }

    /// <summary>
    /// Forwards the interface call to the public Draw.
    /// </summary>
    void ITitleViewModelPresenter.Draw(TitleFirstPersonView view, in Camera3D camera, in Matrix4f projection)
        => Draw(view, camera, projection);
}
