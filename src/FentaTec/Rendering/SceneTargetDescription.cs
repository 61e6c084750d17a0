namespace FentaTec.Rendering;

/// <summary>
/// Complete GPU format and dimension description for one scene draw.
/// </summary>
public readonly record struct SceneTargetDescription(
  int Width,
  int Height,
  int SampleCount = 1,
  bool Deferred = false,
  bool HighDynamicRange = true,
  int OutputWidth = 0,
  int OutputHeight = 0,
  GBufferLayout GBuffer = GBufferLayout.Full)
{
  /// <summary>Final presentation width. Non-positive means the internal scene width.</summary>
  public int PresentWidth => OutputWidth > 0 ? OutputWidth : Width;

  /// <summary>Final presentation height. Non-positive means the internal scene height.</summary>
  public int PresentHeight => OutputHeight > 0 ? OutputHeight : Height;

  /// <summary>Whether internal shading should be resolved and bilinearly resampled for presentation.</summary>
  public bool IsUpsampling => PresentWidth > Width || PresentHeight > Height;

  /// <summary>MSAA is forward-only; deferred G-buffer contracts stay single-sampled.</summary>
  public bool IsMultisampled => SampleCount > 1 && !Deferred;

  /// <summary>Whether this G-buffer carries the primitive-static baked source term.</summary>
  public bool HasBakedLighting => Deferred && GBuffer.HasFlag(GBufferLayout.BakedLighting);

  /// <summary>Whether this G-buffer carries the primitive projected-motion velocity target.</summary>
  public bool HasMotionVectors => Deferred && GBuffer.HasFlag(GBufferLayout.MotionVectors);

  /// <summary>Half-resolution dimension for screen-space, shadow, and auxiliary passes.</summary>
  public int HalfWidth => System.Math.Max(1, (Width + 1) / 2);

  /// <summary>Half-resolution dimension for screen-space, shadow, and auxiliary passes.</summary>
  public int HalfHeight => System.Math.Max(1, (Height + 1) / 2);

  /// <summary>True when the colour targets can be allocated without zero dimensions.</summary>
  public bool IsValid => Width > 0 && Height > 0 && SampleCount >= 1;
}
