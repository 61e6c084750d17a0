/*
 * Runs the post chain that ends each frame and writes the displayed image. Scene colour goes
 * through motion blur or the plain resolve, then mod passes, then bloom and sun shafts. Exposure
 * metering follows, and a 20-float push block drives the tonemap resolve into the frame, layered
 * or mod-display target. The frame then finishes with mod display passes and the silhouette, and
 * the scene target advances before the encoder is sealed. BlitPixels draws raw pixels as a
 * textured quad, and CopyFrameToTexture copies frame colour into an existing texture.
 */
using System;
using System.Buffers;
using System.Numerics;
using System.Runtime.InteropServices;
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
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline;

public sealed partial class GraphicsDevice
{
  // -- Resolve --------------------------------------------------------------

  public void ResolveScene(in PostProcessSettings post)
  {
    ThrowIfDisposed();
    DeferredResolve? resolve = _sceneResolve;
    // Nothing is recorded without a scene target set and a resolve pipeline.
    if (_scene is null || resolve is null)
    {
      return;
    }
    // The open pass is closed before the post passes begin their own encoders.
    ClosePass();
    // The grain counter wraps, cycling through 0 to 1023.
    _grainFrame = (_grainFrame + 1) % 1024;
    // Each optional stage returns null when it does nothing, so colour falls back to the previous
    // result.
    IRhiTextureView colour = RecordMotionBlur(_scene, in post) ?? ResolvedScene(_scene);
    colour = RecordModPasses(_scene, colour) ?? colour;
    IRhiTextureView? bloom = RecordBloom(_scene, colour, in post);
    float contrast = MeterExposure(_scene, in post);

    // The settings are packed into 20 floats and handed to the draw as raw bytes.
    Span<float> block = stackalloc float[20];
    Span<byte> words = MemoryMarshal.AsBytes(block);
    ref readonly PostProcessSettings postRef = ref post;
    float grading = GradeSize(in post);
    // The aspect ratio is height over width, guarded against a zero width; 1080 over 1920 gives
    // 0.5625.
    ResolveFrameState frame = new(
      contrast,
      (float)_scene.Height / Math.Max(1, _scene.Width),
      bloom is not null,
      _grainFrame * 0.618034f,
      grading,
      CurrentMode.Width,
      CurrentMode.Height,
      DebugViews.IsMask(_debugView));
    ResolvePushBlock.Write(block, in postRef, in frame);
    // The stored exposure never falls below 0.001, e.g. Exposure 0 gives 0.001.
    _sceneExposure = MathF.Max(post.Exposure * contrast, 0.001f);

    // The default target is the frame in PresentFormat. A layered resolve swaps in its own target
    // and resolve and switches the format to Rgb10A2Unorm.
    IRhiTextureView target = _frame.Target;
    RhiTextureFormat format = PresentFormat;
    (IRhiTextureView, DeferredResolve)? layered = BeginLayeredResolve();
    if (layered.HasValue)
    {
      (target, resolve) = layered.Value;
      format = RhiTextureFormat.Rgb10A2Unorm;
    }
    // display keeps the final target before the mod swap, so the later mod display passes still
    // write to it.
    IRhiTextureView display = target;
    bool modDisplay = false;
    (IRhiTextureView, DeferredResolve)? mod = BeginModDisplayResolve();
    if (mod.HasValue)
    {
      (target, resolve) = mod.Value;
      modDisplay = true;
    }
    // The grading LUT is bound only when GradeSize reports a positive size.
    resolve.BindGrade(grading > 0f ? _colourLut?.View : null);
    resolve.BindFrame(colour, bloom);

    IRhiRenderPassEncoder pass = Encoder().BeginRenderPass(new RhiRenderPassDescriptor(
      new[] { new RhiColorAttachment(target, RhiLoadOp.Clear, ClearValue: _clearColour) },
      Timestamps: _profiler.Time(RenderStage.ToneMapGrade, "tonemap"),
      Label: "resolve"));
    try
    {
      // The resolve covers the display mode size, not the scene size.
      pass.SetViewport(0, 0, CurrentMode.Width, CurrentMode.Height);
      pass.SetScissor(0, 0, CurrentMode.Width, CurrentMode.Height);
      resolve.Draw(pass, words);
      pass.EndPass();
    }
    finally
    {
      pass.Dispose();
    }
    if (modDisplay)
    {
      RecordModDisplayPasses(_scene, display, format);
    }
    RecordSilhouette(display);
    // The clear is now done and the scene target set moves to its next frame before the encoder is
    // sealed.
    _clearPending = false;
    _scene.AdvanceFrame();
    SealEncoder("frame.lens");
  }

  // -- Bloom ----------------------------------------------------------------

  /// <summary>Record the bloom pyramid and, when the sun is on screen, its shafts.</summary>
  private IRhiTextureView? RecordBloom(SceneTargetSet scene, IRhiTextureView colour, in PostProcessSettings post)
  {
    // Bloom returns null when not wanted, when a mask debug view is active, or when no bloom pass
    // exists.
    if (!post.WantsBloom || DebugViews.IsMask(_debugView) || _bloom is null)
    {
      return null;
    }

    IRhiComputePassEncoder pass = Encoder().BeginComputePass(new RhiComputePassDescriptor(
      _profiler.Time(RenderStage.Bloom, "bloom"), "bloom"));
    try
    {
      (int width, int height) = PostSize(scene);
      _bloom.Record(pass, colour, width, height, post.BloomIntensity, post.BloomThreshold, FrameSlot);

      float shafts = PostCVars.SunShafts.Value;
      IRhiTextureView? bright = _bloom.Result;
      // Shafts need a positive cvar, a bloom result and a visible sun. They run at half the post
      // size, at least 1x1, and their result replaces bloom's.
      if (shafts > 0f && bright is not null && SunOnScreen(out (float U, float V) uv, out float visible))
      {
        _sunShafts ??= new SunShaftPass(_device, FramesInFlight, _retired);
        _sunShafts.Record(
          pass, colour, width, height,
          scene.View(SceneTargetId.Depth), scene.Width, scene.Height,
          bright,
          Math.Max(1, width >> 1), Math.Max(1, height >> 1),
          uv, shafts * SunShaftScale, visible, MathF.Min(shafts, 1f) * SunShaftOcclusion,
          (_unprojection.Near, _unprojection.Far),
          FrameSlot);
        return _sunShafts.Result;
      }
    }
    finally
    {
      // The compute pass is disposed on every path, including the early return.
      pass.Dispose();
    }
    return _bloom.Result;
  }

  /// <summary>
  /// Where the sun disc falls, as the [0, 1] screen position the shafts are anchored on,
  /// and how strongly they show there.
  /// </summary>
  private bool SunOnScreen(out (float U, float V) uv, out float visible)
  {
    Vector3f direction = _lighting.SunDirection;
    uv = default;
    visible = 0f;
    // The sun must lie in front of the camera, with Z above 0.05.
    if (direction.Z <= 0.05f)
    {
      return false;
    }
    // Projects the sun direction to screen. For direction (0.2, 0.1, 0.5) and both scales 1, uv is
    // (0.7, 0.4).
    uv = (
      0.5f + direction.X * _unprojection.XScale / (2f * direction.Z),
      0.5f - direction.Y * _unprojection.YScale / (2f * direction.Z));
    // Overshoot is the furthest distance outside [0, 1] on either axis and is negative while
    // inside.
    float overshoot = MathF.Max(
      MathF.Max(-uv.U, uv.U - 1f),
      MathF.Max(-uv.V, uv.V - 1f));
    // Visibility fades to zero at 0.35 beyond the edge; U = 1.1 gives about 0.714.
    float onscreen = Math.Clamp(1f - overshoot / 0.35f, 0f, 1f);
    // Elevation fades the result in as Z rises from 0.05 to 0.3.
    visible = onscreen * Math.Clamp((direction.Z - 0.05f) * 4f, 0f, 1f);
    return visible > 0.001f;
  }

  // -- Uploads, remote content and effects ----------------------------------

  public void BlitPixels(int x, int y, int width, int height, ReadOnlySpan<Bgra32> pixels)
  {
    ThrowIfDisposed();
    // Empty pixel data and non-positive sizes draw nothing.
    if (pixels.IsEmpty || width <= 0 || height <= 0)
    {
      return;
    }
    // The pixels go into a new texture that is added to _staged afterwards, even if the draw
    // throws.
    TextureHandle staged = _textures.Create(new TextureDescription(width, height), pixels, "blit");
    try
    {
      // Vertices are in display pixels, and the UVs map the whole texture onto the rectangle.
      _sprites.SetProjection(CurrentMode.Width, CurrentMode.Height);
      Bgra32 white = new(255, 255, 255, 255);
      Span<Vertex2D> vertices = stackalloc Vertex2D[]
      {
        new(x, y, 0, 0, white),
        new(x + width, y, 1, 0, white),
        new(x + width, y + height, 1, 1, white),
        new(x, y + height, 0, 1, white),
      };
      // Two triangles cover the quad, drawn opaque into the current pass.
      _sprites.DrawTriangles(Pass(), vertices, stackalloc ushort[] { 0, 1, 2, 0, 2, 3 }, staged, BlendMode.Opaque);
    }
    finally
    {
      _staged.Add(staged);
    }
  }

  public void CopyFrameToTexture(TextureHandle texture, int width, int height)
  {
    ThrowIfDisposed();
    // An unknown texture is an error even outside a frame.
    if (_textures.Find(texture) is null)
    {
      throw new ArgumentException($"Unknown texture {texture}.", nameof(texture));
    }
    if (!_inFrame || width <= 0 || height <= 0)
    {
      return;
    }
    // The copy may follow ordinary draws recorded into the open pass; seal it
    // so the copy sees them.
    Pass();
    ClosePass();
    IRhiTexture source = FrameColourSource;
    // The destination is reformatted to match the frame's precision.
    IRhiTexture dest = _textures.Reformat(texture, FrameCopyFormat(source.Format));
    RhiOrigin3D origin = default;
    // The copy extent is clamped to the smallest of the request, the destination and the display
    // mode; a request of 4000 on a 1920 mode copies 1920.
    Encoder().CopyTextureToTexture(
      new RhiTextureRegion(source, 0, origin),
      new RhiTextureRegion(dest, 0, origin),
      new RhiExtent3D(
        Math.Min(width, Math.Min(dest.Width, CurrentMode.Width)),
        Math.Min(height, Math.Min(dest.Height, CurrentMode.Height)),
        1));
  }

  /// <summary>
  /// The format the frame colour copies into for it to keep its own precision.
  /// </summary>
  internal static RhiTextureFormat FrameCopyFormat(RhiTextureFormat frame)
    => frame is RhiTextureFormat.Rgb10A2Unorm or RhiTextureFormat.Rgba16Float
      ? RhiTextureFormat.Rgba16Float
      : RhiTextureFormat.Rgba8Unorm;
}
