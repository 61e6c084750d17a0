using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Vfs;
using FentaTec.Formats.Ilff;
using FentaTec.Formats.Sprites;using FentaTec.Game.Computer;using FentaTec.Game.Igi1.Computer;using FentaTec.Game.Igi1.World;
using FentaTec.Game.World;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;
using Computer = FentaTec.Game.Igi1.Computer;
using WorldScene = FentaTec.Game.World.WorldScene;

namespace FentaTec.Presentation.Igi1.World;

/// <summary>
/// Retail 2D map-computer renderer.
/// <para>
/// Loads the computer fonts and sprites from <c>LOCAL:computer/computer.res</c>
/// (and the in-game menu archive when present), answers the computer world's font
/// and sprite-size queries, and draws the map's outlines, marks, view cone, noise
/// and startup sequence behind the device, the pages, panel items and pointer in
/// front of it, and the mission-failed dialog.
/// </para>
/// </summary>
internal sealed partial class MapComputerRenderer : IMapComputerPresenter, IDisposable, IComputerFonts
{
	public const string LocalArchive = "LOCAL:computer/computer.res";
	public const string MenuArchive = "LOCAL:menusystem/ingamemenu.res";

	private readonly IFentaTecLogger _logger;
	private readonly Igi1Gameplay? _game;
	private readonly RetailUiResources _uiResources;
	private readonly RetailUiResources _menuResources;

	private IresArchive? _archive;
	private bool _disposed;

	// The label word-wrapper fills a reusable buffer rather than allocating per
	// entry.
	private readonly List<FentaTec.Game.Computer.ComputerWord> _labelWords = [];
	// `filter::NOISE*` draws with its own rand(), which would perturb the
	// simulation's seeded stream; the presentation keeps one of its own.
	private readonly IgiRandom _filterRandom = IgiRandom.Seeded();
	private float _scale = 1.0f;

	public bool MapAvailable { get; set; } = true;

	public MapComputerRenderer(
		IGraphicsDevice device,
		IFentaTecLogger logger,
		IMissionGameplay gameplay)
	{
		_logger = logger;
		_game = gameplay as Igi1Gameplay;
		_uiResources = new RetailUiResources(device, new RetailUiResourceOptions
		{
			LogCategory = "Computer",
		}, logger);
		_menuResources = new RetailUiResources(device, new RetailUiResourceOptions
		{
			LogCategory = "Computer",
		}, logger);
	}

	/// <summary>
	/// Ready requires both a loaded archive and an Igi1 gameplay that has a computer.
	/// </summary>
	public bool IsReady => _archive is not null && Computer is not null;
	public bool ShowsMap => Computer is { IsOpen: true, Screen: ComputerMap };

	public bool ShowsDevice => Computer is { IsOpen: true } c && c.ShowsDevice;

	/// <summary>
	/// The placement view the session built, set by the composition once per scene
	/// (<c>null</c> is the placeholder scene, which draws no outlines).
	/// </summary>
	public WorldScene? Scene { get; set; }

	private Igi1Computer? Computer => _game?.World.Computer;

	/// <summary>
	/// The computer's pointer state while the computer is open; <c>null</c>
	/// otherwise.
	/// </summary>
	public ComputerPointer? Pointer
	{
		get
		{
			Igi1Computer? c = Computer;
			// A closed computer reports no pointer at all, rather than a stale position.
			if (c is not { IsOpen: true }) return null;
			return new ComputerPointer(c.PointerX, c.PointerY, c.IsDragging, c.Width);
		}
	}

	// -------------------------------------------------------------------- loads

	public bool Load(VirtualFileSystem fileSystem)
	{
		try
		{
			if (!fileSystem.Exists(LocalArchive))
			{
				_logger.Warning("Computer", $"No map-computer archive at {LocalArchive}.");
				return false;
			}

			_archive = fileSystem.ReadArchive(LocalArchive);
			_uiResources.SetArchives(new[] { _archive });
			// The menu archive is optional; without it, fonts resolve from computer.res alone.
			if (fileSystem.Exists(MenuArchive))
			{
				_menuResources.SetArchives(new[] { fileSystem.ReadArchive(MenuArchive) });
			}

			// The computer world's font and sprite-size bindings resolve here.
			if (_game is not null)
			{
				// The bindings are set only after the archives are loaded, so the first queries
				// already find the fonts and sprites.
				_game.ComputerWorld.Fonts = this;
				_game.ComputerWorld.SpriteSizes = SpriteSize;
			}
			return true;
		}
		catch (Exception ex) when (ex is IOException or InvalidDataException)
		{
			_logger.Warning("Computer", $"Could not load the map computer: {ex.Message}");
			return false;
		}
	}

	public int StringWidth(string font, string text)
	{
		BitmapTextRenderer? f = Font(font);
		// Without the font, each character counts as 8 pixels, so wrapping still produces a
		// layout.
		return f is null ? text.Length * 8 : (int)f.Measure(text, 1f, 1f).Item1;
	}

	public int LineHeight(string font) => Font(font)?.LineHeight ?? 16;

	/// <summary>
	/// The map's scene view.
	/// <para>
	/// The camera stands at the map's camera position (the origin when no map is
	/// shown), turned by <see cref="Camera3D.LookRotation"/> at (yaw 0, pitch −π/2).
	/// The vertical field of view follows from the widescreen-corrected horizontal
	/// lens of the map's field of view (1.0 without a map) over the screen's aspect.
	/// </para>
	/// </summary>
	public MapSceneView SceneView(int screenWidth, int screenHeight)
	{
		ComputerMap? m = Computer?.Screen as ComputerMap;
		Vector3d eye = WorldScene.ToMetres(m?.CameraPosition ?? default);
		float fov = m?.CameraFieldOfView ?? 1f;
		float tanHalf = WidescreenLens.HorizontalTangent(fov, screenWidth, screenHeight);
		// The vertical angle comes from the horizontal half-tangent scaled by height over width.
		// For example, a tangent of 1 at 800×600 gives 2·atan(0.75) ≈ 1.287 rad. Math.Max keeps a
		// zero width from dividing by zero.
		float vertical = 2f * MathF.Atan(tanHalf * screenHeight / Math.Max(1, screenWidth));
		return new MapSceneView(
			new Camera3D(eye, Camera3D.LookRotation(0f, -MathF.PI / 2f)),
			vertical,
			new Viewport(0, 0, screenWidth, screenHeight));
	}

	// ------------------------------------------------------------------- draws

	public void DrawBehindDevice(SpriteBatch batch, int screenWidth, int screenHeight)
	{
		ArgumentNullException.ThrowIfNull(batch);
		Igi1Computer? c = Computer;
		if (c is not { IsOpen: true }) return;

		// The computer's own pixels map to whole screen pixels, so the scale is the floor of
		// screen width over computer width and never below 1. For example, 1920 / 640 gives 3, and
		// 1000 / 640 gives 1. Every later draw multiplies by this value, so it is set before
		// anything is drawn.
		_scale = Math.Max(1f, MathF.Floor(screenWidth / Math.Max(1f, c.Width)));

		// While the map is open the outlines, the green wash, the marks, the cone
		// and the noise go into the behind pass; the interface is drawn on top
		// afterwards.
		if (c.Screen is ComputerMap map)
		{
			DrawOutlines(batch, c, map);
			// The additive green wash comes after the outlines, so it tints them, and before the
			// marks, so they keep their own colours. Moving it would change which layers turn
			// green.
			batch.FillRect(new RectF(0, 0, screenWidth, screenHeight), Bgra32.FromRgba(0, 253, 0, 255), BlendMode.Additive);
			DrawMarks(batch, c, map);
			DrawNoise(batch, map.Noise, screenWidth, screenHeight);
			DrawStartup(batch, c, map.Startup);
		}
		else
		{
			// Every screen other than the map gets an opaque black background behind the device.
			batch.FillRect(new RectF(0, 0, screenWidth, screenHeight), Bgra32.FromRgba(0, 0, 0, 255));
		}
	}

	public void DrawInFrontOfDevice(SpriteBatch batch, int screenWidth, int screenHeight)
	{
		ArgumentNullException.ThrowIfNull(batch);
		Igi1Computer? c = Computer;
		if (c is not { IsOpen: true }) return;

		if (c.Screen is ComputerPage page) DrawPage(batch, page);

		// The save page's upload bar, in item colour 1, before the panel items.
		if (c.Screen is ComputerSavePage savePage && savePage.UploadBar is { } bar)
		{
			// The bar's rectangle is given in computer pixels and scaled here, just like the items
			// drawn after it.
			var (x, y, width, height) = bar;
			batch.FillRect(
				new RectF(x * _scale, y * _scale, width * _scale, height * _scale),
				ItemColour(ComputerColors.Items[1].Item1, ComputerColors.Items[1].Item2, ComputerColors.Items[1].Item3));
		}

		foreach (ComputerItem item in c.Panel.Items) DrawItem(batch, item);

		// The pointer sprite, centred on the pointer; hidden while an item is
		// dragged.
		if (!c.IsDragging && Frame("pointer.spr", 0) is { } pointer)
		{
			// The pointer is centred using frame 0's size, so the hotspot stays in the same place
			// even if frame sizes differ.
			float px = c.PointerX - pointer.Sprite.Width * 0.5f;
			float py = c.PointerY - pointer.Sprite.Height * 0.5f;
			DrawFrame(batch, pointer, px, py, Unmodified);
		}
	}

	/// <summary>
	/// The mission-failed dialog.
	/// <para>
	/// Dims the whole screen, centres a 440×150 panel and draws "MISSION FAILED"
	/// in red and the two hotkey lines ("ENTER: RESTART MISSION" and
	/// "ESC: END MISSION") in green at a smaller scale, all in <c>font3.fnt</c>.
	/// </para>
	/// </summary>
	public void DrawMissionFailed(SpriteBatch batch, int screenWidth, int screenHeight)
	{
		ArgumentNullException.ThrowIfNull(batch);
		Bgra32 red = Bgra32.FromRgb(220, 45, 35);
		Bgra32 green = Bgra32.FromRgb(64, 225, 33);
		batch.FillRect(
			new RectF(0, 0, screenWidth, screenHeight),
			Bgra32.FromRgba(0, 0, 0, 205));

		float dialogWidth = 440f;
		float dialogHeight = 150f;
		// The dialog is centred on the screen. For example, an 800×600 screen puts its corner at
		// (180, 225).
		float left = (screenWidth - dialogWidth) / 2;
		float top = (screenHeight - dialogHeight) / 2;
		batch.FillRect(new RectF(left, top, dialogWidth, dialogHeight),
			Bgra32.FromRgb(21, 29, 15));
		BitmapTextRenderer? fail = Font("font3.fnt");
		fail?.Draw(batch, "MISSION FAILED", left + 105f, top + 28,
			red, 1f, 1f, BlendMode.AlphaBlend);
		fail?.Draw(batch, "ENTER: RESTART MISSION", left + 78f, top + 82f,
			green, 0.65f, 0.65f, BlendMode.AlphaBlend);
		fail?.Draw(batch, "ESC: END MISSION", left + 110f, top + 112f,
			green, 0.65f, 0.65f, BlendMode.AlphaBlend);
	}

	// -------------------------------------------------------------- IDisposable

	public void Dispose()
	{
		if (_disposed) return;
		_disposed = true;
		// The bindings are cleared only when they still point at this renderer, so a renderer that
		// has since taken them over is left bound.
		if (_game is not null && ReferenceEquals(_game.ComputerWorld.Fonts, this))
		{
			_game.ComputerWorld.Fonts = null;
			_game.ComputerWorld.SpriteSizes = null;
		}
		_uiResources.Dispose();
		_menuResources.Dispose();
	}

	/// <summary>
	/// Shows one panel item.
	/// <para>
	/// A button draws frame 0 of its sprite, a text item its text in its own
	/// colour; every other item draws nothing.
	/// </para>
	/// </summary>
	private void DrawItem(SpriteBatch batch, ComputerItem item)
	{
		switch (item)
		{
			case ComputerButtonItem button when Frame(button.Sprite, 0) is { } frame:
				DrawFrame(batch, frame, button.X, button.Y, Unmodified);
				break;
			case ComputerTextItem label:
				var (r, g, b) = label.Draw();
				DrawText(batch, label.Font, label.Text, label.X, label.Y, ItemColour(r, g, b));
				break;
		}
	}

	/// <summary>
	/// Lays one <c>ComputerPage</c> out: every <c>ComputerPageWord</c> at its
	/// stored position in its item colour, and each rule as a 100-pixel line from
	/// its stored point.
	/// </summary>
	private void DrawPage(SpriteBatch batch, ComputerPage page)
	{
		foreach (ComputerPageWord word in page.Words)
		{
			var (r, g, b) = ComputerColors.Items[word.Color];
			DrawText(batch, word.Font, word.Text, word.X, word.Y, ItemColour(r, g, b));
		}
		foreach ((int x, int y) in page.Rules)
			Line(batch, x, y, x + 100, y,
				Bgra32.FromRgb(95, 191, 95), Bgra32.FromRgb(0, 31, 0));
	}

	/// <summary>
	/// Converts a retail computer colour into a draw colour.
	/// </summary>
	private static Bgra32 ItemColour(float r, float g, float b) => BitmapTextRenderer.FromRetail(r, g, b);

	/// <summary>
	/// The menu archive is searched first, so a font it shares with computer.res replaces the
	/// computer's copy.
	/// </summary>
	private BitmapTextRenderer? Font(string name) =>
		_menuResources.Font(name) ?? _uiResources.Font(name);

	/// <summary>
	/// A font from <c>computer.res</c> alone, ignoring the menu archive.
	/// </summary>
	private BitmapTextRenderer? ComputerFont(string name) => _uiResources.Font(name);

	/// <summary>
	/// The <c>getSpriteWidth()</c>/<c>getSpriteHeight()</c> bindings: decoded
	/// pixel dimensions of the named resource frame, (0, 0) when unresolved.
	/// </summary>
	private (int Width, int Height) SpriteSize(string name)
	{
		SpriteResource? sprite = _uiResources.Sprite(name);
		// A sprite with no frames reports (0, 0), the same as a missing one.
		if (sprite?.Asset?.Frames is not { Count: > 0 }) return (0, 0);
		return (sprite.Asset.Frames[0].Width, sprite.Asset.Frames[0].Height);
	}

	/// <summary>
	/// A resource sprite's drawing frame plus its frame 0, whose size centres the
	/// sprite.
	/// </summary>
	private readonly record struct SpriteFrameRef(
		SpriteResource Resource, SpriteFrame Frame, SpriteFrame Sprite);

	/// <summary>
	/// A mark's animation frame: past frame 0 and for a sprite with more than one
	/// frame, the mark's frame number wrapped by the sprite's frame count;
	/// otherwise the frame as given.
	/// </summary>
	private static SpriteFrameRef Animated(SpriteFrameRef frame, in Computer.ComputerMark mark)
	{
		int frames = frame.Resource.Asset.Frames.Count;
		// Frame 0, and any sprite with a single frame, keep the requested frame. Higher frame
		// numbers cycle, so frame 7 on a 3-frame sprite draws frame 1.
		return mark.Frame > 0 && frames > 1
			? frame with { Frame = frame.Resource.Asset.Frames[mark.Frame % frames] }
			: frame;
	}


	private SpriteFrameRef? Frame(string name, int frame)
	{
		SpriteResource? sprite = _uiResources.Sprite(name);
		if (sprite?.Asset?.Frames is not { Count: > 0 }) return null;
		return new SpriteFrameRef(
			sprite,
			sprite.Asset.Frames[Math.Clamp(frame, 0, sprite.Asset.Frames.Count - 1)],
			sprite.Asset.Frames[0]);
	}

	/// <summary>
	/// Draws a sprite frame at the computer's scale.
	/// </summary>
	private void DrawFrame(SpriteBatch batch, SpriteFrameRef frame, float x, float y, Bgra32 colour) =>
		frame.Resource.DrawFrame(batch, frame.Frame, x * _scale, y * _scale, _scale, _scale, colour, BlendMode.AlphaBlend);

	/// <summary>
	/// No per-frame colour modulation in the game.
	/// </summary>
	private static readonly Bgra32 Unmodified = BitmapTextRenderer.NeutralColor;

	/// <summary>
	/// The vector marks' colours, by mark colour index.
	/// </summary>
	private static readonly Bgra32[] MarkerColours =
	[
		Bgra32.FromRgba(252, 0, 0, 192),
		Bgra32.FromRgba(253, 252, 0, 192),
		Bgra32.FromRgba(1, 252, 0, 191),
		Bgra32.FromRgba(128, 252, 127, 191),
		Bgra32.FromRgba(0, 1, 252, 191),
	];

	/// <summary>
	/// The perspective projection of view-space points onto the computer screen.
	/// </summary>
	private readonly partial struct Projection(
		Vector3d centre, float zoom, float width, float height, float aspect)
	{
		/// <summary>
		/// A world point in the map camera's view space: its offset from the camera carried back
		/// through the map's viewing axes, so Z runs along the view and X, Y across the screen.
		/// </summary>
		public Vector3f ToView(Vector3d world)
		{
			Vector3d view = ComputerMap.View.Transform(world - centre);
			return new Vector3f((float)view.X, (float)view.Y, (float)view.Z);
		}

		public (float X, float Y) Project(Vector3f v)
		{
			// This is a perspective divide, so the sign and size of Z decide the result. For
			// example, with width 640, zoom 1 and Z 2, size is 160, and X 1 lands at 320 + 160 =
			// 480. The aspect factor stretches only the vertical offset.
			float size = width * 0.5f / (v.Z * zoom);
			return (width * 0.5f + size * v.X, aspect * v.Y * size + height * 0.5f);
		}
	}

	/// <summary>
	/// The world placements' outlines: the segment between model magic vertices
	/// 10 and 11 of each placement, white when the placement's owner is a declared
	/// <c>Door</c> task and grey otherwise. Segments with an end behind the eye or
	/// lying wholly off-screen are skipped.
	/// </summary>
	private void DrawOutlines(SpriteBatch batch, Igi1Computer computer, ComputerMap map)
	{
		WorldScene? scene = Scene;
		if (scene is null) return;

		var projection = new Projection(
			map.CameraPosition, MapLens(map, computer), computer.Width, computer.Height, computer.PixelAspect);
		Bgra32 door = Bgra32.FromRgb(255, 255, 255);
		Bgra32 outline = Bgra32.FromRgb(127, 127, 127);
		foreach (WorldPlacement placement in scene.Placements)
		{
			// Outlines need magic vertices 10 and 11, so a model with ten or fewer magic vertices
			// cannot supply them and is skipped before the lookups.
			if (placement.IsSuppressed || placement.Model.MagicVertexCount <= 10) continue;
			if (!placement.Model.TryGetMagicVertex(10, out Vector3f a)
				|| !placement.Model.TryGetMagicVertex(11, out Vector3f b))
			{
				continue;
			}

			// The outline ends in world units, through the placement's transposed
			// orientation.
			Vector3d origin = WorldScene.ToUnits(placement.Position);
			// The placement's orientation is applied transposed. Swapping this for the plain
			// orientation would turn every outline the other way.
			Vector3d va = origin + placement.Orientation.Transposed().Transform(Widen(a));
			Vector3d vb = origin + placement.Orientation.Transposed().Transform(Widen(b));
			Vector3f ca = projection.ToView(va);
			Vector3f cb = projection.ToView(vb);

			// Behind the near plane nothing is drawn.
			if (ca.Z <= 0 || cb.Z <= 0) continue;
			var (ax, ay) = projection.Project(ca);
			var (bx, by) = projection.Project(cb);
			// A segment is dropped only when both ends lie past the same screen edge. A segment
			// that crosses the screen is kept even if both of its ends are off it.
			if (Math.Max(ax, bx) < 0f || Math.Min(ax, bx) > computer.Width
				|| Math.Max(ay, by) < 0f || Math.Min(ay, by) > computer.Height)
			{
				continue;
			}
			// Only a declared task whose type is named exactly "Door" gets the white colour. Any
			// other owner, or no owner, draws grey.
			bool isDoor = placement.Owner is DeclaredTask { Type.Name: "Door" };
			Bgra32 colour = isDoor ? door : outline;
			Line(batch, ax, ay, bx, by, colour, colour);
		}
	}
	private static Vector3d Widen(Vector3f v) => new(v.X, v.Y, v.Z);

	/// <summary>
	/// The map marks and the view cone.
	/// </summary>
	private void DrawMarks(SpriteBatch batch, Igi1Computer computer, ComputerMap map)
	{
		var projection = new Projection(
			map.CameraPosition, MapLens(map, computer),
			computer.Width, computer.Height, computer.PixelAspect);

		foreach (Computer.ComputerMark mark in map.Marks)
		{
			Vector3f v = projection.ToView(mark.Position);
			var (x, y) = projection.Project(v);

			switch (mark.Kind)
			{
				case ComputerMarkKind.Marker:
					// A culled mark is skipped when its bounding sphere lies
					// outside the eye.
					if (mark.Culled && OutsideEye(v, mark.Size, computer)) break;
					DrawMarker(batch, computer, mark, x, y, v.Z);
					break;
				case ComputerMarkKind.Sprite:
					// An image mark whose sprite does not resolve is skipped silently.
					if (Frame(mark.Text, mark.Frame) is not { } frame) break;
					// Centred on the mark by its frame 0, nudged 10 pixels left
					// when the mark asks for it.
					float left = x - frame.Sprite.Width * 0.5f;
					DrawFrame(batch, Animated(frame, mark), mark.Nudged ? left - 10f : left,
						y - frame.Sprite.Height * 0.5f, Unmodified);
					break;
				case ComputerMarkKind.Label:
					// The label wraps at 128 pixels per line in font4 and draws
					// each word in item colour 0.
					_labelWords.Clear();
					// The label wraps from the projected point truncated to whole pixels, and
					// fills the shared word buffer that was cleared just above.
					FentaTec.Game.Computer.ComputerTextWrap.Wrap(this, (int)x, (int)y,
						mark.Text, "font4.fnt", 128, _labelWords);
					var (cr, cg, cb) = ComputerColors.Items[0];
					foreach (FentaTec.Game.Computer.ComputerWord word in _labelWords)
						DrawText(batch, "font4.fnt", word.Text, word.X, word.Y, ItemColour(cr, cg, cb));
					break;
			}
		}

		if (map.ViewCone is { } cone) DrawCone(batch, projection, cone);
	}

	/// <summary>
	/// The computer's screen filter: darkens one scanline in every four, then, for
	/// a positive noise level, scatters random grey streaks whose density and
	/// opacity follow that level.
	/// </summary>

	private void DrawNoise(SpriteBatch batch, float level, int width, int height)
	{
		Bgra32 black = Bgra32.FromRgba(0, 0, 0, 76);
		// A darkened line one computer pixel tall starts every 4 computer pixels. The loop stops
		// once a full four-row band no longer fits on screen.
		for (float y = 0f; height >= y + 4f * _scale; y += 4f * _scale)
			batch.FillRect(new RectF(0f, MathF.Floor(y), width, _scale), black);
		if (level <= 0f) return;
		float dots = level * 10f;
		float step = 1f;
		// Below 0.1 the level gives less than one streak per row, so rows are spaced out instead.
		// For example, level 0.05 gives dots 0.5, which becomes one streak every second row. Level
		// 0.3 gives three streaks on every row.
		if (dots < 1f) { step = 1f / dots; dots = 1f; }
		int count = (int)dots;
		// Opacity follows the level directly, so level 0.5 gives alpha 127. The clamp keeps levels
		// above 1 from wrapping the byte.
		byte alpha = (byte)Math.Clamp((int)(level * 255f), 0, 255);
		// Streak rows are counted in computer pixels and only scaled when drawn, so the density
		// per row does not change with the window size.
		for (float y = 0f, next = step; height / _scale >= next; y = next, next += step)
		{
			float ys = MathF.Floor(y);
			for (int dot = 0; dot < count; ++dot)
			{
				float x = (float)_filterRandom.NextDouble() * (width / _scale);
				byte value = (byte)Math.Clamp((int)((float)_filterRandom.NextDouble() * 255f), 0, 255);
				// Each streak runs up to 50 computer pixels to the right and is cut off at the
				// screen's right edge, so its width is never negative.
				float reach = Math.Min(width / _scale, (float)_filterRandom.NextDouble() * 50f + x);
				batch.FillRect(new RectF(x * _scale, ys * _scale, (reach - x) * _scale, _scale),
					Bgra32.FromRgba(value, value, value, alpha));
			}
		}
	}

	/// <summary>
	/// The computer's startup sequence: its first step clears the screen, then a
	/// boxed progress bar is drawn below the centre with the current step's line
	/// above it in <c>font3.fnt</c>.
	/// </summary>
	private void DrawStartup(SpriteBatch batch, Igi1Computer computer, FentaTec.Game.Igi1.Computer.ComputerStartup startup)
	{
		if (!startup.IsRunning) return;
		// The computer size is truncated to whole pixels before the box is laid out.
		float width = (int)computer.Width;
		float height = (int)computer.Height;
		// Only the first step clears the screen. Later steps draw the box over whatever the behind
		// pass has already drawn.
		if (startup.Step == 0)
			batch.FillRect(new RectF(0f, 0f, width * _scale, height * _scale), Bgra32.FromRgba(0, 0, 0, 255));

		Bgra32 text = Pack(startup.TextColor);
		Bgra32 bar = Pack(startup.BarColor);
		// For a 640×480 computer the bar is 320 wide and 12 tall, and its box starts at (96, 312).
		float barHeight = height * 0.025f;
		float barWidth = width * 0.5f;
		float left = width * 0.15f;
		float top = height * 0.65f;
		// The outline box uses the truncated sizes, but the fill below uses the unrounded bar
		// height, so the two can differ by under a pixel.
		int boxWidth = (int)barWidth;
		int boxHeight = (int)barHeight;
		Line(batch, left, top, left + boxWidth, top, text, text);
		Line(batch, left, top + boxHeight, left, top, text, text);
		Line(batch, left + boxWidth, top + boxHeight, left, top + boxHeight, text, text);
		Line(batch, left + boxWidth, top, left + boxWidth, top + boxHeight, text, text);

		float fillLeft = left + 1f;
		float fillTop = top + 1f;
		float fillBottom = top + barHeight - 0.5f;
		// The fill grows with progress across the inside of the box. For example, progress 0.5
		// with the bar above gives 0.5·319 + 96.5 = 256. Math.Max keeps a negative progress from
		// producing a negative width.
		float fillRight = startup.Progress * (barWidth - 1f) + left + 0.5f;
		batch.FillRect(new RectF(fillLeft * _scale, fillTop * _scale,
			Math.Max(0f, fillRight - fillLeft) * _scale, Math.Max(0f, fillBottom - fillTop) * _scale), bar);

		// The step is used directly as an index into the startup lines.
		string line = computer.Text(startup.Lines[startup.Step]);
		// The step text sits two pixels above the box, one line height up. It uses the computer
		// archive's font3 even when the menu archive has a font of the same name, with the same
		// 16-pixel fallback that LineHeight uses.
		float textY = top - (ComputerFont("font3.fnt")?.LineHeight ?? 16) - 2f;
		var (r, g, b) = startup.TextColor;
		// The startup colours are 0–1 fractions, as Pack's ×255 shows. The text is rescaled ×127
		// to match the scale used by the retail item-colour conversion.
		DrawText(batch, ComputerFont("font3.fnt"), line, left, textY, ItemColour(r * 127f, g * 127f, b * 127f));
	}

	private static Bgra32 Pack((float, float, float) c) =>
		Bgra32.FromRgba((byte)(int)(c.Item1 * 255f), (byte)(int)(c.Item2 * 255f), (byte)(int)(c.Item3 * 255f), 255);

	private static float MapLens(ComputerMap map, Igi1Computer computer) =>
		WidescreenLens.HorizontalTangent(map.CameraFieldOfView, computer.Width, computer.Height);



	// ------------------------------------------------------------ vector art

	private void DrawCone(SpriteBatch batch, Projection p, in ComputerViewCone cone)
	{
		// `igi::computerViewCone::cone_colour = Igi1_BGRA(255, 0, 0, 89)`.
		Bgra32 red = Bgra32.FromRgba(255, 0, 0, 89);
		var (ox, oy) = p.Project(p.ToView(cone.Origin));
		// One triangle from the origin to each consecutive pair of ends; the ends
		// are not closed into a loop.
		for (int i = 1; i < cone.Ends.Length; i++)
		{
			var (ax, ay) = p.Project(p.ToView(cone.Ends[i - 1]));
			var (bx, by) = p.Project(p.ToView(cone.Ends[i]));
			// The last vertex repeats the third, so each quad is drawn as a triangle.
			batch.DrawQuad(TextureHandle.None,
				new Vertex2D(ox * _scale, oy * _scale, 0f, 0f, red),
				new Vertex2D(ax * _scale, ay * _scale, 0f, 0f, red),
				new Vertex2D(bx * _scale, by * _scale, 0f, 0f, red),
				new Vertex2D(bx * _scale, by * _scale, 0f, 0f, red));
		}
	}

	/// <summary>
	/// A line one computer pixel wide, drawn as a quad whose colour runs from
	/// <paramref name="from"/> to <paramref name="to"/>.
	/// </summary>
	private void Line(SpriteBatch batch, float x0, float y0, float x1, float y1, Bgra32 from, Bgra32 to)
	{
		float dx = x1 - x0, dy = y1 - y0;
		float length = MathF.Sqrt(dx * dx + dy * dy);
		// A zero-length line has no direction to offset along, so it is skipped before the
		// division.
		if (length <= 0f) return;
		// The offset is half a computer pixel on each side of the line, so the quad is one scaled
		// pixel wide in total.
		float nx = (-dy / length) * 0.5f * _scale;
		float ny = (dx / length) * 0.5f * _scale;
		float ax = x0 * _scale, ay = y0 * _scale, bx = x1 * _scale, by = y1 * _scale;
		batch.DrawQuad(TextureHandle.None,
			new Vertex2D(ax + nx, ay + ny, 0, 0, from),
			new Vertex2D(bx + nx, by + ny, 0, 0, to),
			new Vertex2D(bx - nx, by - ny, 0, 0, to),
			new Vertex2D(ax - nx, ay - ny, 0, 0, from));
	}

	/// <summary>
	/// A vector mark: its shape's outline, scaled by the mark's size over its
	/// depth, turned by the mark's yaw and drawn in its marker colour.
	/// </summary>
	private void DrawMarker(
		SpriteBatch batch, Igi1Computer computer, in Computer.ComputerMark mark, float x, float y, float depth)
	{
		// A shape or colour index outside the tables draws nothing instead of throwing.
		if (mark.Shape < 0 || mark.Shape >= ComputerMarkShapes.Shapes.Length
			|| mark.Color < 0 || mark.Color >= MarkerColours.Length)
		{
			return;
		}

		// Mark size is projected with the unit field of view, not the map's lens, so marks keep
		// their size when the map's field of view changes.
		float halfWidth = computer.Width * 0.5f
			/ WidescreenLens.HorizontalTangent(1f, computer.Width, computer.Height);
		float lateralUnits = mark.Size * halfWidth / depth;
		float verticalUnits = computer.PixelAspect * lateralUnits;
		// The yaw is negated before rotating. The loop skips the rotation entirely when the angle
		// is zero.
		float angle = -mark.Yaw;
		float cos = MathF.Cos(angle), sin = MathF.Sin(angle);
		(float X, float Y)[] shape = ComputerMarkShapes.Shapes[mark.Shape];
		Bgra32 color = MarkerColours[mark.Color];
		for (int i = 0; i + 1 < shape.Length; i++)
		{
			// Turned by the mark's yaw.
			float ax = lateralUnits * shape[i].X, ay = verticalUnits * shape[i].Y;
			float bx = lateralUnits * shape[i + 1].X, by = verticalUnits * shape[i + 1].Y;
			if (angle != 0f)
			{
				float rx = ax * cos - ay * sin;
				ay = ax * sin + ay * cos;
				ax = rx;
				float ux = bx * cos - by * sin;
				by = bx * sin + by * cos;
				bx = ux;
			}
			Line(batch, ax + x, ay + y, bx + x, by + y, color, color);
		}
	}

	/// <summary>
	/// Whether a view-space sphere lies behind the eye or wholly outside the
	/// frustum of the unit field of view, widescreen-corrected horizontally.
	/// </summary>
	private static bool OutsideEye(Vector3f v, float radius, Igi1Computer computer)
	{
		float halfWidth = WidescreenLens.HorizontalTangent(1f, computer.Width, computer.Height);
		// The vertical half-tangent is the horizontal one scaled by height over width.
		float halfHeight = halfWidth * computer.Height / computer.Width;
		// A sphere counts as outside only when it lies wholly behind the eye or wholly past one
		// side of the frustum. A sphere that touches the frustum is still drawn.
		return v.Z + radius <= 0f
			|| MathF.Abs(v.X) - radius > v.Z * halfWidth
			|| MathF.Abs(v.Y) - radius > v.Z * halfHeight;
	}


	/// <summary>Draws text in the named font at the computer's scale.</summary>
	private void DrawText(SpriteBatch batch, string font, string text, float x, float y, Bgra32 colour) =>
		DrawText(batch, Font(font), text, x, y, colour);

	/// <summary>
	/// Draws text at the computer's scale; an unresolved font draws nothing.
	/// </summary>
	private void DrawText(
		SpriteBatch batch,
		BitmapTextRenderer? font,
		string text,
		float x,
		float y,
		Bgra32 colour)
	{
		font?.Draw(batch, text, x * _scale, y * _scale,
			colour, _scale, _scale);
	}
}
