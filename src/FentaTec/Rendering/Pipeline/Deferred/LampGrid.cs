using FentaTec.Rendering.Pipeline.Compute;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Deferred;

/// <summary>
/// The screen's lamp grid: for every 16-pixel tile, which of the frame's lamps can reach it, so
/// the shading pass tests each pixel against its tile's lamps rather than all of them.
/// </summary>
/// <remarks>
/// The grid is a storage buffer of 32-bit words: a header of <see cref="HeaderWords"/> (tiles
/// across, tiles down, tile size in pixels, words per tile), then one bit mask of
/// <see cref="WordsPerTile"/> words per tile, row by row, bit <c>n</c> standing for lamp
/// <c>n</c>. Each frame in flight has its own grid, so a frame being built never overwrites one
/// the GPU still shades with. <see cref="Empty"/> is a grid of no tiles, which reaches no lamp.
/// </remarks>
public sealed class LampGrid : IDisposable
{
    /// <summary>The side of a tile, in pixels.</summary>
    public const int TileSize = 16;

    /// <summary>The words ahead of the tiles.</summary>
    public const int HeaderWords = 4;

    /// <summary>One bit per lamp the lamp block can hold.</summary>
    public const int WordsPerTile = (DeferredLocalLight.Maximum + 31) / 32;

    private const int BlockFloats = 12;

    private readonly IRhiDevice _device;
    private readonly RetiredResources _retired;
    private readonly ComputePass _build;
    private readonly ComputeParameters _parameters;
    private readonly ComputeParameters _lamps;
    private readonly IRhiBuffer?[] _grids;
    private int _slot;
    private bool _disposed;

    public LampGrid(IRhiDevice device, int framesInFlight, RetiredResources retired)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(retired);
        ArgumentOutOfRangeException.ThrowIfLessThan(framesInFlight, 1);
        _device = device;
        _retired = retired;
        _build = new ComputePass(device, ShaderModuleId.LampGrid, "lamp.grid");
        _parameters = new ComputeParameters(device, BlockFloats * sizeof(float), framesInFlight, "lamp.grid");
        _lamps = new ComputeParameters(device, DeferredLampBlock.Floats * sizeof(float), framesInFlight, "lamp.grid.lamps");
        _grids = new IRhiBuffer?[framesInFlight];

        // The empty grid's header reads zero tiles, so no pixel finds a lamp in it.
        Empty = device.CreateBuffer(new RhiBufferDescriptor(
            (HeaderWords + WordsPerTile) * sizeof(uint), RhiBufferUsage.Storage | RhiBufferUsage.CopyDestination,
            "lamp.grid.empty"));
        RhiDeviceWrites.WriteBuffer<uint>(device, Empty, 0, new uint[HeaderWords + WordsPerTile]);
    }

    /// <summary>The grid last recorded; <see cref="Empty"/> before the first record.</summary>
    public IRhiBuffer Buffer => _grids[_slot] ?? Empty;

    /// <summary>A grid with no tiles, for frames that built none.</summary>
    public IRhiBuffer Empty { get; }

    /// <summary>The tiles needed to cover a dimension.</summary>
    public static int TilesFor(int pixels) => Math.Max(1, (pixels + TileSize - 1) / TileSize);

    /// <summary>
    /// Records the build of the frame slot's grid over a <paramref name="width"/> by
    /// <paramref name="height"/> scene from the lamp block of <see cref="DeferredLampBlock.Floats"/>.
    /// </summary>
    public void Record(IRhiComputePassEncoder pass, int width, int height, DepthUnprojection unprojection,
        ReadOnlySpan<float> lamps, int frameInFlight)
    {
        ArgumentNullException.ThrowIfNull(pass);
        ObjectDisposedException.ThrowIf(_disposed, this);
        int tilesX = TilesFor(width), tilesY = TilesFor(height);
        _slot = frameInFlight % _grids.Length;
        var grid = Grid(_slot, tilesX * tilesY);

        Span<float> block = stackalloc float[BlockFloats];
        block[0] = width;
        block[1] = height;
        block[2] = tilesX;
        block[3] = tilesY;
        block[4] = TileSize;
        block[5] = WordsPerTile;
        block[6] = unprojection.XScale;
        block[7] = unprojection.YScale;
        block[8] = unprojection.Near;
        block[9] = unprojection.Far;
        _build.Bind("p", _parameters.Write<float>(frameInFlight, block));
        _build.Bind("uLamps", _lamps.Write(frameInFlight, lamps));
        _build.Bind("uGrid", grid);
        // One invocation per tile; each writes its own mask, and the first writes the header.
        _build.Dispatch(pass, tilesX, tilesY);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var grid in _grids)
            grid?.Dispose();
        Empty.Dispose();
        _build.Dispose();
        _parameters.Dispose();
        _lamps.Dispose();
    }

    /// <summary>The slot's grid, grown when the tiles no longer fit; the old one is retired.</summary>
    private IRhiBuffer Grid(int slot, int tiles)
    {
        var bytes = (ulong)(HeaderWords + tiles * WordsPerTile) * sizeof(uint);
        if (_grids[slot] is { } grid && grid.SizeInBytes >= bytes) return grid;
        if (_grids[slot] is { } old) _retired.Retire(old);
        return _grids[slot] = _device.CreateBuffer(new RhiBufferDescriptor(bytes, RhiBufferUsage.Storage, $"lamp.grid.{slot}"));
    }
}
