/*
 * Builds water render pipelines with the sun direction, sun colour, ambient light and an
 * above/below-water flag baked in as shader constants, and caches them keyed on those values. The
 * cache holds at most eight pipelines. When it is full, For evicts the entry inserted earliest and
 * retires it if a retired-resources list was supplied; otherwise it disposes the pipeline at once.
 * All pipelines share one shader module and one layout made from the material and cube bind group
 * layouts plus 128 bytes of push data.
 */
using FentaTec.Core.Numerics;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Mesh3D;

/// <summary>
/// One pipeline per distinct <see cref="WaterShading"/>, keyed on the constants baked into the pipeline. Surfaces seen
/// from above and from below cull opposite faces.
/// </summary>
public sealed class WaterPipelineCache : IDisposable
{
    public const int PushDataBytes = 128;

    /// <summary>
    /// Specialization-constant IDs for the sun direction components.
    /// </summary>
    private const int SunX = 1, SunY = 2, SunZ = 3;

    /// <summary>Bounds the number of live pipelines; the oldest entry is evicted first.</summary>
    private const int MaxPipelines = 8;

    private readonly IRhiDevice _device;
    private readonly RhiTextureFormat _targetFormat;
    private readonly RhiTextureFormat _depthFormat;
    private readonly bool _linearScene;
    private readonly IRhiShaderModule _module;
    private readonly ShaderReflection _reflection;
    /// <summary>
    /// Optional: when it is null, evicted pipelines are disposed immediately.
    /// </summary>
    private readonly RetiredResources? _retired;
    private readonly Dictionary<Key, IRhiRenderPipeline> _pipelines = [];
    /// <summary>
    /// Keys in insertion order. A cache hit does not move its key, so eviction removes the
    /// oldest-created pipeline, not the least recently used one.
    /// </summary>
    private readonly List<Key> _order = [];
    private bool _disposed;

    public WaterPipelineCache(IRhiDevice device, IRhiBindGroupLayout materialLayout, IRhiBindGroupLayout cubeLayout, RhiTextureFormat targetFormat, RhiTextureFormat depthFormat, bool linearScene, RetiredResources? retired = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(materialLayout);
        ArgumentNullException.ThrowIfNull(cubeLayout);
        _device = device;
        _targetFormat = targetFormat;
        _depthFormat = depthFormat;
        _linearScene = linearScene;
        _retired = retired;
        _reflection = ShaderCatalog.GetReflection(ShaderModuleId.Water);
        _module = device.CreateShaderModule(new RhiShaderModuleDescriptor(ShaderModuleId.Water, Label: "Water"));
        Layout = device.CreatePipelineLayout(new RhiPipelineLayoutDescriptor([materialLayout, cubeLayout], PushDataBytes, RhiShaderStages.Vertex | RhiShaderStages.Fragment, "Water"));
    }

    public IRhiPipelineLayout Layout { get; }

    public IRhiRenderPipeline For(in WaterShading shading)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // The key compares the exact constant values, so any change to the sun or ambient values,
        // however small, produces a new pipeline and may trigger an eviction.
        Key key = new(shading.IsAboveWater, shading.SunDirection, shading.SunColour, shading.Ambient);
        if (_pipelines.TryGetValue(key, out IRhiRenderPipeline? cached))
            return cached;

        // With MaxPipelines = 8, requesting a ninth distinct key evicts _order[0] before the new
        // pipeline is created.
        if (_order.Count >= MaxPipelines)
        {
            Key oldest = _order[0];
            _order.RemoveAt(0);
            // Removing the key from both collections keeps _order and _pipelines in step.
            if (_pipelines.Remove(oldest, out IRhiRenderPipeline? old))
            {
                if (_retired is { } retired)
                    retired.Retire(old);
                else
                    old.Dispose();
            }
        }

        // Creation happens after eviction, so the count never exceeds MaxPipelines.
        cached = Create(key);
        _pipelines[key] = cached;
        _order.Add(key);
        return cached;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        // Remaining pipelines are disposed directly here, even when a retired-resources list
        // exists.
        foreach (IRhiRenderPipeline pipeline in _pipelines.Values)
            pipeline.Dispose();
        _pipelines.Clear();
        _order.Clear();

        Layout.Dispose();
        _module.Dispose();
    }

    private IRhiRenderPipeline Create(Key key)
    {
        // Constant 12 is 1 for a linear scene. Constant 66 is 1 when the target is not sRGB, the
        // reverse of the tracer's constant 65. Constant 64 is always 0.
        IReadOnlyDictionary<int, RhiConstant> fragment = ShaderConstants.Declared(_reflection, new Dictionary<int, RhiConstant>
        {
            [SunX] = RhiConstant.Of(key.Sun.X),
            [SunY] = RhiConstant.Of(key.Sun.Y),
            [SunZ] = RhiConstant.Of(key.Sun.Z),
            [6] = RhiConstant.Of(key.Ambient.X),
            [7] = RhiConstant.Of(key.Ambient.Y),
            [8] = RhiConstant.Of(key.Ambient.Z),
            [9] = RhiConstant.Of(key.Colour.X),
            [10] = RhiConstant.Of(key.Colour.Y),
            [11] = RhiConstant.Of(key.Colour.Z),
            [12] = RhiConstant.Of(_linearScene ? 1 : 0),
            [64] = RhiConstant.Of(0),
            [66] = RhiConstant.Of(_targetFormat.IsSrgb() ? 0 : 1),
        });

        // Surfaces seen from above and from below cull opposite windings, clockwise when above and
        // counter-clockwise when below.
        CullMode cull = key.IsAboveWater ? CullMode.Clockwise : CullMode.CounterClockwise;
        RhiRenderPipelineDescriptor descriptor = new(
            Layout,
            new RhiShaderStage(_module, _reflection.EntryPointFor(ShaderStage.Vertex).Name, fragment),
            new RhiShaderStage(_module, _reflection.EntryPointFor(ShaderStage.Fragment).Name, fragment),
            Mesh3DPipelineCache.VertexLayouts(),
            [new RhiColorTargetState(_targetFormat, Mesh3DPipelineCache.BlendFor(BlendMode.AlphaBlend))],
            Mesh3DPipelineCache.DepthStateFor(DepthState.TestAndWrite, _depthFormat),
            new RhiPrimitiveState(RhiPrimitiveTopology.TriangleList, Mesh3DPipelineCache.CullFor(cull)),
            Label: "Water-" + (key.IsAboveWater ? "above" : "below"));
        return _device.CreateRenderPipeline(descriptor);
    }

    /// <summary>
    /// The record struct supplies value equality and hashing over all four fields, which is what
    /// makes it usable as the dictionary key.
    /// </summary>
    private readonly record struct Key(bool IsAboveWater, Vector3f Sun, Vector3f Colour, Vector3f Ambient);
}
