using FentaTec.Core.Numerics;

namespace FentaTec.Rendering.Pipeline;

public sealed partial class GraphicsDevice
{
    /// <summary>
    /// Takes this frame's sun shadows: the settings, the cascades the game fitted, and the view
    /// they were fitted to. The map is made to the settings' size before any cascade is begun.
    /// </summary>
    public void SetShadows(in ShadowSettings settings, ReadOnlySpan<ShadowCascade> cascades,
        in DepthUnprojection unprojection, Matrix3f viewToWorld)
    {
        ThrowIfDisposed();
        _shadowSettings = settings;
        _unprojection = unprojection;
        _viewToWorld = viewToWorld;
        _cascadeCount = settings.Enabled ? Math.Min(cascades.Length, ShadowSettings.MaxCascades) : 0;
        for (int i = 0; i < _cascadeCount; i++)
        {
            ShadowCascade cascade = cascades[i];
            _cascadeSplits[i] = cascade.SplitDistance;
            _cascadeLightRotations[i] = cascade.LightRotation;
            // Receivers are camera-relative; the transposed light rotation takes them into light
            // space before the cascade's projection, as ShadowCascade.ToLightClip does.
            _cascadeMatrices[i] = cascade.Projection
                * Matrix4f.CreateRigid(cascade.LightRotation.Transposed(), Vector3f.Zero);
        }

        if (_cascadeCount > 0)
        {
            EnsureShadowMap(settings.Resolution, _cascadeCount);
        }
    }
}
