using System;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Formats.World;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// Draws the retail <c>mapcomputer</c> MEF as the player's held map computer. <see cref="Load"/>
/// looks the model up in the mission's own common and level packs; <see cref="DrawHeld"/> draws
/// it in front of the camera as an ordinary textured mesh, one subset per material.
/// </summary>
public sealed class MapComputerDeviceRenderer : IDisposable
{
    /// <summary>
    /// Used for log messages and also passed to the texture cache as its category.
    /// </summary>
    private const string LogCategory = "Computer";
    private const string ModelName = "mapcomputer";

    /// <summary>Offset of the held model from the eye, along the view's forward axis and
    /// straight down — see <see cref="DrawHeld"/>.</summary>
    public const double HeldForward = 0.13;
    public const double HeldDown = 0.01;

    private readonly IGraphicsDevice _device;
    private readonly ResourceRegistry _resources;
    private readonly IFentaTecLogger _logger;
    private TexTextureCache? _textureCache;

    private MeshHandle _mesh = MeshHandle.None;
    private MeshGeometry? _geometry;
    private LoadedPack? _pack;
    private MtpInstance _instance;
    private bool _hasInstance;
    private bool _disposed;

    public MapComputerDeviceRenderer(IGraphicsDevice device, ResourceRegistry resources, IFentaTecLogger logger)
    {
        _device = device;
        _resources = resources;
        _logger = logger;
    }

    /// <summary>True once <see cref="Load"/> has found the model and built its geometry.</summary>
    public bool IsReady => _geometry != null && _hasInstance;

    /// <summary>Find the model in the mission's packs and build its geometry, without uploading
    /// it — <see cref="DrawHeld"/> uploads lazily on first use.</summary>
    public bool Load(LoadedMission mission)
    {
        ArgumentNullException.ThrowIfNull(mission);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A reload always drops the previous mesh and geometry first, so a failed load leaves the
        // renderer not ready.
        Release();

        // The common pack is searched before the level pack, so a match in the common pack wins.
        foreach (LoadedPack pack in new[] { mission.CommonPack, mission.LevelPack })
        {
            foreach (MtpInstance instance in pack.Instances)
            {
                if (!string.Equals(instance.Name, ModelName, StringComparison.OrdinalIgnoreCase)
                    || !pack.TryGetModel(instance, out MefModel? model) || model == null)
                {
                    continue;
                }

                // The 1/4096 scale converts the model's fixed-point units.
                _geometry = MefMeshBuilder.Build(model, 1f / 4096f);
                if (_geometry == null)
                {
                    _logger.Warning(LogCategory, "'mapcomputer' has no drawable geometry.");
                    // Returns at the first name match even when its geometry is empty, without
                    // searching the level pack.
                    return false;
                }

                _pack = pack;
                _instance = instance;
                _hasInstance = true;
                _logger.Information(LogCategory, $"Loaded retail device '{ModelName}' ({_geometry.Subsets.Length} subset(s)).");
                return true;
            }
        }

        _logger.Warning(LogCategory, "The mission's packs do not bind the retail device 'mapcomputer'.");
        return false;
    }

    /// <summary>
    /// The held first-person view — the shipped <c>mapcomputer.mef</c> drawn in front of the
    /// eye, offset by <see cref="HeldForward"/> along the view's forward axis and
    /// <see cref="HeldDown"/> straight down, following the camera's orientation. The optional
    /// sun is turned into the model's frame for vertex lighting and cleared afterwards.
    /// </summary>
    public void DrawHeld(in Camera3D camera, in Matrix4f projection, FixedFunctionSun? sun)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_geometry == null || _pack == null || !_hasInstance)
        {
            return;
        }
        // The upload happens lazily on the first draw. After a failed upload the handle stays
        // invalid, so every later draw retries it and logs again.
        if (!_mesh.IsValid)
        {
            try
            {
                _mesh = _device.CreateMesh(_geometry.Vertices, _geometry.Indices);
            }
            catch (Exception ex) when (ex is ArgumentException or GraphicsDeviceException)
            {
                _logger.Warning(LogCategory, $"The map computer did not upload: {ex.Message}");
                return;
            }
        }

        // The model's orientation follows the camera's, so it stays fixed in front of the view.
        Matrix3f roll = camera.Orientation;
        // Transpose of the camera orientation with its third column negated, which maps directions
        // into the model's frame.
        Matrix3f inverseRoll = new(
            roll.M11, roll.M21, -roll.M31,
            roll.M12, roll.M22, -roll.M32,
            roll.M13, roll.M23, -roll.M33);
        Vector3d eye = camera.Position + camera.Orientation.Transform(
            new Vector3d(0.0, -HeldDown, HeldForward));
        // With no sun, a zero vector is sent, which clears the vertex lighting.
        _device.SetVertexSun(sun is { } heldSun ? inverseRoll.Transform(heldSun.Direction) : Vector3f.Zero);
        _device.SetProjection(in projection);
        // Culling is off, so the model draws regardless of its triangle winding.
        _device.SetCullMode(CullMode.None);
        _device.SetDepthState(DepthState.TestAndWrite);

        Matrix4f modelView = camera.CreateModelView(eye, inverseRoll);
        foreach (MeshSubset subset in _geometry.Subsets)
        {
            if (subset.IndexCount == 0)
            {
                continue;
            }

            TextureHandle texture = TextureHandle.None;
            if (subset.HasMaterial && _pack.TryGetTextureName(_instance, subset.MaterialSlot, out string? textureName))
            {
                texture = Textures.Get(textureName);
            }

            // Set for each subset before its draw, and reset again after the loop so later draws
            // do not inherit it.
            _device.SetMaterialOverride(SurfaceMaterial.Default);
            _device.DrawMesh(_mesh, subset.IndexOffset, subset.IndexCount, in modelView, texture, TextureHandle.None, BlendMode.Opaque);
        }
        _device.SetMaterialOverride(SurfaceMaterial.Default);
        // Clears the sun so that other meshes are not lit with this model's direction.
        _device.SetVertexSun(Vector3f.Zero);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        Release();
        // The texture cache owns the GPU textures the held view loaded.
        _textureCache?.Clear();
    }

    private void Release()
    {
        if (_mesh.IsValid)
        {
            _device.DestroyMesh(_mesh);
        }
        _mesh = MeshHandle.None;
        _geometry = null;
        _pack = null;
        _instance = default;
        _hasInstance = false;
    }

    /// <summary>
    /// Created on first use, with missing textures reported and UVs wrapped.
    /// </summary>
    private TexTextureCache Textures => _textureCache ??= new TexTextureCache(_device, _resources, _logger, LogCategory, TextureAddressMode.Repeat)
    {
        ReportMissing = true,
    };
}
