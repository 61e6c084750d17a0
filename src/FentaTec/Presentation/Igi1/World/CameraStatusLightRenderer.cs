using System;
using System.Collections.Generic;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Vfs;
using FentaTec.Game.Ai;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi1.World;

/// <summary>
/// The security cameras' status lamps - green while a camera watches, red while it has seen
/// someone, dark while it is off - and any other world glow, each a soft round glow facing the
/// eye, added over the scene.
/// </summary>
internal sealed class CameraStatusLightRenderer : ICameraStatusLightPresenter
{
    private const string LogCategory = "CameraLights";

    /// <summary>The glow's texture: this many texels a side, bright at the centre and gone at the rim.</summary>
    private const int GlowSize = 32;

    /// <summary>A lamp's half size in units, and a pulsing lamp's.</summary>
    private const float LampHalfSizeUnits = 96f;
    private const float LargeLampHalfSizeUnits = 192f;

    /// <summary>The most glows one draw holds.</summary>
    private const int MostGlows = 1024;

    private readonly IGraphicsDevice _device;
    private readonly IFentaTecLogger _logger;
    private readonly Vertex3D[] _vertices = new Vertex3D[MostGlows * 4];
    private readonly ushort[] _indices = new ushort[MostGlows * 6];
    private TextureHandle _glow;
    private MeshHandle _mesh;
    private bool _disposed;

    public CameraStatusLightRenderer(IGraphicsDevice device, IFentaTecLogger? logger)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _logger = logger ?? NullLogger.Instance;
    }

    /// <inheritdoc />
    public bool IsReady => _glow.IsValid;

    /// <summary>
    /// Makes the glow texture; the lamps are drawn from it rather than from a file, so the file
    /// system is not read. False when the device refuses the texture.
    /// </summary>
    public bool Load(VirtualFileSystem fileSystem)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_glow.IsValid)
        {
            return true;
        }

        var pixels = new Bgra32[GlowSize * GlowSize];
        float half = GlowSize * 0.5f;
        for (int y = 0; y < GlowSize; y++)
        {
            for (int x = 0; x < GlowSize; x++)
            {
                // Distance from the centre as a share of the radius; the fall is squared so the
                // rim fades out softly.
                float dx = (x + 0.5f - half) / half;
                float dy = (y + 0.5f - half) / half;
                float fall = Math.Clamp(1f - MathF.Sqrt((dx * dx) + (dy * dy)), 0f, 1f);
                byte level = (byte)(fall * fall * 255f);
                pixels[(y * GlowSize) + x] = new Bgra32(level, level, level, level);
            }
        }

        try
        {
            _glow = _device.CreateTexture(new TextureDescription(GlowSize, GlowSize), pixels);
        }
        catch (Exception e) when (e is ArgumentException || e is GraphicsDeviceException)
        {
            _logger.Warning(LogCategory, $"The lamp glow did not upload: {e.Message}");
            return false;
        }

        return _glow.IsValid;
    }

    /// <summary>Each lit camera's lamp where the camera stands at this instant, larger while it pulses.</summary>
    public void Draw(IReadOnlyList<SecurityCamera> cameras, in Camera3D eye, in Matrix4f projection,
        float tickFraction = 1f, bool smooth = false)
    {
        ArgumentNullException.ThrowIfNull(cameras);
        if (!IsReady)
        {
            return;
        }

        var glows = new List<WorldGlow>(cameras.Count);
        foreach (SecurityCamera camera in cameras)
        {
            Bgra32 colour = camera.Lamp switch
            {
                SecurityCameraLamp.Green => Bgra32.FromRgb(0, 255, 0),
                SecurityCameraLamp.Red => Bgra32.FromRgb(255, 0, 0),
                _ => default,
            };
            if (camera.Lamp == SecurityCameraLamp.Off || camera.IsExploded)
            {
                continue;
            }

            glows.Add(new WorldGlow(camera.PresentedLampPositionUnits(tickFraction, smooth),
                camera.IsLargeLampPulse ? LargeLampHalfSizeUnits : LampHalfSizeUnits, colour));
        }

        DrawGlows(glows, in eye, in projection);
    }

    /// <summary>Each glow as a square facing the eye, its colour added over the scene.</summary>
    public void DrawGlows(IReadOnlyList<WorldGlow> glows, in Camera3D eye, in Matrix4f projection)
    {
        ArgumentNullException.ThrowIfNull(glows);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!IsReady || glows.Count == 0)
        {
            return;
        }

        // The eye's right and up rows span the square, so it always faces the eye; vertices are
        // kept relative to the eye for precision.
        Vector3f right = eye.Orientation.Row1;
        Vector3f up = eye.Orientation.Row2;
        Vector3d origin = eye.Position;
        int count = Math.Min(glows.Count, MostGlows);
        for (int i = 0; i < count; i++)
        {
            WorldGlow glow = glows[i];
            float h = glow.HalfSizeUnits / 4096f;
            var centre = new Vector3f(
                (float)((glow.PositionUnits.X / 4096d) - origin.X),
                (float)((glow.PositionUnits.Y / 4096d) - origin.Y),
                (float)((glow.PositionUnits.Z / 4096d) - origin.Z));
            Vector3f normal = -eye.Orientation.Row3;
            int v = i * 4;
            _vertices[v] = new Vertex3D(centre - (right * h) + (up * h), normal, 0f, 0f, color: glow.Colour);
            _vertices[v + 1] = new Vertex3D(centre + (right * h) + (up * h), normal, 1f, 0f, color: glow.Colour);
            _vertices[v + 2] = new Vertex3D(centre + (right * h) - (up * h), normal, 1f, 1f, color: glow.Colour);
            _vertices[v + 3] = new Vertex3D(centre - (right * h) - (up * h), normal, 0f, 1f, color: glow.Colour);
            int n = i * 6;
            _indices[n] = (ushort)v;
            _indices[n + 1] = (ushort)(v + 1);
            _indices[n + 2] = (ushort)(v + 2);
            _indices[n + 3] = (ushort)v;
            _indices[n + 4] = (ushort)(v + 2);
            _indices[n + 5] = (ushort)(v + 3);
        }

        if (!_mesh.IsValid)
        {
            _mesh = _device.CreateMeshStorage(_vertices.Length, _indices.Length);
        }

        _device.UploadMeshRange(_mesh, 0, _vertices.AsSpan(0, count * 4), 0, _indices.AsSpan(0, count * 6));
        Matrix4f modelView = eye.CreateModelView(origin);
        _device.SetProjection(in projection);
        _device.SetCullMode(CullMode.None);
        // A glow tests depth, so walls hide it, but writes none, so glows never hide each other.
        _device.SetDepthState(DepthState.TestOnly);
        _device.DrawMesh(_mesh, 0, count * 6, in modelView, _glow, TextureHandle.None, BlendMode.Additive);
        _device.SetDepthState(DepthState.TestAndWrite);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (_mesh.IsValid)
        {
            _device.DestroyMesh(_mesh);
        }

        if (_glow.IsValid)
        {
            _device.DestroyTexture(_glow);
        }

        _mesh = MeshHandle.None;
        _glow = TextureHandle.None;
    }
}
