using System;
using System.Collections.Generic;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Vfs;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// The level sky the mission's FlatSky task describes: a vertically coloured dome seen in
/// endless directions, and drifting cloud layers slid over their own scrolling textures.
/// </summary>
/// <remarks>
/// The dome is built once from the task's colours and rebuilt when the sun tint moves. The
/// cloud layers share one grid of twelve rows by two columns on the task's cloud plane,
/// fitted to the screen each frame; each layer draws it additively under its own texture,
/// colour and alpha, faded by the fog.
/// </remarks>
public sealed partial class SkyRenderer : ISkyPresenter, IDisposable
{
    private const string LogCategory = "Sky";

    // Fifteen rings of six degrees from the zenith down to the horizon, twenty segments around.
    private const int DomeRings = 15;
    private const int DomeSegments = 20;
    private const float DomeRadiusOfFar = 0.8f;
    private const int CloudRows = 12;
    private const int CloudColumns = 2;

    // The near limit in depth units of 4096 a metre: a tenth of a metre.
    private const float NearDepthUnits = 409.6f;

    // Widens the cloud strips a little past the screen's edges.
    private const float StripOverscan = 1.001f;

    // How far DrawLayers pushes the cloud grid's farthest corner out.
    private const float LayerPushMetres = 50000f;

    private readonly List<CloudLayer> _layers = [];
    private readonly IGraphicsDevice _device;
    private readonly IFentaTecLogger _logger;
    private readonly Vector3f _domeTop;
    private readonly Vector3f _domeMiddle1;
    private readonly Vector3f _domeMiddle2;
    private readonly Vector3f _domeBottom1;
    private readonly Vector3f _domeBottom2;
    private readonly float _domeAngle;
    private readonly float _domeRadius;
    private MeshHandle _dome = MeshHandle.None;
    private Vector3f _sunTint = Vector3f.One;
    private MeshHandle[] _cloudMeshes = Array.Empty<MeshHandle>();
    private Vertex3D[] _cloudVertices = Array.Empty<Vertex3D>();
    private ushort[] _cloudIndices = Array.Empty<ushort>();
    private Vector3f[] _cloudPositions = Array.Empty<Vector3f>();
    private bool _disposed;

    /// <summary>Creates the sky from a level's <c>FlatSky</c> task, silent when there is none.</summary>
    public SkyRenderer(
        IGraphicsDevice device,
        VirtualFileSystem fileSystem,
        GameTask levelRoot,
        float farPlane,
        IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(levelRoot);
        _device = device;
        _logger = logger ?? NullLogger.Instance;

        var flatSky = FindFlatSky(levelRoot);
        if (flatSky is null)
        {
            _logger.Information(LogCategory, "The level declares no FlatSky; the sky stays the clear colour.");
            return;
        }

        FogAmount = GetFloat(flatSky, "Fog Amount", 0.5f);
        PlaneHeight = GetFloat(flatSky, "Z Pos", 5f);
        Distance = GetFloat(flatSky, "Distance", 100f);
        FogColour = GetColour(flatSky, "Fog Color", new Vector3f(0.18f, 0.28f, 0.42f));

        var angle = GetFloat(flatSky, "SkyDome Angle", 22.5f) * MathF.PI / 180f;
        var snap = GetBool(flatSky, "SkyDome Snap Colours");
        var top = GetColour(flatSky, "SkyDome Top Colour", default);
        var middle1 = GetColour(flatSky, "SkyDome Middle Colour 1", default);
        var middle2 = GetColour(flatSky, "SkyDome Middle Colour 2", default);
        var bottom1 = GetColour(flatSky, "SkyDome Bottom Colour 1", default);
        var bottom2 = GetColour(flatSky, "SkyDome Bottom Colour 2", default);
        if (snap)
        {
            // Snapping makes both colours of a pair equal, so the dome has no blend around its
            // rings.
            middle1 = middle2;
            bottom1 = bottom2;
        }

        _domeRadius = farPlane * DomeRadiusOfFar;
        _domeAngle = angle;
        _domeTop = top;
        _domeMiddle1 = middle1;
        _domeMiddle2 = middle2;
        _domeBottom1 = bottom1;
        _domeBottom2 = bottom2;
        RebuildDome();

        foreach (var child in flatSky.Children)
        {
            if (child is DeclaredTask { Type.Name: "FlatSkyLayer" } layerTask)
            {
                var texture = LoadLayerTexture(
                    fileSystem,
                    layerTask.TryGetValue("Texture File Name", out var name) && name is string n ? n : string.Empty);
                _layers.Add(new CloudLayer(
                    texture,
                    GetFloat(layerTask, "Scale", 0f),
                    GetFloat(layerTask, "X Speed", 0f),
                    GetFloat(layerTask, "Y Speed", 0f),
                    GetFloat(layerTask, "Alpha", 1f),
                    GetColour(layerTask, "Color", new Vector3f(1f, 1f, 1f))));
            }
        }

        _logger.Information(
            LogCategory,
            $"FlatSky: dome over {angle * 180 / Math.PI:0.#} degrees, {_layers.Count} cloud layer(s), " +
            $"plane at {PlaneHeight} m, fades by {Distance} m.");
    }

    /// <summary>The fog colour the mission's <c>FlatSky</c> task declares.</summary>
    public Vector3f FogColour { get; } = new Vector3f(0f, 0f, 0f);

    /// <summary>True when the level declares a sky worth drawing.</summary>
    public bool HasSky => _dome.IsValid;

    /// <summary>The fog amount the mission's <c>FlatSky</c> task declares.</summary>
    public float FogAmount { get; }

    /// <summary>The cloud plane's height the mission's <c>FlatSky</c> task declares.</summary>
    public float PlaneHeight { get; }

    /// <summary>The cloud grid's distance the mission's <c>FlatSky</c> task declares.</summary>
    public float Distance { get; }

    /// <summary>Draws the sky in a scene's own view; the projection is the caller's current one.</summary>
    public void Draw(in SkyFrame frame) => Draw(frame.Camera, frame.Projection, frame.Seconds);

    /// <summary>Draws the sky in a scene's own view; the projection is the caller's current one.</summary>
    public void Draw(in Camera3D camera, in Matrix4f projection, float seconds)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A level without a FlatSky never builds the dome, so nothing is drawn and device state is
        // untouched.
        if (!HasSky) return;

        _device.SetProjection(projection);
        _device.SetCullMode(CullMode.None);
        _device.SetDepthState(DepthState.Disabled);

        // The sky draws without fog and at full brightness; both are restored afterwards.
        var savedFog = _device.Fog;
        var savedAmbient = _device.ModelAmbient;

        _device.SetFog(SceneFog.None);
        _device.SetModelAmbient(Vector3f.One);

        // The view is built about the camera's own position, so the dome and clouds move with the
        // eye and never draw nearer or farther.
        var modelView = camera.CreateModelView(camera.Position);
        _device.DrawMesh(_dome, 0, DomeIndexCount, modelView, TextureHandle.None, TextureHandle.None, BlendMode.Opaque);

        // The clouds draw here only when they are not left to DrawLayers and the grid can be
        // placed this frame.
        if (!LayersApart && _layers.Count > 0
            && TryBuildCloudGrid(camera, projection))
        {
            for (int i = 0; i < _layers.Count; i++)
            {
                DrawCloudLayer(_layers[i], i, camera, modelView, seconds);
            }
        }

        _device.SetFog(savedFog);
        _device.SetModelAmbient(savedAmbient);
    }

    /// <summary>When set, <see cref="Draw(in SkyFrame)"/> leaves the cloud layers to <see cref="DrawLayers"/>.</summary>
    public bool LayersApart { get; set; }

    /// <summary>Draws the cloud layers on their own, pushed out and faded by <paramref name="share"/>.</summary>
    public void DrawLayers(in SkyFrame frame, float share)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!HasSky || share <= 0f || _layers.Count == 0) return;
        var camera = frame.Camera;
        var projection = frame.Projection;
        if (!TryBuildCloudGrid(camera, projection)) return;

        float reach = 0f;
        foreach (var position in _cloudPositions) reach = MathF.Max(reach, position.Length);

        _device.SetProjection(projection);
        _device.SetCullMode(CullMode.None);
        // Clouds drawn over the lit scene write depth without testing it, while the dome draws
        // with depth off.
        _device.SetDepthState(DepthState.TestAndWrite);
        var savedFog = _device.Fog;
        var savedAmbient = _device.ModelAmbient;
        _device.SetFog(SceneFog.None);
        _device.SetModelAmbient(Vector3f.One);
        var modelView = camera.CreateModelView(camera.Position);
        // Scale the grid so its farthest corner sits LayerPushMetres away.
        float push = reach > 0f ? LayerPushMetres / reach : 1f;
        for (int i = 0; i < _layers.Count; i++)
        {
            DrawCloudLayer(_layers[i], i, camera, modelView, frame.Seconds, push, share);
        }
        _device.SetFog(savedFog);
        _device.SetModelAmbient(savedAmbient);
    }

    /// <summary>Tints the dome's vertex colours by the sun; the dome rebuilds only when the tint moves.</summary>
    public void SetSunTint(Vector3f tint)
    {
        if (_disposed || !HasSky) return;
        var delta = tint - _sunTint;
        // Tints that differ by less than 0.02 in length keep the current dome, which avoids a
        // rebuild for small changes.
        if (delta.X * delta.X + delta.Y * delta.Y + delta.Z * delta.Z < 0.0004f) return;
        _sunTint = tint;
        RebuildDome();
    }

    /// <summary>Builds the dome from the current colours and sun tint, retiring the old mesh.</summary>
    private void RebuildDome()
    {
        // The old mesh is destroyed before the new one is built, so each rebuild holds one dome
        // mesh.
        if (_dome.IsValid)
        {
            _device.DestroyMesh(_dome);
            _dome = MeshHandle.None;
        }
        // The middle and bottom pairs are passed second-first, so BuildDome's A colour is the
        // task's colour 2.
        _dome = BuildDome(
            _domeRadius,
            _domeAngle,
            _domeTop * _sunTint,
            _domeMiddle2 * _sunTint,
            _domeMiddle1 * _sunTint,
            _domeBottom2 * _sunTint,
            _domeBottom1 * _sunTint);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_dome.IsValid) _device.DestroyMesh(_dome);
        foreach (var mesh in _cloudMeshes) if (mesh.IsValid) _device.DestroyMesh(mesh);
        _cloudMeshes = Array.Empty<MeshHandle>();
        // Each layer's texture is owned here and released with the sky.
        foreach (var layer in _layers) if (layer.Texture.IsValid) _device.DestroyTexture(layer.Texture);
        _layers.Clear();
    }

    /// <summary>
    /// Loads a cloud layer's texture through the file system: the name as the task gives it, or
    /// else its bare file name under the mission's textures. The layer draws untextured
    /// (<see cref="TextureHandle.None"/>) when the name is empty or the file is missing or does
    /// not decode; the texture wraps, since the layers scroll.
    /// </summary>
    private TextureHandle LoadLayerTexture(VirtualFileSystem fileSystem, string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return TextureHandle.None;
        }

        int separator = name.LastIndexOfAny(['/', '\\']);
        string bare = separator >= 0 ? name[(separator + 1)..] : name;
        foreach (var candidate in (ReadOnlySpan<string>)[name, VirtualFileSystem.MissionAlias + "textures/" + bare])
        {
            if (!fileSystem.Exists(candidate))
            {
                continue;
            }

            try
            {
                var image = FentaTec.Formats.Textures.TexFile.Load(fileSystem.ReadAllBytes(candidate));
                return _device.CreateTexture(
                    new TextureDescription(image.Width, image.Height, image.MipLevels, TextureFilter.Linear, TextureAddressMode.Repeat),
                    image.Pixels);
            }
            catch (Exception ex) when (ex is IOException or FentaTec.Formats.Textures.TextureFormatException
                or ArgumentException or GraphicsDeviceException)
            {
                _logger.Warning(LogCategory, $"Cloud layer texture '{name}' did not load: {ex.Message}");
                return TextureHandle.None;
            }
        }

        _logger.Warning(LogCategory, $"Cloud layer texture '{name}' was not found.");
        return TextureHandle.None;
    }

    // The cap's 60 indices, then fourteen ring bands and the skirt band of 120 each.
    private static int DomeIndexCount => 1860;

    private MeshHandle BuildDome(
        float radius,
        float angle,
        Vector3f top,
        Vector3f middleA,
        Vector3f middleB,
        Vector3f bottomA,
        Vector3f bottomB)
    {
        // One zenith, fifteen rings of twenty and a twenty-vertex skirt make 321 vertices, all
        // within ushort index range.
        var vertices = new List<Vertex3D>(321);

        // The zenith, then the rings down to the horizon.
        vertices.Add(new Vertex3D(new Vector3f(0f, 0f, radius), Vector3f.Zero, 0f, 0f, 0f, 0f, ToColour(top), default));
        for (int ring = 1; ring <= DomeRings; ring++)
        {
            // Each ring drops six degrees, so ring 15 sits on the horizon at zero elevation.
            float elevation = MathF.PI / 2 - ring * (MathF.PI / 30);
            for (int segment = 0; segment < DomeSegments; segment++)
            {
                float azimuth = segment * (2f * MathF.PI / DomeSegments);
                var p = new Vector3f(
                    MathF.Cos(azimuth) * radius * MathF.Cos(elevation),
                    MathF.Sin(azimuth) * radius * MathF.Cos(elevation),
                    radius * MathF.Sin(elevation));
                // Runs from 1 at segment 0 down to 0 at segment 10 and back to 0.9 at segment 19,
                // blending the paired middle and bottom colours around the dome.
                float across = MathF.Abs(1f - segment * 0.1f);
                // Above the dome angle the colour runs from the middle pair up to the top; below
                // it the bottom pair holds up to half the angle and then blends into the middle
                // pair.
                var colour = elevation >= angle
                    ? Bilerp(top, top, middleA, middleB, across, 1f - (elevation - angle) / (MathF.PI / 2 - angle))
                    : Bilerp(middleA, middleB, bottomA, bottomB, across, 1f - (elevation < angle * 0.5f ? 0f : elevation / (angle * 0.5f) - 1f));
                vertices.Add(new Vertex3D(p, Vector3f.Zero, 0f, 0f, 0f, 0f, ToColour(colour), default));
            }
        }

        // A skirt below the horizon ring keeps that ring's colours.
        const int Below = 1 + (DomeRings - 1) * DomeSegments;
        for (int segment = 0; segment < DomeSegments; segment++)
        {
            var last = vertices[Below + segment];
            vertices.Add(new Vertex3D(
                new Vector3f(last.Position.X, last.Position.Y, radius * -0.5f),
                Vector3f.Zero,
                0f,
                0f,
                0f,
                0f,
                last.Colour,
                default));
        }

        var indices = new List<ushort>(DomeIndexCount);
        for (int i = 0; i < DomeSegments; i++)
        {
            indices.Add(0);
            indices.Add((ushort)(1 + i));
            indices.Add((ushort)(1 + (i + 1) % DomeSegments));
        }

        for (int ring = 0; ring < DomeRings; ring++)
        {
            // Ring 0 gives a negative upper start, which is why it is skipped before AddBand.
            int upper = 1 + (ring - 1) * DomeSegments;
            int lower = 1 + ring * DomeSegments;
            if (ring == 0) continue; // ring 0 is the fan above.
            AddBand(indices, upper, lower);
        }

        // Joins the horizon ring to the skirt, so the skirt is the last band and the count reaches
        // 1860.
        AddBand(indices, Below, Below + DomeSegments);

        return _device.CreateMesh(vertices.ToArray(), indices.ToArray());

        static void AddBand(List<ushort> indices, int upper, int lower)
        {
            for (int i = 0; i < DomeSegments; i++)
            {
                int n = (i + 1) % DomeSegments;
                indices.Add((ushort)(upper + i));
                indices.Add((ushort)(lower + i));
                indices.Add((ushort)(upper + n));
                indices.Add((ushort)(upper + n));
                indices.Add((ushort)(lower + i));
                indices.Add((ushort)(lower + n));
            }
        }
    }

    /// <summary>
    /// Fits the twelve-row cloud grid to the screen and lays its corners on the cloud plane.
    /// </summary>
    /// <remarks>
    /// Two points on the plane, ahead of the camera, give the screen direction across the
    /// grid; the rows step along its perpendicular. Returns false when the plane cannot be
    /// placed in the current view.
    /// </remarks>
    private bool TryBuildCloudGrid(in Camera3D camera, in Matrix4f projection)
    {
        // A plane at or below the eye, or a zero grid distance, leaves nothing to fit.
        if (PlaneHeight <= 0f || Distance <= 0f) return false;

        var right = camera.Orientation.Row1;
        var up = camera.Orientation.Row2;
        var forward = camera.Orientation.Row3;

        // The forward direction flattened onto the ground; looking straight up or down falls back
        // to the x axis so the reference and heading stay defined.
        float ahead = MathF.Sqrt(forward.X * forward.X + forward.Y * forward.Y);
        float fx = ahead > 1e-6f ? forward.X / ahead : 1f;
        float fy = ahead > 1e-6f ? forward.Y / ahead : 0f;
        var heading = new Vector3f(-fy, fx, 0f);
        var reference = new Vector3f(fx, fy, 0f);
        var lift = new Vector3f(0f, 0f, PlaneHeight);

        // Two points on the cloud plane, Distance ahead and Distance to either side.
        var leftBack = reference * Distance + heading * Distance + lift;
        var leftFront = reference * Distance - heading * Distance + lift;

        // The screen line between both projected points runs across the grid.
        if (!TryProject(projection, right, up, forward, leftBack, out float leftBackNdcX, out float leftBackNdcY)
            || !TryProject(projection, right, up, forward, leftFront, out float leftFrontNdcX, out float leftFrontNdcY))
        {
            return false;
        }

        float driveNdcX = leftFrontNdcX - leftBackNdcX;
        float driveNdcY = leftFrontNdcY - leftBackNdcY;
        float driveLength = MathF.Sqrt(driveNdcX * driveNdcX + driveNdcY * driveNdcY);
        // The two plane points project to the same screen point, giving no direction across the
        // grid.
        if (driveLength < 1e-8f) return false;
        driveNdcX /= driveLength;
        driveNdcY /= driveLength;

        // The perpendicular steps the rows; it is turned toward world up's screen direction.
        float stripNdcX = driveNdcY;
        float stripNdcY = -driveNdcX;
        // The sign tells which way world up leans across the screen strip direction; flipping both
        // keeps the rows stepping from the horizon toward the sky.
        float approach = right.Z / projection.M11 * stripNdcX + up.Z / projection.M22 * stripNdcY;
        if (approach < 0f)
        {
            stripNdcX = -stripNdcX;
            stripNdcY = -stripNdcY;
            approach = -approach;
        }

        float centreX = (leftBackNdcX + leftFrontNdcX) * 0.5f;
        float centreY = (leftBackNdcY + leftFrontNdcY) * 0.5f;
        float minDrive = float.MaxValue;
        float maxDrive = float.MinValue;
        float minStrip = float.MaxValue;
        float maxStrip = float.MinValue;
        for (int corner = 0; corner < 4; corner++)
        {
            // The four screen corners in normalised coordinates, measured from the midpoint of the
            // two projected plane points.
            float ndcX = ((corner & 1) == 0 ? -1f : 1f) - centreX;
            float ndcY = ((corner & 2) == 0 ? -1f : 1f) - centreY;
            float drive = ndcX * driveNdcX + ndcY * driveNdcY;
            float strip = ndcX * stripNdcX + ndcY * stripNdcY;
            minDrive = MathF.Min(minDrive, drive);
            maxDrive = MathF.Max(maxDrive, drive);
            minStrip = MathF.Min(minStrip, strip);
            maxStrip = MathF.Max(maxStrip, strip);
        }

        // All four screen corners lie below the horizon line, so no part of the plane shows.
        if (maxStrip < 0f) return false;
        // When world up has no screen component the rows cover the whole screen from its lowest
        // strip edge instead of starting at the horizon line.
        float firstStrip = approach > 1e-9f ? 0f : minStrip;
        // The rows start at the horizon line whenever world up shows on screen.
        float stripAmount = (maxStrip - firstStrip) * StripOverscan / 12f;
        float invDepth = PlaneHeight / (Distance * 4f);

        if (_cloudPositions.Length == 0) _cloudPositions = new Vector3f[26];
        // Thirteen row lines of two corners each make the 26 positions, matching the twelve rows
        // and two columns the indices assume.
        for (int row = 0; row <= 12; row++)
        {
            float strip = firstStrip + stripAmount * row;
            for (int column = 0; column < 2; column++)
            {
                float drive = (column == 0 ? minDrive : maxDrive) * StripOverscan;
                float screenX = centreX + driveNdcX * drive + stripNdcX * strip;
                float screenY = centreY + driveNdcY * drive + stripNdcY * strip;
                float cameraX = (screenX - projection.M13) / projection.M11;
                float cameraY = (screenY - projection.M23) / projection.M22;
                var eye = right * cameraX + up * cameraY + forward;
                // The camera-space ray is scaled to meet the plane at PlaneHeight; the floor of
                // PlaneHeight/(Distance*4) keeps rays near or above the horizon from running off.
                // With a plane at 5 m and distance 100 m the floor is 0.0125, so no corner lies
                // farther than 400 times the plane height along the ray.
                _cloudPositions[row * 2 + column] = eye * (PlaneHeight / MathF.Max(eye.Z, invDepth));
            }
        }
        return true;
    }

    private static bool TryProject(
        in Matrix4f projection,
        Vector3f right,
        Vector3f up,
        Vector3f forward,
        Vector3f position,
        out float ndcX,
        out float ndcY)
    {
        ndcX = 0;
        ndcY = 0;
        float depth = Vector3f.Dot(forward, position);
        // Points closer than a tenth of a metre along the view axis, or behind the camera, are
        // rejected before the divide by depth.
        if (depth * 4096f < NearDepthUnits) return false;
        ndcX = projection.M11 * (Vector3f.Dot(right, position) / depth) + projection.M13;
        ndcY = projection.M22 * (Vector3f.Dot(up, position) / depth) + projection.M23;
        return true;
    }

    private void DrawCloudLayer(in CloudLayer layer, int layerIndex, in Camera3D camera, in Matrix4f modelView, float seconds, float push = 1f, float share = 1f)
    {
        // The fog point lies between the near depth and the grid's far depth by the fog amount.
        float far = Distance * 4096f;
        // A FogAmount of 0 puts the fog point at the far depth and 1 puts it at the near limit.
        // With Distance 100 and amount 0.5, far is 409600 units and the fog point sits at 204800 +
        // 204.8 = 205004.8.
        float fogPoint = far - (far - NearDepthUnits) * FogAmount;
        float fogScale = 1f / (fogPoint - far);

        // The corners' depths run along the camera's forward axis.
        var forward = camera.Orientation.Row3;

        // The scroll offsets grow with time at thirty times the layer speed per second.
        float s = seconds * layer.SpeedX * 30f;
        float t = seconds * layer.SpeedY * 30f;

        // UVs follow the plane position at the layer's scale, scrolled by the layer's speed.
        if (_cloudVertices.Length != _cloudPositions.Length) _cloudVertices = new Vertex3D[_cloudPositions.Length];
        // One retained mesh per layer; later frames only update its vertices.
        if (_cloudMeshes.Length != _layers.Count) _cloudMeshes = new MeshHandle[_layers.Count];
        var vertices = _cloudVertices;
        for (int v = 0; v < _cloudPositions.Length; v++)
        {
            var position = _cloudPositions[v];
            float raw = Vector3f.Dot(forward, position) * 4096f;
            // Vertices nearer than the fog point keep full strength; beyond it the factor falls
            // with depth and is held below 0.999 so no faded vertex reaches full strength again.
            float factor = raw < fogPoint ? 1f : Math.Clamp((fogPoint - fogPoint * far / raw) * fogScale, 0f, 0.999f);
            float u = position.X * 4096f * layer.Scale + s;
            float vv = position.Y * 4096f * layer.Scale + t;

            vertices[v] = new Vertex3D(
                // Scaled out only when the layers draw apart (LayerPushMetres).
                position * push,
                Vector3f.Zero,
                u, vv,
                0f, 0f,
                ToColour(layer.Colour, factor * layer.Alpha * share),
                default);
        }

        // The index pattern is the same for every layer and frame, so it is built once.
        if (_cloudIndices.Length == 0) _cloudIndices = BuildCloudIndices();
        try
        {
            if (_cloudMeshes[layerIndex].IsValid)
                _device.UpdateAnimatedMesh(_cloudMeshes[layerIndex], vertices);
            else
                _cloudMeshes[layerIndex] = _device.CreateAnimatedMesh(vertices, _cloudIndices);
        }
        catch (Exception exception) when (exception is ArgumentException or GraphicsDeviceException)
        {
            // A failed upload skips this layer for the frame.
            _logger.Warning(LogCategory, $"The cloud grid did not upload: {exception.Message}");
            return;
        }
        _device.DrawMesh(_cloudMeshes[layerIndex], 0, _cloudIndices.Length, modelView, layer.Texture, TextureHandle.None, BlendMode.Additive);
    }

    private static ushort[] BuildCloudIndices()
    {
        // Two triangles per row, between a row's two vertices and the next row's.
        var indices = new ushort[72];
        // With two columns each row adds six indices, twelve rows filling the 72.
        int j = 0;
        for (int row = 0; row < CloudRows; row++)
        {
            for (int pair = 0; pair < CloudColumns - 1; pair++)
            {
                int lower = row * 2 + pair;
                int upper = lower + 1;
                int nextLower = lower + 2;
                int nextUpper = nextLower + 1;
                indices[j++] = (ushort)lower;
                indices[j++] = (ushort)nextLower;
                indices[j++] = (ushort)upper;
                indices[j++] = (ushort)upper;
                indices[j++] = (ushort)nextLower;
                indices[j++] = (ushort)nextUpper;
            }
        }

        return indices;
    }

    private static DeclaredTask? FindFlatSky(GameTask task)
    {
        // The first FlatSky found depth-first wins; any later one is ignored.
        if (task is DeclaredTask { Type.Name: "FlatSky" } flatSky) return flatSky;
        foreach (var child in task.Children)
        {
            var found = FindFlatSky(child);
            if (found is not null) return found;
        }

        return null;
    }

    private static Vector3f Bilerp(Vector3f a, Vector3f b, Vector3f c, Vector3f d, float across, float between)
    {
        static Vector3f Lerp(Vector3f from, Vector3f to, float t)
            => new(from.X + (to.X - from.X) * t, from.Y + (to.Y - from.Y) * t, from.Z + (to.Z - from.Z) * t);

        return Lerp(Lerp(a, b, across), Lerp(c, d, across), between);
    }

    // Colours are stored bgr per the wire format; a Vector3f reads xyz back.
    private static Bgra32 ToColour(Vector3f colour, float alpha = 1f)
        => new(
            (byte)Math.Clamp((int)(colour.Z * 255f), 0, 255),
            (byte)Math.Clamp((int)(colour.Y * 255f), 0, 255),
            (byte)Math.Clamp((int)(colour.X * 255f), 0, 255),
            (byte)Math.Clamp((int)(alpha * 255f), 0, 255));

    private static float GetFloat(DeclaredTask task, string name, float fallback)
        => task.TryGetValue(name, out var value) && value is float f ? f : fallback;

    /// <summary>
    /// A value that is missing or not a bool reads as false.
    /// </summary>
    private static bool GetBool(DeclaredTask task, string name)
        => task.TryGetValue(name, out var value) && value is bool b && b;

    private static Vector3f GetColour(DeclaredTask task, string name, Vector3f fallback)
        => task.TryGetValue(name, out var value) && value is Vector3f v ? v : fallback;

    void ISkyPresenter.Draw(in SkyFrame frame) => Draw(frame);
    void ISkyPresenter.DrawLayers(in SkyFrame frame, float share) => DrawLayers(frame, share);

    /// <summary>One scrolling cloud layer: the texture, its image scale, and its scroll.</summary>
    private readonly record struct CloudLayer(TextureHandle Texture, float Scale, float SpeedX, float SpeedY, float Alpha, Vector3f Colour);
}
