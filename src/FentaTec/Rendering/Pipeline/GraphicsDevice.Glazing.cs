/*
 * Connects the surface cache and distance-field resources to the glazing reflection compute pass.
 * It also packs one frame's view, camera, lighting, distance-field levels and shelter-map
 * transform into a float block, then blends the reflection target over the lit scene.
 * EnsureGlazingReflection creates the pass, parameter block, sampler, layout, pipelines and
 * bindings once, and the bind and composite methods read those fields. DisposeGlazingReflection
 * releases whatever exists and tolerates fields that were never created.
 */
using System;
using System.Linq;
using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Rendering.Pipeline.Compute;
using FentaTec.Rendering.Pipeline.Passes;
using FentaTec.Rendering.Pipeline.Targets;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline;

public sealed partial class GraphicsDevice
{
  /// <summary>Bind the reflected world's resources to the traced pass.</summary>
  private bool BindReflectionWorld(ComputePass reflect)
  {
    SurfaceCacheBinding cache = _surfaceCacheBinding;
    DistanceFieldBinding field = _distanceFieldBinding;
    // BufferOf and ViewOf give null for an unusable handle. A single missing resource turns the
    // whole set off through bound.
    IRhiBuffer? pages = BufferOf(cache.Pages);
    IRhiBuffer? cells = BufferOf(cache.Cells);
    IRhiBuffer? cellPages = BufferOf(cache.CellPages);
    IRhiTextureView? albedo = ViewOf(cache.Albedo);
    IRhiTextureView? depth = ViewOf(cache.Depth);
    IRhiTextureView? lighting = ViewOf(cache.Lighting);
    // Clipmaps are only looked up when the distance field is present. A missing clipmap view
    // blocks binding only if the shader declares uClipmaps.
    IRhiTextureView? clipmaps = field.IsPresent ? ViewOf(field.Clipmaps) : null;
    bool bound = cache.IsPresent
      && pages is not null
      && cells is not null
      && cellPages is not null
      && albedo is not null
      && depth is not null
      && lighting is not null
      && (clipmaps is not null
        || !reflect.Declares("uClipmaps"));

    IRhiBuffer records = _standInRecords;
    StandInTextures stand = _reflectStandIns;
    ShaderReflection reflection = reflect.Program.Reflection;

    // When bound is false, every buffer slot receives _standInRecords and every texture receives
    // the texture _reflectStandIns gives for that reflected slot. Every declared input therefore
    // still gets something bound.
    reflect.Bind("uPages", bound ? pages! : records, 0, 0);
    reflect.Bind("uCells", bound ? cells! : records, 0, 0);
    reflect.Bind("uCellPages", bound ? cellPages! : records, 0, 0);
    reflect.Bind("uAlbedo", bound ? albedo! : stand.For(Slot(reflection, "uAlbedo")), _reflectSampler);
    reflect.Bind("uDepth", bound ? depth! : stand.For(Slot(reflection, "uDepth")), _reflectSampler);
    reflect.Bind("uFinal", bound ? lighting! : stand.For(Slot(reflection, "uFinal")), _reflectSampler);
    // Optional inputs are bound only when the shader declares them, so Slot is never asked for a
    // name the reflection lacks.
    if (reflect.Declares("uClipmaps"))
    {
      reflect.Bind("uClipmaps", bound ? clipmaps! : stand.For(Slot(reflection, "uClipmaps")), _reflectSampler);
    }
    if (reflect.Declares("uShelterMap"))
    {
      // The shelter map is chosen independently of bound. The real view is used only when the
      // transform is present and the view resolves.
      reflect.Bind(
        "uShelterMap",
        (_shelterTransform.IsPresent ? ViewOf(_shelterMap) : null) ?? stand.For(Slot(reflection, "uShelterMap")),
        _reflectSampler);
    }

    // Tells the caller whether the real world resources, rather than the fallbacks, were bound.
    return bound;
  }

  /// <summary>Write one frame's geometry and lamp data into the reflect v1 block.</summary>
  private void WriteReflectBlock(
    Span<float> data,
    SceneTargetSet scene,
    in DistanceFieldBinding field,
    bool raw,
    float route,
    bool traces,
    ulong recordAddress)
  {
    // Zeroing first leaves every index not written below at zero, such as 3, 7, 11, 12 to 14 and
    // 47.
    data.Clear();
    Matrix3f inverse = _viewToWorld;
    // The rotation is laid out column by column in groups of four floats. With 12 to 14 left at
    // zero and 15 set to one, the first sixteen floats form a 4x4 matrix with no translation.
    data[0] = inverse.M11; data[1] = inverse.M21; data[2] = inverse.M31;
    data[4] = inverse.M12; data[5] = inverse.M22; data[6] = inverse.M32;
    data[8] = inverse.M13; data[9] = inverse.M23; data[10] = inverse.M33;
    data[15] = 1f;
    data[16] = _unprojection.XScale;
    data[17] = _unprojection.YScale;
    data[18] = _unprojection.Near;
    data[19] = _unprojection.Far;
    data[20] = scene.Width;
    data[21] = scene.Height;
    // Reciprocal sizes are stored beside the sizes, e.g. a width of 1920 gives about 0.000521.
    data[22] = 1f / scene.Width;
    data[23] = 1f / scene.Height;
    data[24] = traces ? 1f : 0f;
    data[25] = 1000f;
    data[26] = ReflectionCVars.TracedReflectionClamp.Value;
    data[27] = FentaTec.Rendering.Sky.SkyConditions.ViewHeightFor(2f);

    SurfaceCacheBinding cache = _surfaceCacheBinding;
    data[28] = cache.CameraToCache.X;
    data[29] = cache.CameraToCache.Y;
    data[30] = cache.CameraToCache.Z;
    data[31] = cache.LookupCell;
    data[32] = cache.LookupMinimum.X;
    data[33] = cache.LookupMinimum.Y;
    data[34] = cache.LookupMinimum.Z;
    data[35] = cache.LookupBuckets;
    data[36] = cache.AtlasWidth;
    data[37] = cache.AtlasHeight;
    data[38] = cache.BounceScale;
    data[39] = ReflectionCVars.GlassReflection.Value;
    data[40] = raw ? 1f : 0f;

    data[41] = _viewModelLensX;
    data[42] = _viewModelLensY;
    data[43] = route;

    data[44] = _cameraPosition.X;
    data[45] = _cameraPosition.Y;
    data[46] = _cameraPosition.Z;

    // The 64-bit address is split into two 32-bit halves whose bits are reinterpreted as floats,
    // low half first. For 0x1_0000_0010, data[48] carries bits 0x10 and data[49] carries bits 0x1.
    // The shader must read these as bits, not as values.
    data[48] = BitConverter.UInt32BitsToSingle((uint)recordAddress);
    data[49] = BitConverter.UInt32BitsToSingle((uint)(recordAddress >> 32));

    // The sun direction is converted through the same _viewToWorld matrix written at the start of
    // the block.
    Vector3f sun = _lighting.WorldSunDirection(in _viewToWorld);
    data[52] = sun.X;
    data[53] = sun.Y;
    data[54] = sun.Z;

    Vector3f suncolour = _lighting.SunColour * _lighting.Scale;
    data[56] = suncolour.X;
    data[57] = suncolour.Y;
    data[58] = suncolour.Z;
    data[60] = _lighting.AmbientColour.X;
    data[61] = _lighting.AmbientColour.Y;
    data[62] = _lighting.AmbientColour.Z;
    data[LampBounceMapSize] = field.Levels;
    data[65] = field.Resolution;
    // No more than four levels are written even if field.Levels is higher, although the raw count
    // is still stored above. Level n fills 68+4n to 71+4n with origin and voxel size, and puts its
    // range at 84+4n; level 2 uses 76 to 79 and 88.
    for (int level = 0; level < 4 && level < field.Levels; level++)
    {
      DistanceFieldLevel item = field[level];
      int o = 68 + level * 4;
      data[o] = item.Origin.X;
      data[o + 1] = item.Origin.Y;
      data[o + 2] = item.Origin.Z;
      data[o + 3] = item.VoxelSize;
      data[84 + level * 4] = item.Range;
    }

    ShelterMapTransform shelter = _shelterTransform;
    data[ShelterOffset] = shelter.OriginX;
    data[101] = shelter.OriginY;
    // The cell size is stored as a reciprocal and falls back to zero when CellMetres is not
    // positive, which avoids a division by zero.
    data[102] = shelter.CellMetres > 0f ? 1f / shelter.CellMetres : 0f;
    data[103] = shelter.LowestZ;
    data[104] = shelter.HeightScale;
    data[105] = shelter.HeadroomMetres;
    data[106] = shelter.ReachMetres;
    data[107] = shelter.IsPresent ? 1f : 0f;
    data[108] = shelter.Width;
    data[109] = shelter.Height;
  }

  /// <summary>Composite the reflection result over the lit scene.</summary>
  /// <param name="target">Where the composite writes; the lit scene when null.</param>
  private void RecordReflectionComposite(
    SceneTargetSet scene,
    bool isolate,
    IRhiTextureView? target = null)
  {
    // The composite reads this frame's reflection, depth and normal targets through the shared
    // _compositeBindings.
    ShaderBindings bindings = _compositeBindings;
    bindings.Bind("uReflection", scene.View(SceneTargetId.Reflection));
    bindings.Bind("uDepth", scene.View(SceneTargetId.Depth));
    bindings.Bind("uNormal", scene.View(SceneTargetId.Normal));
    // With no target given, the composite writes into the scene's lit target.
    IRhiRenderPassEncoder pass = Encoder().BeginRenderPass(new RhiRenderPassDescriptor(
      new[] { new RhiColorAttachment(target ?? scene.View(SceneTargetId.Lit)) },
      Label: "glazing.composite"));
    try
    {
      // Viewport and scissor cover the scene size. isolate selects _compositeReplace, which has no
      // blend state, over the additive pipeline.
      pass.SetViewport(0, 0, scene.Width, scene.Height);
      pass.SetScissor(0, 0, scene.Width, scene.Height);
      (isolate ? _compositeReplace : _compositeAdd).Draw(pass, bindings.GroupFor(0));
    }
    finally
    {
      // The encoder is disposed even if the draw throws.
      pass.Dispose();
    }
  }

  private void EnsureGlazingReflection()
  {
    // Once the compute pass exists, every other glazing resource is assumed to exist as well.
    if (_glassReflect is not null)
    {
      return;
    }
    _glassReflect = new ComputePass(
      _device, ShaderModuleId.GlassReflect5, "glazing.reflect",
      new ShaderVariant("software"));
    // The block holds ReflectFloats floats and is sized for FramesInFlight frames.
    _glassReflectBlock = new ComputeParameters(_device, sizeInBytes: ReflectFloats * sizeof(float), framesInFlight: FramesInFlight, "glazing.reflect");
    _reflectStandIns = new StandInTextures(_device, "glazing.standin");
    _standInRecords = _device.CreateBuffer(new RhiBufferDescriptor(
      SurfaceBlockBytes, RhiBufferUsage.Storage, "glazing.records"));
    _reflectSampler = _device.CreateSampler(new RhiSamplerDescriptor(Label: "glazing.linear"));

    // A single fragment-stage layout built from the composite shader's reflection serves both
    // pipelines and the bindings.
    ShaderReflection composite = ShaderCatalog.GetReflection(ShaderModuleId.GlazingComposite);
    _compositeLayout = _device.CreateBindGroupLayout(new RhiBindGroupLayoutDescriptor(
      ShaderBindingLayout.EntriesFor(composite, RhiShaderStages.Fragment),
      "glazing.composite"));
    RhiTextureFormat litFormat = SceneTargetSet.FormatOf(SceneTargetId.Lit);
    // Colour adds source to destination. Alpha uses Zero and One factors, so the destination alpha
    // is kept.
    RhiBlendState add = new(
      new RhiBlendComponent(RhiBlendFactor.One, RhiBlendFactor.One, RhiBlendOperation.Add),
      new RhiBlendComponent(RhiBlendFactor.Zero, RhiBlendFactor.One, RhiBlendOperation.Add));
    _compositeAdd = new FullscreenPipeline(
      _device, ShaderModuleId.GlazingComposite, _compositeLayout, litFormat, add);
    _compositeReplace = new FullscreenPipeline(
      _device, ShaderModuleId.GlazingComposite, _compositeLayout, litFormat);
    _compositeBindings = new ShaderBindings(
      _device, composite, new[] { _compositeLayout }, RhiShaderStages.Fragment,
      "glazing.composite");
  }

  /// <summary>
  /// Returns null when the handle is invalid or its id is not registered in _storageBuffers.
  /// </summary>
  private IRhiBuffer? BufferOf(StorageBufferHandle handle)
    => handle.IsValid && _storageBuffers.TryGetValue(handle.Id, out IRhiBuffer? buffer)
      ? buffer
      : null;

  /// <summary>
  /// Matches names ordinally. Enumerable.First throws if no binding has that name.
  /// </summary>
  private static ShaderBinding Slot(ShaderReflection reflection, string name)
    => reflection.Bindings.First(binding => string.Equals(binding.Name, name, StringComparison.Ordinal));

  /// <summary>
  /// Null-conditional calls allow disposal before creation. RHI handles are released only when they
  /// implement IDisposable.
  /// </summary>
  private void DisposeGlazingReflection()
  {
    _compositeBindings?.Dispose();
    _compositeReplace?.Dispose();
    _compositeAdd?.Dispose();
    (_compositeLayout as IDisposable)?.Dispose();
    (_reflectSampler as IDisposable)?.Dispose();
    (_standInRecords as IDisposable)?.Dispose();
    _reflectStandIns?.Dispose();
    _glassReflectBlock?.Dispose();
    (_tracedAlbedoSampler as IDisposable)?.Dispose();
    _glassReflectTraced?.Dispose();
    _glassReflect?.Dispose();
  }
}
