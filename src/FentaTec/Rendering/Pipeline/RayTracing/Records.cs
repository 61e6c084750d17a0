namespace FentaTec.Rendering.Pipeline.RayTracing;

using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Rendering.Rhi;

/// <summary>
/// The mesh a placement references: the buffers it was built from and their
/// capacities.
/// </summary>
public readonly record struct TracedMeshBuffers(
	IRhiBuffer Vertices,
	IRhiBuffer Indices,
	int VertexCapacity,
	int IndexCapacity,
	int DrawableIndexCount,
	/// <summary>Whether the observed vertices may move in place and so refit a structure.</summary>
	bool Animated,
	/// <summary>Whether the vertices are device storage, whose content may be rewritten in place.</summary>
	bool Storage,
	/// <summary>
	/// The model's content revision.
	/// </summary>
	int ContentVersion);

/// <summary>
/// The index range, texture and emission of a placement's triangles.
/// </summary>
public readonly record struct TracedSurface(int IndexOffset, int IndexCount, uint TextureId, float Emissive = 0f);

/// <summary>
/// The contract a traced world fulfils: meshes and textures are observed or forgotten, then
/// RecordSceneUpdate turns those changes into the structures traced this frame.
/// </summary>
public interface ITracedWorld
{
	IRhiAccelerationStructure WorldScene { get; }
	bool IsWorldReady { get; }

	/// <summary>
	/// Whether the world may be traced this frame; the same as <see cref="IsWorldReady"/>.
	/// </summary>
	public bool IsWorldSettled => IsWorldReady;

	IRhiTextureView TracedAlbedo { get; }
	IRhiAccelerationStructure TraceableScene { get; }
	int PlacementCount { get; }
	TracedWorldStatistics Statistics { get; }

	/// <summary>
	/// The shader handle of the hit-record buffer.
	/// </summary>
	ulong HitRecordHandle { get; }

	IRhiTextureView CutoutMasks { get; }
	void ObserveTexture(uint textureId, ReadOnlySpan<Bgra32> pixels, int width, int height);
	/// <summary>
	/// A placement traces the index range its surface names, tagged with the given mask.
	/// </summary>
	void Observe(uint meshId, in TracedMeshBuffers mesh, in Matrix4f worldTransform, in TracedSurface surface, RayMask mask);
	/// <summary>
	/// A shadow caster names only an index count, with no texture or emission.
	/// </summary>
	void ObserveCaster(uint meshId, in TracedMeshBuffers mesh, in Matrix4f worldTransform, int indexCount);
	void Forget(uint meshId);
	void ForgetTexture(uint textureId);
	void Reset();

	/// <summary>
	/// Registers any meshes and placements observed or removed since the last call and builds
	/// the traceable surface list.
	/// </summary>
	void RecordSceneUpdate(IRhiCommandEncoder encoder, RhiTimestampWrites? timestamps = null);

	/// <summary>
	/// Lifts or restores the limit on admitted placements. Does nothing by default.
	/// </summary>
	void SetUnlimitedAdmission(bool unlimited) { }
}
