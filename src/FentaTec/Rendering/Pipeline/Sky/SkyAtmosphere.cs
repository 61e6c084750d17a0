using System.Numerics;

using FentaTec.Core.Numerics;
using FentaTec.Rendering.Pipeline.Compute;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Sky;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Sky;

/// <summary>
/// The atmospheric sky. Two of the four tables are one-shot, built on the
/// first recorded frame: the optical-depth table and the multiple-scattering
/// operator. The other two, the sky-view table and the ambient lighting of
/// the ground it feeds, are rebuilt whenever the sky conditions no longer
/// look like the ones the last tables were built for.
/// </summary>
public sealed class SkyAtmosphere : IDisposable
{
    /// <summary>The optical-depth table (cosine of the zenith angle by altitude).</summary>
    public const int TransmittanceWidth = 256, TransmittanceHeight = 64;

    /// <summary>The multiple-scattering operator.</summary>
    public const int MultiScatterSize = 32;

    /// <summary>The sky above the local horizon.</summary>
    public const int SkyViewWidth = 192, SkyViewHeight = 104;

    /// <summary>
    /// The ambient lighting: one row of eight four-float texels, of which the
    /// first <c>IrradianceFloats</c> floats are handed back from a readback.
    /// </summary>
    public const int IrradianceWidth = 8, IrradianceFloats = 28;

    private readonly IRhiDevice _device;
    private readonly IRhiTexture _transmittance;
    private readonly IRhiTexture _multiScatter;
    private readonly IRhiTexture _skyView;
    private readonly IRhiTexture _irradiance;
    private readonly IRhiSampler _sampler;
    private readonly ComputePass _transmittancePass, _multiScatterPass, _skyViewPass, _irradiancePass;
    private readonly ComputeParameters _transmittanceBlock, _multiScatterBlock, _skyViewBlock, _irradianceBlock;
    private readonly IRhiBuffer[] _readback;
    private readonly IRhiReadback?[] _pending;
    private readonly int[] _slotBuild; // which SkyViewBuilds index a slot was recorded for
    private readonly bool[] _slotSubmitted; // whether a slot's readback has been requested
    private int _nextReadback;
    private const int ReadbackSlots = 4;

    private bool _staticTablesBuilt;
    private bool _dynamicBuilt;
    private SkyConditions _last;
    private bool _disposed;

    /// <summary>
    /// Creates the tables, the passes that fill them and a ring of readback
    /// buffers. A slot cannot be recorded into again until its earlier
    /// readback has come back, so no copy ever waits on the GPU. Each slot
    /// carries the build it was copied at.
    /// </summary>
    public SkyAtmosphere(IRhiDevice device, int framesInFlight)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentOutOfRangeException.ThrowIfLessThan(framesInFlight, 1);
        _device = device;
        _transmittance = Table(TransmittanceWidth, TransmittanceHeight, RhiTextureFormat.Rgba16Float, "sky.transmittance");
        _multiScatter = Table(MultiScatterSize, MultiScatterSize, RhiTextureFormat.Rgba16Float, "sky.multiscatter");
        _skyView = Table(SkyViewWidth, SkyViewHeight, RhiTextureFormat.Rgba16Float, "sky.view");
        _irradiance = Table(IrradianceWidth, 1, RhiTextureFormat.Rgba32Float, "sky.irradiance");
        _sampler = device.CreateSampler(new RhiSamplerDescriptor(
            RhiFilter.Linear, RhiFilter.Linear, RhiFilter.Linear,
            RhiAddressMode.ClampToEdge, RhiAddressMode.ClampToEdge, RhiAddressMode.ClampToEdge,
            1, null, 0.0f, 1000.0f, "sky.linear"));

        _transmittancePass = new ComputePass(device, ShaderModuleId.SkyTransmittance, "sky.transmittance");
        _multiScatterPass = new ComputePass(device, ShaderModuleId.SkyMultiScatter, "sky.multiscatter");
        _skyViewPass = new ComputePass(device, ShaderModuleId.SkyView, "sky.view");
        _irradiancePass = new ComputePass(device, ShaderModuleId.SkyIrradiance, "sky.irradiance");

        _transmittanceBlock = new ComputeParameters(device, 96, framesInFlight, "sky.transmittance");
        _multiScatterBlock = new ComputeParameters(device, 96, framesInFlight, "sky.multiscatter");
        _skyViewBlock = new ComputeParameters(device, 96, framesInFlight, "sky.view");
        _irradianceBlock = new ComputeParameters(device, 96, framesInFlight, "sky.irradiance");

        // At least ReadbackSlots rows, and one per frame in flight beyond
        // that. A slot is reused only after its readback has been observed
        // done, so a slot still in flight simply makes the copy wait.
        int rows = Math.Max(framesInFlight, ReadbackSlots);
        // All four arrays are indexed by the same slot number and always have the same length.
        _readback = new IRhiBuffer[rows];
        _pending = new IRhiReadback[rows];
        _slotBuild = new int[rows];
        _slotSubmitted = new bool[rows];
        // -1 marks a slot that holds no copy yet; any real build number is 0 or more.
        Array.Fill(_slotBuild, -1);
        for (int i = 0; i < rows; i++)
            _readback[i] = device.CreateBuffer(new RhiBufferDescriptor(
                (ulong)RhiBufferTextureCopy.AlignRow(IrradianceWidth * 16), RhiBufferUsage.CopyDestination | RhiBufferUsage.MapRead, $"sky.readback{i}"));
        // Views are bound once here; the tables are never recreated, so the bindings stay valid
        // for the object's life.
        Bind();
    }

    /// <summary>The finished sky-view table.</summary>
    public IRhiTextureView SkyViewTable => _skyView.View;
    /// <summary>The optical-depth table.</summary>
    public IRhiTextureView TransmittanceTable => _transmittance.View;
    /// <summary>The multiple-scattering operator.</summary>
    public IRhiTextureView MultiScatterTable => _multiScatter.View;

    /// <summary>The eight-texel ambient table the ground is lit by.</summary>
    public IRhiTextureView IrradianceTable => _irradiance.View;

    /// <summary>The sampler over the sky tables.</summary>
    public IRhiSampler Sampler => _sampler;

    /// <summary>Whether the once-only tables have been recorded.</summary>
    public bool StaticTablesBuilt => _staticTablesBuilt;

    /// <summary>How many times the sky-view table has been rebuilt.</summary>
    public int SkyViewBuilds { get; private set; }

    /// <summary>
    /// Records the frame's sky work: the two one-shot tables on the first
    /// call, and the sky view plus the ambient table again only when the sky
    /// has moved off the last table. Returns whether the sky-view table (and
    /// therefore the ambient lighting) was rebuilt this frame.
    /// </summary>
    public bool Record(IRhiComputePassEncoder pass, int frameInFlight, in SkyConditions conditions)
    {
        ArgumentNullException.ThrowIfNull(pass);
        ObjectDisposedException.ThrowIf(_disposed, this);
        Span<float> parameters = stackalloc float[24];

        if (!_staticTablesBuilt)
        {
            // The one-shot tables are built from fixed conditions rather than the caller's, so
            // later changes to the conditions never call for rebuilding them.
            var elevation = new SkyConditions(default, default, 0.0f, 1.0f, 0.0f, 0.0f, default, default, 1.0f);
            SkyParameters.Write(parameters, TransmittanceWidth, TransmittanceHeight, elevation);
            _transmittancePass.Bind("p", _transmittanceBlock.Write(frameInFlight, (ReadOnlySpan<float>)parameters), 0, 0);
            _transmittancePass.Dispatch(pass, TransmittanceWidth, TransmittanceHeight);

            SkyParameters.Write(parameters, MultiScatterSize, MultiScatterSize, elevation);
            _multiScatterPass.Bind("p", _multiScatterBlock.Write(frameInFlight, (ReadOnlySpan<float>)parameters), 0, 0);
            _multiScatterPass.Dispatch(pass, MultiScatterSize, MultiScatterSize);
            _staticTablesBuilt = true;
        }

        // The one-shot tables are recorded before this early return, so they are built on the
        // first call even when the sky-view table is not rebuilt.
        if (_dynamicBuilt && _last.LooksLike(conditions)) return false;

        SkyParameters.Write(parameters, SkyViewWidth, SkyViewHeight, conditions);
        _skyViewPass.Bind("p", _skyViewBlock.Write(frameInFlight, (ReadOnlySpan<float>)parameters), 0, 0);
        _skyViewPass.Dispatch(pass, SkyViewWidth, SkyViewHeight);

        // The ambient pass is handed the same parameters as the sky view, so both tables always
        // describe one set of conditions and SkyViewBuilds numbers both.
        _irradiancePass.Bind("p", _irradianceBlock.Write(frameInFlight, (ReadOnlySpan<float>)parameters), 0, 0);
        // One dispatch of the ambient pass covers the whole eight-texel row.
        _irradiancePass.Dispatch(pass, 1, 1);

        _last = conditions;
        _dynamicBuilt = true;
        SkyViewBuilds++;
        return true;
    }

    /// <summary>
    /// Copies the computed ambient lighting into the frame's readback buffer.
    /// A slot whose earlier copy has not come back is skipped.
    /// </summary>
    public void RecordReadback(IRhiCommandEncoder encoder, int frameInFlight)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Frames past the ring's size wrap; with four rows and frame 5 the slot is 1.
        int slot = frameInFlight % _readback.Length;

        // The slot is reusable once its earlier readback has been observed
        // done; this never stalls the CPU, it only declines to record into a
        // slot still in flight, so an in-flight build number cannot be marked
        // as carrying data it does not.
        if (_pending[slot] is { IsComplete: false }) return;
        encoder.CopyTextureToBuffer(
            new RhiTextureRegion(_irradiance), new RhiBufferTextureCopy(
                _readback[slot], 0, RhiBufferTextureCopy.AlignRow(IrradianceWidth * 16), 1),
            new RhiExtent3D(IrradianceWidth, 1, 1));
        // The completed readback is dropped so the next request maps the new copy instead of
        // returning the data of the earlier one.
        _pending[slot]?.Dispose();
        _pending[slot] = null;
        // Stamped with the current build, so a copy recorded after Record on the same frame
        // carries that frame's rebuild.
        _slotBuild[slot] = SkyViewBuilds;
    }

    /// <summary>
    /// Copies the newest <c>IrradianceTable</c> into the next slot of the ring
    /// and returns its index, or -1 when that slot's earlier readback is still
    /// in flight. The slot is not read back until it is requested.
    /// </summary>
    public int RecordNextReadback(IRhiCommandEncoder encoder)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        ObjectDisposedException.ThrowIf(_disposed, this);
        int slot = _nextReadback % _readback.Length;
        if (_pending[slot] is { IsComplete: false }) return -1;
        encoder.CopyTextureToBuffer(
            new RhiTextureRegion(_irradiance), new RhiBufferTextureCopy(
                _readback[slot], 0, RhiBufferTextureCopy.AlignRow(IrradianceWidth * 16), 1),
            new RhiExtent3D(IrradianceWidth, 1, 1));
        _pending[slot]?.Dispose();
        _pending[slot] = null;
        _slotBuild[slot] = SkyViewBuilds;
        // A new copy is not yet requested, so TryReadNewest ignores this slot until
        // RequestReadback marks it.
        _slotSubmitted[slot] = false;
        // The cursor advances only when a copy was recorded; a -1 return leaves it so the same
        // slot is tried again next time.
        _nextReadback = (_nextReadback + 1) % _readback.Length;
        return slot;
    }

    /// <summary>
    /// Reads the newest irradiance built after <paramref name="afterBuild"/>,
    /// scanning every requested slot whose readback has returned, not just
    /// the current one. Returns false, with <paramref name="build"/> left at
    /// <paramref name="afterBuild"/>, when nothing settled is newer.
    /// </summary>
    public bool TryReadNewest(int afterBuild, Span<float> destination, out int build)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        build = afterBuild;
        // Too short a destination is refused before any slot is touched, with build still equal to
        // afterBuild.
        if (destination.Length < IrradianceFloats) return false;
        int chosen = -1;
        for (int i = 0; i < _readback.Length; i++)
        {
            // A slot is skipped unless it was requested and carries a build newer than the best
            // found so far; a slot never recorded holds -1 and so never qualifies for an
            // afterBuild of -1 or more.
            if (!_slotSubmitted[i] || _slotBuild[i] <= build) continue;
            var readback = _pending[i];
            if (readback is null) continue;
            // A zero wait only polls; either test passing counts the slot as returned. Slots are
            // scanned in index order and build is raised as each newer one is found, so the
            // highest build among settled slots wins whatever its position in the ring.
            if (readback.Wait(TimeSpan.Zero) || readback.IsComplete) { chosen = i; build = _slotBuild[i]; }
        }

        if (chosen < 0) return false;
        // The texels are RGBA32Float, so the bytes cast straight to floats; only the first
        // IrradianceFloats of the 32 are copied out.
        var data = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(_pending[chosen]!.GetData());
        data.Slice(0, IrradianceFloats).CopyTo(destination);
        return true;
    }

    /// <summary>The build a readback slot was copied at.</summary>
    public int BuildOf(int frameInFlight) => _slotBuild[frameInFlight % _slotBuild.Length];

    /// <summary>
    /// Asks for a slot's irradiance to be read back. The request starts the
    /// transfer; a later read takes whatever it returned with.
    /// </summary>
    public void RequestReadback(int frameInFlight)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        int slot = frameInFlight % _readback.Length;
        _slotSubmitted[slot] = true;
        // A readback already made for this slot is kept, so repeated requests do not start a
        // second transfer for the same copy.
        _pending[slot] ??= _device.ReadBuffer(_readback[slot]);
    }

    /// <summary>
    /// The slot's readback, if its transfer has returned.
    /// </summary>
    public bool TryReadIrradiance(int frameInFlight, Span<float> destination)
        => TryReadIrradiance(frameInFlight, destination, wait: TimeSpan.Zero);

    /// <summary>
    /// The same read, willing to wait up to <paramref name="wait"/> for the
    /// transfer to return. With a zero wait a transfer still in flight is
    /// simply not adopted yet.
    /// </summary>
    public bool TryReadIrradiance(int frameInFlight, Span<float> destination, TimeSpan wait)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (destination.Length < IrradianceFloats) return false;
        int slot = frameInFlight % _readback.Length;
        // Reading a slot that was never requested starts its transfer here; with a zero wait the
        // first call then usually returns false.
        var readback = _pending[slot] ??= _device.ReadBuffer(_readback[slot]);
        if (!readback.Wait(wait) && !readback.IsComplete) return false;
        var data = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(readback.GetData());
        data.Slice(0, IrradianceFloats).CopyTo(destination);
        return true;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Readbacks go before the buffers they map, and passes before the tables and sampler bound
        // into them.
        foreach (var readback in _pending) readback?.Dispose();
        foreach (var buffer in _readback) buffer.Dispose();
        _irradianceBlock.Dispose();
        _skyViewBlock.Dispose();
        _multiScatterBlock.Dispose();
        _transmittanceBlock.Dispose();
        _irradiancePass.Dispose();
        _skyViewPass.Dispose();
        _multiScatterPass.Dispose();
        _transmittancePass.Dispose();
        _sampler.Dispose();
        _irradiance.Dispose();
        _skyView.Dispose();
        _multiScatter.Dispose();
        _transmittance.Dispose();
    }

    private IRhiTexture Table(int width, int height, RhiTextureFormat format, string label)
        => _device.CreateTexture(new RhiTextureDescriptor(
            width, height, format, RhiTextureUsage.Storage | RhiTextureUsage.Sampled, Label: label));

    /// <summary>
    /// Each pass reads what the ones behind it wrote — the transmittance table
    /// feeds the multiple scatter, the sky view reads both, and the ambient
    /// table reads the sky view.
    /// </summary>
    private void Bind()
    {
        _transmittancePass.Bind("uTransmittance", _transmittance.View);

        _multiScatterPass.Bind("uTransmittanceLut", _transmittance.View, _sampler);
        _multiScatterPass.Bind("uMultiScatter", _multiScatter.View);

        _skyViewPass.Bind("uTransmittanceLut", _transmittance.View, _sampler);
        _skyViewPass.Bind("uMultiScatterLut", _multiScatter.View, _sampler);
        _skyViewPass.Bind("uSkyView", _skyView.View);

        _irradiancePass.Bind("uSkyView", _skyView.View, _sampler);
        _irradiancePass.Bind("uIrradiance", _irradiance.View);
    }
}
