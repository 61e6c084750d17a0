using System;
using System.Collections.Generic;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi1.World;

/// <summary>The missiles and launcher rounds in flight, and any projectile list handed in whole.</summary>
internal sealed class MissileRenderer : IMissilePresenter
{
    private readonly ProjectileModels _models;

    public MissileRenderer(IGraphicsDevice device, ResourceRegistry resources, MagicObjectRegistry magic, IFentaTecLogger? logger)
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
    /// Each missile nose-first along its flight, between its last two ticks; one that is not moving
    /// has no flight to face along and is not drawn.
    /// </summary>
    public void Draw(MissileSimulation missiles, in Camera3D camera, in Matrix4f projection, float alpha)
    {
        ArgumentNullException.ThrowIfNull(missiles);
        foreach (LiveMissile missile in missiles.Missiles)
        {
            if (ShownProjectile.TryAlongFlight(missile.Velocity, out Matrix3f orientation))
            {
                _models.Draw(missile.ModelName, missile.PreviousPosition, missile.Position, orientation, alpha,
                    in camera, in projection);
            }
        }
    }

    /// <summary>Each launcher round with the orientation its simulation keeps.</summary>
    public void Draw(M203Simulation projectiles, in Camera3D camera, in Matrix4f projection, float alpha)
    {
        ArgumentNullException.ThrowIfNull(projectiles);
        foreach (M203ProjectileState round in projectiles.Projectiles)
        {
            _models.Draw(round.ModelName, round.PreviousPosition, round.Position, round.Orientation, alpha,
                in camera, in projection);
        }
    }

    /// <summary>Each projectile of the list as it was collected.</summary>
    public void Draw(IReadOnlyList<ShownProjectile> shown, in Camera3D camera, in Matrix4f projection, float alpha)
    {
        ArgumentNullException.ThrowIfNull(shown);
        foreach (ShownProjectile projectile in shown)
        {
            _models.Draw(projectile.Model, projectile.PreviousPosition, projectile.Position, projectile.Orientation,
                alpha, in camera, in projection);
        }
    }

    public void Dispose() => _models.Dispose();
}
