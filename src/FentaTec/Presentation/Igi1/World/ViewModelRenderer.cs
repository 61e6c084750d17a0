using System;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Formats.Animation;
using FentaTec.Formats.World;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi1.World;

/// <summary>
/// The player's own first-person arms: the view rig's model (<see cref="HumanView.ModelName"/>)
/// skinned by the view's pose and drawn at the view's origin, textured from the mission's packs.
/// </summary>
internal sealed class ViewModelRenderer : IViewModelPresenter
{
    private const string LogCategory = "ViewModel";

    private readonly IGraphicsDevice _device;
    private readonly ResourceRegistry _resources;
    private readonly IFentaTecLogger _logger;
    private readonly SubsetTextureMemo _subsetTextures = new();
    private TexTextureCache? _textureCache;
    private MefModel? _model;
    private MeshGeometry? _geometry;
    private MtpInstance? _instance;
    private LoadedPack? _pack;
    private Vertex3D[]? _skin;
    private MeshHandle _mesh;
    private BonePose? _skinnedPose;
    private Matrix3f? _skinnedOrientation;
    private bool _stale = true;
    private float _lastPreviousPoseShare;
    private bool _disposed;

    public ViewModelRenderer(IGraphicsDevice device, ResourceRegistry resources, IFentaTecLogger? logger)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _resources = resources ?? throw new ArgumentNullException(nameof(resources));
        _logger = logger ?? NullLogger.Instance;
    }

    /// <inheritdoc />
    public FixedFunctionSun? Sun { get; set; }

    /// <summary>
    /// Decodes the view rig's model from the mission's packs and uploads it as an animated mesh.
    /// False, with the arms left undrawn, when no pack holds a skinned model of that name.
    /// </summary>
    public bool Load(LoadedMission mission)
    {
        ArgumentNullException.ThrowIfNull(mission);
        ObjectDisposedException.ThrowIf(_disposed, this);
        Release();

        if (!mission.TryGetModel(HumanView.ModelName, out MefModel model) || model is null || !MefSkinner.IsSkinned(model))
        {
            _logger.Warning(LogCategory, $"The mission's packs do not hold the skinned arms model '{HumanView.ModelName}'.");
            return false;
        }

        MeshGeometry? geometry = MefMeshBuilder.Build(model, 1f);
        if (geometry is null)
        {
            _logger.Warning(LogCategory, $"The arms model '{HumanView.ModelName}' has nothing to draw.");
            return false;
        }

        Vertex3D[] skin = geometry.Vertices.ToArray();
        try
        {
            _mesh = _device.CreateAnimatedMesh(skin, geometry.Indices);
        }
        catch (Exception e) when (e is ArgumentException || e is GraphicsDeviceException)
        {
            _logger.Warning(LogCategory, $"The arms model '{HumanView.ModelName}' did not upload: {e.Message}");
            return false;
        }

        // The textures come from the placement that names the model; without one the arms draw
        // plain.
        if (mission.TryFindInstance(HumanView.ModelName, out LoadedPack pack, out MtpInstance instance))
        {
            _pack = pack;
            _instance = instance;
        }

        _model = model;
        _geometry = geometry;
        _skin = skin;
        _stale = true;
        return true;
    }

    /// <summary>The next draw skins the view's pose again, even when it is the same pose object.</summary>
    public void Invalidate() => _stale = true;

    /// <summary>
    /// Draws the arms in the view's pose. The pose is turned by <paramref name="orientation"/> when
    /// one is given, else by the view's own; it stands at <paramref name="originUnits"/> when given,
    /// else at the view's position. <paramref name="previousPoseShare"/> is how much of the drawn
    /// pose the previous skin still carries.
    /// </summary>
    public void Draw(
        HumanView view,
        in Camera3D camera,
        in Matrix4f projection,
        Vector3d? originUnits = null,
        float previousPoseShare = 0f,
        Matrix3f? orientation = null)
    {
        ArgumentNullException.ThrowIfNull(view);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_model is null || _geometry is null || _skin is null || !_mesh.IsValid || !view.IsPosed)
        {
            return;
        }

        // The view's pose already carries its own orientation; another basis poses the bones
        // afresh under it.
        BonePose pose = orientation is { } basis ? view.Bones.Pose(basis) : view.Pose();
        if (_stale || !ReferenceEquals(pose, _skinnedPose) || !Nullable.Equals(orientation, _skinnedOrientation))
        {
            try
            {
                // Bone translations are in units of 4096 a metre, so the skin comes out in metres.
                MefSkinner.Skin(_model, pose, 1f / 4096f, _skin);
                _device.UpdateAnimatedMesh(_mesh, _skin);
            }
            catch (ArgumentException e)
            {
                _logger.Warning(LogCategory, $"The arms could not be posed: {e.Message}");
                return;
            }

            _skinnedPose = pose;
            _skinnedOrientation = orientation;
            _stale = false;
        }

        Vector3d origin = originUnits ?? view.Position;
        Matrix4f modelView = camera.CreateModelView(new Vector3d(origin.X / 4096d, origin.Y / 4096d, origin.Z / 4096d));

        _device.SetProjection(in projection);
        _device.SetCullMode(CullMode.None);
        _device.SetDepthState(DepthState.TestAndWrite);
        _device.SetPoseInterpolation(previousPoseShare, _lastPreviousPoseShare);
        _lastPreviousPoseShare = previousPoseShare;
        // The skin is already turned into world axes, so the sun's direction is used as it is.
        _device.SetVertexSun(Sun is { } sun ? sun.Direction : Vector3f.Zero);

        TextureHandle[] subsets = _subsetTextures.For(_geometry, _instance, _pack, Textures);
        for (int index = 0; index < _geometry.Subsets.Length; index++)
        {
            MeshSubset subset = _geometry.Subsets[index];
            if (subset.IndexCount == 0)
            {
                continue;
            }

            _device.DrawMesh(_mesh, subset.IndexOffset, subset.IndexCount, in modelView, subsets[index],
                TextureHandle.None, BlendMode.Opaque);
        }

        // Later draws this frame start from no sun and no pose blend.
        _device.SetVertexSun(Vector3f.Zero);
        _device.ClearPoseInterpolation();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Release();
        _textureCache?.Dispose();
        _textureCache = null;
    }

    private TexTextureCache Textures =>
        _textureCache ??= new TexTextureCache(_device, _resources, _logger, LogCategory, TextureAddressMode.Repeat, null);

    private void Release()
    {
        if (_mesh.IsValid)
        {
            _device.DestroyMesh(_mesh);
        }

        _mesh = MeshHandle.None;
        _model = null;
        _geometry = null;
        _instance = null;
        _pack = null;
        _skin = null;
        _skinnedPose = null;
        _skinnedOrientation = null;
    }
}
