/*
 * Renders the pause-menu window tree onto a sprite batch. The constructor loads sprites and fonts
 * from one required archive plus any optional archives that exist. Prepare writes measured sizes
 * into labels, slide bars and list boxes. Draw and DrawPopup resolve the UI scale, open a batch,
 * paint fixed layers and then recurse through the tree, sending each component to the drawer for
 * its type. Every position is in menu units and is mapped through MenuLayout.ToScreen with the
 * resolved scale, and every size is multiplied by that scale. The scale lives in one field that
 * every drawer shares, so DrawPointer uses whatever the last Draw or DrawPopup resolved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Graphics;
using FentaTec.Engine.Vfs;
using FentaTec.Formats.Sprites;
using FentaTec.Game.Menus;
using FentaTec.Game.World;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi1.Menus;

/// <summary>
/// Draws the IGI-1 pause-menu screen hierarchy described by <see cref="MenuScreenTask"/>, the way
/// <c>MENU.SCR</c> declares it.
/// </summary>
/// <remarks>
/// <para>
/// The hierarchy is walked generically: a window's children are its components, drawn after (on
/// top of) the window, recursively. Each component class draws its own box -- <c>Frame</c>'s
/// eight-piece border, <c>SlideBar</c>'s box, arrow buttons and carret sprite, <c>ToggleBox</c>'s
/// two text labels over a highlighted half, <c>ListBox</c>'s box around its arrow buttons and the
/// <i>active</i> option's label. The only logic baked in here is the component-class-to-drawer
/// mapping (one drawer per class, eg <see cref="DrawSlideBar"/>), not anything about *which*
/// screen/widget set to show -- that all comes from the parsed script.
/// </para>
/// <para>
/// Every label is resolved through <see cref="MenuStringTable"/>.
/// </para>
/// </remarks>
public sealed class MenuRenderer : IDisposable
{
    /// <summary>
    /// Owns every loaded sprite and font; Dispose releases it.
    /// </summary>
    private readonly RetailUiResources _resources;
    private readonly MenuStringTable _strings;
    /// <summary>
    /// Starts at 1, so DrawPointer called before any Draw or DrawPopup still has a usable scale.
    /// Only Draw and DrawPopup overwrite it.
    /// </summary>
    private int _scale = 1;

    /// <summary>Sprite of the mouse cursor.</summary>
    public const string PointerSprite = "pointer.spr";
    /// <summary>
    /// The font every in-box text falls back to when the widget doesn't name its own.
    /// </summary>
    public const string DefaultBoxFont = "font3.fnt";

    /// <summary>Builds the renderer over the archive at <paramref name="resourcePath"/> plus any existing <paramref name="extraArchives"/>.</summary>
    public MenuRenderer(
        IGraphicsDevice device,
        VirtualFileSystem fileSystem,
        string resourcePath,
        MenuStringTable strings,
        IEnumerable<string>? extraArchives = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(strings);
        // The main archive path is required, while the extra archives are optional and may be
        // null.
        ArgumentException.ThrowIfNullOrWhiteSpace(resourcePath);

        _strings = strings;
        // Match-by-stem: MENU.SCR names its assets as "FRAME.1", "FONT3.FNT", "LOGO.PIC"/"MENU.PIC"
        // etc., where MENU.AAR's own file names carry the extension.
        _resources = new RetailUiResources(device, new RetailUiResourceOptions { MatchStem = true });
        // The main archive is read without an Exists check, unlike the extras below.
        _resources.AddArchive(fileSystem.ReadArchive(resourcePath));
        // A null sequence is treated as an empty one, so no extras are added.
        foreach (string extra in extraArchives ?? [])
        {
            // Extra archive paths that do not exist are skipped silently rather than failing
            // construction.
            if (fileSystem.Exists(extra))
            {
                _resources.AddArchive(fileSystem.ReadArchive(extra));
            }
        }
    }

    /// <summary>
    /// The requested UI scale every menu panel, border, cursor and text label is sized to.
    /// <see cref="EffectiveScale"/> holds what it resolved to against the current back-buffer.
    /// </summary>
    public int Scale { get; set; }

    /// <summary>The scale the last draw actually used.</summary>
    public int EffectiveScale => _scale;

    /// <summary>
    /// Draws <paramref name="screen"/>: its tiled background, the background effect, the logo, the
    /// screen panel and then every component below the screen.
    /// </summary>
    public void Draw(SpriteBatch batch, MenuScreenTask screen, int screenWidth, int screenHeight)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(screen);

        // Resolved before any rectangle is built, because every Centred and ToScreen call below
        // reads _scale.
        _scale = UiScale.Resolve(Scale, screenWidth, screenHeight);
        batch.Begin();
        SpriteResource? background = this.TryGetSprite(screen.Background);
        // Only a tiled background is drawn, so a missing or untiled background leaves that layer
        // empty.
        if (background?.Asset?.TileLayout is not null)
        {
            // Covers the 640 by 480 menu space from its origin. At scale 2 this is a 1280 by 960
            // rectangle at the screen position of (0, 0). Opaque blending overwrites whatever is
            // underneath.
            background.DrawTiled(batch, this.Centred(0, 0, 640, 480, screenWidth, screenHeight), Bgra32.White, BlendMode.Opaque);
        }

        // When the manager is not a MenuManagerTask, null is passed as the effect.
        MenuBackgroundFx.Draw(batch, (screen.Manager as MenuManagerTask)?.BackgroundFx, screenWidth, screenHeight, _scale);
        // Layers go down in call order, so the logo sits over the background, the panel over the
        // logo, and the components over everything.
        this.DrawLogo(batch, screenWidth, screenHeight);
        this.DrawScreenPanel(batch, screen, screenWidth, screenHeight);
        // The screen window itself is not drawn again here, because DrawScreenPanel has already
        // painted its box.
        this.DrawSubtree(batch, screen, screenWidth, screenHeight);
        batch.End();
    }

    /// <summary>Draws the mouse cursor's first frame at the menu position (<paramref name="x"/>, <paramref name="y"/>).</summary>
    public void DrawPointer(SpriteBatch batch, int x, int y, int screenWidth, int screenHeight)
    {
        ArgumentNullException.ThrowIfNull(batch);

        SpriteResource? pointer = this.TryGetSprite(PointerSprite);
        // With no pointer sprite, or one without frames, no cursor is drawn.
        if (pointer is null || pointer.Asset.Frames.Count == 0)
        {
            return;
        }

        (int screenX, int screenY) = MenuLayout.ToScreen(x, y, screenWidth, screenHeight, _scale);
        // It brackets itself with its own Begin/End instead of joining Draw's batch, and it does
        // not re-resolve the scale.
        batch.Begin();
        pointer.DrawFrame(batch, pointer.Asset.Frames[0], screenX, screenY, _scale, _scale, Bgra32.White);
        batch.End();
    }

    public void Dispose()
    {
        _resources.Dispose();
    }

    /// <summary>
    /// Sizes every label, slide bar and list box in <paramref name="window"/>'s tree to its font and
    /// sprite measurements, in place, before anything draws.
    /// </summary>
    public void Prepare(MenuWindowTask window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Only the window's descendants are measured; the window passed in is left as it is.
        this.MeasureText(window);
    }

    /// <summary>
    /// Draws <paramref name="popup"/> as an overlay: its darkened, green-graded panel with outline and
    /// title rule, then the popup's components on top.
    /// </summary>
    public void DrawPopup(SpriteBatch batch, DialogWindowTask popup, int alpha, int screenWidth, int screenHeight)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(popup);

        // Resolved again here so that a popup drawn without a preceding Draw still uses the
        // current back-buffer size.
        _scale = UiScale.Resolve(Scale, screenWidth, screenHeight);
        MenuDialogPanel panel = MenuDialogPanel.For(popup, alpha);
        // Returning before Begin means an empty panel opens no batch.
        if (panel.IsEmpty)
        {
            return;
        }

        batch.Begin();
        RectF bounds = this.Centred(panel.X0, panel.Y0, panel.X1 - panel.X0, panel.Y1 - panel.Y0, screenWidth, screenHeight);
        // Near-opaque black backdrop: at panel alpha 1, Alpha(0.9) gives 229.5, which truncates to
        // 229.
        batch.FillRect(bounds, Bgra32.FromRgba(0, 0, 0, Alpha(panel.Alpha * 0.9f)));

        // Vertical green gradient: at alpha 1 the top is 51 and the bottom is 12 (0.05 × 255 =
        // 12.75, truncated).
        Bgra32 top = Bgra32.FromRgba(0, 255, 0, Alpha(panel.Alpha * 0.2f));
        Bgra32 bottom = Bgra32.FromRgba(0, 255, 0, Alpha(panel.Alpha * 0.05f));
        // An untextured quad whose two top vertices carry the top colour and whose two bottom
        // vertices carry the bottom colour, so the fill fades downward.
        batch.DrawQuad(
            TextureHandle.None,
            new Vertex2D(bounds.X, bounds.Y, 0f, 0f, top),
            new Vertex2D(bounds.X + bounds.Width, bounds.Y, 1f, 0f, top),
            new Vertex2D(bounds.X + bounds.Width, bounds.Y + bounds.Height, 1f, 1f, bottom),
            new Vertex2D(bounds.X, bounds.Y + bounds.Height, 0f, 1f, bottom));

        Bgra32 line = Bgra32.FromRgba(0, 191, 0, Alpha(panel.Alpha));
        int width = panel.X1 - panel.X0;
        int height = panel.Y1 - panel.Y0;
        // The top, right, bottom and left edges are each one unit thick. The right and bottom
        // edges start at X1 and Y1 themselves, just past the filled span of X1 - X0 units from X0.
        batch.FillRect(this.Centred(panel.X0, panel.Y0, width, 1, screenWidth, screenHeight), line);
        batch.FillRect(this.Centred(panel.X1, panel.Y0, 1, height, screenWidth, screenHeight), line);
        batch.FillRect(this.Centred(panel.X0, panel.Y1, width, 1, screenWidth, screenHeight), line);
        batch.FillRect(this.Centred(panel.X0, panel.Y0, 1, height, screenWidth, screenHeight), line);
        // The title rule sits at the panel's RuleY, whereas the screen panel uses a fixed offset.
        batch.FillRect(this.Centred(panel.X0, panel.RuleY, width, 1, screenWidth, screenHeight), line);

        // The popup's components draw after the panel, so they appear on top of it.
        this.DrawSubtree(batch, popup, screenWidth, screenHeight);
        batch.End();
    }

    /// <summary>
    /// Resizes every label <paramref name="window"/>'s tree carries to its font's rendered size, and
    /// every slide bar and list box to its button and carret sprites, recursively.
    /// </summary>
    private void MeasureText(MenuWindowTask window)
    {
        // Only MenuWindowTask children are visited; any other child object is ignored.
        foreach (MenuWindowTask component in window.Children.OfType<MenuWindowTask>())
        {
            switch (component)
            {
                case MenuTextTask text:
                    (string probe, BitmapTextRenderer? measureFont) = this.Resolve(text.TextResource, text.FontResource);
                    // If the font is missing or the resolved string is empty, the previous layout
                    // size is kept.
                    if (measureFont is not null && probe.Length > 0)
                    {
                        (float measuredWidth, float measuredHeight) = measureFont.Measure(probe.AsSpan());
                        // Measured sizes are truncated, so a width of 37.8 becomes 37.
                        text.LayoutWidth = (int)measuredWidth;
                        text.LayoutHeight = (int)measuredHeight;
                    }
                    break;
                case SlideBarTask slider:
                    this.MeasureSlideBar(slider);
                    break;
                case ListBoxTask list:
                    // Each button takes the size of its sprite's first frame; a missing sprite
                    // gives 0 by 0.
                    list.LeftButton.LayoutWidth = this.SpriteSize(list.LeftButton.SpriteResource).Width;
                    list.LeftButton.LayoutHeight = this.SpriteSize(list.LeftButton.SpriteResource).Height;
                    list.RightButton.LayoutWidth = this.SpriteSize(list.RightButton.SpriteResource).Width;
                    list.RightButton.LayoutHeight = this.SpriteSize(list.RightButton.SpriteResource).Height;
                    // Runs only after both buttons have been sized, so the list box can be sized
                    // from them.
                    list.MeasureFromParts();
                    break;
            }

            // Recursion happens after the switch for every child, so descendants of components
            // without a case here are still measured.
            this.MeasureText(component);
        }
    }

    private void MeasureSlideBar(SlideBarTask slider)
    {
        slider.LeftButton.LayoutWidth = this.SpriteSize(slider.LeftButton.SpriteResource).Width;
        slider.LeftButton.LayoutHeight = this.SpriteSize(slider.LeftButton.SpriteResource).Height;
        slider.RightButton.LayoutWidth = this.SpriteSize(slider.RightButton.SpriteResource).Width;
        slider.RightButton.LayoutHeight = this.SpriteSize(slider.RightButton.SpriteResource).Height;
        // The carret is sized together with the buttons, before MeasureFromParts combines them.
        slider.CarretWidth = this.SpriteSize(slider.CarretSprite).Width;
        slider.CarretHeight = this.SpriteSize(slider.CarretSprite).Height;
        slider.MeasureFromParts();
    }

    private (int Width, int Height) SpriteSize(string name)
    {
        SpriteResource? sprite;
        // The empty-name check comes first, so no lookup is made for an empty name. The assignment
        // inside the condition only runs when the name is non-empty.
        if (name.Length == 0 || (sprite = this.TryGetSprite(name)) is null || sprite.Asset.Frames.Count == 0)
        {
            return (0, 0);
        }

        // Only the first frame determines the size.
        SpriteFrame frame = sprite.Asset.Frames[0];
        return (frame.Width, frame.Height);
    }

    /// <summary>
    /// Draws <paramref name="window"/>'s subtree (every descendant below it) without re-drawing
    /// <paramref name="window"/> itself: the popup overlay path uses this with its own box drawn
    /// separately on top of the paused screen.
    /// </summary>
    private void DrawSubtree(SpriteBatch batch, MenuWindowTask window, int screenWidth, int screenHeight)
    {
        // Each child goes to one drawer chosen by its runtime type. A type with no case draws
        // nothing itself, but its children are still visited below.
        foreach (MenuWindowTask component in window.Children.OfType<MenuWindowTask>())
        {
            switch (component)
            {
                case MenuTextTask text:
                    this.DrawText(batch, text, screenWidth, screenHeight);
                    break;
                case MenuFrameTask frame:
                    this.DrawFrameBorder(batch, frame, screenWidth, screenHeight);
                    break;
                case SlideBarTask slider:
                    this.DrawSlideBar(batch, slider, screenWidth, screenHeight);
                    break;
                case ToggleBoxTask toggle:
                    this.DrawToggleBox(batch, toggle, screenWidth, screenHeight);
                    break;
                case ListBoxTask list:
                    this.DrawListBox(batch, list, screenWidth, screenHeight);
                    break;
                case InputBoxTask input:
                    this.DrawWindowBox(batch, input, screenWidth, screenHeight);
                    // Passing an empty font name makes DrawInBox fall back to DefaultBoxFont. The
                    // visible text is drawn as a single line.
                    this.DrawInBox(batch, input, string.Empty, [input.VisibleText], 0, screenWidth, screenHeight);
                    break;
                case ScrollListBoxTask scroll:
                    this.DrawWindowBox(batch, scroll, screenWidth, screenHeight);
                    this.DrawScrollList(batch, scroll, screenWidth, screenHeight);
                    break;
                case AsciiBoxTask ascii:
                    this.DrawWindowBox(batch, ascii, screenWidth, screenHeight);
                    // The ascii box is the only in-box text that scrolls: its ScrollOffset is used
                    // as the first line. The spread copies the lines into a new list.
                    this.DrawInBox(batch, ascii, ascii.FontResource, [.. ascii.Lines], ascii.ScrollOffset, screenWidth, screenHeight);
                    break;
                case TextBoxTask textBox:
                    this.DrawWindowBox(batch, textBox, screenWidth, screenHeight);
                    // A text box always starts at its first line.
                    this.DrawInBox(batch, textBox, textBox.FontResource, [.. textBox.Lines], 0, screenWidth, screenHeight);
                    break;
                case TypeWriterBoxTask typeWriter:
                    this.DrawWindowBox(batch, typeWriter, screenWidth, screenHeight);
                    this.DrawInBox(batch, typeWriter, string.Empty, [typeWriter.VisibleText], 0, screenWidth, screenHeight);
                    break;
                case PictureBoxTask picture:
                    this.DrawPictureBox(batch, picture, screenWidth, screenHeight);
                    break;
                case ControlsMenuTask controls:
                    this.DrawControlsMenu(batch, controls, screenWidth, screenHeight);
                    break;
            }

            // Components nest, so this descends into every level below.
            this.DrawSubtree(batch, component, screenWidth, screenHeight);
        }
    }

    /// <summary>
    /// The controls menu: up to ten rows of <see cref="ControlsMenuTask.Actions"/> from the current
    /// offset, on alternating dark-green fills, inside an outline with a splitter between the action
    /// and key columns; the action name is drawn left and its key text right. Everything fades with
    /// the navigator's alpha: <c>max(0, (alpha - 8) * 0.125)</c>, 0 at 8 and 1 at 16.
    /// </summary>
    private void DrawControlsMenu(SpriteBatch batch, ControlsMenuTask controls, int screenWidth, int screenHeight)
    {
        // When the manager is not a MenuManagerTask, alpha defaults to 16, which gives a factor of
        // 1.
        int alpha = (controls.Manager as MenuManagerTask)?.Navigator.Alpha ?? 16;
        // Alpha 12 gives 0.5, alpha 8 or below gives 0 (nothing is drawn), and alpha 20 gives 1.5,
        // which Alpha later clamps to 255.
        float factor = Math.Max(0f, (alpha - 8) * 0.125f);
        if (factor <= 0f)
        {
            return;
        }

        int action0X = controls.LayoutX, action0Y = controls.LayoutY;
        // The exclusive end slot: the window of rows starting at Offset, cut off at the last
        // action.
        int rows = Math.Min(controls.Offset + ControlsMenuTask.VisibleRows, ControlsMenuTask.RowCount);
        int drawn = 0;
        // The start slot is clamped at 0. Here drawn counts screen rows from the top, while slot
        // indexes the actions.
        for (int slot = Math.Max(0, controls.Offset); slot < rows; slot++, drawn++)
        {
            // The stripe follows the slot rather than the screen row, so each action keeps its
            // shade as the list scrolls.
            bool alt = (slot & 1) == 0;
            int rowY = action0Y + drawn * ControlsMenuTask.RowHeight;
            // The row fills use half the fade factor. The label column is filled first, then the
            // key column to its right.
            batch.FillRect(this.Centred(action0X, rowY, ControlsMenuTask.LabelWidth, ControlsMenuTask.RowHeight, screenWidth, screenHeight), Shade(0f, alt ? 32f : 16f, 0f, factor * 0.5f));
            batch.FillRect(this.Centred(action0X + ControlsMenuTask.LabelWidth, rowY, ControlsMenuTask.KeyWidth, ControlsMenuTask.RowHeight, screenWidth, screenHeight), Shade(0f, alt ? 48f : 32f, 0f, factor * 0.5f));
        }

        // The outline and column splitter, (0, 128, 0) at the factor.
        Bgra32 line = Shade(0f, 128f, 0f, factor);
        foreach ((int x, int y, int width, int height) in MenuLayout.GetBoxOutline(action0X, action0Y, controls.LayoutWidth, controls.LayoutHeight))
        {
            batch.FillRect(this.Centred(x, y, width, height, screenWidth, screenHeight), line);
        }
        // The splitter is one unit right of the label column's edge and starts one unit below the
        // top outline.
        batch.FillRect(this.Centred(action0X + 1 + ControlsMenuTask.LabelWidth, action0Y + 1, 1, controls.LayoutHeight - 1, screenWidth, screenHeight), line);

        // Without the font, the fills and outline are already drawn and only the text is skipped.
        BitmapTextRenderer? font = this.TryGetFont(ControlsMenuTask.FontResource);
        if (font is null)
        {
            return;
        }

        Bgra32 action = Shade(0f, 128f, 0f, factor);
        Bgra32 key = Shade(128f, 90f, 0f, factor);
        int row = 0;
        for (int slot = Math.Max(0, controls.Offset); slot < rows; slot++, row++)
        {
            // Text is inset 5 units down from the top of the row.
            int rowY = action0Y + row * ControlsMenuTask.RowHeight + 5;
            this.Draw(batch, font, this._strings.Get(ControlsMenuTask.Actions[slot]), action0X + 4, rowY, action, screenWidth, screenHeight);
            string keyKey = controls.KeyTextOf(slot);
            // An action with no key text leaves its key column blank.
            if (keyKey != null && keyKey.Length > 0)
            {
                this.Draw(batch, font, this._strings.Get(keyKey), action0X + ControlsMenuTask.LabelWidth + 4, rowY, key, screenWidth, screenHeight);
            }
        }
    }

    private static Bgra32 Shade(float r, float g, float b, float alpha)
    {
        // The RGB triple goes through MenuLayout.ToPixel, and alpha is applied separately through
        // Alpha.
        Bgra32 pixel = MenuLayout.ToPixel((r, g, b));
        return Bgra32.FromRgba(pixel.R, pixel.G, pixel.B, Alpha(alpha));
    }

    private void DrawText(SpriteBatch batch, MenuTextTask text, int screenWidth, int screenHeight)
    {
        (string label, BitmapTextRenderer? font) = this.Resolve(text.TextResource, text.FontResource);
        if (font is null || label.Length == 0)
        {
            return;
        }

        (int x, int y) = MenuLayout.ToScreen(text.LayoutX, text.LayoutY, screenWidth, screenHeight, _scale);
        // The colour comes from the label's colour index and changes when the label is
        // highlighted.
        Bgra32 colour = MenuLayout.ToPixel(MenuLayout.GetColour(text.ColourIndex, text.IsHighlighted));
        // The same scale is applied on both axes.
        font.Draw(batch, label.AsSpan(), x, y, colour, _scale, _scale);
    }

    private void DrawSlideBar(SpriteBatch batch, SlideBarTask slider, int screenWidth, int screenHeight)
    {
        (_, _, int carretX, int carretY) = slider.PlaceParts();
        // Only the carret position from PlaceParts is used. The box is drawn first, then the
        // buttons, then the carret, so the carret is topmost.
        this.DrawWindowBox(batch, slider, screenWidth, screenHeight);
        this.DrawButton(batch, slider.LeftButton, screenWidth, screenHeight);
        this.DrawButton(batch, slider.RightButton, screenWidth, screenHeight);

        SpriteResource? carret = this.TryGetSprite(slider.CarretSprite);
        if (carret is not null && carret.Asset.Frames.Count > 0)
        {
            (int x, int y) = MenuLayout.ToScreen(carretX, carretY, screenWidth, screenHeight, _scale);
            carret.DrawFrame(batch, carret.Asset.Frames[0], x, y, _scale, _scale, Bgra32.White);
        }
    }

    private void DrawButton(SpriteBatch batch, MenuButtonTask button, int screenWidth, int screenHeight)
    {
        SpriteResource? sprite = this.TryGetSprite(button.SpriteResource);
        if (sprite is null || sprite.Asset.Frames.Count == 0)
        {
            return;
        }

        (int x, int y) = MenuLayout.ToScreen(button.LayoutX, button.LayoutY, screenWidth, screenHeight, _scale);
        sprite.DrawFrame(batch, sprite.Asset.Frames[0], x, y, _scale, _scale, Bgra32.White);
    }

    private void DrawToggleBox(SpriteBatch batch, ToggleBoxTask toggle, int screenWidth, int screenHeight)
    {
        this.DrawWindowBox(batch, toggle, screenWidth, screenHeight);
        // The toggle always uses this font, regardless of any font the widget names.
        BitmapTextRenderer? font = this.TryGetFont("font4.fnt");
        if (font is null)
        {
            return;
        }

        string yes = this._strings.Get("Yes");
        string no = this._strings.Get("No");
        (float yesWidth, float textHeight) = font.Measure(yes.AsSpan());
        // Only the width of "No" is needed; the height measured for "Yes" positions both labels.
        float noWidth = font.Measure(no.AsSpan()).Item1;
        // Vertically centred: in a box 20 high with text 9 high, the offset is (20 - 9) / 2 = 5.
        int textY = toggle.LayoutY + (toggle.LayoutHeight - (int)textHeight) / 2;
        // Labels are centred on the quarter and three-quarter marks. With X 50, width 100 and
        // "Yes" 20 wide, yesX = 50 + 25 - 10 = 65. With "No" 14 wide, noX = 50 + 75 - 7 = 118.
        int yesX = toggle.LayoutX + toggle.LayoutWidth / 4 - (int)yesWidth / 2;
        int noX = toggle.LayoutX + 3 * toggle.LayoutWidth / 4 - (int)noWidth / 2;

        Bgra32 highlight = MenuLayout.ToPixel(MenuLayout.GetColour(2, toggle.IsHighlighted));
        // When on, the highlight starts at the box's left edge with the on width; when off, it
        // uses the off half's own x and width.
        int halfX = toggle.IsOn ? toggle.LayoutX : toggle.OffHalfX;
        int halfWidth = toggle.IsOn ? toggle.OnHalfWidth : toggle.OffHalfWidth;
        // The highlight is filled before the labels so the text stays readable on top of it.
        batch.FillRect(this.Centred(halfX, toggle.LayoutY, halfWidth, toggle.LayoutHeight, screenWidth, screenHeight), highlight);

        this.Draw(batch, font, yes, yesX, textY, screenWidth, screenHeight);
        this.Draw(batch, font, no, noX, textY, screenWidth, screenHeight);
    }

    private void DrawListBox(SpriteBatch batch, ListBoxTask list, int screenWidth, int screenHeight)
    {
        // PlaceParts runs before the buttons are drawn at their layout positions.
        list.PlaceParts();
        this.DrawWindowBox(batch, list, screenWidth, screenHeight);
        this.DrawButton(batch, list.LeftButton, screenWidth, screenHeight);
        this.DrawButton(batch, list.RightButton, screenWidth, screenHeight);

        BitmapTextRenderer? font = this.TryGetFont(list.FontResource);
        // With no items, the box and arrow buttons are still drawn but no label is.
        if (font is null || list.Items.Count == 0)
        {
            return;
        }

        // Fit receives a callback that returns the truncated pixel width of a candidate string,
        // which it uses to fit the active label into the box.
        string label = list.Fit(list.ActiveLabel, candidate => (int)font.Measure(candidate.AsSpan()).Item1);
        (float width, float height) = font.Measure(label.AsSpan());
        int x = list.LayoutX + (list.LayoutWidth - (int)width) / 2;
        // The label is centred in the box, then nudged down by one unit.
        int y = list.LayoutY + 1 + (list.LayoutHeight - (int)height) / 2;
        this.Draw(batch, font, label, x, y, screenWidth, screenHeight);
    }

    /// <summary>The screen's green-graded panel with its outline and title rule, faded by the navigator's alpha.</summary>
    private void DrawScreenPanel(SpriteBatch batch, MenuScreenTask screen, int screenWidth, int screenHeight)
    {
        // Uses the same default alpha of 16 as the controls menu when the manager is not a
        // MenuManagerTask.
        MenuScreenPanel panel = MenuScreenPanel.For(screen, (screen.Manager as MenuManagerTask)?.Navigator.Alpha ?? 16);
        if (panel.IsEmpty)
        {
            return;
        }

        RectF bounds = this.Centred(panel.X0, panel.Y0, panel.X1 - panel.X0, panel.Y1 - panel.Y0, screenWidth, screenHeight);
        // Same gradient as the popup panel, but with no black backdrop underneath.
        Bgra32 top = Bgra32.FromRgba(0, 255, 0, Alpha(panel.Alpha * 0.2f));
        Bgra32 bottom = Bgra32.FromRgba(0, 255, 0, Alpha(panel.Alpha * 0.05f));
        batch.DrawQuad(
            TextureHandle.None,
            new Vertex2D(bounds.X, bounds.Y, 0f, 0f, top),
            new Vertex2D(bounds.X + bounds.Width, bounds.Y, 1f, 0f, top),
            new Vertex2D(bounds.X + bounds.Width, bounds.Y + bounds.Height, 1f, 1f, bottom),
            new Vertex2D(bounds.X, bounds.Y + bounds.Height, 0f, 1f, bottom));

        Bgra32 line = Bgra32.FromRgba(0, 191, 0, Alpha(panel.Alpha));
        // Unlike DrawPopup's hand-placed edges, this outline comes from MenuLayout.GetBoxOutline.
        foreach ((int x, int y, int width, int height) in MenuLayout.GetBoxOutline(panel.X0, panel.Y0, panel.X1 - panel.X0, panel.Y1 - panel.Y0))
        {
            batch.FillRect(this.Centred(x, y, width, height, screenWidth, screenHeight), line);
        }
        // The title rule is fixed 20 units below the panel top.
        batch.FillRect(this.Centred(panel.X0, panel.Y0 + 20, panel.X1 - panel.X0, 1, screenWidth, screenHeight), line);
    }

    /// <summary>
    /// Scales 0 to 1 up to a byte, clamping first: 0.5 gives 127, 1.5 gives 255, and negative
    /// values give 0.
    /// </summary>
    internal static byte Alpha(float value) => (byte)Math.Clamp(value * 255f, 0f, 255f);

    private void DrawLogo(SpriteBatch batch, int screenWidth, int screenHeight)
    {
        // The logo is looked up by a fixed name. If it is missing, this layer is skipped.
        SpriteResource? logo = this.TryGetSprite("logo.pic");
        if (logo is null)
        {
            return;
        }

        int width, height;
        SpriteTileLayout? tiles = logo.Asset.TileLayout;
        // An untiled or frameless logo takes the size of its first frame, or 0 if it has no
        // frames.
        if (tiles is null || logo.Asset.Frames.Count <= 0)
        {
            width = (int)LogoWidth(logo);
            height = (int)LogoHeight(logo);
        }
        else
        {
            // A tiled logo spans columns × frame width; for example, 4 columns of 64-wide tiles
            // give 256. Every tile is assumed to be the size of frame 0.
            width = tiles.Columns * logo.Asset.Frames[0].Width;
            height = tiles.Rows * logo.Asset.Frames[0].Height;
        }

        // The horizontal position comes from MenuScreenTask.GetLogoX for this width, and the top
        // is fixed at 20.
        RectF bounds = this.Centred(MenuScreenTask.GetLogoX(width, false), 20, width, height, screenWidth, screenHeight);
        if (logo.Asset.TileLayout is not null)
        {
            logo.DrawTiled(batch, bounds, Bgra32.White);
            return;
        }

        // An untiled logo stretches frame 0 over the computed bounds.
        logo.DrawStretched(batch, 0, bounds, Bgra32.White);
    }

    /// <summary>
    /// Returns 0 for a frameless sprite instead of indexing an empty frame list.
    /// </summary>
    private static float LogoWidth(SpriteResource logo) => logo.Asset.Frames.Count <= 0 ? 0f : logo.Asset.Frames[0].Width;

    private static float LogoHeight(SpriteResource logo) => logo.Asset.Frames.Count <= 0 ? 0f : logo.Asset.Frames[0].Height;

    private void DrawPictureBox(SpriteBatch batch, PictureBoxTask box, int screenWidth, int screenHeight)
    {
        this.DrawWindowBox(batch, box, screenWidth, screenHeight);
        SpriteResource? picture;
        // The box outline is drawn even when the picture name is empty or the sprite is not found.
        if (box.Picture.Length == 0 || (picture = this.TryGetSprite(box.Picture)) is null)
        {
            return;
        }

        // The picture is stretched to fill the whole box.
        picture.DrawStretched(batch, 0, this.Centred(box.LayoutX, box.LayoutY, box.LayoutWidth, box.LayoutHeight, screenWidth, screenHeight), Bgra32.White);
    }

    private void DrawScrollList(SpriteBatch batch, ScrollListBoxTask box, int screenWidth, int screenHeight)
    {
        // An empty FontResource falls back to DefaultBoxFont.
        BitmapTextRenderer? font = this.TryGetFont(box.FontResource.Length > 0 ? box.FontResource : DefaultBoxFont);
        if (font is null)
        {
            return;
        }

        // Row height is the measured height of "A", at least 1, so the division below cannot be by
        // zero.
        int rowHeight = Math.Max(1, (int)font.Measure("A".AsSpan()).Item2);
        // The measured row height is stored on the box during drawing.
        box.RowHeight = rowHeight;
        // A box 100 high with 12-high rows shows 8 rows. A box shorter than one row still shows 1.
        int visibleRows = Math.Max(1, box.LayoutHeight / rowHeight);
        for (int row = 0; row < visibleRows; row++)
        {
            int index = box.ScrollOffset + row;
            // Drawing stops at the first index outside the item list, so a negative ScrollOffset
            // draws no rows.
            if (index < 0 || index >= box.Items.Count)
            {
                break;
            }

            int rowY = box.LayoutY + 1 + row * rowHeight;
            // The selected row gets a highlight fill in lit colour 2 before its label is drawn on
            // top.
            if (index == box.Index)
            {
                batch.FillRect(this.Centred(box.LayoutX + 2, rowY, box.LayoutWidth - 4, rowHeight, screenWidth, screenHeight), MenuLayout.ToPixel(MenuLayout.GetColour(2, true)));
            }

            this.Draw(batch, font, box.Items[index].Label, box.LayoutX + 2, rowY, screenWidth, screenHeight);
        }
    }

    private void DrawInBox(SpriteBatch batch, MenuWindowTask box, string fontResource, IReadOnlyList<string> lines, int firstLine, int screenWidth, int screenHeight)
    {
        // Same font fallback as DrawScrollList. No lines means nothing is drawn.
        BitmapTextRenderer? font = this.TryGetFont(fontResource.Length > 0 ? fontResource : DefaultBoxFont);
        if (font is null || lines.Count == 0)
        {
            return;
        }

        // Line height and visible-line count are derived as in DrawScrollList.
        int lineHeight = Math.Max(1, (int)font.Measure("A".AsSpan()).Item2);
        int visibleLines = Math.Max(1, box.LayoutHeight / lineHeight);
        for (int row = 0; row < visibleLines; row++)
        {
            int index = firstLine + row;
            // Out-of-range indices end the loop, so firstLine past the end, or negative, draws
            // nothing.
            if (index < 0 || index >= lines.Count)
            {
                break;
            }

            this.Draw(batch, font, lines[index], box.LayoutX + 2, box.LayoutY + 1 + row * lineHeight, screenWidth, screenHeight);
        }
    }

    /// <summary>
    /// A box's translucent black fill with a four-sided outline in colour 2, lit when highlighted,
    /// the same construction <see cref="MenuLayout.GetBoxOutline"/> gives the panel drawers.
    /// </summary>
    private void DrawWindowBox(SpriteBatch batch, MenuWindowTask window, int screenWidth, int screenHeight)
    {
        // A box with zero or negative width or height draws nothing, neither fill nor outline.
        if (window.LayoutWidth <= 0 || window.LayoutHeight <= 0)
        {
            return;
        }

        // The fill is about half-transparent black (alpha 0x7f).
        batch.FillRect(this.Centred(window.LayoutX, window.LayoutY, window.LayoutWidth, window.LayoutHeight, screenWidth, screenHeight), Bgra32.FromRgba(0, 0, 0, 0x7f));
        Bgra32 pixel = MenuLayout.ToPixel(MenuLayout.GetColour(2, window.IsHighlighted));
        foreach ((int x, int y, int width, int height) in MenuLayout.GetBoxOutline(window.LayoutX, window.LayoutY, window.LayoutWidth, window.LayoutHeight))
        {
            batch.FillRect(this.Centred(x, y, width, height, screenWidth, screenHeight), pixel);
        }
    }

    private void Draw(SpriteBatch batch, BitmapTextRenderer font, string label, int x, int y, int screenWidth, int screenHeight)
    {
        // Text drawn without an explicit colour is white.
        this.Draw(batch, font, label, x, y, Bgra32.White, screenWidth, screenHeight);
    }

    private void Draw(SpriteBatch batch, BitmapTextRenderer font, string label, int x, int y, Bgra32 colour, int screenWidth, int screenHeight)
    {
        (int screenX, int screenY) = MenuLayout.ToScreen(x, y, screenWidth, screenHeight, _scale);
        // The menu position is mapped to the screen, and the glyphs are scaled by the same factor.
        font.Draw(batch, label.AsSpan(), screenX, screenY, colour, _scale, _scale);
    }

    /// <summary>A frame's eight-piece sprite border, laid out around its box by <see cref="MenuBorderLayout"/>.</summary>
    private void DrawFrameBorder(SpriteBatch batch, MenuFrameTask frame, int screenWidth, int screenHeight)
    {
        // A frame needs a sprite base name and a positive size to draw anything.
        if (frame.SpriteResource.Length == 0 || frame.LayoutWidth <= 0 || frame.LayoutHeight <= 0)
        {
            return;
        }

        var pieces = new SpriteResource?[8];
        var sizes = new (int Width, int Height)[8];
        bool any = false;
        for (int piece = 0; piece < pieces.Length; piece++)
        {
            // Piece names are numbered 1 to 8, while the arrays are indexed 0 to 7.
            pieces[piece] = this.TryGetSprite(MenuLayout.GetFramePieceName(frame.SpriteResource, piece + 1));
            // Missing pieces get size 0, so the border layout can still work around them.
            sizes[piece] = (Width(pieces[piece]), Height(pieces[piece]));
            any |= pieces[piece] is not null;
        }

        // When none of the eight pieces exists, no border is drawn.
        if (!any)
        {
            return;
        }

        (int originX, int originY) = MenuLayout.ToScreen(frame.LayoutX, frame.LayoutY, screenWidth, screenHeight, _scale);
        // Each placement's Piece value indexes back into the pieces array built above.
        foreach (MenuBorderPlacement placement in MenuBorderLayout.Compute(frame.LayoutWidth, frame.LayoutHeight, sizes))
        {
            // Placement offsets are scaled before being added to the already-scaled origin.
            this.Draw(batch, pieces[(int)placement.Piece], originX + placement.X * _scale, originY + placement.Y * _scale);
        }
    }

    /// <summary>
    /// Uses the larger of the asset's default width and its first frame's width. A null sprite
    /// gives 0.
    /// </summary>
    private static int Width(SpriteResource? sprite) =>
        sprite is null ? 0 : Math.Max(sprite.Asset.DefaultWidth, sprite.Asset.Frames.Count > 0 ? sprite.Asset.Frames[0].Width : 0);

    private static int Height(SpriteResource? sprite) =>
        sprite is null ? 0 : Math.Max(sprite.Asset.DefaultHeight, sprite.Asset.Frames.Count > 0 ? sprite.Asset.Frames[0].Height : 0);

    /// <summary>Draws <paramref name="sprite"/>'s first frame at the screen position <paramref name="x"/>/<paramref name="y"/>, at the current scale and a neutral grey tint. Null/empty sprites draw nothing.</summary>
    private void Draw(SpriteBatch batch, SpriteResource? sprite, int x, int y)
    {
        if (sprite is null || sprite.Asset.Frames.Count == 0)
        {
            return;
        }

        // The grey tint (128, 128, 128) is applied to every border piece.
        sprite.DrawFrame(batch, sprite.Asset.Frames[0], x, y, _scale, _scale, MenuLayout.ToPixel((128, 128, 128)));
    }

    private RectF Centred(int x, int y, int width, int height, int screenWidth, int screenHeight)
    {
        (int screenX, int screenY) = MenuLayout.ToScreen(x, y, screenWidth, screenHeight, _scale);
        // Only the position goes through ToScreen; the size is multiplied directly, so a width of
        // 30 at scale 2 becomes 60.
        return new RectF(screenX, screenY, width * _scale, height * _scale);
    }

    /// <summary>
    /// Both the string and the font are looked up on every call, with no caching here.
    /// </summary>
    private (string Text, BitmapTextRenderer? Font) Resolve(string textResource, string fontResource) =>
        (this._strings.Get(textResource), this.TryGetFont(fontResource));

    /// <summary>
    /// The lookup goes through the resource cache, which matches names by stem.
    /// </summary>
    private BitmapTextRenderer? TryGetFont(string name) => _resources.Font(name);

    private SpriteResource? TryGetSprite(string name) => _resources.Sprite(name);
}
