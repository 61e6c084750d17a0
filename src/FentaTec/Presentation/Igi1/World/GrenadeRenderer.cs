using System;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi1.World;

/// <summary>The live grenades in flight or at rest, and the mines laid in the world.</summary>
internal sealed class GrenadeRenderer : IGrenadePresenter
{
    private readonly ProjectileModels _models;

    public GrenadeRenderer(IGraphicsDevice device, ResourceRegistry resources, MagicObjectRegistry magic, IFentaTecLogger? logger)
        => _models = new ProjectileModels(device, resources, magic, logger);

    /// <inheritdoc />
    public FixedFunctionSun? Sun
    {
        get => _models.Sun;
        set => _models.Sun = value;
    }

    /// <inheritdoc />
    public void Load(LoadedMission mission) => _models.Load(mission);

    /// <summary>
    /// Each grenade's model between its last two ticks, turned as it tumbles at that instant; each
    /// mine where it rests.
    /// </summary>
    public void Draw(GrenadeSimulation grenades, in Camera3D camera, in Matrix4f projection, float alpha)
    {
        ArgumentNullException.ThrowIfNull(grenades);
        foreach (LiveGrenade grenade in grenades.Grenades)
        {
            _models.Draw(GrenadePhysics.ModelOf(grenade.Type), grenade.PreviousPosition, grenade.Position,
                GrenadePhysics.PresentationOrientation(grenade, alpha), alpha, in camera, in projection);
        }

        foreach (PlacedMine mine in grenades.Mines)
        {
            _models.Draw(ShownProjectile.MineModel, mine.Position, mine.Position, mine.Orientation, alpha,
                in camera, in projection);
        }
    }

    public void Dispose() => _models.Dispose();
}
