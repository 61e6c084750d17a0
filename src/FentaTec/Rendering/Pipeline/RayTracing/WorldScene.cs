using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using FentaTec.Rendering.Rhi;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;

namespace FentaTec.Rendering.Pipeline.RayTracing {
	internal readonly record struct WorldSceneGeometry(
		BottomLevelStructure Structure,
		int IndexCount,
		// The geometry's base slot in the shared hit-record buffer. A
		// group's hit records are contiguous and every sub-geometry keeps
		// its surface record at base + group index.
		int RecordBase,
		int RecordCount);

	internal sealed class WorldScene : IDisposable {
		// One instance per distinct world placement.
		private const int MaxInstances = 16384;
		// The instance capacity the scene was actually sized for.
		private readonly int _capacity;
		private readonly RayTracingScene _scene;
		private readonly Dictionary<uint, WorldSceneGeometry> _geometries = new();
		// The frame on which each static placement was last observed.
		private readonly Dictionary<WorldScenePlacement, int> _placed = new();
		private int _observedThisPass;
		private int _observedLastPass;
		private const int RigidMoverBuilds = 3;
		private int _staticCount;
		private int _frame;
		private const int MaxNewGeometriesPerFrame = 8;
		private readonly HitRecordAllocator _records;
		private int _newThisFrame;
		private bool _grewThisFrame;
		private int _quietFrames;
		// The world is complete once no new placement has appeared for
		// this many presented frames.
		private const int SettledFrames = 30;
		private readonly List<RhiAccelerationInstance> _instances = new();
		// Parallel per-instance bookkeeping: which placement a static
		// instance was published for and which mesh owns each instance.
		private readonly List<WorldScenePlacement> _instancePlacements = new();
		private readonly List<uint> _instanceMeshIds = new();
		private bool _instancesChanged;
		private readonly HashSet<uint> _forgotten = new();
		private readonly HashSet<uint> _skinned = new();
		// Meshes treated as moving: animated meshes and rigid movers.
		// Their instances are bound afresh every frame.
		private readonly HashSet<uint> _movers = new();
		// Moving placements bound this frame, so that none is bound twice.
		private readonly HashSet<WorldScenePlacement> _movedThisFrame = new();
		// Instance-identity changes this frame: a mesh gaining and losing a
		// static placement in the same frame is the signature of a rigid
		// mover.
		private readonly HashSet<uint> _gainedStatic = new();
		private readonly HashSet<uint> _lostStatic = new();
		private readonly Dictionary<uint, int> _movingBuilds = new();
		private readonly Dictionary<uint, int> _casterVersions = new();
		private readonly Dictionary<uint, int> _casterRecords = new();
		private readonly Dictionary<uint, List<RayTracedSurface>> _surfaces = new();
		private readonly HashSet<uint> _stale = new();
		private bool _disposed;

		public WorldScene(IRhiDevice device,
				IRhiAccelerationStructures structures,
				IFentaTecLogger logger) {
			ArgumentNullException.ThrowIfNull(device);
			ArgumentNullException.ThrowIfNull(structures);
			ArgumentNullException.ThrowIfNull(logger);
			_capacity = Math.Min(MaxInstances, structures.MaxInstances);
			_scene = new RayTracingScene(device, structures, _capacity);
			_records = new HitRecordAllocator(device, logger);
		}

		public IRhiAccelerationStructure TopLevel => _scene.TopLevel;
		public bool IsReady => _scene.IsReady;
		public (ulong Accelerations, ulong Builds, ulong Scratch) Memory
			=> _scene.Memory;

		/// <summary>
		/// Lifts the per-frame budget on new geometry builds, for callers
		/// that have no frame rate to protect.
		/// </summary>
		public bool UnlimitedAdmission { get; set; }
		/// <summary>
		/// Whether the world is complete now: built, and no new placement
		/// has appeared for <see cref="SettledFrames"/> presented frames.
		/// </summary>
		public bool IsSettled => IsReady && _quietFrames >= SettledFrames;
		public int PlacementCount => _instances.Count;
		public int GeometryCount => _geometries.Count;
		public int SkinnedGeometryCount => _skinned.Count;
		public int CasterGeometryCount => _casterVersions.Count;

		/// <summary>
		/// The shared surface-record buffer's current GPU address.
		/// </summary>
		public ulong RecordHandle => _records.Handle;

		public void Observe(uint meshId, IRayTracedMesh mesh,
				in Matrix4f worldTransform, in RayTracedSurface surface,
				byte mask = 0xFF) {
			ArgumentNullException.ThrowIfNull(mesh);
			// Fewer than three indices cannot form a triangle.
			if (mesh.DrawableIndexCount < 3)
				return;
			// Skinned or procedural geometry is built to allow refits.
			bool animated = mesh.Animated;
			// Unsupported geometry's verdict is returned before any
			// allocation, so a storage mesh never lands in _surfaces,
			// _skinned or _movers and its per-frame Observe stays free.
			if (mesh.Storage)
				return;
			// A mesh may carry more surfaces than were recorded at first
			// observation; a grown geometry is rebuilt once for the whole
			// mesh.
			List<RayTracedSurface> groups = SurfacesFor(
					meshId, mesh, surface, out bool grew);
			if (_geometries.TryGetValue(meshId, out WorldSceneGeometry existing)
					&& (grew || _stale.Contains(meshId))
					&& (UnlimitedAdmission
						|| _newThisFrame < MaxNewGeometriesPerFrame)) {
				if (BuildGeometry(mesh, groups, animated) is { } rebuilt) {
					_geometries[meshId] = rebuilt;
					// Re-emitted: the old structure and its records are
					// retired.
					_scene.RetireStructure(existing.Structure);
					_records.Release(existing.RecordBase,
							existing.RecordCount, _frame);
					_stale.Remove(meshId);
				} else {
					// A failed rebuild leaves the old geometry in place and marked stale, so a
					// later observation retries.
					_stale.Add(meshId);
				}
				// Counted whether or not the rebuild succeeded, so failing rebuilds still use up
				// this frame's budget.
				_newThisFrame++;
			}
			if (animated) _skinned.Add(meshId);
			if (animated && _movers.Add(meshId)) _instancesChanged = true;
			bool moving = _movers.Contains(meshId);
			// A moving mesh is bound where it is this frame: keying its
			// instance by where it was first observed would keep the first
			// pose forever.
			WorldScenePlacement placement = default;
			// The set is keyed by the current transform, so the same mesh can be bound at several
			// distinct poses in one frame, but never twice at one pose.
			if (moving
					&& !_movedThisFrame.Add(
						WorldScenePlacement.From(meshId, worldTransform))) {
				// Already bound at this placement this frame; binding it
				// again would duplicate it in the TLAS.
				return;
			}
			if (!moving) {
				placement = WorldScenePlacement.From(meshId, worldTransform);
				// A placement that is known, or one facet away from a known
				// one, is the same instance seen again.
				if (KnownPlacement(placement) is { } quantised) {
					_placed[quantised] = _frame;
					// Counting the match marks this pass as one that may judge which placements
					// left view.
					_observedThisPass++;
					return;
				}
			}
			// The cap is checked only after a known static placement has been refreshed, so a full
			// scene still tracks which placements stay in view.
			if (_instances.Count >= _capacity) return;
			if (!_geometries.TryGetValue(meshId, out WorldSceneGeometry record)) {
				// The geometry budget is per frame, so a burst of newly
				// visible meshes is built over several frames.
				if (!UnlimitedAdmission
						&& _newThisFrame >= MaxNewGeometriesPerFrame) {
					_grewThisFrame = true;
					return;
				}
				if (BuildGeometry(mesh, groups, animated) is { } built) record = built;
				else {
					// No records could be written; a later observation
					// tries again.
					_grewThisFrame = true;
					return;
				}
				_geometries[meshId] = record;
				_stale.Remove(meshId);
				_newThisFrame++;
			} else if (animated) {
				// The existing animated structure is refit against the mesh's current vertices
				// instead of being rebuilt.
				record.Structure.RepointVertices(mesh.Vertices);
				_scene.Invalidate(record.Structure);
			}
			if (!moving) {
				_placed[placement] = _frame;
				_observedThisPass++;
				// A new static placement means the world is still growing,
				// so it cannot be declared settled yet.
				_grewThisFrame = true;
				_gainedStatic.Add(meshId);
			}
			bool movingInstance = moving;
			uint owner = meshId;
			// Only the low 24 bits of the record base fit the instance's index field. A base of
			// 0x1000005, for example, would be stored as 5.
			var instance = RhiAccelerationInstance.Create(worldTransform,
					unchecked((uint)(record.RecordBase & 0xFFFFFF)),
					mask,
					RhiAccelerationInstanceOptions
						.TriangleCullDisable,
					record.Structure.InstanceReference);
			AddInstance(movingInstance, owner, placement, instance);
			_instancesChanged = true;
		}

		/// <summary>
		/// An entity re-spawned at a seam decodes to a placement facet or
		/// two from where the same body was recorded before.
		/// </summary>
		private WorldScenePlacement? KnownPlacement(WorldScenePlacement placement) {
			// An exact match is tried first. Then the 26 neighbouring facets with the same mesh
			// and rotation are searched, and the first hit wins. That hit is the key refreshed, so
			// the stored key stays the first one recorded.
			if (_placed.ContainsKey(placement)) return placement;
			for (int dz = -1; dz <= 1; dz++)
				for (int dy = -1; dy <= 1; dy++)
					for (int dx = -1; dx <= 1; dx++) {
						// The zero offset is the exact key, which was already checked.
						if ((dx | dy | dz) == 0) continue;
						var candidate = placement with {
							X = placement.X + dx,
							Y = placement.Y + dy,
							Z = placement.Z + dz,
						};
						if (_placed.ContainsKey(candidate)) return candidate;
					}
			return null;
		}

		/// <summary>
		/// Static instances occupy a fixed leading block, so a new static
		/// placement is inserted at the boundary while moving instances are
		/// appended at the tail.
		/// </summary>
		private void AddInstance(bool moving, uint meshId,
				in WorldScenePlacement placement,
				in RhiAccelerationInstance instance) {
			if (moving) {
				_instances.Add(instance);
				_instanceMeshIds.Add(meshId);
			} else {
				// Inserting at the boundary keeps static instances ahead of every moving one. This
				// is what lets Record cut the moving tail with a single RemoveRange.
				_instances.Insert(_staticCount, instance);
				_instanceMeshIds.Insert(_staticCount, meshId);
				// _instancePlacements covers only the static block. Its index i matches an
				// instance index only for i < _staticCount.
				_instancePlacements.Insert(_staticCount, placement);
				_staticCount++;
			}
		}

		private List<RayTracedSurface> SurfacesFor(uint meshId,
				IRayTracedMesh mesh, in RayTracedSurface surface,
				out bool grew) {
			if (!_surfaces.TryGetValue(meshId, out List<RayTracedSurface>? list))
				_surfaces[meshId] = list = new List<RayTracedSurface>();
			RayTracedSurface incoming = surface;
			if (incoming.IndexCount < 3 || incoming.IndexOffset < 0
					|| incoming.IndexOffset + incoming.IndexCount
						> mesh.IndexCapacity) {
				// A record no traversal can hit: dropped rather than
				// indexed past the mesh and faulting the device.
				grew = false;
				return list;
			}
			for (int i = 0; i < list.Count; i++) {
				if (list[i] == incoming) {
					grew = false;
					return list;
				}
				// Same range, different emissive: the range already has a
				// traversal geometry, so rewriting its record's flag in
				// place serves with no rebuild.
				var candidate = list[i];
				candidate = candidate with { Emissive = incoming.Emissive };
				if (candidate == incoming) {
					// The flag is rewritten only when the geometry already holds a record at this
					// index. Otherwise the new flag reaches the records at the next build.
					list[i] = incoming;
					if (_geometries.TryGetValue(meshId, out var grownRecord)
							&& i < grownRecord.RecordCount)
						_records.RewriteFlag(grownRecord.RecordBase + i,
								incoming.FlagWord);
					grew = false;
					return list;
				}
			}
			list.Add(incoming);
			// A surface arriving before any geometry exists is not growth; the first build
			// includes it. Later surfaces mark the geometry stale so it is rebuilt whole.
			grew = _geometries.ContainsKey(meshId);
			if (grew) _stale.Add(meshId);
			return list;
		}

		public void ObserveCaster(uint meshId, IRayTracedMesh mesh,
				in Matrix4f worldTransform, int indexCount) {
			ArgumentNullException.ThrowIfNull(mesh);
			// A caster is one opaque surface over its first indexCount
			// indices; a count the mesh cannot hold would read past it.
			if (indexCount < 3 || indexCount > mesh.IndexCapacity)
				return;
			var synthetic = new RayTracedSurface(0, indexCount, Opaque: true,
					MaskLayer: -1, AlbedoLayer: -1);
			bool existed = _geometries.TryGetValue(meshId, out var record);
			if (!existed || !_casterVersions.TryGetValue(meshId, out int known)
					|| known != mesh.ContentVersion
					|| record.IndexCount != indexCount) {
				// Caster records are written once per mesh and reused across rebuilds. Forget
				// releases them, one record each.
				if (!_casterRecords.TryGetValue(meshId, out int records)) {
					records = _records.Write(mesh,
							new List<RayTracedSurface> { synthetic });
					// A negative result means no record could be written. The caster is then
					// skipped, with no geometry or version stored.
					if (records < 0) return;
					_casterRecords[meshId] = records;
				}
				if (existed)
					_scene.RetireStructure(record.Structure);
				// The vertex stride matches the one BuildGeometry uses, and a caster covers its
				// first indexCount indices from offset zero.
				var geometries = new[] {
					new RhiTriangleGeometry(mesh.Vertices,
						48u, (uint)mesh.VertexCapacity,
						mesh.Indices, 0, (uint)(indexCount / 3),
						Opaque: true),
				};
				record = new WorldSceneGeometry(
						_scene.AddGeometry(geometries, false),
						indexCount, records, 0);
				_geometries[meshId] = record;
				_casterVersions[meshId] = mesh.ContentVersion;
				_surfaces[meshId] = new List<RayTracedSurface> { synthetic };
			} else if (!existed) {
				return;
			}
			if (_instances.Count >= _capacity) return;
			// Unmasked: a caster shadows every light that can see it. It is
			// bound as a moving instance, so it lives for this frame only.
			const bool movingInstance = true;
			uint owner = meshId;
			var placement = default(WorldScenePlacement);
			var instance = RhiAccelerationInstance.Create(worldTransform,
					unchecked((uint)(record.RecordBase & 0xFFFFFF)),
					0xFF,
					RhiAccelerationInstanceOptions
						.TriangleCullDisable,
					record.Structure.InstanceReference);
			AddInstance(movingInstance, owner, placement, instance);
			_instancesChanged = true;
		}

		public void Record(IRhiCommandEncoder encoder,
				SubmissionClock clock,
				RhiTimestampWrites? timestamps = null) {
			_frame++;
			// Records released at earlier frames are reclaimed against the new frame number.
			_records.Reclaim(_frame);
			_newThisFrame = 0;
			// Any frame that added a static placement, or deferred or failed a build, resets the
			// streak. Otherwise the streak grows by one, so IsSettled needs SettledFrames
			// presented frames in a row with no growth.
			_quietFrames = _grewThisFrame ? 0 : _quietFrames + 1;
			_grewThisFrame = false;
			_observedLastPass = _observedThisPass;
			_observedThisPass = 0;
			// Instances are published from the scene's top-level build.
			_scene.BeforeTopLevelBuild = PublishInstances;
			_scene.RecordUpdate(encoder, clock, timestamps);
			// Static instances stay until forgotten or left behind; moving
			// instances are dropped after each frame and bound again when
			// observed.
			if (_instances.Count > _staticCount) {
				// Moving instances have no entry in _instancePlacements, so only the two parallel
				// lists are trimmed here.
				_instances.RemoveRange(_staticCount,
						_instances.Count - _staticCount);
				_instanceMeshIds.RemoveRange(_staticCount,
						_instanceMeshIds.Count - _staticCount);
				_instancesChanged = true;
			}
			_movedThisFrame.Clear();
			FileRigidMovers();
		}

		/// <summary>
		/// A mesh that keeps losing one static placement and gaining another
		/// in the same frame is moving rigidly. After
		/// <see cref="RigidMoverBuilds"/> such frames in a row it is filed as
		/// a mover; a frame without both changes ends its streak.
		/// </summary>
		private void FileRigidMovers() {
			foreach (uint mesh in _gainedStatic) {
				if (!_lostStatic.Contains(mesh)) continue;
				int builds = _movingBuilds.GetValueOrDefault(mesh) + 1;
				// The mesh is filed on the RigidMoverBuilds-th frame in a row that both gained and
				// lost a static placement, then its counter is dropped.
				if (builds >= RigidMoverBuilds) {
					_movers.Add(mesh);
					_movingBuilds.Remove(mesh);
					_instancesChanged = true;
				} else {
					_movingBuilds[mesh] = builds;
				}
			}
			if (_movingBuilds.Count > 0)
				foreach (uint mesh in new List<uint>(_movingBuilds.Keys))
					if (!_gainedStatic.Contains(mesh)
							|| !_lostStatic.Contains(mesh))
						_movingBuilds.Remove(mesh);
			_gainedStatic.Clear();
			_lostStatic.Clear();
		}

		private void PublishInstances() {
			// Mesh geometries may have been re-emitted since their
			// instances were baked; each instance is re-pointed at the
			// replacement build.
			RefreshStructureAddresses();
			if (!_instancesChanged) return;
			_scene.SetInstances(CollectionsMarshal.AsSpan(_instances));
			_instancesChanged = false;
		}

		/// <summary>
		/// Every instance still carries the reference it was baked with,
		/// and nothing else re-points one.
		/// </summary>
		private void RefreshStructureAddresses() {
			CompactForgotten();
			for (int i = 0; i < _instances.Count; i++) {
				if (!_geometries.TryGetValue(
						_instanceMeshIds[i], out var current))
					continue;
				ulong reference = current.Structure.InstanceReference;
				if (_instances[i].StructureReference != reference) {
					_instances[i] = _instances[i].Repointed(reference,
							unchecked((uint)current.RecordBase));
					_instancesChanged = true;
				}
			}
		}

		private void CompactForgotten() {
			// A static instance that the last pass did not observe has left
			// view and is dropped. A pass that observed nothing (a pure
			// refit, or no observations at all) makes no such judgement.
			bool judgedPass = _observedLastPass > 0;
			// CompactForgotten runs inside RecordUpdate, after _frame was incremented above.
			// Observations from the pass just ended were stamped with _frame - 1, so a placement
			// stamped earlier than that was missed on that pass.
			int judgedFrame = _frame - 1;
			// Nothing is forgotten and this pass gives no verdict, so the instance lists are left
			// untouched.
			if (_forgotten.Count == 0 && !judgedPass) return;
			int write = 0, staticCount = 0;
			for (int i = 0; i < _instances.Count; i++) {
				uint owner = _instanceMeshIds[i];
				bool staticIndex = i < _staticCount;
				// A forgotten mesh loses both its static and its moving instances here, whatever
				// pass verdict applies.
				if (_forgotten.Contains(owner)) {
					// Forgetting must forget the placement too, or a
					// re-entered copy would match with nothing behind it.
					if (staticIndex)
						_placed.Remove(_instancePlacements[i]);
					continue;
				}
				if (staticIndex && judgedPass
						&& _placed.TryGetValue(
							_instancePlacements[i], out int seen)
						&& seen < judgedFrame) {
					// Not seen on the last pass: it is no longer in view.
					_placed.Remove(_instancePlacements[i]);
					// Losing a placement feeds rigid-mover detection at the end of Record.
					_lostStatic.Add(owner);
					continue;
				}
				_instances[write] = _instances[i];
				_instanceMeshIds[write] = owner;
				// staticCount advances only over kept static entries, which compacts
				// _instancePlacements in step with the leading block.
				if (staticIndex)
					_instancePlacements[staticCount++] =
							_instancePlacements[i];
				write++;
			}
			// The publish is flagged only when something was actually removed.
			if (write != _instances.Count) _instancesChanged = true;
			_instances.RemoveRange(write, _instances.Count - write);
			_instanceMeshIds.RemoveRange(write,
					_instanceMeshIds.Count - write);
			_instancePlacements.RemoveRange(staticCount,
					_instancePlacements.Count - staticCount);
			_staticCount = staticCount;
			_forgotten.Clear();
		}

		public void Forget(uint meshId) {
			if (_geometries.Remove(meshId, out var record)) {
				_scene.RetireStructure(record.Structure);
				_records.Release(record.RecordBase, record.RecordCount,
						_frame);
			}
			if (_casterRecords.TryGetValue(meshId,
					out int casterRecords))
				_records.Release(casterRecords, 1, _frame);
			_forgotten.Add(meshId);
			_casterVersions.Remove(meshId);
			_casterRecords.Remove(meshId);
			_surfaces.Remove(meshId);
			_stale.Remove(meshId);
			_movers.Remove(meshId);
			_movingBuilds.Remove(meshId);
			_instancesChanged = true;
		}

		/// <summary>
		/// Discards this world entirely: its geometry, its surface records,
		/// its instances, and the placement and mover bookkeeping.
		/// </summary>
		/// <remarks>
		/// Unlike <see cref="Dispose"/> the <see cref="RayTracingScene"/>
		/// stays usable.
		/// </remarks>
		public void Reset() {
			_scene.Clear();
			_geometries.Clear();
			_surfaces.Clear();
			_stale.Clear();
			_records.Reset();
			_placed.Clear();
			// The instance lists and _staticCount are cleared together, which keeps the
			// leading-block layout consistent.
			_instances.Clear();
			_instanceMeshIds.Clear();
			_instancePlacements.Clear();
			_observedThisPass = 0;
			_observedLastPass = 0;
			_casterVersions.Clear();
			_casterRecords.Clear();
			_movers.Clear();
			_movedThisFrame.Clear();
			_gainedStatic.Clear();
			_lostStatic.Clear();
			_movingBuilds.Clear();
			_forgotten.Clear();
			_staticCount = 0;
			_instancesChanged = true;
		}

		public void Dispose() {
			if (_disposed) return;
			_disposed = true;
			// The structures are disposed before the scene that granted
			// them.
			foreach (WorldSceneGeometry record in _geometries.Values)
				record.Structure.Dispose();
			_geometries.Clear();
			_records.Dispose();
			_scene.Dispose();
		}

		private WorldSceneGeometry? BuildGeometry(IRayTracedMesh mesh,
				List<RayTracedSurface> surfaces,
				bool allowUpdate = false) {
			int recordBase = _records.Write(mesh, surfaces);
			if (recordBase < 0) return null;
			var geometries = new RhiTriangleGeometry[surfaces.Count];
			for (int i = 0; i < surfaces.Count; i++) {
				RayTracedSurface group = surfaces[i];
				geometries[i] = new RhiTriangleGeometry(mesh.Vertices,
						48u,
						(uint)mesh.VertexCapacity, mesh.Indices,
						(uint)group.IndexOffset,
						(uint)(group.IndexCount / 3), group.Opaque);
			}
			var structure = _scene.AddGeometry(geometries, allowUpdate);
			return new WorldSceneGeometry(structure,
					mesh.DrawableIndexCount,
					recordBase, surfaces.Count);
		}
	}

	/// <summary>
	/// A world placement a static mesh is observed at. Rotation is hashed,
	/// position is held in grid facets, so two placements land on the same
	/// instance only when their transforms agree to the same resolution.
	/// </summary>
	internal readonly record struct WorldScenePlacement(
			uint MeshId, long Rotation, long X, long Y, long Z) {
		// Twenty steps per unit of each rotation element: coarse enough
		// that a mesh seen again at the same orientation hashes the same.
		private const float RotationSteps = 20.0f;
		// Two-centimetre facets: two bodies twenty centimetres apart are
		// two occupants.
		private const float CellsPerMetre = 50.0f;

		public static WorldScenePlacement From(uint meshId, in Matrix4f m) {
			static long Step(float value)
				=> (long)MathF.Round(value * RotationSteps);
			// Each stepped element is multiplied by its own constant, and the products are
			// combined with XOR into one rotation key.
			long rotation = Step(m.M11) * 73_856_093L
					^ Step(m.M12) * 19_349_663L
					^ Step(m.M13) * 83_492_791L
					^ Step(m.M21) * 32_452_843L
					^ Step(m.M22) * 49_979_687L
					^ Step(m.M23) * 86_028_121L
					^ Step(m.M31) * 15_485_863L
					^ Step(m.M32) * 32_452_867L
					^ Step(m.M33) * 67_867_967L;
			return new WorldScenePlacement(meshId, rotation,
					(long)MathF.Floor(m.M14 * CellsPerMetre),
					(long)MathF.Floor(m.M24 * CellsPerMetre),
					(long)MathF.Floor(m.M34 * CellsPerMetre));
		}
	}
}
