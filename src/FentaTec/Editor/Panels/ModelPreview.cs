using System.Globalization;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Editor.Viewport;
using FentaTec.Formats.World;
using FentaTec.Game.World;
using FentaTec.Host.Editor;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Editor.Widgets;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;
using FentaTec.UI.Rhi;

namespace FentaTec.Editor.Panels;

/// <summary>
/// The Models panel's preview: a model drawn with its diffuse textures, turning under a drag, zooming under the wheel and, when it
/// has clips, posed and stepping through them. The clip picker, play button, scrub bar and wireframe toggle sit along its bottom.
/// </summary>
internal sealed partial class ModelPreview : EditorElement
{
    /// <summary>The largest side the drawing is rendered at; bigger panels show it upscaled.</summary>
    private const int MaximumSide = 720;

    private readonly IEditorHost _host;
    private readonly RhiImageFactory _images;
    private readonly ModelRaster _raster = new();
    private readonly Dropdown _clip;
    private readonly Button _play;
    private readonly Button _wire;

    private readonly List<RasterTexture?> _textures = [];

    // Triangle index lists resolved once per model, in the same order as the draw records, so a pose changes nothing else.
    private readonly List<(int A, int B, int C)[]> _triangles = [];

    private MefModel? _model;
    private IModelAnimator? _animator;

    // The model as it was loaded, in its own units; a pose rewrites a copy of it.
    private Vertex3D[] _rest = [];
    private Vertex3D[] _vertices = [];

    // The drawing, and everything the panel sizes it by. Throw the render away when this changes and it is repainted.
    private UiImage? _image;
    private (int Width, int Height) _imageSize;
    private bool _dirty = true;

    private UiRect _view;
    private UiRect _scrub;
    private bool _scrubbing;

    private Vector3f _centre;
    private float _radius = 1f;

    private float _yaw = 0.6f;
    private float _pitch = 0.3f;
    private float _zoom = 1f;

    private float _time;
    private bool _playing = true;

    private UiVec2 _grab;
    private (float Yaw, float Pitch) _grabAngles;

    private int _texturedRecords;

    /// <summary>What was found out: how many records had a texture, and how many clips the model has.</summary>
    public string Facts { get; private set; } = string.Empty;

    public ModelPreview(EditorTheme theme, IEditorHost host, RhiImageFactory images) : base(theme)
    {
        _host = host;
        _images = images;

        _clip = new Dropdown(theme) { Placeholder = "Still", Tooltip = "The clip the model plays" };
        // A new clip restarts at its first frame.
        _clip.SelectionChanged += _ => { _time = 0f; _dirty = true; };

        _play = new Button(theme, string.Empty, KitIcon.Pause) { Style = ButtonStyle.Flat, Tooltip = "Play or pause the clip" };
        _play.Clicked += () => { _playing = !_playing; _play.Icon = _playing ? KitIcon.Pause : KitIcon.Play; };

        _wire = new Button(theme, "Wire", KitIcon.Cube) { IsToggle = true, Style = ButtonStyle.Flat, Tooltip = "Draw the triangles' edges over the model" };
        _wire.Clicked += () => _wire.IsChecked = !_wire.IsChecked;

        AddChild(_clip);
        AddChild(_play);
        AddChild(_wire);
    }

    public override EditorCursor Cursor => EditorCursor.Hand;

    // -- inputs -------------------------------------------------------------------------------------------------------

    /// <summary>Shows <paramref name="model"/>; its diffuse textures come from <paramref name="name"/> when it is drawn in that level.</summary>
    /// <remarks>
    /// Pass the already-built animator when the caller has one: building it is the slow part. Otherwise the host builds it.
    /// </remarks>
    public void Show(MefModel model, string? name = null, IModelAnimator? animator = null, int openClip = -1)
    {
        _model = model;
        _textures.Clear();
        _triangles.Clear();
        _animator = null;
        _texturedRecords = 0;
        _time = 0f;
        _zoom = 1f;
        _dirty = true;
        Facts = string.Empty;
        if (model is null)
        {
            ReleaseImage();
            return;
        }

        // A copy of the model's vertices, so posing writes only into the panel's own arrays and
        // the loaded model stays as it came.
        _rest = model.Vertices.ToArray().Select(v => new Vertex3D(v.Position, v.Normal, v.DiffuseU, v.DiffuseV)).ToArray();
        // Starts equal to the rest pose, so a model without clips draws and wires from the same
        // array a posed one does.
        _vertices = (Vertex3D[])_rest.Clone();
        foreach (var record in model.DrawRecords)
        {
            // One entry per draw record, kept in step with the texture list, since the render
            // pairs them by index.
            _triangles.Add(model.Triangles(record).ToArray());
            var texture = name is null ? null : ModelTextures.Read(_host, name, record);
            _textures.Add(texture);
            _texturedRecords += texture is not null ? 1 : 0;
        }

        // Framed on the rest pose first, so a model with no clip or animator still gets a centre
        // and radius.
        Frame(_rest);

        // The host builds the animator only when the caller passed none; it may still come back
        // null, and then the model shows still.
        _animator = animator ?? _host.AnimateModel(model, name);
        _clip.Options = _animator?.Clips ?? [];
        // A requested clip is used only when it is in range; otherwise the standing clip is
        // chosen, which is -1 when there are no clips.
        _clip.SelectedIndex = _animator is null ? -1
            : openClip >= 0 && openClip < _animator.Clips.Count ? openClip
            : ModelPoses.Standing(_animator, _rest, _triangles.SelectMany(t => t));

        if (_animator is not null && _clip.SelectedIndex >= 0)
        {
            // Framed again on the first frame of the chosen clip, so a posed model that moves away
            // from its rest shape still fits the view.
            _animator.Pose(_clip.SelectedIndex, 0f, _vertices);
            Frame(_vertices);
        }

        // A named level that textures no record is taken to mean the level never draws this model.
        var note = name is not null && _texturedRecords <= 0 ? " (the level does not use this model)" : string.Empty;
        var clips = _animator is null ? string.Empty : string.Create(CultureInfo.InvariantCulture, $"  •  {_animator.Clips.Count} clip(s)");
        Facts = string.Create(CultureInfo.InvariantCulture, $"{_texturedRecords} of {model.DrawRecords.Count} part(s) textured{note}{clips}");
    }

    protected override void OnUpdate(float elapsedSeconds)
    {
        if (_animator is not null && _clip.SelectedIndex >= 0 && _playing && !_scrubbing)
        {
            // The floor keeps a zero-length clip from making the modulo divide by zero; such a
            // clip just stays at its start.
            var length = MathF.Max(0.001f, _animator.Seconds(_clip.SelectedIndex));
            // Wraps so playback loops, for example 1.9 s plus 0.2 s in a 2 s clip gives 0.1 s.
            _time = (_time + elapsedSeconds) % length;
            _dirty = true;
        }
    }

    // -- layout & input -----------------------------------------------------------------------------------------------

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) => available;

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        var row = Theme.ControlHeight;
        var footer = contentRect.Bottom - row;
        var scrubY = footer - Theme.Px(10f);

        // The preview fills the panel; the controls it needs sit along its bottom instead of competing for a second bar.
        var hasClips = _animator is not null;
        // The play button follows the picker, so both show only when an animator exists, even one
        // with no clips.
        _clip.Visibility = hasClips ? Visibility.Visible : Visibility.Collapsed;
        _play.Visibility = _clip.Visibility;
        _play.Place(context, new(contentRect.X, footer, Theme.Px(24f), row));
        // The picker is clamped between 60 and 220 px and otherwise leaves 88 px for the play and
        // wire buttons.
        _clip.Place(context, new(contentRect.X + Theme.Px(28f), footer, MathF.Max(Theme.Px(60f), MathF.Min(Theme.Px(220f), contentRect.Width - Theme.Px(88f))), row));
        _wire.Place(context, new(contentRect.Right - Theme.Px(52f), footer, Theme.Px(52f), row));

        // An empty scrub rectangle marks that there is no clip; input and drawing both test its
        // width.
        _scrub = hasClips
            ? UiRect.FromEdges(contentRect.X + Theme.Px(4f), scrubY - Theme.Px(3f), contentRect.Right - Theme.Px(4f), scrubY + Theme.Px(3f))
            : default;

        var view = UiRect.FromEdges(contentRect.X, contentRect.Y, contentRect.Right, hasClips ? scrubY - Theme.Px(10f) : footer - Theme.Px(4f));
        // Only a real size change marks the drawing dirty, so layout passes that leave it alone do
        // not force a re-render.
        if (view != _view)
        {
            _view = view;
            _dirty = true;
        }
    }

    protected internal override bool OnPointerDown(in PointerEvent e)
    {
        if (e.Button != PointerButton.Left) return false;

        // The hit area reaches 6 px past each edge of the thin bar, so it can be grabbed without
        // landing exactly on it.
        _scrubbing = _scrub.Width > 0f && UiRect.FromEdges(_scrub.X, _scrub.Y - Theme.Px(6f), _scrub.Right, _scrub.Bottom + Theme.Px(6f)).Contains(e.Position);
        _grab = e.Position;
        // A drag measures from where it started, so angles come from the grab rather than building
        // up move by move.
        _grabAngles = (_yaw, _pitch);
        // Pressing on the bar jumps to that time at once; off the bar this does nothing.
        Scrub(e.Position);
        return true;
    }

    protected internal override void OnPointerMove(in PointerEvent e)
    {
        if (!IsCapturing) return;

        if (_scrubbing)
            Scrub(e.Position);
        else
        {
            _yaw = _grabAngles.Yaw + (e.Position.X - _grab.X) * 0.01f;
            // Pitch stays just short of plus or minus 90 degrees, so the camera never turns over
            // the top.
            _pitch = Math.Clamp(_grabAngles.Pitch + (e.Position.Y - _grab.Y) * 0.01f, -1.5f, 1.5f);
            _dirty = true;
        }
    }

    protected internal override void OnPointerUp(in PointerEvent e) => _scrubbing = false;

    protected internal override bool OnWheel(UiVec2 position, float notches, KeyModifiers modifiers)
    {
        // Each notch scales by 1.15, so two notches in zoom by about 1.32; zoom stays between 0.2
        // and 20.
        _zoom = Math.Clamp(_zoom * MathF.Pow(1.15f, notches), 0.2f, 20f);
        _dirty = true;
        return true;
    }

    private void Scrub(UiVec2 at)
    {
        if (!_scrubbing || _animator is null || _clip.SelectedIndex < 0) return;

        // The width floor keeps a zero-width bar from dividing by zero.
        var value = Math.Clamp((at.X - _scrub.X) / MathF.Max(1f, _scrub.Width), 0f, 1f);
        _time = value * _animator.Seconds(_clip.SelectedIndex);
        _dirty = true;
    }

    // -- painting -----------------------------------------------------------------------------------------------------

    protected override void OnDraw(UiPainter painter)
    {
        // A view smaller than 2 px would give an empty drawing, so nothing is painted then.
        if (_model is null || _view.Width < 2f || _view.Height < 2f) return;
        if (_dirty)
        {
            Render();
            _dirty = false;
        }
        if (_image is { } image)
            painter.DrawSprite(image, _view, new UiRect(0f, 0f, 1f, 1f), Bgra32.White, UiBlend.Solid);

        painter.StrokeRect(_view, Theme.Hairline, Theme.Border, UiBlend.Solid);
        if (_wire.IsChecked) DrawWire(painter);

        if (_scrub.Width <= 0f || _animator is null || _clip.SelectedIndex < 0) return;

        var length = MathF.Max(0.001f, _animator.Seconds(_clip.SelectedIndex));
        EditorDraw.Fill(painter, Theme, _scrub, Theme.Input);
        // The fill shows how far through the clip the time is; the clip length has the same floor
        // as playback.
        var filled = _scrub with { Width = _scrub.Width * (_time / length) };
        EditorDraw.Fill(painter, Theme, filled, Theme.Accent);
        painter.FillDot(new UiVec2(filled.Right, _scrub.Center.Y), Theme.Px(5f), Theme.Text, UiBlend.Solid);
        EditorDraw.Label(painter, Theme, string.Create(CultureInfo.InvariantCulture, $"{_time:0.00} / {length:0.00} s"),
            new UiRect(_view.X + Theme.Px(6f), _view.Bottom - Theme.RowHeight - Theme.Px(2f), Theme.Px(140f), Theme.RowHeight), Theme.TextMuted, false);
    }

    /// <summary>Centres the orbit on <paramref name="vertices"/> and sets its radius to reach all of them.</summary>
    private void Frame(Vertex3D[] vertices)
    {
        if (vertices.Length == 0) return;

        var minimum = new Vector3f(float.MaxValue, float.MaxValue, float.MaxValue);
        var maximum = new Vector3f(float.MinValue, float.MinValue, float.MinValue);
        foreach (var v in vertices)
        {
            minimum = new(MathF.Min(minimum.X, v.Position.X), MathF.Min(minimum.Y, v.Position.Y), MathF.Min(minimum.Z, v.Position.Z));
            maximum = new(MathF.Max(maximum.X, v.Position.X), MathF.Max(maximum.Y, v.Position.Y), MathF.Max(maximum.Z, v.Position.Z));
        }

        _centre = (minimum + maximum) * 0.5f;
        // The floor keeps a model that is a single point from putting the eye on it.
        _radius = MathF.Max(0.001f, ((maximum - minimum) * 0.5f).Length);
    }

    /// <summary>The orbit camera for a drawing of the given size: its orientation, its eye and its focal length in pixels.</summary>
    private (Matrix3f View, Vector3f Eye, float Focal) Camera(int width, int height)
    {
        var orientation = Matrix3f.RotationZ(-_yaw) * Matrix3f.RotationX(-_pitch);
        // Focal length follows the shorter side, so the model fits both a wide and a tall view.
        var focal = MathF.Min(width, height) * 1.2f;
        // The eye stands 2.6 radii back, fewer as zoom grows.
        var distance = _radius * 2.6f / _zoom;
        // The eye sits straight back along -Y from the turned centre, so the model's middle lands
        // at the drawing's centre.
        var eye = orientation.Transform(_centre) + new Vector3f(0f, -distance, 0f);
        return (orientation, eye, focal);
    }

    /// <summary>The model's triangles outlined over the drawing.</summary>
    private void DrawWire(UiPainter painter)
    {
        // The raster is cached at a rendering size; the wires are drawn at the view's own size instead, so they stay as crisp as the text.
        var fit = MathF.Min(1f, MaximumSide / MathF.Max(_view.Width, _view.Height));
        // The camera is built at the render size the raster uses, then scaled up, so the wires
        // land on the same pixels as the upscaled drawing.
        var (view, eye, focal) = Camera((int)(_view.Width * fit), (int)(_view.Height * fit));
        var scale = 1f / fit;

        UiVec2? Project(Vector3f p)
        {
            var v = view.Transform(p) - eye;
            // Behind the camera: a line to it would spray across the panel.
            if (v.Y < 0.01f) return null;
            return new UiVec2(_view.X + (_view.Width * fit * 0.5f + v.X * focal / v.Y) * scale, _view.Y + (_view.Height * fit * 0.5f - v.Z * focal / v.Y) * scale);
        }

        painter.PushClip(_view);
        var drawn = 0;
        foreach (var (a, b, c) in _triangles.SelectMany(t => t))
        {
            // The number of triangles outlined is capped at 20000 so a dense model keeps the panel
            // responsive.
            if (++drawn > 20000) break;
            if (Project(_vertices[a].Position) is not { } pa || Project(_vertices[b].Position) is not { } pb || Project(_vertices[c].Position) is not { } pc) continue;

            var line = Theme.Accent.WithAlpha(120);
            painter.StrokeLine(pa, pb, Theme.Hairline, line);
            painter.StrokeLine(pb, pc, Theme.Hairline, line);
            painter.StrokeLine(pc, pa, Theme.Hairline, line);
        }
        painter.PopClip();
    }

    private void Render()
    {
        if (_model is null) return;

        if (_animator is not null && _clip.SelectedIndex >= 0)
        {
            // Each pose starts from the rest vertices, since the animator writes over the array it
            // is given.
            _rest.CopyTo(_vertices, 0);
            _animator.Pose(_clip.SelectedIndex, _time, _vertices);
        }

        // The longer side is limited to MaximumSide; for example a 1440 by 900 view renders at 720
        // by 450.
        var fit = MathF.Min(1f, MaximumSide / MathF.Max(_view.Width, _view.Height));
        var width = Math.Max(1, (int)(_view.Width * fit));
        var height = Math.Max(1, (int)(_view.Height * fit));
        var (view, eye, focal) = Camera(width, height);

        _raster.Begin(width, height, Theme.Input);
        // Each record is drawn with its own texture at the same index, or none.
        for (var i = 0; i < _triangles.Count; i++)
            _raster.Draw(_vertices, _triangles[i], _textures[i], view, eye, focal);

        // Reuse the GPU image while the size has not changed.
        if (_image is { } image && _imageSize == (width, height))
            _images.UpdateImage(image, _raster.Pixels);
        else
        {
            // The old GPU image is released before a new one is made, so a resize does not leave
            // it behind.
            ReleaseImage();
            _image = _images.CreateImage(width, height, _raster.Pixels);
            _imageSize = (width, height);
        }
    }

    private void ReleaseImage()
    {
        if (_image is { } image)
        {
            _images.DestroyImage(image);
            _image = null;
        }
    }
}
