/*
 * Draws the placements of a WorldScene through an IGraphicsDevice, one pass at a time.
 * WorldFrameState prepares the per-placement entries and a draw order once per frame. Draw then
 * walks those entries, picks a LOD level, culls by frustum and occlusion, and sets clip, cull,
 * motion, lightmap and sun state before drawing each resolved subset. A main pass resets the
 * counters and the occlusion query queue, while rotor, glass and blended passes add to them;
 * IssueOcclusionQueries later sends the queued queries. Most properties forward to the transform,
 * frame-state, subset and texture helpers, which all share the same transforms object.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using GarnoVik.Core.Configuration;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Resources;
using GarnoVik.Engine.Tasks;
using GarnoVik.Formats;
using GarnoVik.Formats.World;
using GarnoVik.Game.Ai;
using GarnoVik.Game.World;
using GarnoVik.Rendering;
using LampLamps = GarnoVik.Game.World.LampDetector.Lamps;
using GarnoVik.Rendering.FrustumCulling;

namespace GarnoVik.Presentation.Rendering;

public sealed class WorldRenderer : IWorldPresenter, IDisposable
{
	internal const string LogCategory = "World";

	private readonly IGraphicsDevice _device;

	private readonly IGarnoVikLogger _logger;

	private readonly WorldTextureCache _textures;

	private readonly WorldLightmapPages _lightmapPages;

	private readonly WorldSubsetResolver _subsets;

	private readonly WorldFrameState _frameState;

	public ModelLodPolicy? Lod { get; set; }

	/// <summary>
	/// Created on first read of DrawPoses and reused afterwards.
	/// </summary>
	private PlacementPose? _drawPoses;

	/// <summary>
	/// The subset resolver and frame state receive this same instance, so the registry and motion
	/// properties below change the poses both of them see.
	/// </summary>
	private readonly WorldPlacementTransforms _transforms = new WorldPlacementTransforms();

	private bool _disposed;

	/// <summary>
	/// Scratch list reused by DrawOutline so that each call does not allocate a new one.
	/// </summary>
	private readonly List<MeshDrawRange> _outlineRanges = new List<MeshDrawRange>();

	public ObjectShading Shading { get; set; } = ObjectShading.Default;

	/// <summary>
	/// Indices of the glass placements for the current glass pass, sorted far to near; cleared at
	/// the start of each glass pass.
	/// </summary>
	private readonly List<int> _glassOrder = new List<int>();

	/// <summary>
	/// Period, in frames, at which placements already judged visible are queried again; Draw's
	/// modulo test uses this value.
	/// </summary>
	private const int VisibleRetestInterval = 16;

	/// <summary>
	/// Parallel to _queryModels: slot q of both lists describes one placement. The main pass fills
	/// them and IssueOcclusionQueries drains them.
	/// </summary>
	private readonly List<int> _queryQueue = new List<int>();

	private readonly List<ResolvedWorldModel> _queryModels = new List<ResolvedWorldModel>();

	/// <summary>
	/// Draw asks it whether stored verdicts can be used for the current camera, and reports the
	/// camera to it after every occlusion-culled pass.
	/// </summary>
	private readonly OcclusionSettle _occlusionSettle = new OcclusionSettle(false);

	/// <summary>
	/// Blend mode given to Additive subsets during the blended pass.
	/// </summary>
	private readonly BlendMode _additiveFaceGroups;

	/// <summary>
	/// Helpers are built in dependency order: the subset resolver takes the texture cache and
	/// lightmap pages, and frame state takes the resolver. A null device, resources or formats
	/// throws before any helper exists.
	/// </summary>
	public WorldRenderer(IGraphicsDevice device, ResourceRegistry resources, AssetFormatProfile formats, IGarnoVikLogger? logger = null, BlendMode additiveFaceGroups = BlendMode.Additive)
	{
		_additiveFaceGroups = additiveFaceGroups;

		ArgumentNullException.ThrowIfNull(device, "device");

		ArgumentNullException.ThrowIfNull(resources, "resources");

		ArgumentNullException.ThrowIfNull(formats, "formats");

		_device = device;

		_logger = logger ?? NullLogger.Instance;

		_textures = new WorldTextureCache(device, resources, _logger);

		_lightmapPages = new WorldLightmapPages(device, resources, formats, _logger);

		_subsets = new WorldSubsetResolver(device, _logger, _transforms, _textures, _lightmapPages);

		_frameState = new WorldFrameState(_transforms, _subsets, _occlusionSettle);
	}

	/// <summary>
	/// When true, subsets are split into opaque and blended groups with their own alpha reference,
	/// and each object gets a fog range taken from its bounds.
	/// </summary>
	public bool FaceGroupBlending { get; set; }

	/// <summary>
	/// The main pass resets these counters; rotor, glass and blended passes add their own counts to
	/// them.
	/// </summary>
	public int LastDrawCount { get; private set; }

	public int LastTriangleCount { get; private set; }

	public int LastLightmappedCount { get; private set; }

	public int LastOccludedCount { get; private set; }

	/// <summary>
	/// Each registry setter writes into the shared transforms object, which resolves the displayed
	/// pose of every placement.
	/// </summary>
	public DoorRegistry? Doors
	{
		get
		{
			return _transforms.Doors;
		}

		set
		{
			_transforms.Doors = value;
		}
	}

	public ElevatorRegistry? Elevators
	{
		get
		{
			return _transforms.Elevators;
		}

		set
		{
			_transforms.Elevators = value;
		}
	}

	public AlarmSpeakerRegistry? AlarmSpeakers
	{
		get
		{
			return _transforms.AlarmSpeakers;
		}

		set
		{
			_transforms.AlarmSpeakers = value;
		}
	}

	public DestructibleObjectRegistry? Destructibles
	{
		get
		{
			return _transforms.Destructibles;
		}

		set
		{
			_transforms.Destructibles = value;
		}
	}

	public SecurityCameraRegistry? SecurityCameras
	{
		get
		{
			return _transforms.SecurityCameras;
		}

		set
		{
			_transforms.SecurityCameras = value;
		}
	}

	public IPlacementSpin? Spins
	{
		get
		{
			return _transforms.Spins;
		}

		set
		{
			_transforms.Spins = value;
		}
	}

	public IPlacementMotion? Motions
	{
		get
		{
			return _transforms.Motions;
		}

		set
		{
			_transforms.Motions = value;
		}
	}

	public IPlacementDestruction? Destruction
	{
		get
		{
			return _transforms.Destruction;
		}

		set
		{
			_transforms.Destruction = value;
		}
	}

	public IPlacementVariant? Variants
	{
		get
		{
			return _transforms.Variants;
		}

		set
		{
			_transforms.Variants = value;
		}
	}

	public CutsceneRuntime? Cutscenes
	{
		get
		{
			return _transforms.Cutscenes;
		}

		set
		{
			_transforms.Cutscenes = value;
		}
	}

	/// <summary>
	/// Unlike the other registries, this one is held by the frame state rather than by the
	/// transforms.
	/// </summary>
	public GenericPickupRegistry? GenericPickups
	{
		get
		{
			return _frameState.GenericPickups;
		}

		set
		{
			_frameState.GenericPickups = value;
		}
	}

	public WorldInteractionRegistry? Interactions
	{
		get
		{
			return _transforms.Interactions;
		}

		set
		{
			_transforms.Interactions = value;
		}
	}

	public RotatingObjectRegistry? RotatingObjects
	{
		get
		{
			return _transforms.RotatingObjects;
		}

		set
		{
			_transforms.RotatingObjects = value;
		}
	}

	/// <summary>
	/// Unpacks the option struct into the parameters of the public Draw overload.
	/// </summary>
	void IWorldPresenter.Draw(WorldScene scene, in Camera3D camera, in Matrix4f projection, in WorldDrawOptions options)
	{
		Draw(scene, in camera, in projection, options.MinimumRadius, options.OcclusionCulling, options.RotorsOnly, options.GlassOnly, options.FromEye, options.BlendedOnly);
	}

	/// <summary>
	/// Appends two lines formatted with the invariant culture from the counters of the last frame.
	/// </summary>
	public void Describe(ICollection<string> into)
	{
		ArgumentNullException.ThrowIfNull(into, "into");
		into.Add(System.FormattableString.Invariant(System.Runtime.CompilerServices.FormattableStringFactory.Create("sub-meshes {0}   lightmapped {1}   triangles {2}", LastDrawCount, LastLightmappedCount, LastTriangleCount)));
		into.Add(System.FormattableString.Invariant(System.Runtime.CompilerServices.FormattableStringFactory.Create("placements occlusion-culled {0}", LastOccludedCount)));
	}

	/// <summary>
	/// Clamps the interpolation fraction to 0..1, so 1.3 becomes 1. Invalidating the frame state
	/// makes the next Draw prepare the entries again, so this runs before each frame's passes.
	/// </summary>
	public void BeginFrame(float tickFraction, bool smooth)
	{
		_transforms.FrameAlpha = Math.Clamp(tickFraction, 0f, 1f);
		_transforms.FrameSmooth = smooth;
		_frameState.Invalidate();
	}

	/// <summary>
	/// Returns false for an index outside the placement list without touching the resolver. The
	/// scene is checked for null before the disposed check.
	/// </summary>
	public bool MakeResident(WorldScene scene, int index)
	{
		ArgumentNullException.ThrowIfNull(scene, "scene");

		System.ObjectDisposedException.ThrowIf(_disposed, this);
		if (index < 0 || index >= scene.Placements.Count)
		{
			return false;
		}

		_subsets.MakeResident(scene, scene.Placements[index]);
		return true;
	}

	/// <summary>
	/// rotorsOnly, glassOnly and blendedOnly select extra passes drawn after the main pass; they
	/// test depth without writing it.
	/// </summary>
	public void Draw(WorldScene scene, in Camera3D camera, in Matrix4f projection, float minimumRadius = 0f, bool occlusionCulling = false, bool rotorsOnly = false, bool glassOnly = false, bool fromEye = false, bool blendedOnly = false)
	{
		ArgumentNullException.ThrowIfNull(scene, "scene");

		System.ObjectDisposedException.ThrowIf(_disposed, this);

		_frameState.EnsurePrepared(scene);

		WorldFrameEntry[] entries = _frameState.Entries;
		int[] order = _frameState.DrawOrder;
		_device.SetProjection(in projection);
		_device.SetDepthState((rotorsOnly || glassOnly || blendedOnly) ? DepthState.NoWrite : DepthState.WriteAndTest);

		// Splitting into groups applies only to the main and blended passes, never to the rotor or
		// glass passes.
		bool separateGroups = FaceGroupBlending && !rotorsOnly && !glassOnly;

		// Alpha reference assumed on entry; the end of Draw sets it back to 128 if any group
		// changed it.
		byte appliedRef = 128;
		bool culling = GeometryCVars.WorldCull.Value != 0;
		// Cull mode is set explicitly to None so that the tracked value matches the device from
		// the start.
		CullMode appliedCull = CullMode.None;

		_device.SetCullMode(appliedCull);
		_device.SetLightmapScale(_lightmapPages.Scale);
		ObjectShading shading = Shading;
		// These applied* locals mirror the device state, so calls are skipped when nothing changes
		// and the end of Draw knows what to restore.
		float appliedScale = _lightmapPages.Scale;
		Vector3f appliedSun = Vector3f.Zero;
		bool appliedMotion = false;
		ViewClip? appliedClip = null;
		int drawCount = 0;
		int triangleCount = 0;
		int lightmappedCount = 0;
		int occludedCount = 0;
		// When occlusion culling is off, or VerdictsUsable returns false, this is true and every
		// placement counts as visible without reading its query.
		bool settledVerdictsUsable = !occlusionCulling || !_occlusionSettle.VerdictsUsable(in camera);
		// Only the main pass empties the query queue; secondary passes append to what it queued.
		if (!rotorsOnly && !glassOnly && !blendedOnly)
		{
			_queryQueue.Clear();
			_queryModels.Clear();
		}

		Frustum frustum = Frustum.FromProjection(in projection);
		// Only the main pass, and only when the traced radius cvar is positive, sends culled
		// placements to the traced mesh path.
		bool traceAccumulating = !glassOnly && !rotorsOnly && !blendedOnly && RayTracingCVars.TracedWorldRadius.Value > 0f;
		ReadOnlySpan<int> indices = order;
		// The glass pass draws glass placements from far to near instead of in the prepared draw
		// order.
		if (glassOnly)

		{
			_glassOrder.Clear();
			for (int i = 0; i < order.Length; i++)
			{
				int index = order[i];
				if (entries[index].Skip)
				{
					continue;
				}

				ResolvedWorldModel model = entries[index].Model;
				if (model != null && model.HasGlass)
				{
					_glassOrder.Add(index);
				}
			}

			Vector3d eye = camera.Position;
			// Compares the right distance against the left, which sorts by descending distance.
			// With left at squared distance 4 and right at 9, 9.CompareTo(4) is 1, so left is
			// placed after right.
			_glassOrder.Sort(delegate(int left, int right)
			{
				Vector3d vector3d = entries[right].Position - eye;
				double lengthSquared = vector3d.LengthSquared;
				return lengthSquared.CompareTo((entries[left].Position - eye).LengthSquared);
			});
			indices = CollectionsMarshal.AsSpan(_glassOrder);
		}

		// Inverse horizontal projection scale passed to LOD selection; a zero M11 falls back to 1.
		float wideningScale = projection.M11 != 0f ? (1f / projection.M11) : 1f;
		ReadOnlySpan<int> span = indices;
		for (int j = 0; j < span.Length; j++)
		{
			int num = span[j];
			ref WorldFrameEntry reference = ref entries[num];
			if (reference.Skip)
			{
				continue;
			}

			ResolvedWorldModel model2 = reference.Model;
			if (model2 == null)
			{
				continue;
			}

			WorldPlacement displayed = reference.Displayed;
			ModelLodPolicy? modelLodPolicy = Lod;
			// LOD applies only to plain placements, meaning no rotor, no bent geometry, no variant
			// and not destroyed. A negative level hides the placement. A positive level is used
			// only if both the level placement and its model resolve; otherwise the base model is
			// drawn.
			if (modelLodPolicy != null && !reference.HasRotor && displayed.BentGeometry == null && reference.Variant < 0 && !reference.WasDestroyed)
			{
				int num2 = modelLodPolicy.Select(scene.Placements[num], reference.Position, in camera, wideningScale);
				if (num2 < 0)
				{
					continue;
				}

				if (num2 > 0)
				{
					WorldPlacement worldPlacement = modelLodPolicy.Level(displayed, num2);
					if (worldPlacement != null)
					{
						ResolvedWorldModel resolvedWorldModel = _subsets.ResolveLevel(worldPlacement);
						if (resolvedWorldModel != null)
						{
							displayed = worldPlacement;
							model2 = resolvedWorldModel;
						}
					}
				}
			}

			// The rotor flag must match the pass, the glass pass needs a model with glass, and
			// models smaller than minimumRadius are skipped.
			if (reference.IsRotor != rotorsOnly || (glassOnly && !model2.HasGlass) || model2.Geometry.Bounds.Radius < minimumRadius)
			{
				continue;
			}

			Matrix4f modelView = camera.CreateModelView(reference.Position, reference.Orientation);
			BoundingSphere bounds = model2.Geometry.Bounds;
			if (FaceGroupBlending)
			{
				// Fog range is the view-space depth of the bounds centre plus and minus the
				// radius.
				float num3 = modelView.TransformPoint(bounds.Centre).Z;
				_device.SetObjectFogRange(num3 - bounds.Radius, num3 + bounds.Radius);
			}

			bool hasRotor = reference.HasRotor;
			// A rotor is culled without its orientation, using a sphere around its origin that
			// holds every orientation its samples can take.
			Matrix4f matrix = (hasRotor ? camera.CreateModelView(reference.Position) : modelView);
			BoundingSphere bounds2 = (hasRotor ? RotorCullBounds(in bounds) : bounds);
			// Transforms the sphere centre into view space by hand; the same coordinates drive the
			// frustum test, the occlusion distance check and traced submission.
			float num4 = matrix.M11 * bounds2.Centre.X + matrix.M12 * bounds2.Centre.Y + matrix.M13 * bounds2.Centre.Z + matrix.M14;
			float num5 = matrix.M21 * bounds2.Centre.X + matrix.M22 * bounds2.Centre.Y + matrix.M23 * bounds2.Centre.Z + matrix.M24;
			float num6 = matrix.M31 * bounds2.Centre.X + matrix.M32 * bounds2.Centre.Y + matrix.M33 * bounds2.Centre.Z + matrix.M34;
			if (!frustum.SphereVisible(num4, num5, num6, bounds2.Radius))

			{
				// Placements outside the frustum are not drawn, but they still feed the traced
				// mesh when tracing is wanted.
				SubmitTracedOnly(scene, model2, displayed, in modelView, num4, num5, num6, bounds2.Radius, traceAccumulating);
				continue;
			}

			if (occlusionCulling && !reference.HasRotor)
			{
				// Occlusion is not tested when the view-space centre lies within sqrt(3)·radius +
				// 0.5. For radius 2 that limit is about 3.96, so a centre 3 units away is always
				// drawn.
				float num7 = bounds.Radius * 1.7320509f + 0.5f;
				if (!(num4 * num4 + num5 * num5 + num6 * num6 <= num7 * num7))

				{
					if (!model2.Query.IsValid)
					{
						model2.Query = _device.CreateOcclusionQuery();
					}

					bool flag = settledVerdictsUsable || _device.OcclusionVisible(model2.Query);
					// Occluded placements are queued again every frame. Visible ones are queued
					// only when the frame number plus the query id is a multiple of 16, for
					// example id 5 on frame 11, which spreads the queries over several frames.
					if (!flag || (_frameState.FrameNumber + (long)(ulong)model2.Query.Id) % 16 == 0L)
					{
						_queryQueue.Add(num);
						_queryModels.Add(model2);
					}

					if (!flag)
					{
						occludedCount++;
						SubmitTracedOnly(scene, model2, displayed, in modelView, num4, num5, num6, bounds.Radius, traceAccumulating);
						continue;
					}
				}
			}

			// A false result means the entry's clip is empty, so nothing of it can be seen from
			// the eye.
			if (!ApplyClip(in reference, fromEye, ref appliedClip))

			{
				continue;
			}

			// Subsets are resolved on first draw when the model does not already hold them.
			WorldSubsetDraw[] array = model2.Subsets;
			if (array == null)
			{
				array = _subsets.ResolveSubsets(scene, model2, displayed);
			}

			// Back faces are culled when the cull cvar is on and the model allows it, or when the
			// model can be culled from outside and the visibility reports that the eye is not
			// enclosed. With no visibility object, outside culling never applies.
			CullMode cullMode = (((!culling || !model2.CanCullBackFaces) && (!model2.CanCullFromOutside || _frameState.Visibility?.EnclosesEye(reference.Displayed) != false)) ? CullMode.None : CullMode.BackFace);
			if (cullMode != appliedCull)
			{
				_device.SetCullMode(cullMode);
				appliedCull = cullMode;
			}

			if (reference.Moving)
			{
				// The motion id is the placement index plus one, so index 0 gets id 1. The flag is
				// cleared once, at the first static placement that follows.
				_device.SetObjectMotion(moving: true, (long)num + 1L);
				appliedMotion = true;
			}
			else if (appliedMotion)
			{
				_device.SetObjectMotion(moving: false, 0L);
				appliedMotion = false;
			}

			LampSwitchboard? switchboard = Switchboard;
			// Lamp brightness is 1 unless the model has a fixture and a switchboard is set.
			float num8 = ((model2.LampFixture >= 0 && switchboard != null) ? switchboard.LevelOf(model2.LampFixture) : 1f);
			for (int k = 0; k < array.Length; k++)
			{
				WorldSubsetDraw worldSubsetDraw = array[k];
				if (glassOnly)

				{
					SurfaceMaterial material = worldSubsetDraw.Material;
					if (!material.Glass)

					{
						continue;
					}
				}

				bool flag2 = worldSubsetDraw.Blend switch
				{
					SubsetBlend.Blend => true,
					SubsetBlend.Additive => true,
					_ => false,
				};
				// With groups split, the blended pass draws only Blend and Additive subsets and
				// the other passes draw only the rest. Without a split, the blended pass draws
				// nothing.
				if (separateGroups && flag2 != blendedOnly)
				{
					continue;
				}

				if (!separateGroups && blendedOnly)

				{
					continue;
				}

				if (separateGroups)
				{
					// Alpha reference per group: 0 for opaque, 65 for alpha-tested and 2 for
					// blended subsets.
					byte b = worldSubsetDraw.Blend switch
					{
						SubsetBlend.Opaque => 0,
						SubsetBlend.AlphaTest => 65,
						_ => 2,
					};
					if (b != appliedRef)
					{
						_device.SetAlphaReference(b);
						appliedRef = b;
					}
				}

				// Lamp subsets get a dimmed copy of their material only when the fixture level is
				// below 1.
				_device.SetMaterialOverride(worldSubsetDraw.IsLamp && num8 < 1f ? WorldSubsetResolver.Dimmed(worldSubsetDraw.Material, num8) : worldSubsetDraw.Material);
				bool flag3 = worldSubsetDraw.Lightmap.IsValid;
				// Only lightmapped subsets receive the shading gain on top of the page scale.
				float num9 = (flag3 ? (_lightmapPages.Scale * shading.LightmapGain) : _lightmapPages.Scale);
				if (num9 != appliedScale)
				{
					_device.SetLightmapScale(num9);
					appliedScale = num9;
				}

				// A rotor is drawn once per sample orientation; any other placement is drawn once.
				int num10 = (reference.HasRotor ? reference.Rotor.SampleCount : 1);
				for (int l = 0; l < num10; l++)
				{
					Matrix3f orientation = (reference.HasRotor ? reference.Rotor.GetOrientation(l) : reference.Orientation);
					Matrix4f matrix2 = (reference.HasRotor ? camera.CreateModelView(reference.Position, orientation) : modelView);
					// Unlit subsets get the sun direction rotated by the draw orientation;
					// lightmapped subsets, or shading without a sun, get zero.
					Vector3f vector3f = ((!flag3 && shading.Sun.HasValue) ? orientation.Transform(shading.Sun.GetValueOrDefault().Direction) : Vector3f.Zero);
					if (vector3f != appliedSun)
					{
						_device.SetVertexSun(vector3f);
						appliedSun = vector3f;
					}

					// The blended pass uses alpha blending, or the configured additive mode for
					// Additive subsets. The rotor and glass passes alpha-blend, and the main pass
					// does not blend.
					BlendMode blend = (blendedOnly ? ((worldSubsetDraw.Blend == SubsetBlend.Additive) ? _additiveFaceGroups : BlendMode.AlphaBlend) : ((rotorsOnly || glassOnly) ? BlendMode.AlphaBlend : BlendMode.None));
					DrawSubset(model2.Mesh, in worldSubsetDraw, in matrix2, blend, cullMode);
					drawCount++;
					triangleCount += worldSubsetDraw.TriangleCount;
					if (worldSubsetDraw.Lightmap.IsValid)
					{
						lightmappedCount++;
					}
				}
			}
		}

		if (occlusionCulling)

		{
			_occlusionSettle.Observed(in camera);
		}

		// Secondary passes add to the totals left by the main pass, which starts them from zero.
		LastDrawCount = ((rotorsOnly || glassOnly || blendedOnly) ? LastDrawCount : 0) + drawCount;
		LastTriangleCount = ((rotorsOnly || glassOnly || blendedOnly) ? LastTriangleCount : 0) + triangleCount;
		LastLightmappedCount = ((rotorsOnly || glassOnly || blendedOnly) ? LastLightmappedCount : 0) + lightmappedCount;
		LastOccludedCount = ((rotorsOnly || glassOnly || blendedOnly) ? LastOccludedCount : 0) + occludedCount;
		if (appliedRef != 128)
		{
			_device.SetAlphaReference(128);
		}

		if (FaceGroupBlending)
		{
			_device.SetObjectFogRange(0f, 0f);
		}

		// The lightmap scale is put back to 1, not to the page scale it had on entry, whenever the
		// last applied value differs from 1.
		if (appliedScale != 1f)
		{
			_device.SetLightmapScale(1f);
		}

		if (appliedSun != Vector3f.Zero)
		{
			_device.SetVertexSun(Vector3f.Zero);
		}

		if (appliedMotion)
		{
			_device.SetObjectMotion(moving: false, 0L);
		}

		if (appliedClip.HasValue)
		{
			ViewClip? value = null;
			_device.SetDrawClip(in value);
		}
	}

	/// <summary>
	/// Reads the current frame entries by queued index, so it must run before BeginFrame
	/// invalidates them. Each query is drawn with depth write and test enabled.
	/// </summary>
	public void IssueOcclusionQueries(in Camera3D camera)
	{
		System.ObjectDisposedException.ThrowIf(_disposed, this);

		if (_queryQueue.Count == 0)
		{
			return;
		}

		_device.SetDepthState(DepthState.WriteAndTest);
		for (int q = 0; q < _queryQueue.Count; q++)
		{
			ref WorldFrameEntry reference = ref _frameState.Entries[_queryQueue[q]];
			ResolvedWorldModel model = _queryModels[q];
			Matrix4f modelView = camera.CreateModelView(reference.Position, reference.Orientation);
			OcclusionBounds queryBounds = model.QueryBounds;
			_device.IssueOcclusionQuery(model.Query, in modelView, in queryBounds);
		}

		_queryQueue.Clear();
		_queryModels.Clear();
	}

	internal IEnumerable<string> DescribeFrameForTesting(GameTask owner)
	{
		return _frameState.DescribeForTesting(owner);
	}

	/// <summary>
	/// Orders indices by render group, then by instance name compared ordinally, then by index, so
	/// equal keys keep a fixed order. Two group-0 placements named "b" at index 0 and "a" at index
	/// 3 come out as 3, 0.
	/// </summary>
	internal static int[] BuildDrawOrder(WorldScene scene)
	{
		int[] array = new int[scene.Placements.Count];
		for (int i = 0; i < array.Length; i++)
		{
			array[i] = i;
		}

		Array.Sort(array, (int left, int right) =>
		{
			int byGroup = scene.Placements[left].RenderGroup.CompareTo(scene.Placements[right].RenderGroup);
			if (byGroup != 0)
			{
				return byGroup;
			}

			int byName = string.CompareOrdinal(scene.Placements[left].Instance.Name, scene.Placements[right].Instance.Name);
			return byName != 0 ? byName : left.CompareTo(right);
		});
		return array;
	}

	/// <summary>
	/// Sends every subset of a culled model to the traced path untextured, with lamp dimming
	/// applied as in Draw. Nothing is sent when wanted is false.
	/// </summary>
	private void SubmitTracedOnly(WorldScene scene, ResolvedWorldModel model, WorldPlacement displayed, in Matrix4f modelView, float viewX, float viewY, float viewZ, float radius, bool wanted)
	{
		if (!wanted)

		{
			return;
		}

		WorldSubsetDraw[] array = model.Subsets;
		if (array == null)
		{
			array = _subsets.ResolveSubsets(scene, model, displayed);
		}

		LampSwitchboard? switchboard = Switchboard;
		float num = ((model.LampFixture >= 0 && switchboard != null) ? switchboard.LevelOf(model.LampFixture) : 1f);
		foreach (WorldSubsetDraw worldSubsetDraw in array)
		{
			_device.SubmitTracedMesh(model.Mesh, worldSubsetDraw.IndexOffset, worldSubsetDraw.IndexCount, in modelView, worldSubsetDraw.Diffuse, textured: false, worldSubsetDraw.IsLamp && num < 1f ? WorldSubsetResolver.Dimmed(worldSubsetDraw.Material, num) : worldSubsetDraw.Material);
		}
	}

	/// <summary>
	/// A second call returns early. Queries and meshes are destroyed before the lightmap pages and
	/// textures are released, and the resolver is cleared last.
	/// </summary>
	public void Dispose()
	{
		if (_disposed)
		{
			return;
		}

		_disposed = true;
		_subsets.DestroyResolvedQueries();
		_subsets.DestroyMeshes();
		_lightmapPages.Release();
		_textures.Release();
		_subsets.Clear();
	}

	public void SetBakedLightmaps(BakedLightmaps? baked, bool discardRetail = false)
	{
		// Forgetting resolved models makes the next draws resolve them again against the new or
		// restored pages.
		_lightmapPages.ApplyBake(baked, discardRetail);
		_subsets.ForgetResolved();
		IGarnoVikLogger logger = _logger;
		string message = ((baked != null) ? $"Applied a path-traced lightmap bake over {_lightmapPages.BakedEntryCount} object(s)." : "Restored the shipped object lightmaps.");
		GarnoVikLoggerExtensions.Information(logger, "World", (object)message);
	}

	/// <summary>
	/// Bounds a rotor in every orientation by a sphere at its origin: a centre 3 units out with
	/// radius 1 gives radius 4.
	/// </summary>
	private static BoundingSphere RotorCullBounds(in BoundingSphere bounds)
	{
		return new BoundingSphere(Vector3f.Zero, bounds.Centre.Length + bounds.Radius);
	}

	/// <summary>
	/// Built on first use around the transforms' TryGetDrawTransform.
	/// </summary>
	public PlacementPose DrawPoses
	{
		get
		{
			return _drawPoses ?? (_drawPoses = new PlacementPose(_transforms.TryGetDrawTransform));
		}
	}

	public IReadOnlyCollection<WorldPlacement> Movers
	{
		get
		{
			return _frameState.Movers;
		}
	}

	/// <summary>
	/// Returns false for a bad index, or when the placement has no geometry, no valid mesh or no
	/// non-empty subset ranges.
	/// </summary>
	public bool DrawOutline(WorldScene scene, Camera3D camera, int placementIndex, Bgra32 colour, float radius, bool throughWalls)
	{
		ArgumentNullException.ThrowIfNull(scene, "scene");

		if (placementIndex < 0 || placementIndex >= scene.Placements.Count)
		{
			return false;
		}

		WorldPlacement worldPlacement = _transforms.DisplayedPlacement(scene.Placements[placementIndex]);
		MeshGeometry? meshGeometry = worldPlacement.BentGeometry ?? _subsets.GetGeometry(worldPlacement);
		if (meshGeometry == null)
		{
			return false;
		}

		// Bent geometry is keyed by task name, because it differs per placement; otherwise the
		// shared instance name is the key.
		MeshHandle mesh = _subsets.GetMesh((worldPlacement.BentGeometry != null) ? worldPlacement.TaskName : worldPlacement.Instance.Name, meshGeometry);
		if (!mesh.IsValid)
		{
			return false;
		}

		_outlineRanges.Clear();
		MeshSubset[] subsets = meshGeometry.Subsets;
		foreach (MeshSubset meshSubset in subsets)
		{
			if (meshSubset.IndexCount > 0)
			{
				_outlineRanges.Add(new MeshDrawRange(meshSubset.IndexOffset, meshSubset.IndexCount));
			}
		}

		if (_outlineRanges.Count == 0)
		{
			return false;
		}

		_transforms.ResolveDrawTransform(worldPlacement, out var position, out var orientation, out var _, out var _);
		Matrix4f modelView = camera.CreateModelView(position, orientation);
		// Pose interpolation is zeroed for the outline draw and cleared afterwards.
		_device.SetPoseInterpolation(0f, 0f);
		_device.DrawOutline(mesh, CollectionsMarshal.AsSpan(_outlineRanges), in modelView, colour, radius, throughWalls);
		_device.ClearPoseInterpolation();
		return true;
	}

	public LampLamps? Lamps
	{
		get
		{
			return _subsets.Lamps;
		}
		set
		{
			_subsets.Lamps = value;
		}
	}

	public LampSwitchboard? Switchboard
	{
		get
		{
			return _subsets.Switchboard;
		}
		set
		{
			_subsets.Switchboard = value;
		}
	}

	public MaterialLibrary? Materials
	{
		get
		{
			return _subsets.Materials;
		}
		set
		{
			_subsets.Materials = value;
		}
	}

	/// <summary>
	/// After the textures reload, resolved subsets are melted so that they pick up the new texture
	/// handles.
	/// </summary>
	public void ReloadTextures()
	{
		_textures.Reload();
		_subsets.MeltResolvedSubsets();
	}

	public MaterialDetailPack? DetailMaps
	{
		get
		{
			return _textures.DetailMaps;
		}
		set
		{
			_textures.DetailMaps = value;
		}
	}

	public TextureDecodeCache? Decoded
	{
		get
		{
			return _textures.Decoded;
		}
		set
		{
			_textures.Decoded = value;
		}
	}

	public (GarnoVik.Presentation.Lighting.SurfaceCacheCapture.Result Cards, GarnoVik.Presentation.Lighting.SurfaceCacheInstances Instances)? CaptureSurfaceCache(WorldScene scene, float cardResolution = 8f)
	{
		ArgumentNullException.ThrowIfNull(scene, "scene");

		return _subsets.CaptureSurfaceCache(scene, cardResolution);
	}

	/// <summary>
	/// When no face culling is applied, the trailing SkinIndexCount indices, clamped to the range,
	/// are drawn again with back-face culling. With 300 indices and 120 skin indices, 180 are drawn
	/// unculled and then 120 from offset+180 culled, after which the cull mode is set back.
	/// </summary>
	private void DrawSubset(MeshHandle mesh, in WorldSubsetDraw subset, in Matrix4f modelView, BlendMode blend, CullMode applied)
	{
		int num = ((applied == CullMode.None) ? Math.Clamp(subset.SkinIndexCount, 0, subset.IndexCount) : 0);
		int num2 = subset.IndexCount - num;
		if (num2 > 0)
		{
			_device.DrawMesh(mesh, subset.IndexOffset, num2, in modelView, subset.Diffuse, subset.Lightmap, blend);
		}

		if (num > 0)
		{
			_device.SetCullMode(CullMode.BackFace);
			_device.DrawMesh(mesh, subset.IndexOffset + num2, num, in modelView, subset.Diffuse, subset.Lightmap, blend);
			_device.SetCullMode(applied);
		}
	}

	public IPlacementVisibility? Visibility
	{
		get
		{
			return _frameState.Visibility;
		}
		set
		{
			_frameState.Visibility = value;
		}
	}

	/// <summary>
	/// Clips apply only when drawing from the eye. An empty clip rejects the entry, and the device
	/// is updated only when the clip changes.
	/// </summary>
	private bool ApplyClip(in WorldFrameEntry entry, bool fromEye, ref ViewClip? applied)
	{
		ViewClip? viewClip = (fromEye ? entry.Clip : ((ViewClip?)null));
		if (viewClip.HasValue && viewClip.Value.IsEmpty)
		{
			return false;
		}

		if (viewClip != applied)
		{
			_device.SetDrawClip(in viewClip);
			applied = viewClip;
		}

		return true;
	}

	/// <summary>
	/// Explicit interface forwarding to the public method.
	/// </summary>
	void IWorldPresenter.IssueOcclusionQueries(in Camera3D camera)
	{
		IssueOcclusionQueries(in camera);
	}
}
