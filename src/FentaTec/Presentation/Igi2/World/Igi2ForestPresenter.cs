using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Formats.World;
using FentaTec.Game.World;
using FentaTec.Game.Igi2.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi2.World;

/// <summary>
/// Draws the game's forests: every TSK <c>forest</c> stand, tree by tree, as the game draws its
/// foliage rather than as the models are drawn.
/// </summary>
/// <remarks>
/// <b>The visibility.</b> Each stand builds its clip planes from the view and its own cutoff, and
/// its <see cref="Igi2ForestBsp"/> hands each tree that survives the cull to
/// <see cref="Accept(int, int, in Camera3D, float, float)"/> together with the distance from the
/// camera.
///
/// <b>The level of detail.</b> When a stand has a cutoff, <see cref="Igi2ForestLod"/> selects the
/// tree's level from its biased distance and its largest scale; a tree it does not process is
/// dropped.
///
/// <b>The passes.</b> The trunks are drawn first, then the foliage. With the retail look the
/// trunks take a per-tree sun colour and the foliage is drawn against
/// <see cref="RetailAlphaReference"/>, or sorted far to near against
/// <see cref="RetailBlendedAlphaReference"/> when the high-quality path is available. Otherwise
/// the foliage is drawn against <see cref="FoliageAlphaReference"/>, or sorted far to near and
/// added when <see cref="SortedFoliage"/> is set. Every tree pass modulates by a baked one-texel
/// tint of the tree's light, doubled for the foliage.
/// </remarks>
public sealed partial class Igi2ForestPresenter : IForestPresenter
{
    /// <summary>The log category; the screen's forward pass and the overlays log under their own.</summary>
    public const string LogCategory = "igi2.forest";

    /// <summary>The alpha reference of the unsorted foliage pass without the retail look.</summary>
    public const byte FoliageAlphaReference = 0x20;

    /// <summary>The alpha reference of the retail look's trunk and unsorted foliage passes.</summary>
    public const byte RetailAlphaReference = 0x41;

    /// <summary>The alpha reference of the retail look's sorted foliage pass.</summary>
    public const byte RetailBlendedAlphaReference = 2;

    /// <summary>The draw-record flag bit that marks a model's foliage group.</summary>
    public const int FoliageFaceGroupFlag = 2;

    /// <summary>The default horizontal half tangent of the view: 1.</summary>
    public const float DefaultHorizontalHalfTangent = 1f;

    /// <summary>
    /// The default vertical half tangent of the view: 0.75, with
    /// <c>horizontal / vertical == 4 / 3</c>.
    /// </summary>
    public const float DefaultVerticalHalfTangent = 0.75f;

    private readonly IGraphicsDevice _device;
    private readonly List<Stand> _stands = [];
    private readonly List<Visible> _visible = [];
    private readonly Dictionary<uint, TextureHandle> _bakes = [];
    private bool _disposed;
    private bool _retailLook;
    private Vector3f _towardsSun;

    /// <summary>
    /// Builds one instance per tree, since a tree has no shared geometry to batch — its transform
    /// is the whole of what distinguishes one from the next.
    /// </summary>
    public Igi2ForestPresenter(
        IGraphicsDevice device,
        Igi2Forest forest,
        Func<string, MefModel?> models,
        Func<string, int, TextureHandle> textures,
        IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(forest);
        ArgumentNullException.ThrowIfNull(models);
        ArgumentNullException.ThrowIfNull(textures);

        _device = device;
        var diagnostics = logger ?? NullLogger.Instance;

        foreach (var source in forest.Stands)
        {
            var model = models(source.Model);

            if (model is null)
            {
                diagnostics.Warning(
                    LogCategory,
                    $"Forest {source.TaskId} draws '{source.Model}', which the level does not hold.");

                // A stand whose model is missing is skipped entirely, so its trees are counted
                // nowhere.
                continue;
            }

            var geometry = MefMeshBuilder.Build(model);

            if (geometry is null)
            {
                diagnostics.Warning(
                    LogCategory,
                    $"Forest {source.TaskId}'s model '{source.Model}' has no geometry.");

                // The same applies when the model yields no geometry.
                continue;
            }

            var (centre, height, radius) = BoundsOf(model);
            var foliageGroup = FoliageFaceGroupOf(model);
            var trunk = new List<Part>();
            var foliage = new List<Part>();

            for (var i = 0; i < geometry.Subsets.Length; i++)
            {
                var subset = geometry.Subsets[i];
                // A subset with no material draws with no texture.
                var texture = subset.HasMaterial ? textures(source.Model, subset.MaterialSlot) : TextureHandle.None;
                var part = new Part(subset, texture);

                (i == foliageGroup ? foliage : trunk).Add(part);
            }

            _stands.Add(new Stand(
                _device.CreateMesh(geometry.Vertices, geometry.Indices),
                trunk.ToArray(),
                foliage.ToArray(),
                source.Trees,
                Igi2ForestBsp.Build(source.Trees, source.Centre, source.HalfExtent, radius),
                source.Centre,
                centre,
                height,
                radius,
                Igi2ForestBsp.MarginOf(height, source.RandomScaleRangeX, source.RandomScaleRangeY),
                (float)(source.ViewCutoff * 4096.0)));
        }

        // TreeCount counts only the trees of stands that loaded.
        TreeCount = _stands.Sum(s => s.Trees.Count);
        diagnostics.Information(
            LogCategory,
            $"Forest: {_stands.Count} stand(s), {TreeCount} trees, {_stands.Sum(s => s.Bsp.Count)} indexed.");
    }

    /// <summary>The number of trees across all loaded stands.</summary>
    public int TreeCount { get; }

    /// <summary>The number of loaded stands.</summary>
    public int StandCount => _stands.Count;

    /// <summary>The trees that survived the last <see cref="Draw(in ForestFrame)"/>.</summary>
    public int VisibleTreeCount { get; private set; }

    /// <summary>
    /// The level-of-detail bias: it scales the distance each tree's level is selected at.
    /// </summary>
    public float LodBias { get; set; }

    /// <summary>
    /// Whether, without the retail look, the foliage is sorted far to near and added rather than
    /// alpha-tested against <see cref="FoliageAlphaReference"/>. Defaults off.
    /// </summary>
    public bool SortedFoliage { get; set; }

    /// <summary>
    /// Whether the high-quality forest path is available; without it the retail look draws its
    /// foliage unsorted.
    /// </summary>
    public Func<bool>? HighQualityForests { get; set; }

    /// <summary>A one-line description of the loaded forest.</summary>
    public string Summary => ToString();

    /// <summary>Culls and draws all of the forest for the frame's camera and look.</summary>
    public void Draw(in ForestFrame frame)
    {
        // The look and the sun are kept in fields because the camera overload reads them, so a
        // direct call to that overload uses the last frame's values.
        _retailLook = frame.RetailLook;
        _towardsSun = frame.TowardsSun;
        Draw(frame.Camera, frame.HorizontalHalfTangent, frame.VerticalHalfTangent);
    }

    /// <inheritdoc />
    void IForestPresenter.Draw(in ForestFrame frame) => Draw(in frame);

    /// <summary>
    /// Culls and draws all of the forest for <paramref name="camera"/>: each stand's BSP is tested
    /// against its clip planes, and the trees that survive are drawn.
    /// </summary>
    public void Draw(
        in Camera3D camera,
        float horizontalHalfTangent = DefaultHorizontalHalfTangent,
        float verticalHalfTangent = DefaultVerticalHalfTangent)
    {
        // Drawing after Dispose throws rather than using destroyed meshes.
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Resolve the clip planes once per stand; every tree is then tested against them with the
        // stand-relative camera.
        _visible.Clear();
        // The camera is moved into world units for culling, since the stands' centres and trees
        // are held in those units. The drawing later uses the original camera with tree positions
        // converted to metres.
        var view = new Camera3D(WorldScene.ToUnits(camera.Position), camera.Orientation);
        // The bias terms depend only on LodBias, so they are computed once per frame rather than
        // once per tree.
        var biasScale = MathF.Sqrt(Igi2ForestLod.BiasSquaredOf(LodBias));
        var biasInverse = Igi2ForestLod.BiasInverseOf(LodBias);

        for (var i = 0; i < _stands.Count; i++)
        {
            var stand = _stands[i];
            var planes = Igi2ForestClipPlanes.Create(
                in view, horizontalHalfTangent, verticalHalfTangent, stand.Cutoff);
            // Subtracting in double before narrowing to float keeps the stand-relative offset
            // precise far from the origin.
            var toCamera = new Vector3f(
                (float)(stand.Centre.X - view.Position.X),
                (float)(stand.Centre.Y - view.Position.Y),
                (float)(stand.Centre.Z - view.Position.Z));

            // The stand index is copied into a local, so the callback captures this iteration's
            // value rather than the loop variable.
            int index = i;
            stand.Bsp.Cull(
                in planes,
                toCamera,
                stand.Margin,
                stand.Radius,
                stand.Height,
                tree => Accept(index, tree, in view, biasScale, biasInverse));
        }

        VisibleTreeCount = _visible.Count;
        // Culling is off for every forest pass, so both faces of the geometry are drawn.
        _device.SetCullMode(CullMode.None);

        if (_retailLook)
        {
            _device.SetAlphaReference(RetailAlphaReference);
            IssueLitTrunks(in camera);

            // Without the high-quality path the foliage is drawn unsorted.
            if (HighQualityForests?.Invoke() != true)
            {
                Issue(in camera, s => s.Foliage, BlendMode.Opaque, doubled: true);
                // The alpha reference is returned to 0x80 once the foliage is drawn.
                _device.SetAlphaReference(0x80);

                return;
            }

            // Sorted by depth, the farthest drawn first.
            _visible.Sort((a, b) => b.Depth.CompareTo(a.Depth));
            _device.SetAlphaReference(RetailBlendedAlphaReference);
            Issue(in camera, s => s.Foliage, BlendMode.Additive, doubled: true);
            _device.SetAlphaReference(0x80);

            return;
        }

        // Without the retail look the lightmaps modulate the trunks and the foliage alike.
        Issue(in camera, s => s.Trunk, BlendMode.Opaque, doubled: false);

        if (!SortedFoliage)
        {
            _device.SetAlphaReference(FoliageAlphaReference);
            Issue(in camera, s => s.Foliage, BlendMode.Opaque, doubled: true);
            _device.SetAlphaReference(0x80);

            return;
        }

        // This is the same far-to-near order as the retail sorted pass, for the additive foliage.
        _visible.Sort((a, b) => b.Depth.CompareTo(a.Depth));
        Issue(in camera, s => s.Foliage, BlendMode.Additive, doubled: true);
    }

    /// <summary>
    /// The orientation a tree is drawn at: its rotation and its scale together.
    /// </summary>
    public static Matrix3f OrientationOf(Igi2Tree tree)
    {
        var r = WorldScene.ToOrientation(tree.Angles);
        return new Matrix3f(
            r.M11 * tree.Scale.X, r.M12 * tree.Scale.X, r.M13 * tree.Scale.X,
            r.M21 * tree.Scale.Y, r.M22 * tree.Scale.Y, r.M23 * tree.Scale.Y,
            r.M31 * tree.Scale.Z, r.M32 * tree.Scale.Z, r.M33 * tree.Scale.Z);
    }

    /// <summary>
    /// The index, among a model's groups, of the first one flagged as foliage — -1 when none is
    /// flagged.
    /// </summary>
    /// <summary>
    /// The model's bounds as the forest culls and measures its trees: the centre of the box its
    /// vertices span, the furthest a vertex reaches from the model's origin along either
    /// horizontal axis, and the height its highest vertex stands above that origin, all in the
    /// model's own units. A model without vertices has zero bounds.
    /// </summary>
    private static (Vector3f Centre, float Radius, float Height) BoundsOf(MefModel model)
    {
        var vertices = model.Vertices;
        if (vertices.IsEmpty)
        {
            return (Vector3f.Zero, 0f, 0f);
        }

        var min = vertices[0].Position;
        var max = min;
        foreach (var vertex in vertices)
        {
            var p = vertex.Position;
            min = new Vector3f(MathF.Min(min.X, p.X), MathF.Min(min.Y, p.Y), MathF.Min(min.Z, p.Z));
            max = new Vector3f(MathF.Max(max.X, p.X), MathF.Max(max.Y, p.Y), MathF.Max(max.Z, p.Z));
        }

        var radius = MathF.Max(
            MathF.Max(MathF.Abs(min.X), MathF.Abs(max.X)),
            MathF.Max(MathF.Abs(min.Y), MathF.Abs(max.Y)));
        // The trees stand upward from their positions, so the height is measured from the origin.
        return ((min + max) * 0.5f, radius, MathF.Max(max.Z, 0f));
    }

    public static int FoliageFaceGroupOf(MefModel model)
    {
        ArgumentNullException.ThrowIfNull(model);

        // DrawRecord.Flags is the record's first byte.
        if (!model.TryGetRawChunk(MefTags.DrawRecords, out var chunk))
        {
            return -1;
        }

        // Records are 28 bytes in the deferred format and 32 otherwise.
        var stride = model.Format == MefMeshFormat.Lightmapped ? 28 : 32;
        var bytes = chunk.Span;
        // The count is capped by both the record list and the whole records the raw chunk holds,
        // so neither a short chunk nor extra trailing bytes is read past.
        var count = Math.Min(model.DrawRecords.Count, bytes.Length / stride);

        for (var i = 0; i < count; i++)
        {
            // Only the flags byte at the start of each record is tested. The first flagged group
            // wins.
            if ((bytes[i * stride] & FoliageFaceGroupFlag) != 0)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>Releases the mesh handles and the baked tints.</summary>
    public void Dispose()
    {
        // Dispose may be called more than once; only the first call releases anything.
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        foreach (var bake in _bakes.Values)
        {
            _device.DestroyTexture(bake);
        }

        _bakes.Clear();

        foreach (var stand in _stands)
        {
            _device.DestroyMesh(stand.Mesh);
        }

        _stands.Clear();
        _visible.Clear();
    }

    /// <inheritdoc />
    public override string ToString() => $"I.G.I. 2 forest, {_stands.Count} stand(s), {TreeCount} trees";

    private void Accept(int stand, int tree, in Camera3D camera, float biasScale, float biasInverse)
    {
        var s = _stands[stand];
        var t = s.Trees[tree];
        // The tree's offset to the camera is taken in double and then shifted by the model's
        // bounds centre. The distance is therefore measured to the middle of the model rather than
        // to its origin.
        var toCamera = new Vector3f(
            (float)(t.Position.X - camera.Position.X) + s.ModelCentre.X,
            (float)(t.Position.Y - camera.Position.Y) + s.ModelCentre.Y,
            (float)(t.Position.Z - camera.Position.Z) + s.ModelCentre.Z);
        // The biased distance only selects the level of detail. The unbiased length is what gets
        // stored for sorting.
        var depth = toCamera.Length * biasScale;

        // A cutoff of 0 disables level selection, so every tree the BSP passes is kept.
        if (s.Cutoff > 0)
        {
            // The largest axis scale is used, so a tree stretched on any one axis is judged by its
            // biggest extent.
            var scale = Math.Max(t.Scale.X, Math.Max(t.Scale.Y, t.Scale.Z));
            var cutoff = s.Cutoff;
            // A single cutoff is passed as a one-element span, giving one level. A result of -1
            // means the tree lies beyond it.
            var selection = Igi2ForestLod.Select(depth, scale, new ReadOnlySpan<float>(in cutoff), 1, biasInverse);

            if (selection.Level == -1)
            {
                return;
            }
        }

        _visible.Add(new Visible(stand, tree, toCamera.Length));
    }

    private void Issue(in Camera3D camera, Func<Stand, Part[]> select, BlendMode blend, bool doubled)
    {
        // Lightmap modulation is switched on only for the duration of the tree draws.
        _device.SetLightmapModulates(true);

        try
        {
            IssueTrees(in camera, select, blend, doubled);
        }
        finally
        {
            // The finally clause turns modulation off even if a draw throws.
            _device.SetLightmapModulates(false);
        }
    }

    // The trunks take the sun in the tree's own orientation, scaled by the mean intensity of the
    // light the tree was baked at; the sun is cleared again once every trunk is drawn.
    private void IssueLitTrunks(in Camera3D camera)
    {
        foreach (var visible in _visible)
        {
            var stand = _stands[visible.Stand];

            // A model with no trunk groups costs no sun setup.
            if (stand.Trunk.Length == 0)
            {
                continue;
            }

            var tree = stand.Trees[visible.Tree];
            var orientation = OrientationOf(tree);
            // 765 is 3 × 255, so white light gives an intensity of 1 and (255, 0, 0) gives one
            // third.
            var intensity = (tree.Light.R + tree.Light.G + tree.Light.B) / 765f;
            // The sun direction is carried through the tree's own orientation and normalised
            // before the intensity scales it, so the trunk's lighting ignores the tree's scale.
            var sun = orientation.Transform(_towardsSun).NormalizedOrSelf() * intensity;

            _device.SetVertexSun(sun);

            var modelView = camera.CreateModelView(WorldScene.ToMetres(tree.Position), orientation);

            foreach (var part in stand.Trunk)
            {
                _device.DrawMesh(stand.Mesh, part.Subset.IndexOffset, part.Subset.IndexCount, in modelView, part.Texture, TextureHandle.None, BlendMode.Opaque);
            }
        }

        // The sun is zeroed after the last trunk so that later draws on the device do not inherit
        // it.
        _device.SetVertexSun(Vector3f.Zero);
    }

    private void IssueTrees(
        in Camera3D camera,
        Func<Stand, Part[]> select,
        BlendMode blend,
        bool doubled)
    {
        foreach (var visible in _visible)
        {
            var stand = _stands[visible.Stand];
            var parts = select(stand);

            if (parts.Length == 0)
            {
                continue;
            }

            var tree = stand.Trees[visible.Tree];
            var modelView = camera.CreateModelView(WorldScene.ToMetres(tree.Position), OrientationOf(tree));
            var tint = BakeOf(tree.Light, doubled);

            foreach (var part in parts)
            {
                _device.DrawMesh(stand.Mesh, part.Subset.IndexOffset, part.Subset.IndexCount, in modelView, part.Texture, tint, blend);
            }
        }
    }

    private TextureHandle BakeOf(Bgra32 light, bool doubled)
    {
        // The key packs red, green and blue into the low 24 bits and sets the top bit for a
        // doubled bake, so a light's plain and doubled tints are cached apart. For example, light
        // (R 0x10, G 0x20, B 0x30) doubled keys as 0x80102030, and plain as 0x00102030.
        var key = (uint)((light.R << 16) | (light.G << 8) | light.B | (doubled ? int.MinValue : 0));

        if (_bakes.TryGetValue(key, out var cached))
        {
            return cached;
        }

        // Doubling saturates each channel at 255, so a channel of 200 bakes as 255 rather than
        // 400. Alpha is always opaque, so the tint only modulates colour.
        var scale = doubled ? 2 : 1;
        var value = new Bgra32(
            (byte)Math.Min(255, light.B * scale),
            (byte)Math.Min(255, light.G * scale),
            (byte)Math.Min(255, light.R * scale),
            255);
        Bgra32[] pixels = [value];
        // A 1×1 texture per distinct light and doubling is created once and lives in the cache
        // until Dispose destroys it.
        var bake = _device.CreateTexture(new TextureDescription(1, 1), pixels);
        _bakes[key] = bake;

        return bake;
    }

    /// <summary>A tree that survived this frame's cull: its stand, its index and its distance.</summary>
    private readonly record struct Visible(int Stand, int Tree, float Depth);

    /// <summary>A forest stand: its geometry once, and the transforms that place it among the world.</summary>
    private sealed record Stand(
        MeshHandle Mesh,
        Part[] Trunk,
        Part[] Foliage,
        IReadOnlyList<Igi2Tree> Trees,
        Igi2ForestBsp Bsp,
        Vector3d Centre,
        Vector3f ModelCentre,
        float Radius,
        float Height,
        float Margin,

        /// <summary>The stand's view ceiling, in the caller's projection units; 0 is none.</summary>
        float Cutoff);

    /// <summary>One draw group of a tree's model, with the texture its material names.</summary>
    private readonly record struct Part(MeshSubset Subset, TextureHandle Texture);
}
