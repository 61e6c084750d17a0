using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Rendering.Pipeline.Compute;
using FentaTec.Rendering.Pipeline.Deferred;
using FentaTec.Rendering.Pipeline.Passes;
using FentaTec.Rendering.Pipeline.RayTracing;
using FentaTec.Rendering.Pipeline.Targets;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Sky;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline;

public sealed partial class GraphicsDevice
{
  /// <summary>
  /// Replace this frame's reflection settings.
  /// </summary>
  public void SetReflections(in ReflectionSettings settings)
  {
    ThrowIfDisposed();
    _reflectionSettings = settings;
  }

  /// <summary>
  /// Whether a reflection trace would launch this frame: the family is on, its
  /// surface cache is present, and a world is bound, ready and has a scene.
  /// </summary>
  private bool WillTraceReflections()
  {
    // Each switch and the surface cache must all be on before the traced world is checked, and
    // that world must be ready with a scene.
    if (!RayTracingCVars.HardwareRayTracing.Value || !RayTracingCVars.TracedReflections.Value || !_surfaceCacheBinding.IsPresent)
    {
      return false;
    }
    ITracedWorld? traced = TracedWorld;
    return traced is { IsWorldReady: true } && traced.WorldScene is not null;
  }
}
