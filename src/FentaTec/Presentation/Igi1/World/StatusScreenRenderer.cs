using System;
using System.Collections.Generic;
using System.IO;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Engine.Vfs;
using FentaTec.Formats.Ilff;
using FentaTec.Formats.Sprites;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Presentation.Hud.Remastered;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi1.World;

/// <summary>
/// The retail status screen: the crosshair, the weapon's window and counts, the health bar, the
/// action bar and countdown, the scope and binocular overlays, the action prompts and the status
/// messages, every sprite a frame of <see cref="StatusScreenLayout.Archive"/>. It is also the
/// remastered HUD's icon source: a weapon's icon is its window sprite from the same archive.
/// </summary>
internal sealed class StatusScreenRenderer : IHudPresenter, IHudIconSource
{
    private const string LogCategory = "Hud";

    private readonly IFentaTecLogger _logger;
    private readonly RetailUiResources _resources;
    private readonly HudMessageRenderer _messages;
    private readonly BinocularOverlayRenderer _binoculars;
    private IresArchive? _archive;
    private string? _fontName;

    public StatusScreenRenderer(IGraphicsDevice device, IFentaTecLogger? logger)
    {
        ArgumentNullException.ThrowIfNull(device);
        _logger = logger ?? NullLogger.Instance;
        _resources = new RetailUiResources(device, new RetailUiResourceOptions
        {
            LogCategory = LogCategory,
            FailureSubject = "status screen",
        }, _logger);
        _messages = new HudMessageRenderer(Font, Font, _resources.Sprite);
        _binoculars = new BinocularOverlayRenderer(Font, _resources.Sprite);
    }

    /// <inheritdoc />
    public bool IsReady => _archive is not null;

    /// <summary>
    /// The icon a weapon shows in the remastered HUD: the status window its ammunition display
    /// draws in, or none for a weapon that shows only a count or nothing.
    /// </summary>
    public static string IconFor(WeaponType weapon)
    {
        ArgumentNullException.ThrowIfNull(weapon);
        return weapon.AmmoDisplay switch
        {
            AmmoDisplayType.Clip => StatusScreenLayout.MagazineSprite,
            AmmoDisplayType.Barrel => StatusScreenLayout.BarrelSprite,
            AmmoDisplayType.Shell => StatusScreenLayout.ShellSprite,
            AmmoDisplayType.Grenade => StatusScreenLayout.RocketSprite,
            _ => string.Empty,
        };
    }

    /// <summary>Reads the status archive; false, with the HUD left unready, when it is missing or unreadable.</summary>
    public bool Load(VirtualFileSystem fileSystem)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        try
        {
            if (!fileSystem.Exists(StatusScreenLayout.Archive))
            {
                _logger.Warning(LogCategory, $"No status screen archive at {StatusScreenLayout.Archive}.");
                return false;
            }

            _archive = fileSystem.ReadArchive(StatusScreenLayout.Archive);
        }
        catch (Exception e) when (e is IOException or InvalidDataException)
        {
            _logger.Warning(LogCategory, $"Could not read the status screen: {e.Message}");
            return false;
        }

        _resources.SetArchives(_archive);
        // The messages, the countdown and the range read-out share the font the archive carries.
        _fontName = null;
        foreach (IresEntry entry in _archive.Entries)
        {
            if (entry.Kind == IresEntryKind.Body && entry.Name.EndsWith(".fnt", StringComparison.OrdinalIgnoreCase))
            {
                _fontName = Path.GetFileName(entry.Name);
                break;
            }
        }

        return true;
    }

    /// <inheritdoc />
    public void Tick() => _messages.Tick();

    /// <summary>
    /// The crosshair, then the weapon's window at the bottom right: its name above it with the
    /// underline, the reserve count to its left and, for the grenade launcher, the spare grenades
    /// left of that. Nothing but the crosshair shows with no weapon in hand.
    /// </summary>
    public void Draw(
        SpriteBatch batch,
        WeaponType weapon,
        int roundsInClip,
        int reserve,
        int secondSubCounter,
        int m203Reserve,
        int screenWidth,
        int screenHeight,
        int scale = 1)
    {
        ArgumentNullException.ThrowIfNull(batch);
        if (!IsReady)
        {
            return;
        }

        float size = Math.Max(1, scale);
        if (weapon is null || weapon.SightDisplay == SightDisplayType.Crosshair)
        {
            if (Frame(StatusScreenLayout.CrosshairSprite, 0) is (var cross, var crossFrame))
            {
                var (x, y) = StatusScreenLayout.Crosshair(screenWidth, screenHeight, crossFrame.Width * size, crossFrame.Height * size);
                cross.DrawFrame(batch, in crossFrame, x, y, size, size, BitmapTextRenderer.NeutralColor);
            }
        }

        if (weapon is null || weapon.AmmoDisplay == AmmoDisplayType.None)
        {
            return;
        }

        float right = StatusScreenLayout.RightMargin(screenWidth);
        float baseline = StatusScreenLayout.Baseline(screenHeight);
        float left = right;
        float top = baseline;
        int frameIndex = weapon.AmmoDisplay switch
        {
            AmmoDisplayType.Clip => StatusScreenLayout.MagazineFrame(roundsInClip, weapon.RoundsPerClip),
            AmmoDisplayType.Barrel => StatusScreenLayout.BarrelFrame(roundsInClip, secondSubCounter),
            AmmoDisplayType.Shell => StatusScreenLayout.ShellFrame(roundsInClip),
            _ => 0,
        };
        string window = IconFor(weapon);
        if (window.Length > 0 && Frame(window, frameIndex) is (var sprite, var frame))
        {
            left = right - frame.Width * size;
            top = baseline - frame.Height * size;
            sprite.DrawFrame(batch, in frame, left, top, size, size, BitmapTextRenderer.NeutralColor);
        }

        if (Font() is not { } font)
        {
            return;
        }

        Bgra32 colour = BitmapTextRenderer.FromRetail(
            StatusScreenLayout.MessageColour.R, StatusScreenLayout.MessageColour.G, StatusScreenLayout.MessageColour.B);
        float line = font.LineHeight * size;

        // The name sits right-aligned above the window, underlined.
        string name = weapon.DisplayName;
        if (name.Length > 0)
        {
            float nameWidth = font.Measure(name, size, size).Width;
            float nameLeft = right - nameWidth;
            float nameTop = top - StatusScreenLayout.NameGap * size - line;
            font.Draw(batch, name, nameLeft, nameTop, colour, size, size);
            var (ur, ug, ub, ua) = StatusScreenLayout.UnderlineColour;
            float padding = StatusScreenLayout.UnderlineNamePadding * size;
            batch.FillRect(new RectF(nameLeft - padding, top - StatusScreenLayout.NameGap * size, nameWidth + padding * 2f, size),
                BitmapTextRenderer.FromRetail(ur * 255f, ug * 255f, ub * 255f, ua));
        }

        // The reserve count sits left of the window, dropped to the window's foot.
        string count = StatusScreenLayout.AmmoText(reserve);
        float countWidth = font.Measure(count, size, size).Width;
        float countLeft = left - StatusScreenLayout.MagazineGap * size - countWidth;
        float countTop = baseline - line + StatusScreenLayout.AmmoDrop * size - StatusScreenLayout.AmmoInset * size;
        font.Draw(batch, count, countLeft, countTop, colour, size, size);

        // The launcher's spare grenades: its sprite and count further left.
        if (m203Reserve > 0 && Frame(StatusScreenLayout.M16AlternativeSprite, 0) is (var m203, var m203Frame))
        {
            string spares = StatusScreenLayout.AmmoText(m203Reserve);
            float sparesWidth = font.Measure(spares, size, size).Width;
            float sparesLeft = countLeft - StatusScreenLayout.MagazineGap * size - sparesWidth;
            font.Draw(batch, spares, sparesLeft, countTop, colour, size, size);
            float iconLeft = sparesLeft - StatusScreenLayout.IconGap * size - m203Frame.Width * size;
            m203.DrawFrame(batch, in m203Frame, iconLeft, baseline - m203Frame.Height * size, size, size,
                BitmapTextRenderer.NeutralColor);
        }
    }

    /// <summary>
    /// The health bar at its anchor, its foreground cut to the health left; the action bar while an
    /// action runs; the countdown while the mission keeps time.
    /// </summary>
    public void DrawPlayerStatus(
        SpriteBatch batch,
        float healthFraction,
        float? interactionProgress,
        int? missionTimeRemainingTicks,
        int screenWidth,
        int screenHeight,
        int scale = 1)
    {
        ArgumentNullException.ThrowIfNull(batch);
        if (!IsReady)
        {
            return;
        }

        float size = Math.Max(1, scale);
        var (anchorX, anchorY) = StatusScreenLayout.HealthAnchor(screenWidth, screenHeight);
        if (Frame(StatusScreenLayout.HealthBackgroundSprite, 0) is (var back, var backFrame))
        {
            back.DrawFrame(batch, in backFrame, anchorX, anchorY, size, size, BitmapTextRenderer.NeutralColor);
        }

        if (Frame(StatusScreenLayout.HealthForegroundSprite, 0) is (var fore, var foreFrame))
        {
            // The foreground is cut, not squeezed: its width and its texture span shrink together.
            float health = Math.Clamp(healthFraction, 0f, 1f);
            SpriteFrame cut = foreFrame with
            {
                Width = (int)(foreFrame.Width * health),
                U1 = foreFrame.U0 + (foreFrame.U1 - foreFrame.U0) * health,
            };
            float inset = StatusScreenLayout.HealthForegroundInset * size;
            fore.DrawFrame(batch, in cut, anchorX + inset, anchorY + inset, size, size, BitmapTextRenderer.NeutralColor);
        }

        if (interactionProgress is { } progress)
        {
            var (bx, by, bw, bh) = StatusScreenLayout.InteractionBackground(screenWidth, screenHeight);
            batch.FillRect(new RectF(bx, by, bw, bh), Bgra32.FromRgba(0, 0, 0, 128));
            var (fx, fy, fw, fh) = StatusScreenLayout.InteractionFill(screenWidth, screenHeight, progress);
            var (r, g, b, a) = StatusScreenLayout.UnderlineColour;
            batch.FillRect(new RectF(fx, fy, fw, fh), BitmapTextRenderer.FromRetail(r * 255f, g * 255f, b * 255f, a));
        }

        if (missionTimeRemainingTicks is { } ticks && Font() is { } font)
        {
            var (tx, ty) = StatusScreenLayout.TimerPosition(screenWidth, screenHeight);
            var (r, g, b) = StatusScreenLayout.MessageColour;
            font.Draw(batch, StatusScreenLayout.TimerText(ticks), tx, ty, BitmapTextRenderer.FromRetail(r, g, b), size, size);
        }
    }

    /// <summary>
    /// The scope: the screen blacked out around a centred circle the height of the screen, with
    /// the crosshair lines through it.
    /// </summary>
    public void DrawSniperScope(SpriteBatch batch, int screenWidth, int screenHeight)
    {
        ArgumentNullException.ThrowIfNull(batch);
        const int Segments = 64;
        Bgra32 black = Bgra32.FromRgba(0, 0, 0, 255);
        float cx = screenWidth * 0.5f;
        float cy = screenHeight * 0.5f;
        float radius = screenHeight * 0.5f;
        // Far enough out that the ring's outer edge lies past every screen corner.
        float outer = MathF.Sqrt((cx * cx) + (cy * cy)) + 1f;
        for (int i = 0; i < Segments; i++)
        {
            float a0 = i * MathF.Tau / Segments;
            float a1 = (i + 1) * MathF.Tau / Segments;
            var innerA = new Vertex2D(cx + MathF.Cos(a0) * radius, cy + MathF.Sin(a0) * radius, 0f, 0f, black);
            var innerB = new Vertex2D(cx + MathF.Cos(a1) * radius, cy + MathF.Sin(a1) * radius, 0f, 0f, black);
            var outerB = new Vertex2D(cx + MathF.Cos(a1) * outer, cy + MathF.Sin(a1) * outer, 0f, 0f, black);
            var outerA = new Vertex2D(cx + MathF.Cos(a0) * outer, cy + MathF.Sin(a0) * outer, 0f, 0f, black);
            batch.DrawQuad(TextureHandle.None, innerA, outerA, outerB, innerB);
        }

        batch.FillRect(new RectF(cx - radius, cy, radius * 2f, 1f), black);
        batch.FillRect(new RectF(cx, cy - radius, 1f, radius * 2f), black);
    }

    /// <inheritdoc />
    public void DrawBinocularOverlay(
        SpriteBatch batch,
        int screenWidth,
        int screenHeight,
        IReadOnlyList<EnemyOverlayBox>? targets = null,
        float headingRadians = 0f,
        int simulationTick = 0,
        float? rangeMetres = null)
    {
        ArgumentNullException.ThrowIfNull(batch);
        if (!IsReady)
        {
            return;
        }

        _binoculars.Draw(batch, screenWidth, screenHeight, targets, headingRadians, simulationTick, rangeMetres);
    }

    /// <inheritdoc />
    public void DrawAction(SpriteBatch batch, string spriteName, int screenWidth, int screenHeight, int scale = 1)
    {
        if (!IsReady)
        {
            return;
        }

        _messages.DrawAction(batch, spriteName, screenWidth, screenHeight, scale);
    }

    /// <inheritdoc />
    public void DrawStatusMessages(SpriteBatch batch, IEnumerable<StatusMessageDisplay> messages,
        int screenWidth, int screenHeight, float scale = 1f)
        => _messages.DrawStatusMessages(batch, messages, screenWidth, screenHeight, scale);

    /// <inheritdoc />
    public void DrawHandicamTimecode(SpriteBatch batch, CutsceneFrame frame, int screenWidth, int screenHeight)
        => _messages.DrawHandicamTimecode(batch, frame, screenWidth, screenHeight);

    /// <summary>Whether the icon names a sprite of the archive, and its first frame's size.</summary>
    public bool TryMeasure(HudIcon icon, out float width, out float height)
    {
        if (icon.IsSome && IsReady && Frame(icon.Name, 0) is (_, var frame))
        {
            width = frame.Width;
            height = frame.Height;
            return true;
        }

        width = height = 0f;
        return false;
    }

    /// <summary>Draws the icon's first frame, scaled, at the given corner.</summary>
    public void Draw(SpriteBatch batch, HudIcon icon, float x, float y, float scale, Bgra32 colour)
    {
        ArgumentNullException.ThrowIfNull(batch);
        if (icon.IsSome && IsReady && Frame(icon.Name, 0) is (var sprite, var frame))
        {
            sprite.DrawFrame(batch, in frame, x, y, scale, scale, colour);
        }
    }

    /// <summary>The sprite the icon names in the archive, when it holds one.</summary>
    public SpriteResource? Resolve(HudIcon icon) => icon.IsSome && IsReady ? _resources.Sprite(icon.Name) : null;

    public void Dispose() => _resources.Dispose();

    private BitmapTextRenderer? Font() => _fontName is null ? null : _resources.Font(_fontName);

    /// <summary>A sprite of the archive and one of its frames, the last frame for an index past the end.</summary>
    private (SpriteResource Sprite, SpriteFrame Frame)? Frame(string name, int index)
    {
        if (_resources.Sprite(name) is not { Asset.Frames.Count: > 0 } sprite)
        {
            return null;
        }

        int last = sprite.Asset.Frames.Count - 1;
        return (sprite, sprite.Asset.Frames[Math.Clamp(index, 0, last)]);
    }
}
