/*
 * Decides each frame whether glass panes get reflections, and records them. It leaves with only a
 * status when the scene, sky, panes, settings or debug view rule it out. Otherwise it picks the
 * traced sweep variant when the world can be traced and its cache binds, and the plain sweep if
 * not. It then fills the parameter block, binds the scene targets, dispatches over the whole scene
 * and adds the result through the reflection composite. The status string records which path ran.
 */
using FentaTec.Rendering.Pipeline.Compute;
using FentaTec.Rendering.Pipeline.RayTracing;
using FentaTec.Rendering.Pipeline.Targets;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline;

public sealed partial class GraphicsDevice
{
    /// <summary>
    /// The glass panes' reflections: once panes reached the frame, the glazing sweep writes what
    /// they reflect — traced against the world where it can, read from the surface cache
    /// otherwise — and the composite adds it over the lit scene.
    /// </summary>
    private void RecordGlazingReflection()
    {
        // Debug views other than None and Ssr skip the sweep, as do a missing scene or sky, no
        // glass panes, or reflections turned off.
        if (_scene is not { } scene || _sky is not { } sky || _glassPanes == 0 || !_reflectionSettings.Enabled
            || _debugView is not (DebugView.None or DebugView.Ssr))
        {
            _glazingReflection = "not reflecting";
            return;
        }

        EnsureGlazingReflection();
        bool traced = WillTraceReflections() && TracedWorld is not null;
        // The ray-query variant is created on first use and kept; the plain pass must already
        // exist after EnsureGlazingReflection.
        ComputePass reflect = traced
            ? _glassReflectTraced ??= new ComputePass(_device, ShaderModuleId.GlassReflect5, "glazing.reflect",
                new ShaderVariant("rayquery"))
            : _glassReflect!;
        bool bound = BindReflectionWorld(reflect);
        // The traced sweep counts only when the world's cache was bound with it.
        traced &= bound;
        IRhiSampler sampler = _reflectSampler!;
        if (traced)
        {
            ITracedWorld world = TracedWorld!;
            reflect.Bind("uScene", world.TraceableScene);
            reflect.Bind(CutoutMasksTexture, world.CutoutMasks, sampler);
            // Optional inputs are bound only when the chosen shader declares them.
            if (reflect.Declares("uTracedAlbedo"))
            {
                reflect.Bind("uTracedAlbedo", world.TracedAlbedo,
                    _tracedAlbedoSampler ??= _device.CreateSampler(new RhiSamplerDescriptor(Label: "glazing.albedo")));
            }
        }

        Span<float> block = stackalloc float[ReflectFloats];
        WriteReflectBlock(block, scene, in _distanceFieldBinding, RawLighting, 1f, traced,
            traced ? TracedWorld!.HitRecordHandle : 0UL);
        reflect.Bind("uLit", scene.View(SceneTargetId.Lit), sampler);
        reflect.Bind("uSceneDepth", scene.View(SceneTargetId.Depth), sampler);
        reflect.Bind("uNormal", scene.View(SceneTargetId.Normal), sampler);
        reflect.Bind("uMaterial", scene.View(SceneTargetId.Material), sampler);
        reflect.Bind("uBaseColour", scene.View(SceneTargetId.BaseColour), sampler);
        if (reflect.Declares("uGlassLayer")) reflect.Bind("uGlassLayer", scene.View(SceneTargetId.GlassLayer), sampler);
        if (reflect.Declares("uGlassDepth")) reflect.Bind("uGlassDepth", scene.View(SceneTargetId.GlassDepth), sampler);
        if (reflect.Declares("uSkyView")) reflect.Bind("uSkyView", sky.SkyViewTable, sampler);
        reflect.Bind("uReflection", scene.View(SceneTargetId.Reflection));
        reflect.Bind("p", _glassReflectBlock!.Write<float>(FrameSlot, block));
        // Any sampler the shader declares but was not bound above gets the reflection sampler.
        reflect.BindRemainingSamplers(sampler);

        using (IRhiComputePassEncoder pass = Encoder().BeginComputePass(
                   new RhiComputePassDescriptor(_profiler.Time(RenderStage.Reflections, "glazing-reflection"), "glazing.reflect")))
        {
            reflect.Dispatch(pass, scene.Width, scene.Height);
        }

        // The composite must follow the dispatch, since it reads the reflection target the sweep
        // just wrote.
        RecordReflectionComposite(scene, false);
        // With traced false, a bound world cache means the surface cache was read; otherwise only
        // the screen was.
        _glazingReflection = traced
            ? "reflecting what the world traces"
            : bound ? "reflecting the surface cache" : "reflecting the screen";
    }
}
