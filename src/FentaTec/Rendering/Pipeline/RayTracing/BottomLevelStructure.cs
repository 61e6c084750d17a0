namespace FentaTec.Rendering.Pipeline.RayTracing;

using FentaTec.Rendering.Rhi;

/// <summary>
/// A bottom-level acceleration structure for one mesh, built from its triangle
/// geometries and optionally refittable.
/// </summary>
internal sealed class BottomLevelStructure : IDisposable
{
	private readonly RhiTriangleGeometry[] _geometries;
	private bool _disposed;

	public BottomLevelStructure(
		IRhiAccelerationStructures structures,
		IReadOnlyList<RhiTriangleGeometry> geometries,
		bool allowUpdate = false)
	{
		ArgumentNullException.ThrowIfNull(structures);
		ArgumentNullException.ThrowIfNull(geometries);
		if (geometries.Count == 0)
		{
			throw new ArgumentException("A bottom-level structure needs at least one geometry.", nameof(geometries));
		}

		// The geometries are copied so later changes to the caller's list cannot alter the
		// structure; RepointVertices edits only this copy.
		_geometries = [.. geometries];
		AllowUpdate = allowUpdate;
		// Sizes are queried with these flags, so an AllowUpdate structure reserves the room a
		// refit needs.
		Flags = RhiAccelerationBuildOptions.PreferFastTrace |
			(allowUpdate ? RhiAccelerationBuildOptions.AllowUpdate : RhiAccelerationBuildOptions.None);

		// The structure is created at exactly the queried size, so geometry counts must not grow
		// after construction.
		RhiAccelerationStructureSizes sizes = structures.BottomLevelSizes(_geometries, Flags);
		BuildScratchSize = sizes.BuildScratchSize;
		UpdateScratchSize = sizes.UpdateScratchSize;
		StructureSize = sizes.StructureSize;
		RhiAccelerationStructureDescriptor descriptor = new(
			RhiAccelerationStructureKind.BottomLevel,
			sizes.StructureSize,
			"mesh structure");
		Structure = structures.Create(ref descriptor);
	}

	public IRhiAccelerationStructure Structure { get; }

	/// <summary>
	/// The handle an instance descriptor names.
	/// </summary>
	public ulong InstanceReference => Structure.InstanceReference;

	public RhiAccelerationBuildOptions Flags { get; }
	public ulong StructureSize { get; }
	public ulong BuildScratchSize { get; }
	public ulong UpdateScratchSize { get; }
	public bool AllowUpdate { get; }

	/// <summary>
	/// Whether the structure has been built once.
	/// </summary>
	public bool IsBuilt { get; private set; }

	/// <summary>
	/// Whether the next build may refit this structure rather than build it afresh.
	/// </summary>
	public bool Refits => AllowUpdate && IsBuilt;

	/// <summary>The scratch the next build will need.</summary>
	public ulong ScratchSize => Refits ? UpdateScratchSize : BuildScratchSize;

	/// <summary>
	/// Names a different vertex buffer, for a model whose geometry streamed into
	/// another slice of the shared vertex arena.
	/// </summary>
	public void RepointVertices(IRhiBuffer vertices)
	{
		ArgumentNullException.ThrowIfNull(vertices);
		// Every geometry shares the one vertex buffer, so each is repointed together; index
		// buffers and offsets are kept.
		for (int geometry = 0; geometry < _geometries.Length; geometry++)
		{
			_geometries[geometry] = _geometries[geometry] with { Vertices = vertices };
		}
	}

	/// <summary>
	/// The build to submit, which marks the structure refittable thereafter.
	/// </summary>
	public RhiBottomLevelBuild DescribeBuild((IRhiBuffer Buffer, ulong Offset) scratch)
	{
		// Refits is read before IsBuilt is set, so the first build is always a full build even
		// when updates are allowed.
		RhiBottomLevelBuild build = new(
			Structure,
			_geometries.ToArray(),
			Flags,
			Refits,
			scratch.Buffer,
			scratch.Offset);
		IsBuilt = true;
		return build;
	}

	public void Dispose()
	{
		// Dispose may be called more than once; the structure is released only the first time.
		if (_disposed)
		{
			return;
		}

		_disposed = true;
		Structure.Dispose();
	}
}
