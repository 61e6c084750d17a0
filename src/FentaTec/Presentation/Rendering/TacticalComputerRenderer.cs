using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Formats.Ilff;
using FentaTec.Formats.Sprites;
using FentaTec.Game.World;
using FentaTec.Input;
using FentaTec.Presentation.Cameras;
using FentaTec.Presentation.Hud.Remastered;
using FentaTec.Presentation.Text;
using FentaTec.Rendering;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// The player's tactical computer: the regional map seen from straight above, with the grid, the
/// objectives, the guards and the highlights drawn over it, a page of the mission's objectives
/// and one of its log, and the bars that frame them.
/// </summary>
/// <remarks>
/// The map pans while the left button drags it or an arrow key is held, zooms with the wheel or
/// the keypad's plus and minus, and comes back over the player with Home; Tab or a click on a tab
/// turns the pages. The text is the computer's bitmap font where it covers the characters, the
/// interface's monospace face elsewhere.
/// </remarks>
public sealed class TacticalComputerRenderer : ITacticalComputerPresenter
{
    /// <summary>The archive the computer's own font is read from when none is supplied.</summary>
    public const string ComputerArchive = "LOCAL:computer/computer.res";

    /// <summary>The computer's font inside <see cref="ComputerArchive"/>.</summary>
    public const string ComputerFont = "font1.fnt";

    /// <summary>The zoom a freshly opened map starts at, between 0 (widest) and 1 (narrowest).</summary>
    public const float DefaultZoom = 0.35f;

    /// <summary>How far one notch of the wheel, or one key press, zooms.</summary>
    public const float ZoomStep = 0.08f;

    /// <summary>How many map heights an arrow key pans in a second.</summary>
    public const float PanPerSecond = 0.6f;

    private const string LogCategory = "Computer";

    /// <summary>The pages, in tab order.</summary>
    private static readonly string[] Pages = ["MAP", "OBJECTIVES", "LOG"];

    private const int MapPage = 0;
    private const int ObjectivesPage = 1;

    private readonly IGraphicsDevice _device;
    private readonly ResourceRegistry _resources;
    private readonly IFentaTecLogger _logger;
    private readonly Func<string, string> _resolveText;
    private readonly HudTheme _theme;
    private readonly IComputerFontSource? _fonts;
    private readonly UiRect[] _tabs = new UiRect[Pages.Length];
    private readonly float[] _tabWidths = new float[Pages.Length];
    private readonly List<string> _lines = [];
    private ComputerText? _text;
    private TacticalMapOverlay? _overlay;
    private SpriteResource? _ownFont;
    private BitmapTextRenderer? _ownRenderer;
    private bool _ownFontTried;
    private Vector3d _centre;
    private Vector3d _player;
    private Vector3d? _pointer;
    private float _zoom = DefaultZoom;
    private float _seconds;
    private int _page;
    private bool _disposed;

    /// <summary>
    /// A computer drawn in <paramref name="theme"/>'s colours, or the interface's own when none is
    /// given, with <paramref name="fonts"/>' bitmap font, or the one in
    /// <see cref="ComputerArchive"/>. Text resources, the objectives' and the highlights', are
    /// resolved through <paramref name="resolveText"/>. The computer owns the font source.
    /// </summary>
    public TacticalComputerRenderer(
        IGraphicsDevice device,
        ResourceRegistry resources,
        IFentaTecLogger logger,
        Func<string, string> resolveText,
        HudTheme? theme = null,
        IComputerFontSource? fonts = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(resolveText);
        _device = device;
        _resources = resources;
        _logger = logger ?? NullLogger.Instance;
        _resolveText = resolveText;
        _theme = theme ?? InterfaceTheme;
        _fonts = fonts;
    }

    /// <inheritdoc />
    public bool IsReady => _text is not null && !_disposed;

    /// <inheritdoc />
    public float FieldOfView => TacticalMapProjection.FieldOfViewFor(_zoom);

    /// <inheritdoc />
    public bool MapAvailable { get; set; } = true;

    /// <summary>
    /// Loads the interface face the text falls back to; false, logged, when the interface's fonts
    /// are not installed or will not load.
    /// </summary>
    public bool Load()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!UiFontLibrary.TypographyAvailable)
        {
            _logger.Warning(LogCategory, $"No interface font at {UiFontLibrary.FontsDirectory}; the tactical computer cannot draw.");
            return false;
        }

        try
        {
            _text = new ComputerText(UiFontLibrary.Typography(_device).Mono);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException)
        {
            _logger.Warning(LogCategory, $"Could not build the computer's fonts: {exception.Message}");
            return false;
        }

        _overlay = new TacticalMapOverlay(_resolveText);
        return true;
    }

    /// <summary>Opens on the map, centred over the player at the default zoom.</summary>
    public void Open(Vector3d playerUnits)
    {
        _centre = playerUnits;
        _player = playerUnits;
        _pointer = null;
        _zoom = DefaultZoom;
        _page = MapPage;
    }

    /// <summary>Turns the pages, and on the map pans and zooms, from this frame's input.</summary>
    public void Update(InputState input, float elapsedSeconds, Vector3d playerUnits, int screenWidth, int screenHeight)
    {
        ArgumentNullException.ThrowIfNull(input);
        ObjectDisposedException.ThrowIf(_disposed, this);
        _seconds += Math.Max(0f, elapsedSeconds);
        _player = playerUnits;
        var chrome = Measure(screenWidth, screenHeight, 1f);
        var mouse = input.Mouse;

        if (input.Keyboard.WasPressed(KeyCode.Tab))
        {
            _page = (_page + 1) % Pages.Length;
        }
        else if (mouse.WasPressed(MouseButton.Left))
        {
            for (var i = 0; i < _tabs.Length; i++)
            {
                if (TacticalComputerChrome.Contains(_tabs[i], mouse.X, mouse.Y))
                {
                    _page = i;
                }
            }
        }

        _pointer = null;
        if (_page != MapPage || !MapAvailable)
        {
            return;
        }

        var map = ViewportOf(chrome.Map);
        var (unitsX, unitsY) = TacticalMapProjection.UnitsPerPixel(FieldOfView, map);
        var overMap = TacticalComputerChrome.Contains(chrome.Map, mouse.X, mouse.Y) && !chrome.OverInterface(mouse.X, mouse.Y);

        // Zoom: a notch of the wheel or a key press each steps it.
        var zoom = overMap ? mouse.WheelDelta * ZoomStep : 0f;
        if (input.Keyboard.WasPressed(KeyCode.NumpadAdd) || input.Keyboard.WasPressed(KeyCode.PageUp)) zoom += ZoomStep;
        if (input.Keyboard.WasPressed(KeyCode.NumpadSubtract) || input.Keyboard.WasPressed(KeyCode.PageDown)) zoom -= ZoomStep;
        _zoom = Math.Clamp(_zoom + zoom, 0f, 1f);

        // Panning: the map follows the pointer while it is dragged, north being up the screen.
        if (overMap && mouse.IsDown(MouseButton.Left))
        {
            _centre = new Vector3d(_centre.X - mouse.DeltaX * unitsX, _centre.Y + mouse.DeltaY * unitsY, _centre.Z);
        }

        var step = PanPerSecond * Math.Max(0f, elapsedSeconds) * map.Height;
        var east = (input.Keyboard.IsDown(KeyCode.Right) ? 1 : 0) - (input.Keyboard.IsDown(KeyCode.Left) ? 1 : 0);
        var north = (input.Keyboard.IsDown(KeyCode.Up) ? 1 : 0) - (input.Keyboard.IsDown(KeyCode.Down) ? 1 : 0);
        _centre = new Vector3d(_centre.X + east * step * unitsX, _centre.Y + north * step * unitsY, _centre.Z);

        if (input.Keyboard.WasPressed(KeyCode.Home))
        {
            _centre = playerUnits;
        }

        // The ground under the pointer, read out beside it.
        if (overMap)
        {
            _pointer = TacticalMapProjection.Unproject(mouse.X, mouse.Y, _centre, FieldOfView, map);
        }
    }

    /// <summary>The map's scene: the vantage's camera over the map window.</summary>
    public MapSceneView SceneView(Vector3d playerUnits, int screenWidth, int screenHeight)
    {
        var chrome = Measure(screenWidth, screenHeight, 1f);
        return new MapSceneView(Vantage().ToCamera(), FieldOfView, ViewportOf(chrome.Map));
    }

    /// <summary>
    /// Where the map is seen from: <see cref="TacticalMapProjection.AltitudeMetres"/> over the
    /// map's centre, looking straight down with north up.
    /// </summary>
    public CameraPose Vantage() => new(
        new Vector3d(
            _centre.X / TacticalMapProjection.UnitsPerMetre,
            _centre.Y / TacticalMapProjection.UnitsPerMetre,
            _centre.Z / TacticalMapProjection.UnitsPerMetre + TacticalMapProjection.AltitudeMetres),
        0f,
        MapComputerCamera.MapPitch);

    /// <summary>
    /// Draws the bars, the tabs and the page shown: the map's overlay with the pointer's readout
    /// and the scale bar, or the objectives, or the log.
    /// </summary>
    public void Draw(SpriteBatch batch, IComputerObjectives runtime, Vector3d player, IReadOnlyList<Vector3d> guards,
        IEnumerable<ComputerMapHighlight> highlights, in ComputerFrame frame)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(runtime);
        ArgumentNullException.ThrowIfNull(guards);
        ArgumentNullException.ThrowIfNull(highlights);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_text is not { } text || _overlay is not { } overlay || frame.Width <= 0 || frame.Height <= 0)
        {
            return;
        }

        text.Use(Font(), ComputerText.ScaleFor(frame.RequestedScale, frame.Height, frame.PixelDensity));
        batch.Begin();
        try
        {
            var painter = batch.Create(new LayoutContext(frame.Width, frame.Height));
            painter.PushOpacity(frame.Opacity);
            text.Begin(batch, painter, frame.Opacity);
            var chrome = Measure(frame.Width, frame.Height, frame.PixelDensity);
            var canvas = new ComputerCanvas(painter, text, _theme, chrome, _seconds);
            var map = ViewportOf(chrome.Map);

            if (_page == MapPage)
            {
                if (MapAvailable)
                {
                    overlay.Draw(canvas, map, FieldOfView, runtime, player, frame.HeadingRadians, guards, highlights, _centre);
                    if (_pointer is { } ground
                        && TacticalMapProjection.TryProject(ground, _centre, FieldOfView, map, out var x, out var y))
                    {
                        TacticalMapOverlay.DrawPointer(canvas, new UiVec2(x, y), ground, player);
                    }
                }
                else
                {
                    var unavailable = text.Capitals("Map unavailable");
                    text.Draw(unavailable, chrome.Map.X + (chrome.Map.Width - text.Measure(unavailable)) * 0.5f,
                        chrome.Map.Y + (chrome.Map.Height - text.LineHeight) * 0.5f, canvas.Palette.Danger);
                }
            }
            else
            {
                DrawPage(canvas, chrome.Page, runtime);
            }

            DrawBars(canvas, map, in frame);
            painter.PopOpacity();
        }
        finally
        {
            batch.End();
        }
    }

    /// <summary>The mission-failed screen: the screen darkened, and the words across its middle.</summary>
    public void DrawMissionFailed(SpriteBatch batch, int screenWidth, int screenHeight)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_text is not { } text || screenWidth <= 0 || screenHeight <= 0)
        {
            return;
        }

        text.Use(Font(), ComputerText.ScaleFor(0, screenHeight) + 1);
        batch.Begin();
        try
        {
            var painter = batch.Create(new LayoutContext(screenWidth, screenHeight));
            text.Begin(batch, painter, 1f);
            painter.FillRect(new UiRect(0f, 0f, screenWidth, screenHeight), Bgra32.FromRgba(0, 0, 0, 170));
            var failed = text.Capitals("Mission failed");
            var band = text.LineHeight * 3f;
            var top = (screenHeight - band) * 0.5f;
            painter.FillRect(new UiRect(0f, top, screenWidth, band), _theme.Palette.Glass);
            painter.FillRect(new UiRect(0f, top, screenWidth, MathF.Max(1f, text.LineHeight * 0.1f)), _theme.Palette.Danger);
            painter.FillRect(new UiRect(0f, top + band - MathF.Max(1f, text.LineHeight * 0.1f), screenWidth,
                MathF.Max(1f, text.LineHeight * 0.1f)), _theme.Palette.Danger);
            text.Draw(failed, (screenWidth - text.Measure(failed)) * 0.5f, top + text.LineHeight, _theme.Palette.Danger);
        }
        finally
        {
            batch.End();
        }
    }

    /// <summary>Releases the fonts the computer loaded and the source it was given.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _fonts?.Dispose();
        _ownFont?.Dispose();
        _ownFont = null;
        _ownRenderer = null;
        _text = null;
    }

    /// <summary>The top bar with its tabs, and the bottom bar with the map's reference, the scale and the close key.</summary>
    private void DrawBars(ComputerCanvas canvas, Viewport map, in ComputerFrame frame)
    {
        var chrome = canvas.Chrome;
        var palette = canvas.Palette;
        var text = canvas.Text;
        canvas.Painter.FillRect(chrome.Top, palette.Glass);
        canvas.Painter.FillRect(chrome.Bottom, palette.Glass);
        canvas.Painter.FillRect(new UiRect(chrome.Top.X, chrome.Top.Bottom - canvas.Hairline, chrome.Top.Width, canvas.Hairline), palette.Dim);
        canvas.Painter.FillRect(new UiRect(chrome.Bottom.X, chrome.Bottom.Y, chrome.Bottom.Width, canvas.Hairline), palette.Dim);

        for (var i = 0; i < Pages.Length; i++)
        {
            var tab = _tabs[i];
            var selected = i == _page;
            if (selected)
            {
                canvas.Painter.FillRect(tab, palette.Dim);
            }

            canvas.Painter.StrokeRect(tab, canvas.Hairline, selected ? palette.Highlight : canvas.Quiet);
            var label = Pages[i];
            text.Draw(label, tab.X + (tab.Width - text.Measure(label)) * 0.5f, tab.Y + (tab.Height - text.LineHeight) * 0.5f,
                selected ? palette.Highlight : palette.Primary);
        }

        var middle = chrome.Bottom.Y + chrome.Bottom.Height * 0.5f;
        var row = middle - text.LineHeight * 0.5f;
        text.Draw(TacticalMapOverlay.GridReference(_centre), chrome.Gutter, row, palette.Primary);

        var right = chrome.Bottom.Right - chrome.Gutter;
        if (frame.CloseKey.Length > 0)
        {
            right = text.DrawRight(text.Capitals(frame.CloseKey) + "  CLOSE", right, row, canvas.Quiet) - chrome.Gutter;
        }

        if (_page == MapPage && MapAvailable)
        {
            TacticalMapOverlay.DrawScaleBar(canvas, right, middle, map, FieldOfView);
        }
    }

    /// <summary>The objectives, numbered with their state, or the log, each entry wrapped to the page.</summary>
    private void DrawPage(ComputerCanvas canvas, UiRect page, IComputerObjectives runtime)
    {
        var text = canvas.Text;
        var palette = canvas.Palette;
        canvas.Painter.FillRect(page, palette.Glass);
        canvas.Painter.StrokeRect(page, canvas.Hairline, palette.Dim);
        var left = page.X + canvas.Chrome.Gutter;
        var width = page.Width - canvas.Chrome.Gutter * 2f;
        var y = page.Y + canvas.Chrome.Gutter;
        var line = text.LineHeight + canvas.Px(4f);

        if (_page == ObjectivesPage)
        {
            text.Draw(Pages[ObjectivesPage], left, y, palette.Highlight);
            y += line * 1.5f;
            for (var i = 0; i < runtime.Objectives.Count && y < page.Bottom - line; i++)
            {
                var objective = runtime.Objectives[i];
                var (state, colour) = objective.State switch
                {
                    MissionObjectiveState.Complete => ("DONE", palette.Dim),
                    MissionObjectiveState.Failed => ("FAILED", palette.Danger),
                    _ => ("OPEN", palette.Primary),
                };
                var number = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{i + 1}. ");
                var indent = text.Measure(number);
                text.Draw(number, left, y, colour);
                text.DrawRight(state, page.Right - canvas.Chrome.Gutter, y, colour);
                y = DrawWrapped(text, Resolve(objective.TextResource), left + indent,
                    width - indent - text.Measure("FAILED") - canvas.Px(8f), y, line, page.Bottom, colour);
            }

            return;
        }

        text.Draw(Pages[^1], left, y, palette.Highlight);
        y += line * 1.5f;
        for (var i = 0; i < runtime.Log.Count && y < page.Bottom - line; i++)
        {
            var entry = runtime.Log[i];
            var message = entry.Text.Length > 0 ? entry.Text : Resolve(entry.TextResource);
            y = DrawWrapped(text, message, left, width, y, line, page.Bottom, palette.Primary) + canvas.Px(4f);
        }
    }

    /// <summary>Draws a text wrapped to a width from a line down, stopping at the bottom; returns the line below it.</summary>
    private float DrawWrapped(ComputerText text, string message, float left, float width, float y, float line, float bottom, Bgra32 colour)
    {
        _lines.Clear();
        text.Wrap(text.Prose(message), width, _lines);
        foreach (var wrapped in _lines)
        {
            if (y > bottom - line)
            {
                break;
            }

            text.Draw(wrapped, left, y, colour);
            y += line;
        }

        return y;
    }

    /// <summary>A text resource through the resolver; the resource name itself when it resolves to nothing.</summary>
    private string Resolve(string resource)
    {
        if (string.IsNullOrEmpty(resource))
        {
            return string.Empty;
        }

        var resolved = _resolveText(resource);
        return string.IsNullOrEmpty(resolved) ? resource : resolved;
    }

    /// <summary>Measures the bars, the map window, the page and the tabs for a screen.</summary>
    private TacticalComputerChrome Measure(int width, int height, float pixelDensity)
    {
        var text = _text;
        var lineHeight = text?.LineHeight ?? 12f;
        for (var i = 0; i < Pages.Length; i++)
        {
            _tabWidths[i] = text?.Measure(Pages[i]) ?? Pages[i].Length * 8f;
        }

        return TacticalComputerChrome.Measure(Math.Max(1, width), Math.Max(1, height), lineHeight,
            _page != MapPage, _tabWidths, _tabs, pixelDensity);
    }

    /// <summary>
    /// The bitmap font: the supplied source's, or the computer archive's own, read once.
    /// </summary>
    private BitmapTextRenderer? Font()
    {
        if (_fonts is not null)
        {
            return _fonts.Font;
        }

        if (!_ownFontTried)
        {
            // Tried once, so a missing archive is looked for and logged only once.
            _ownFontTried = true;
            _ownFont = ReadOwnFont(_device, _resources, _logger);
            _ownRenderer = _ownFont is { IsFont: true } ? new BitmapTextRenderer(_ownFont) : null;
        }

        return _ownRenderer;
    }

    /// <summary>
    /// <see cref="ComputerFont"/> from <see cref="ComputerArchive"/>, uploaded; null when the
    /// archive or the entry is missing or cannot be read.
    /// </summary>
    public static SpriteResource? ReadOwnFont(IGraphicsDevice device, ResourceRegistry resources, IFentaTecLogger logger)
    {
        try
        {
            if (resources.TryLoad(ComputerArchive, out var data))
            {
                var archive = IresArchive.Read(data);
                foreach (var entry in archive.Entries)
                {
                    if (string.Equals(Path.GetFileName(entry.Name.Replace('\\', '/')), ComputerFont, StringComparison.OrdinalIgnoreCase))
                        return SpriteResource.Upload(device, SpriteLoader.Load(entry.Data, entry.Name));
                }
            }
        }
        catch (Exception exception) when (exception is IlffFormatException or InvalidDataException
            or NotSupportedException or GraphicsDeviceException)
        {
            logger.Warning(LogCategory, $"Could not read the computer's font: {exception.Message}");
        }

        return null;
    }

    private static Viewport ViewportOf(UiRect rect) =>
        new((int)rect.X, (int)rect.Y, Math.Max(1, (int)rect.Width), Math.Max(1, (int)rect.Height), 0f, 1f);

    /// <summary>The interface's own colours, for a computer drawn without a title's theme.</summary>
    private static HudTheme InterfaceTheme { get; } = new(
        Name: "Interface",
        AuthoredWidth: 1280,
        AuthoredHeight: 720,
        Palette: new HudPalette(
            UiPalette.Text,
            UiPalette.TextDim,
            UiPalette.AccentLight,
            UiPalette.Accent,
            UiPalette.Danger,
            UiPalette.Backdrop.WithAlpha(200),
            static health => health > 0.5f ? UiPalette.Success : health > 0.25f ? UiPalette.Warning : UiPalette.Danger,
            static _ => UiPalette.Info),
        Motifs: new HudMotifs(HudCorner.Cut, 6f, 1f, 8f, false, false),
        Fx: default,
        Anchors: new Dictionary<HudElement, HudAnchor>());
}
