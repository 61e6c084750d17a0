/*
 * Provides occlusion query calls that check for disposal and then hand the query to the shared
 * occlusion tracker, a helper that draws mesh index ranges, and a setter that stores temporal
 * anti-aliasing and camera state. Issuing a query depends on the capture flag, the current scene
 * pass and the scene pass encoder as read at call time.
 */
using System;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Rendering.Pipeline.Deferred;
using FentaTec.Rendering.Pipeline.Targets;
using FentaTec.Rendering.Pipeline.Textures;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;
using FentaTec.Rendering.Sky;

namespace FentaTec.Rendering.Pipeline;

public sealed partial class GraphicsDevice
{
  // -- Occlusion ------------------------------------------------------------

  public OcclusionQueryHandle CreateOcclusionQuery()
  {
    ThrowIfDisposed();
    return _occlusion.Create();
  }

  public bool OcclusionVisible(OcclusionQueryHandle query)
  {
    ThrowIfDisposed();
    return _occlusion.Visible(query);
  }

  public void IssueOcclusionQuery(OcclusionQueryHandle query, in Matrix4f modelView, in OcclusionBounds bounds)
  {
    ThrowIfDisposed();
    IRhiRenderPassEncoder? pass = _scenePass;
    // Queries are issued only while capturing the opaque scene pass; everywhere else the call is
    // ignored.
    if (!_capturing || CurrentPass != ScenePass.Geometry || pass is null)
    {
      return;
    }
    // Combines the stored projection with the caller's model-view into the single matrix the
    // tracker takes.
    Matrix4f modelViewProjection = _projection * modelView;
    _occlusion.Issue(pass, query, in modelViewProjection, in bounds);
  }

  public void DestroyOcclusionQuery(OcclusionQueryHandle query)
  {
    ThrowIfDisposed();
    _occlusion.Destroy(query);
  }

  private static void DrawOutlineRanges(IRhiRenderPassEncoder pass, ReadOnlySpan<MeshDrawRange> ranges)
  {
    foreach (MeshDrawRange range in ranges)
    {
      // Ranges with a zero or negative index count are skipped, so they issue no draw; each draw
      // is one instance with no base vertex.
      if (range.IndexCount > 0)
      {
        pass.DrawIndexed(range.IndexCount, 1, range.IndexOffset, 0, 0);
      }
    }
  }

  // -- Post -----------------------------------------------------------------

  public void SetTemporalAntiAliasing(
    in TemporalAaSettings settings,
    in Matrix4f projection,
    Vector3d cameraPosition,
    Matrix3f viewToWorld)
  {
    // Unlike the other public methods here, this does not check for disposal; it only stores
    // state.
    _taa = settings;
    _temporalProjection = projection;
    _cameraPositionPrecise = cameraPosition;
    // Keeps a double-precision position next to a single-precision one, and the reflect block
    // reads the single-precision copy.
    _cameraPosition = new Vector3f((float)cameraPosition.X, (float)cameraPosition.Y, (float)cameraPosition.Z);
    _viewToWorld = viewToWorld;
  }
}
