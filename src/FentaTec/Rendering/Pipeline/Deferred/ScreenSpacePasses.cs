/*
 * Records two screen-space compute dispatches and fills the ambient occlusion parameter block they
 * share a layout with. ScreenSpacePasses owns both compute passes, their parameter buffers
 * (created with framesInFlight) and one sampler used by every sampled binding. RecordVelocity
 * writes a 52-float reprojection block and dispatches over the full target size. RecordOcclusion
 * fills the 56-float block through AmbientOcclusionParameters.Write, reads this frame's and the
 * previous frame's depth and occlusion, and dispatches at the occlusion target's own size. After
 * Dispose, both record methods throw ObjectDisposedException.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using FentaTec.Core.Logging;
using FentaTec.Rendering.Pipeline.Compute;
using FentaTec.Rendering.Pipeline.Targets;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Temporal;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Deferred;

/// <summary>
/// Screen-space compute passes: a velocity publish from this frame's depth and its
/// reprojection, and an ambient occlusion pass accumulated against its previous frame.
/// </summary>
[Experimental(DiagnosticCodes.ExperimentalApi)]
[SuppressMessage("Reliability", "IDISP017:Single instance disposed by multiple owners",
    Justification = "This owns both compute passes and their shared sampler.")]
public sealed class ScreenSpacePasses : IDisposable
{
    private readonly ComputePass _velocity;
    private readonly ComputePass _occlusion;
    private readonly ComputeParameters _velocityParameters;
    private readonly ComputeParameters _occlusionParameters;
    private readonly IRhiSampler _sampler;
    private bool _disposed;

    /// <summary>Prepares one velocity-publish and one ambient-occlusion pass.</summary>
    public ScreenSpacePasses(IRhiDevice device, int framesInFlight)
    {
        ArgumentNullException.ThrowIfNull(device);
        _velocity = new ComputePass(device, ShaderModuleId.VelocityPublish, "velocity");
        _occlusion = new ComputePass(device,
            ShaderModuleId.AmbientOcclusion, "occlusion");
        // The 52-float size must agree with the block RecordVelocity allocates and writes each
        // frame.
        _velocityParameters = new ComputeParameters(device, 52 * sizeof(float),
            framesInFlight, "velocity");
        _occlusionParameters = new ComputeParameters(device, AmbientOcclusionParameters.Floats * sizeof(float),
            framesInFlight, "occlusion");
        // Nearest filtering with clamp-to-edge addressing on all three axes, so depth and history
        // reads take single texels and are not blended or wrapped at the borders.
        _sampler = device.CreateSampler(new RhiSamplerDescriptor(
            RhiFilter.Nearest, RhiFilter.Nearest, RhiFilter.Nearest,
            RhiAddressMode.ClampToEdge, RhiAddressMode.ClampToEdge, RhiAddressMode.ClampToEdge,
            1, null, 0, 1000, "screen"));
    }

    /// <summary>Publishes this frame's velocity from its depth and reprojection.</summary>
    public void RecordVelocity(IRhiComputePassEncoder pass, SceneTargetSet targets,
        in TemporalFrameState state, int frameInFlight)
    {
        ArgumentNullException.ThrowIfNull(pass);
        ArgumentNullException.ThrowIfNull(targets);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Same 52 floats as the parameter buffer; TemporalParameters.WriteReprojection fills it
        // from the frame state.
        Span<float> block = stackalloc float[52];
        TemporalParameters.WriteReprojection(block, in state);
        _velocity.Bind("uDepth", targets.View(SceneTargetId.Depth), _sampler);
        _velocity.Bind("uVelocity", targets.View(SceneTargetId.Velocity));
        // The frameInFlight index is passed with the block, so each frame in flight writes its own
        // parameters.
        _velocity.Bind("p", _velocityParameters.Write(frameInFlight, block));
        // Velocity is dispatched at the full scene target size, unlike occlusion, which uses its
        // own target's size.
        _velocity.Dispatch(pass, targets.Width, targets.Height, 1);
    }

    /// <summary>Computes and accumulates one AO observation at the occlusion target's size.</summary>
    public void RecordOcclusion(
        IRhiComputePassEncoder pass,
        SceneTargetSet targets,
        in TemporalFrameState state,
        in AmbientOcclusionSettings settings,
        long frameIndex,
        int frameInFlight,
        bool hasHistory = true,
        bool velocityValid = false)
    {
        ArgumentNullException.ThrowIfNull(pass);
        ArgumentNullException.ThrowIfNull(targets);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // This target's size drives both the block's target size and the dispatch. For example, a
        // 960x540 occlusion target with a 1920x1080 state gives 960x540 in floats 32..35,
        // 1920x1080 in 36..39, and a 960x540 dispatch.
        var occlusion = targets.Current(SceneTargetId.Occlusion);
        Span<float> block = stackalloc float[AmbientOcclusionParameters.Floats];
        AmbientOcclusionParameters.Write(block, in state, in settings, occlusion.Width, occlusion.Height,
            frameIndex, hasHistory, velocityValid);
        _occlusion.Bind("uDepth", targets.View(SceneTargetId.Depth), _sampler);
        _occlusion.Bind("uVelocity", targets.View(SceneTargetId.Velocity));
        _occlusion.Bind("uOcclusion", occlusion.View);
        // Previous-frame occlusion and depth let the shader accumulate against history; hasHistory
        // and velocityValid in the block tell it whether that history and the velocity can be
        // used.
        _occlusion.Bind("uPreviousOcclusion", targets.PreviousView(SceneTargetId.Occlusion), _sampler);
        _occlusion.Bind("uPreviousDepth", targets.PreviousView(SceneTargetId.PreviousDepth), _sampler);
        _occlusion.Bind("p", _occlusionParameters.Write(frameInFlight, block));
        _occlusion.Dispatch(pass, occlusion.Width, occlusion.Height, 1);
    }

    /// <summary>Releases all owned objects.</summary>
    public void Dispose()
    {
        // Repeated Dispose calls return here, so no owned object is disposed twice.
        if (_disposed) return;
        _disposed = true;
        _sampler.Dispose();
        _occlusionParameters.Dispose();
        _velocityParameters.Dispose();
        _occlusion.Dispose();
        _velocity.Dispose();
    }
}

/// <summary>
/// The ambient occlusion pass parameter block.
/// <para>
/// Layout (floats): 0..15 viewToWorld rotation (this frame); 16..31 previous viewToWorld
/// rotation, transposed; 32..35 occlusion target size; 36..39 reprojection viewport size;
/// 40..43 unprojection: xScale, yScale, near, far; 44..47 radius, intensity, relative depth
/// tolerance, falloff power; 48..50 camera delta; 51 frameIndex modulo <see cref="NoiseCycle"/>;
/// 52 hasHistory; 53 velocityValid.
/// </para>
/// </summary>
public static class AmbientOcclusionParameters
{
    /// <summary>Shader interface floats.</summary>
    public const int Floats = 56;

    /// <summary>The cursor wrap, a prime.</summary>
    public const int NoiseCycle = 1021;

    /// <summary>The relative depth-agreement tolerance.</summary>
    public const float RelativeDepthTolerance = 0.02F;

    /// <summary>The depth falloff exponent.</summary>
    public const float FalloffPower = 1.5F;

    /// <summary>Fills the 56-float parameter block.</summary>
    public static void Write(Span<float> block, in TemporalFrameState state,
        in AmbientOcclusionSettings settings, int occlusionWidth, int occlusionHeight,
        long frameIndex, bool hasHistory, bool velocityValid = false)
    {
        // Any length other than exactly 56 throws, rather than writing a partial or overrunning
        // block.
        if (block.Length != Floats) throw new ArgumentException(
            $"The occlusion block is exactly {Floats} floats.", nameof(block));
        // Clearing first leaves every slot that is not written below, such as 54 and 55, at zero
        // instead of holding stale stack data.
        block.Clear();
        TemporalParameters.WriteRotation(block, 0, state.ViewToWorld);
        // When the matrix is a pure rotation, its transpose is its inverse, so slots 16..31 carry
        // the previous frame's world-to-view rotation.
        TemporalParameters.WriteRotation(block, 16, state.PreviousViewToWorld.Transposed());
        TemporalParameters.WriteSize(block[32..], occlusionWidth, occlusionHeight);
        TemporalParameters.WriteSize(block[36..], state.Width, state.Height);
        block[40] = state.Unprojection.XScale;
        block[41] = state.Unprojection.YScale;
        block[42] = state.Unprojection.Near;
        block[43] = state.Unprojection.Far;
        block[44] = settings.Radius;
        block[45] = settings.Intensity;
        block[46] = RelativeDepthTolerance;
        block[47] = FalloffPower;
        block[48] = state.CameraDelta.X;
        block[49] = state.CameraDelta.Y;
        block[50] = state.CameraDelta.Z;
        // The frame index wraps to a small value that a float holds exactly. For example, frame
        // 2050 gives 2050 % 1021 = 8. A negative index gives a negative value, because C#'s %
        // keeps the dividend's sign.
        block[51] = frameIndex % NoiseCycle;
        // Flags go to the shader as 1 or 0 floats.
        block[52] = hasHistory ? 1F : 0F;
        block[53] = velocityValid ? 1F : 0F;
    }
}
