namespace FentaTec.Rendering.Pipeline.RayTracing;

using FentaTec.Core.Diagnostics;
using FentaTec.Rendering.Rhi;

/// <summary>
/// Recycles the one buffer every hit record lives in.
/// </summary>
/// <remarks>
/// Runs freed by destroyed placements return to the free list only after a few
/// frames, and neighbouring free runs are coalesced, so placing and destroying
/// geometry repeatedly does not exhaust the record array.
/// </remarks>
internal sealed class HitRecordAllocator : IDisposable
{
	private const int MaxRecords = 16384;
	/// <summary>
	/// Eight frames is how long a released run is held before reuse, which must cover every frame
	/// still in flight.
	/// </summary>
	private const int RecordRetireFrames = 8;
	private const int RecordSize = 32;

	private readonly IRhiDevice _device;
	private readonly IFentaTecLogger? _logger;
	private readonly IRhiBuffer _records;
	private int _recordCount;
	private readonly List<(int Start, int Count)> _freeRecords = [];
	private readonly List<(int Frame, int Start, int Count)> _releasedRecords = [];
	private bool _recordOverflow;

	public HitRecordAllocator(IRhiDevice device, IFentaTecLogger? logger)
	{
		_device = device;
		_logger = logger;
		RhiBufferDescriptor descriptor = new(
			MaxRecords * RecordSize,
			RhiBufferUsage.Storage | RhiBufferUsage.ShaderDeviceAddress,
			"traced world hit records");
		_records = device.CreateBuffer(ref descriptor);
	}

	public ulong Handle => _records.ShaderHandle;

	/// <summary>Rewrites only the four flag bytes a visibility change concerns.</summary>
	public void RewriteFlag(int record, uint flagWord)
	{
		uint[] flag = [flagWord];
		// The flag word sits in the last four bytes of each 32-byte record, so record 3 writes at
		// byte 124.
		RhiDeviceWrites.WriteBuffer(_device, _records, (ulong)(record * RecordSize + 28), flag);
	}

	/// <summary>
	/// Claims one record per surface and writes them: the mesh's vertex and index buffer
	/// addresses, the surface's first index, its mask and colour layers, and its flag word.
	/// </summary>
	/// <returns>The first record of the run, or -1 when the record array is spent.</returns>
	public int Write(IRayTracedMesh mesh, List<RayTracedSurface> surfaces)
	{
		ArgumentNullException.ThrowIfNull(mesh);
		ArgumentNullException.ThrowIfNull(surfaces);
		int start = Allocate(surfaces.Count);
		if (start < 0)
		{
			// Reported once; later refusals are the same condition.
			if (!_recordOverflow)
				_logger?.Warning("Rendering", $"The traced world's {MaxRecords} hit records are spent; further geometry is not traced.");
			_recordOverflow = true;
			return -1;
		}

		// Eight words a record: two 64-bit addresses, then the first index, the mask layer, the
		// colour layer and the flag word, which RewriteFlag finds in the last four bytes.
		uint[] words = new uint[surfaces.Count * (RecordSize / sizeof(uint))];
		ulong vertices = mesh.Vertices.ShaderHandle, indices = mesh.Indices.ShaderHandle;
		for (int i = 0; i < surfaces.Count; i++)
		{
			RayTracedSurface surface = surfaces[i];
			int at = i * (RecordSize / sizeof(uint));
			words[at] = (uint)vertices;
			words[at + 1] = (uint)(vertices >> 32);
			words[at + 2] = (uint)indices;
			words[at + 3] = (uint)(indices >> 32);
			words[at + 4] = (uint)surface.IndexOffset;
			words[at + 5] = unchecked((uint)surface.MaskLayer);
			words[at + 6] = unchecked((uint)surface.AlbedoLayer);
			words[at + 7] = surface.FlagWord;
		}

		RhiDeviceWrites.WriteBuffer(_device, _records, (ulong)(start * RecordSize), words);
		return start;
	}

	/// <summary>
	/// Claims a contiguous run, or reports that the record array is spent.
	/// </summary>
	private int Allocate(int count)
	{
		// First fit in address order; a run larger than needed is split and its tail kept free.
		for (int range = 0; range < _freeRecords.Count; range++)
		{
			(int start, int available) = _freeRecords[range];
			if (available >= count)
			{
				if (available == count)
				{
					_freeRecords.RemoveAt(range);
				}
				else
				{
					_freeRecords[range] = (start + count, available - count);
				}

				return start;
			}
		}

		// Only when no free run fits does the array grow, and a request past 16384 records returns
		// -1 rather than throwing.
		if (_recordCount + count > MaxRecords)
		{
			return -1;
		}

		int allocated = _recordCount;
		_recordCount += count;
		return allocated;
	}

	/// <summary>
	/// Parks a destroyed placement's run until the device is guaranteed to have
	/// finished reading it.
	/// </summary>
	/// <remarks>
	/// Returning it to the free list at once would let a new placement overwrite
	/// records that a frame still in flight may be reading.
	/// </remarks>
	public void Release(int start, int count, int frame)
	{
		if (count > 0)
		{
			// A release at frame 100 becomes reusable when Reclaim is called with frame 108 or
			// later; empty runs are ignored.
			_releasedRecords.Add((frame + RecordRetireFrames, start, count));
		}
	}

	/// <summary>
	/// Returns every run whose frame has passed, coalescing neighbours so repeated
	/// placement and destruction cannot fragment the record array.
	/// </summary>
	public void Reclaim(int frame)
	{
		// Iterating backwards lets entries be removed without skipping the next one.
		for (int pending = _releasedRecords.Count - 1; pending >= 0; pending--)
		{
			(int due, int start, int count) = _releasedRecords[pending];
			if (due > frame)
			{
				continue;
			}

			_releasedRecords.RemoveAt(pending);
			int position = 0;
			// The free list stays sorted by start, which the neighbour merges below depend on.
			while (position < _freeRecords.Count && _freeRecords[position].Start < start)
			{
				position++;
			}

			_freeRecords.Insert(position, (start, count));
			// Merging the following run first keeps position pointing at the combined run for the
			// merge with its predecessor.
			if (position + 1 < _freeRecords.Count &&
				start + count == _freeRecords[position + 1].Start)
			{
				_freeRecords[position] = (start, count + _freeRecords[position + 1].Count);
				_freeRecords.RemoveAt(position + 1);
			}

			if (position > 0 &&
				_freeRecords[position - 1].Start + _freeRecords[position - 1].Count == start)
			{
				_freeRecords[position - 1] = (
					_freeRecords[position - 1].Start,
					_freeRecords[position - 1].Count + _freeRecords[position].Count);
				_freeRecords.RemoveAt(position);
			}
		}

		// A free run ending at the high-water mark is handed back to the tail, so a freed run
		// [90,100) with count 100 drops the count to 90.
		if (_freeRecords.Count > 0 &&
			_freeRecords[^1].Start + _freeRecords[^1].Count == _recordCount)
		{
			_recordCount = _freeRecords[^1].Start;
			_freeRecords.RemoveAt(_freeRecords.Count - 1);
		}
	}

	public void Reset()
	{
		// Runs still parked are dropped too, so Reset is only sound once the device has finished
		// with every record.
		_recordCount = 0;
		_recordOverflow = false;
		_freeRecords.Clear();
		_releasedRecords.Clear();
	}

	public void Dispose() => _records.Dispose();
}
