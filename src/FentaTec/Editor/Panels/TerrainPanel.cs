/*
 * Builds the terrain brush's controls, lays them out in rows and keeps them in step with a shared
 * TerrainBrush. The constructor wires each button, slider, number field and the dropdown to write
 * straight into the brush. OnUpdate reads the brush and the host's terrain back every frame, so
 * checked states, values and the material list follow changes made elsewhere. ArrangeContent
 * places the controls and records label texts, the note row and the mountain note position. OnDraw
 * paints from those records, so it depends on a prior arrange. In Paint mode the strength and
 * object rows are hidden by placing their controls with a default rectangle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Editor.Terrain;
using FentaTec.Game.World;
using FentaTec.Host.Editor;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Editor.Actions;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Editor.Widgets;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;

namespace FentaTec.Editor.Panels;

/// <summary>
/// The Terrain tool in the viewport: which edit the brush makes, how wide it is
/// and how hard it pushes, which material it paints and what happens to objects.
/// </summary>
internal sealed class TerrainPanel : EditorElement
{
    /// <summary>
    /// Kept parallel with _modes by index: OnUpdate compares Modes[i] with the brush mode to check
    /// button i, so reordering one without the other checks the wrong button.
    /// </summary>
    private static readonly (TerrainBrushMode Mode, string Label)[] Modes =
    [
        (TerrainBrushMode.Raise, "Raise"),
        (TerrainBrushMode.Lower, "Lower"),
        (TerrainBrushMode.Smooth, "Smooth"),
        (TerrainBrushMode.Flatten, "Flatten"),
        (TerrainBrushMode.Paint, "Paint")
    ];

    /// <summary>
    /// Parallel with _objectModes in the same way, and ArrangeContent lays these out as exactly
    /// three equal-width buttons.
    /// </summary>
    private static readonly (TerrainObjectMode Mode, string Label, string Tooltip)[] ObjectModes =
    [
        (TerrainObjectMode.MoveWithGround, "Move",
            "Objects standing on the ground rise and sink with it"),
        (TerrainObjectMode.Protect, "Protect",
            "The ground under and around objects is left alone"),
        (TerrainObjectMode.Ignore, "Ignore",
            "Objects stay put whatever the ground does")
    ];

    private readonly IEditorHost _host;
    private readonly TerrainBrush _brush;
    /// <summary>
    /// Rebuilt on every arrange: each entry is a label's text, its top Y, and whether it is drawn
    /// as a bold heading with a rule under it.
    /// </summary>
    private readonly List<(string Text, float Y, bool Heading)> _labels = [];

    private readonly Button[] _modes;
    private readonly Button[] _objectModes;
    private readonly Slider _radiusSlider;
    private readonly NumberField _radius;
    private readonly Slider _strengthSlider;
    private readonly NumberField _strength;
    private readonly Button _addArea;
    private readonly Button _addMountain;
    private readonly Dropdown _material;
    /// <summary>
    /// Top of the hint lines, set at the end of ArrangeContent just below the last placed row.
    /// </summary>
    private float _notesY;
    /// <summary>
    /// Left edge of the note explaining why Add Mountain Area is missing; zero means no note is
    /// drawn.
    /// </summary>
    private float _mountainNoteX;
    /// <summary>
    /// The exact list instance last loaded into the dropdown; starting null makes the first update
    /// always load it.
    /// </summary>
    private IReadOnlyList<TerrainPaintLayer> _shownLayers;

    public TerrainPanel(EditorTheme theme, IEditorHost host, TerrainBrush brush) : base(theme)
    {
        _host = host;
        _brush = brush;

        // Each lambda captures its own tuple, so a click sets that button's mode; the checked look
        // is not set here but by OnUpdate from the brush.
        _modes = Modes.Select(m =>
        {
            Button button = new(theme, m.Label) { IsToggle = true };
            button.Clicked += () => _brush.Mode = m.Mode;
            AddChild(button);
            return button;
        }).ToArray();

        _objectModes = ObjectModes.Select(m =>
        {
            Button button = new(theme, m.Label) { IsToggle = true, Tooltip = m.Tooltip };
            button.Clicked += () => _brush.Objects = m.Mode;
            AddChild(button);
            return button;
        }).ToArray();

        // Field and slider share the 0.5 to 500 m range and both go through SetRadius, so editing
        // either updates the brush and the other control.
        _radius = new NumberField(theme)
        {
            Minimum = 0.5,
            Maximum = 500.0,
            Step = 0.1,
            Decimals = 1,
            Value = brush.RadiusMetres
        };
        _radiusSlider = new Slider(theme)
        {
            Minimum = 0.5,
            Maximum = 500.0,
            Logarithmic = true,
            Value = brush.RadiusMetres,
            Tooltip = "How wide the brush is, in metres ([ and ] in the viewport)"
        };
        _radius.ValueChanged += (value, _) => SetRadius(value);
        _radiusSlider.ValueChanged += (value, _) => SetRadius(value);

        _strength = new NumberField(theme)
        {
            Minimum = 0.05,
            Maximum = 100.0,
            Step = 0.05,
            Decimals = 2,
            Value = brush.Strength
        };
        _strengthSlider = new Slider(theme)
        {
            Minimum = 0.05,
            Maximum = 100.0,
            Logarithmic = true,
            Value = brush.Strength,
            Tooltip = "How fast the brush works"
        };
        // Both strength controls go through SetStrength; the second handler argument is unused.
        _strength.ValueChanged += (value, _) => SetStrength(value);
        _strengthSlider.ValueChanged += (value, _) => SetStrength(value);

        _addArea = new Button(theme, "Add Sculptable Area", KitIcon.Plus)
        {
            Tooltip = "Lay a sculptable heightmap over the ground in the middle of the view"
        };
        _addMountain = new Button(theme, "Add Mountain Area", KitIcon.Plus)
        {
            Tooltip = "A 512 m square shaped with no height limit, built into the level's terrain itself"
        };

        _material = new Dropdown(theme)
        {
            Placeholder = "No materials",
            Tooltip = "The ground material the Paint brush lays, over the square outlined on the ground"
        };
        // The dropdown index is used directly as the brush's paint layer, which works because
        // OnUpdate builds the options in the terrain's PaintLayers order.
        _material.SelectionChanged += index => _brush.PaintLayer = index;

        foreach (UiElement element in new UiElement[] { _radiusSlider, _radius, _strengthSlider, _strength, _addArea, _addMountain, _material })
        {
            AddChild(element);
        }
    }

    /// <summary>The action behind the Add Sculptable Area button.</summary>
    public EditorAction AddAreaAction { set => _addArea.Action = value; }

    /// <summary>The action behind the Add Mountain Area button; the button only shows
    /// while this action is enabled.</summary>
    public EditorAction AddMountainAction { set => _addMountain.Action = value; }

    /// <summary>Whether the ground is only partly sculptable and the brush is not painting —
    /// only then are the sculptable-area heading and buttons shown.</summary>
    private bool IsPartial => _host.Terrain is { IsPartial: true } && !Painting;

    private bool Painting => _brush.Mode == TerrainBrushMode.Paint;

    /// <summary>
    /// The panel claims all the space it is offered.
    /// </summary>
    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) => available;

    protected override void OnUpdate(float elapsedSeconds)
    {
        for (int i = 0; i < _modes.Length; ++i)
        {
            _modes[i].IsChecked = Modes[i].Mode == _brush.Mode;
        }

        for (int i = 0; i < _objectModes.Length; ++i)
        {
            _objectModes[i].IsChecked = ObjectModes[i].Mode == _brush.Objects;
        }

        // The map's own materials, refreshed when the terrain hands out a different list.
        IReadOnlyList<TerrainPaintLayer> layers = _host.Terrain?.PaintLayers ?? [];
        if (!ReferenceEquals(layers, _shownLayers))
        {
            _shownLayers = layers;
            _material.Options = [.. layers.Select(l => l.Name)];
            // Keeps the selected layer inside the new list: with 3 layers a stored 4 becomes 2,
            // and with none Math.Max gives an upper bound of 0 while the dropdown gets -1 so its
            // placeholder shows.
            _brush.PaintLayer = Math.Clamp(_brush.PaintLayer, 0, Math.Max(0, layers.Count - 1));
            _material.SelectedIndex = layers.Count == 0 ? -1 : _brush.PaintLayer;
        }

        // Show the brush's values, but not into a field being typed in or a slider being dragged.
        if (!_radius.IsFocused && Math.Abs(_radius.Value - _brush.RadiusMetres) > 1e-9)
        {
            // The tolerance avoids rewriting the field for tiny floating differences, and a
            // focused field is left alone so typing is not overwritten.
            _radius.Value = _brush.RadiusMetres;
        }
        if (!_radiusSlider.IsDragging)
        {
            // The slider is refreshed even when the value is unchanged, except while the user
            // drags it.
            _radiusSlider.Value = _brush.RadiusMetres;
        }
        if (!_strengthSlider.IsDragging)
        {
            _strengthSlider.Value = _brush.Strength;
        }
    }

    /// <summary>
    /// Writes the brush first, then both controls, so the control that did not raise the change
    /// shows the new value too.
    /// </summary>
    private void SetRadius(double value)
    {
        _brush.RadiusMetres = value;
        _radius.Value = value;
        _radiusSlider.Value = value;
    }

    private void SetStrength(double value)
    {
        _brush.Strength = value;
        _strength.Value = value;
        _strengthSlider.Value = value;
    }

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        // Cleared so labels from the last layout, such as Objects before switching to Paint, do
        // not linger.
        _labels.Clear();

        float pad = Theme.Px(10f);
        float gap = Theme.Px(4f);
        float row = Theme.ControlHeight + Theme.Px(6f);
        float labelWidth = Theme.Px(96f);
        float x = contentRect.X + pad;
        float valueX = x + labelWidth;
        // Control width is the room right of the labels, kept between 160 and 440 scaled px: at
        // scale 1 a 700 px panel gives 700-10-106=584, capped to 440; a 200 px panel gives 84,
        // raised to 160.
        float width = MathF.Max(Theme.Px(160f), MathF.Min(Theme.Px(440f), contentRect.Right - pad - valueX));
        float y = contentRect.Y + pad;

        _labels.Add(("Tool", y, false));
        // Five tool buttons share the width with gaps, capped at 84: (440-16)/5=84.8 becomes 84,
        // while a 184 wide row gives 33.6 each.
        float buttonWidth = MathF.Min(Theme.Px(84f), (width - gap * (_modes.Length - 1)) / _modes.Length);
        for (int i = 0; i < _modes.Length; ++i)
        {
            _modes[i].Place(context, new UiRect(valueX + i * (buttonWidth + gap), y, buttonWidth, Theme.ControlHeight));
        }
        y += row + Theme.Px(4f);

        float numberWidth = Theme.Px(64f);
        // The number box takes a fixed 64 and the slider the rest, e.g. 440-64-4=372.
        float sliderWidth = width - numberWidth - gap;
        _labels.Add(("Radius (m)", y, false));
        _radiusSlider.Place(context, new UiRect(valueX, y, sliderWidth, Theme.ControlHeight));
        _radius.Place(context, new UiRect(valueX + sliderWidth + gap, y, numberWidth, Theme.ControlHeight));
        y += row;

        bool paint = Painting;
        _labels.Add((paint ? "Material" : "Strength", y, false));
        // Material and strength share one row; whichever the mode does not use gets a default
        // rectangle.
        _material.Place(context, paint ? new UiRect(valueX, y, width, Theme.ControlHeight) : default);
        _strengthSlider.Place(context, paint ? default : new UiRect(valueX, y, sliderWidth, Theme.ControlHeight));
        _strength.Place(context, paint ? default : new UiRect(valueX + sliderWidth + gap, y, numberWidth, Theme.ControlHeight));
        y += row;

        float objectWidth = MathF.Min(Theme.Px(84f), (width - gap * 2f) / 3f);
        if (!paint)
        {
            _labels.Add(("Objects", y, false));
        }
        for (int i = 0; i < _objectModes.Length; ++i)
        {
            _objectModes[i].Place(context, paint
                ? default
                : new UiRect(valueX + i * (objectWidth + gap), y, objectWidth, Theme.ControlHeight));
        }
        // Painting adds no row height, so everything below moves up into the hidden object row's
        // space.
        y += paint ? 0f : row;

        // The sculptable-area heading and buttons only show for ground that is partly
        // sculptable; otherwise the buttons are hidden.
        _mountainNoteX = 0;
        if (IsPartial)
        {
            y += Theme.Px(8f);
            _labels.Add(("Sculptable areas", y, true));
            y += Theme.RowHeight + Theme.Px(6f);
            float addWidth = ButtonWidth(_addArea);
            _addArea.Place(context, new UiRect(x, y, addWidth, Theme.ControlHeight));
            // A missing action counts as disabled, which hides the Add Mountain Area button.
            bool mountains = _addMountain.Action?.IsEnabled ?? false;
            _addMountain.Place(context, mountains ? new UiRect(x + addWidth + gap, y, ButtonWidth(_addMountain), Theme.ControlHeight) : default);
            // With the button hidden, the note starts 10 px right of Add Sculptable Area; with it
            // shown, zero suppresses the note.
            _mountainNoteX = mountains ? 0 : x + addWidth + Theme.Px(10f);
            y += row;
        }
        else
        {
            _addArea.Place(context, default);
            _addMountain.Place(context, default);
        }

        // Notes start 4 px below whatever row was placed last.
        _notesY = y + Theme.Px(4f);
    }

    /// <summary>
    /// Width follows the button's text plus a fixed 44 scaled px allowance, so a longer label
    /// widens the button.
    /// </summary>
    private float ButtonWidth(Button button) =>
        Theme.Font.MeasureWidth(button.Text, Theme.TextSize) + Theme.Px(44f);

    /// <summary>
    /// Label X is recomputed from Bounds with the same 10 px pad, and ordinary labels are 96 wide
    /// to match labelWidth in ArrangeContent.
    /// </summary>
    protected override void OnDraw(UiPainter painter)
    {
        float pad = Theme.Px(10f);
        float x = Bounds.X + pad;
        float width = Bounds.Width - pad * 2f;

        foreach ((string label, float labelY, bool heading) in _labels)
        {
            if (heading)
            {
                EditorDraw.Label(painter, Theme, label, new UiRect(x, labelY, width, Theme.RowHeight), Theme.Text, strong: true);
                // The rule sits 2 px below the heading row and is one hairline thick.
                painter.FillRect(new UiRect(x, labelY + Theme.RowHeight + Theme.Px(2f), width, Theme.Hairline), Theme.Border, UiBlend.AlphaBlend);
                continue;
            }

            EditorDraw.Label(painter, Theme, label, new UiRect(x, labelY, Theme.Px(96f), Theme.ControlHeight), Theme.TextMuted);
        }

        // Where Add Mountain Area is unavailable, say why in its place.
        if (_mountainNoteX > 0)
        {
            // Drawn at the Add Sculptable Area button's Y so the note shares its row.
            EditorDraw.Label(painter, Theme, "Mountain areas need an FentaTec-only mission (File > Mission Settings).", new UiRect(_mountainNoteX, _addArea.Bounds.Y, Bounds.Right - pad - _mountainNoteX, Theme.ControlHeight), Theme.TextMuted);
        }

        float noteY = _notesY;
        // Notes stack downward, one RowHeight each.
        foreach (string note in Notes())
        {
            EditorDraw.Label(painter, Theme, note, new UiRect(x, noteY, width, Theme.RowHeight), Theme.TextMuted);
            noteY += Theme.RowHeight;
        }
    }

    /// <summary>
    /// Without terrain only one message is yielded and the shortcut line is skipped; otherwise at
    /// most one state note comes first, and fully sculptable ground in a sculpting mode yields only
    /// the shortcut line.
    /// </summary>
    private IEnumerable<string> Notes()
    {
        IEditableTerrain? terrain = _host.Terrain;
        if (terrain is null)
        {
            yield return "This mission's ground cannot be sculpted here yet.";
            yield break;
        }

        if (Painting)
        {
            yield return terrain.PaintLayers.Count == 0
                ? "This mission's ground has no materials that can be painted."
                : "Drag to lay the material inside its outlined square. Shift: take it away.";
        }
        else if (terrain.IsPartial)
        {
            // With grids the count is filled in, e.g. two grids read "Only the 2 outlined area(s)
            // can be sculpted." followed by the terrain's own limit text.
            yield return terrain.Grids.Count == 0
                ? "No part of this mission's ground can be sculpted yet: look at the ground and add a sculptable area."
                : $"Only the {terrain.Grids.Count} outlined area(s) can be sculpted. {terrain.LimitDescription} A mountain area has no limit.";
        }

        // The shortcut line drops the sculpting hints while painting, since drag and Shift work
        // differently there.
        yield return Painting
            ? "T: terrain tool  •  [ ] radius"
            : "T: terrain tool  •  drag to sculpt  •  Shift: the opposite of Raise or Lower  •  [ ] radius";
    }
}
