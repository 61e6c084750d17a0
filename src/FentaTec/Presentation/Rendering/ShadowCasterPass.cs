using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering;

/// <summary>Draws the world's casters into lamp shadow and bounce maps from the lamp's own view.</summary>
public sealed class ShadowCasterPass
{
    private readonly IGraphicsDevice _device;

    public ShadowCasterPass(IGraphicsDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        _device = device;
    }

    /// <summary>The cascade count of the last frame's chain - 0 before the first.</summary>
    public int LastCascadeCount { get; private set; }

    /// <summary>
    /// The sun's cascades: each of the first <paramref name="count"/> cascades that the device
    /// opens gets the world, the characters and the terrain drawn from the eye along the
    /// cascade's light rotation and through its projection. <see cref="LastCascadeCount"/> keeps
    /// the count for the next frame.
    /// </summary>
    public void Render(
        ShadowCascade[] cascades,
        int count,
        Camera3D eye,
        WorldScene? scene,
        IWorldPresenter? world,
        ICharacterPresenter? characters,
        ITerrainPresenter? terrain)
    {
        ArgumentNullException.ThrowIfNull(cascades);
        count = Math.Min(count, cascades.Length);
        for (int index = 0; index < count; index++)
        {
            // A cascade the device will not open is skipped and not ended.
            if (!_device.BeginShadowCascade(index))
            {
                continue;
            }

            try
            {
                ShadowCascade cascade = cascades[index];
                // The cascades are camera relative, so the light's camera stands at the eye.
                Camera3D camera = new(eye.Position, cascade.LightRotation);
                if (scene is not null && world is not null)
                {
                    world.Draw(scene, camera, cascade.Projection, new WorldDrawOptions(FromEye: true));
                }

                characters?.Draw(camera, cascade.Projection);
                characters?.DrawPlayerBody(camera, cascade.Projection);
                terrain?.DrawShadowCaster(camera);
            }
            finally
            {
                _device.EndShadowCascade();
            }
        }

        LastCascadeCount = Math.Max(count, 0);
    }

    /// <summary>
    /// One lamp's view of the world into its shadow map layer. With <paramref name="staticCasters"/> only
    /// static geometry is drawn and characters are left out.
    /// </summary>
    public bool RenderLampMapLayer(
        int slot,
        Vector3d position,
        Matrix3f rotation,
        in Matrix4f projection,
        WorldScene? scene,
        IWorldPresenter? world,
        ICharacterPresenter? characters,
        bool staticCasters)
    {
        // When the device refuses the layer, nothing is drawn and End is not called, so Begin and
        // End stay paired.
        if (!_device.BeginLampShadowMapLayer(slot, position, rotation, projection, staticCasters))
        {
            return false;
        }

        // End runs even if a draw throws, so a failure cannot leave the device inside the layer.
        try
        {
            Camera3D camera = new(position, rotation);
            // Without both a scene and a presenter, only characters (if any) reach the map.
            if (scene is not null && world is not null)
            {
                world.Draw(
                    scene,
                    camera,
                    projection,
                    new WorldDrawOptions(
                        0f,
                        false,
                        false,
                        false,
                        false,
                        false,
                        staticCasters ? WorldCasterMobility.StaticOnly : WorldCasterMobility.MovableOnly));
            }

            // Characters count as dynamic, so the static-only layer leaves them out.
            if (!staticCasters)
            {
                characters?.Draw(camera, projection);
                characters?.DrawPlayerBody(camera, projection);
            }
        }
        finally
        {
            _device.EndLampShadowMapLayer();
        }

        return true;
    }

    /// <summary>
    /// One lamp's view of the world into its shadow map, or into its bounce map when
    /// <paramref name="coarse"/> is set. Characters are drawn into the shadow map only.
    /// </summary>
    public bool RenderLampMap(
        int slot,
        Vector3d position,
        Matrix3f rotation,
        in Matrix4f projection,
        WorldScene? scene,
        IWorldPresenter? world,
        ICharacterPresenter? characters,
        bool coarse = false)
    {
        // A false Begin means no map was opened; returning before try keeps EndShadowCascade from
        // closing a cascade that never began.
        if (!(coarse
                ? _device.BeginLampBounceMap(slot, position, rotation, projection)
                : _device.BeginLampShadowMap(slot, position, rotation, projection)))
        {
            return false;
        }

        try
        {
            Camera3D camera = new(position, rotation);
            if (scene is not null && world is not null)
            {
                world.Draw(
                    scene,
                    camera,
                    projection,
                    new WorldDrawOptions(
                        0f,
                        false,
                        false,
                        false,
                        false,
                        false,
                        WorldCasterMobility.All));
            }

            // The bounce map holds world geometry only.
            if (!coarse)
            {
                characters?.Draw(camera, projection);
                characters?.DrawPlayerBody(camera, projection);
            }
        }
        finally
        {
            // The same end call closes both the shadow and the bounce map.
            _device.EndShadowCascade();
        }

        return true;
    }
}
