/*
 * Renders volumetric fog into a 3D grid with two compute dispatches per frame. Ensure sizes two
 * scattering volumes and one integrated volume to the grid derived from the screen size and slice
 * count. Record fills one parameter block, runs the scatter pass into the current scattering
 * volume while sampling the other as history, then runs the integrate pass over that result into
 * the integrated volume. _current flips after each frame, and _hasHistory, _frameIndex and Slices
 * carry state between frames. A traced scatter variant, built on first use, takes the scene and
 * cutout masks in place of the lamp maps.
 */
using FentaTec.Core.Numerics;
using FentaTec.Rendering.Pipeline.Compute;
using FentaTec.Rendering.Pipeline.Passes;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Deferred;

/// <summary>Volumetric fog: march, integrate, gather.</summary>
/// <remarks>
/// The scattering volume is double-buffered, so each frame reads the previous one as
/// its history.
/// </remarks>
public sealed class VolumetricFog : IDisposable
{
    /// <summary>
    /// The lamp-map block's length in floats: the field uniforms, then the lamp maps' matrices,
    /// depths and slots, as the device writes them.
    /// </summary>
    public const int LampMapBlockFloats = 4504;

    private readonly IRhiDevice _device;
    private readonly RetiredResources _retired;
    private readonly ComputePass _scatter;
    /// <summary>
    /// Created on the first traced frame and kept; it stays null until then, which Dispose allows
    /// for.
    /// </summary>
    private ComputePass? _scatterTraced;
    private readonly ComputePass _integrate;
    private readonly ComputeParameters _parameters;
    private readonly ComputeParameters _lampMapParameters;
    /// <summary>
    /// Never written after allocation, so it holds zeros; it is uploaded when no valid lamp-map
    /// block is given, so the slot still receives a full-length block.
    /// </summary>
    private readonly float[] _noLampMaps = new float[LampMapBlockFloats];
    private readonly IRhiSampler _sampler;
    private readonly StandInTextures _standIns;
    /// <summary>
    /// Written and read alternately: _current picks the volume written this frame, and the other
    /// holds the previous frame's output.
    /// </summary>
    private readonly IRhiTexture?[] _scattering = new IRhiTexture?[2];

    private IRhiTexture? _integrated;
    /// <summary>
    /// Grid size in cells as returned by VolumetricFogParameters.Grid, compared as a whole in
    /// Ensure to detect a change.
    /// </summary>
    private (int X, int Y, int Z) _grid;
    private int _current;
    private bool _hasHistory;
    /// <summary>
    /// Counts recorded frames for the parameter block and is never reset, even on a resize.
    /// </summary>
    private long _frameIndex;
    private bool _disposed;

    public VolumetricFog(IRhiDevice device, int framesInFlight, RetiredResources retired)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(retired);

        _device = device;
        _retired = retired;
        _scatter = new ComputePass(device, ShaderModuleId.FogScatter, "fog.scatter");
        _integrate = new ComputePass(device, ShaderModuleId.FogIntegrate, "fog.integrate");
        _parameters = new ComputeParameters(device, VolumetricFogParameters.Floats * sizeof(float), framesInFlight, "fog");
        _lampMapParameters = new ComputeParameters(device, LampMapBlockFloats * sizeof(float),
            framesInFlight, "fog.lampmaps");
        _sampler = device.CreateSampler(new RhiSamplerDescriptor(
            RhiFilter.Linear, RhiFilter.Linear, RhiFilter.Linear,
            RhiAddressMode.ClampToEdge, RhiAddressMode.ClampToEdge, RhiAddressMode.ClampToEdge,
            LodMin: 0f, LodMax: 1000f, Label: "fog"));
        _standIns = new StandInTextures(device, "fog.standin");
    }

    public IRhiTextureView? Integrated => _integrated?.View;

    /// <summary>How the cascade splits were spread over the depth slices on the most recent frame.</summary>
    public FogSliceDistribution Slices { get; private set; } = FogSliceDistribution.None;

    /// <summary>
    /// Only the history flag drops; the volumes and _frameIndex stay.
    /// </summary>
    public void Invalidate() => _hasHistory = false;

    public void Ensure(int width, int height, int slices)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var grid = VolumetricFogParameters.Grid(width, height, slices);
        // An equal grid keeps the volumes even when width or height changed, as long as Grid maps
        // them to the same cell counts.
        if (_integrated is not null && grid == _grid)
            return;

        Release();

        _grid = grid;
        for (var i = 0; i < _scattering.Length; i++)
            _scattering[i] = CreateVolume($"fog.scattering.{i}");
        _integrated = CreateVolume("fog.integrated");
    }

    public void Record(
        IRhiComputePassEncoder pass,
        int frameInFlight,
        in VolumetricFogFrame fog,
        in VolumetricFogCamera camera,
        IRhiTextureView shadowMap,
        IRhiTextureView skyIrradiance,
        ReadOnlySpan<Matrix4f> cascadeMatrices,
        ReadOnlySpan<float> cascadeSplits,
        int cascadeCount,
        IRhiTextureView shelterMap,
        in ShelterMapTransform shelter,
        IRhiTextureView? clipmaps = null,
        IRhiAccelerationStructure? world = null,
        IRhiTextureView? cutoutMasks = null,
        IRhiTextureView? lampMaps = null,
        ReadOnlyMemory<float> lampMapBlock = default)
    {
        ArgumentNullException.ThrowIfNull(pass);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Returns without dispatching before Ensure has made all three volumes.
        if (_integrated is not { } integrated || _scattering[0] is null || _scattering[1] is null)
            return;

        // A jump this large is the camera having been teleported.
        if (camera.CameraDelta.LengthSquared > 64f)
            _hasHistory = false;

        // With _current at 0, volume 0 is written and volume 1 is sampled; after the XOR below,
        // the next frame writes 1 and samples 0.
        var current = _scattering[_current]!;
        var history = _scattering[_current ^ 1]!;
        Span<float> block = stackalloc float[VolumetricFogParameters.Floats];
        // Write fills the block and returns the slice distribution it used. _hasHistory is read
        // after the jump check, so a delta of (6, 6, 0), squared length 72 and above 64, makes
        // this frame ignore its history, while (4, 4, 4) at 48 does not.
        Slices = VolumetricFogParameters.Write(block, in fog, in camera, _grid, cascadeMatrices, cascadeSplits,
            cascadeCount, in shelter, _frameIndex, _hasHistory);
        // One buffer serves both dispatches, since scatter and integrate bind the same block.
        var buffer = _parameters.Write<float>(frameInFlight, block);

        // Tracing needs the scene, the cutout masks and the fog's SunTraced flag together; if any
        // one is missing, the plain scatter pass is used.
        var traced = world is not null && cutoutMasks is not null
            && fog.SunTraced;

        // The ??= builds the traced variant once and reuses it on later traced frames.
        var scatter = traced ? _scatterTraced ??= new ComputePass(
            _device, ShaderModuleId.FogScatter, "fog.scatter.traced", new ShaderVariant("traced")) : _scatter;

        scatter.Bind("uShadowMap", shadowMap ?? StandIn(scatter, "uShadowMap"));
        scatter.Bind("uSkyIrradiance", skyIrradiance);
        scatter.Bind("uHistory", history.View, _sampler);
        scatter.Bind("uScattering", current.View);
        scatter.Bind("uShelterMap", shelterMap ?? StandIn(scatter, "uShelterMap"));
        scatter.Bind("uClipmaps", clipmaps ?? StandIn(scatter, "uClipmaps"), _sampler);
        if (traced)
        {
            // The world is only bound when the sun is traced.
            scatter.Bind("uScene", world!);
            scatter.Bind("uCutoutMasks", cutoutMasks!, _sampler);
        }
        else
        {
            var lampMapped = lampMaps is not null
                && lampMapBlock.Length == LampMapBlockFloats;
            scatter.Bind("uFogLampMaps", lampMapped ? lampMaps! : StandIn(scatter, "uFogLampMaps"));
            scatter.Bind("uFogLampMapParams", _lampMapParameters.Write<float>(frameInFlight,
                lampMapped ? lampMapBlock.Span : (ReadOnlySpan<float>)_noLampMaps));
        }
        scatter.Bind("p", buffer);
        scatter.Dispatch(pass, _grid.X, _grid.Y, _grid.Z);

        _integrate.Bind("uScattering", current.View);
        _integrate.Bind("uIntegrated", integrated.View);
        _integrate.Bind("p", buffer);
        // Dispatched over X by Y with a depth of 1, unlike the scatter's full X by Y by Z.
        _integrate.Dispatch(pass, _grid.X, _grid.Y, 1);

        // Flips which volume is written next, making this frame's output the next frame's history.
        _current ^= 1;
        _hasHistory = true;
        _frameIndex++;
    }

    /// <summary>
    /// Disposes everything directly, including the traced variant if it was ever built; repeat
    /// calls return early.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        foreach (var volume in _scattering)
            volume?.Dispose();
        _integrated?.Dispose();
        _standIns.Dispose();
        _sampler.Dispose();
        _parameters.Dispose();
        _lampMapParameters.Dispose();
        _integrate.Dispose();
        _scatterTraced?.Dispose();
        _scatter.Dispose();
    }

    /// <summary>
    /// Looks up the binding by exact, case-sensitive name in the pass's reflection; First throws if
    /// the program declares no binding of that name.
    /// </summary>
    private IRhiTextureView StandIn(ComputePass pass, string name) => _standIns.For(pass.Program.Reflection.Bindings.First(
        binding => string.Equals(binding.Name, name, StringComparison.Ordinal)));

    private IRhiTexture CreateVolume(string label) => _device.CreateTexture(new RhiTextureDescriptor(
        _grid.X, _grid.Y, RhiTextureFormat.Rgba16Float,
        RhiTextureUsage.Storage | RhiTextureUsage.Sampled,
        DepthOrArrayLayers: _grid.Z, Dimension: RhiTextureViewDimension.Texture3D, Label: label));

    /// <summary>
    /// Retires the old volumes instead of disposing them, drops the history and resets Slices;
    /// _current and _frameIndex carry over.
    /// </summary>
    private void Release()
    {
        for (var i = 0; i < _scattering.Length; i++)
            if (_scattering[i] is { } volume)
            {
                _retired.Retire(volume);
                _scattering[i] = null;
            }
        if (_integrated is { } integrated)
        {
            _retired.Retire(integrated);
            _integrated = null;
        }
        _hasHistory = false;
        Slices = FogSliceDistribution.None;
    }
}
