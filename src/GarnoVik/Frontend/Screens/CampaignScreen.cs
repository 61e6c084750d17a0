/*
 * Builds a campaign mission picker with a logo, a preview box and description on the left, a
 * scrollable list of mission rows on the right, and OK / Cancel buttons. Missions come from the
 * context catalogue, or from the built-in table when the catalogue is empty. Row handlers share
 * _selectedIndex and _rowWidgets, so the highlight, preview and description change together, and
 * OK starts whichever mission that index points at. HandleInput takes over left-button presses
 * inside the list body to tell a drag-scroll from a tap, and on release activates the control that
 * was under the press.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarnoVik.UI;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Titles;
using GarnoVik.Input;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Focus;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Screens;
using GarnoVik.UI.Widgets;

namespace GarnoVik.Frontend.Screens;

public sealed class CampaignScreen : ShellScreen
{
    /// <summary>
    /// The fallback catalogue, used only when Context.Missions is empty; each Id is what SetMission
    /// and StartMission receive.
    /// </summary>
    private static readonly (int Id, string Name, string Description)[] DefaultMissions =
    {
        ( 1, "Trainyard",               "Infiltrate the trainyard and obtain satellite communications data." ),
        ( 2, "SAM Base",                "Sabotage the surface-to-air missile installation defenses." ),
        ( 3, "Military Airbase",        "Penetrate the military airbase and secure transit vehicle." ),
        ( 4, "GOD",                     "Locate and secure the surveillance communications uplink." ),
        ( 5, "Radar Base",              "Disable radar array systems to blind regional tracking." ),
        ( 6, "Get Priboi",              "Locate Priboi inside the compound and escort him to extraction." ),
        ( 7, "Border Crossing",         "Evade border patrols and cross the heavily fortified boundary." ),
        ( 8, "Re-supply",               "Infiltrate the re-supply depot and replenish tactical armaments." ),
        ( 9, "Missile Trainyard",       "Locate missile transport train and plant surveillance bugs." ),
        (10, "Defend Priboi",           "Establish defensive perimeter and protect Priboi from attack." ),
        (11, "Eagle's Nest I",          "Infiltrate mountain base via cable car installation." ),
        (12, "Eagle's Nest II",         "Neutralize fortress guard towers and retrieve nuclear intel." ),
        (13, "Nuclear Infiltration",    "Breach the underground nuclear storage facility." ),
        (14, "Finding the bomb",        "Kill Ekk and find the bomb" ),
    };

    /// <summary>
    /// Not reset in BuildContent, so a rebuilt screen keeps the previous selection; it indexes the
    /// missions array built there.
    /// </summary>
    private int _selectedIndex;
    private Label? _missionDescLabel;
    private ScrollView? _scroll;
    /// <summary>
    /// Set only while a press that began inside the list body, off the scrollbar, is being tracked;
    /// null otherwise.
    /// </summary>
    private UiVec2? _touchDragStart;
    /// <summary>
    /// The drag sets an absolute offset from this starting value and the total movement, so offsets
    /// never accumulate frame to frame.
    /// </summary>
    private float _touchDragStartOffset;
    /// <summary>
    /// Turns true once the pointer has moved more than 10 units vertically; after that the release
    /// scrolls only and does not tap.
    /// </summary>
    private bool _isDragging;
    /// <summary>
    /// The control under the press point, activated on release only if no drag happened.
    /// </summary>
    private Control? _pendingTapTarget;
    private readonly List<IgiMissionRow> _rowWidgets = new();

    public CampaignScreen(ShellContext context) : base(context)
    {
    }

    protected override bool HasChrome => false;
    protected override ShellTab Tab => ShellTab.Campaign;
    public override float BackdropBlur => 0f;

    protected override UiElement BuildContent(LayoutContext context)
    {
        var theme = Context.Theme;
        // Cleared first so a rebuild does not leave old rows in the list the selection handlers
        // walk.
        _rowWidgets.Clear();
        var canvas = new Canvas();

        // Retro geometric IGI 1 logo at the top
        var logo = new IgiLogo(theme)
        {
            Margin = new Thickness(0f, 20f, 0f, 0f),
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // The anchor spans from the top-left to full width and a fifth of the height, so the logo
        // sits in the top band.
        canvas.Add(logo, new Anchor(UiVec2.Zero, new UiVec2(1f, 0.2f)));

        // Tactical Frame inside the monitor
        var tacticalFrame = new IgiTacticalFrame(theme, "Select Mission")
        {
            Width = 1420f,
            Height = 780f,
            Margin = new Thickness(0f, 40f, 0f, 0f),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        // Flex Row: left (preview & description) and right (scrollable list)
        var topRow = new FlexPanel
        {
            Orientation = Orientation.Horizontal,
            Gap = 28f,
            Margin = new Thickness(28f, 68f, 28f, 72f)
        };

        // --- Left panel: Wireframe & Description ---
        var leftPanel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 20f,
            Width = 560f
        };

        var thumbFrame = new TacticalWireframeBox(theme)
        {
            Width = 560f,
            Height = 280f
        };
        // The preview starts on the built-in first mission and is re-seeded from the selected
        // entry once the mission list is built.
        thumbFrame.SetMission(DefaultMissions[0].Id);
        leftPanel.AddChild(thumbFrame);

        var descPanel = new IgiBorderedBox
        {
            Width = 560f,
            Height = 100f,
            Padding = new Thickness(16f, 16f)
        };
        // Placeholder text; it is overwritten below from the selected mission once the list
        // exists.
        _missionDescLabel = new Label(theme.Heading, DefaultMissions[0].Description, 24f, Bgra32.White);
        descPanel.AddChild(_missionDescLabel);
        leftPanel.AddChild(descPanel);

        topRow.Add(leftPanel, 0f);

        // --- Right panel: Mission List (ScrollView) ---
        var scrollContainer = new IgiBorderedBox
        {
            Width = 620f,
            Height = 580f,
            Padding = new Thickness(4f, 4f)
        };
        _scroll = new ScrollView(theme)
        {
            Width = 612f,
            Height = 572f,
            // A slim scrollbar.
            ScrollbarWidth = 14f,
            // A wider hit zone so touches don't miss the slim bar.
            ScrollbarHitWidth = 56f
        };

        var listPanel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 4f,
            Width = 590f
        };

        // Both sources are reduced to (Id, Name, Description) tuples so the rest of the method
        // handles them the same way; Number and BriefingSprite are dropped here.
        var missions = Context.Missions.Count > 0
            ? Context.Missions.Select(m => (m.Id, m.Name, m.Description)).ToArray()
            : DefaultMissions;

        for (int i = 0; i < missions.Length; i++)
        {
            // A per-iteration copy for the closure; capturing i directly would leave every handler
            // with missions.Length.
            int index = i;
            var m = missions[i];
            var row = new IgiMissionRow(theme, m.Name)
            {
                IsSelected = index == _selectedIndex,
                Width = 590f,
                Height = 52f
            };

            // Tapping a row selects it and updates the preview and description.
            row.Activated += () =>
            {
                // Selection is single: every row's IsSelected is rewritten, e.g. tapping the third
                // row sets index 2, row 2 true and all others false.
                _selectedIndex = index;
                for (int r = 0; r < _rowWidgets.Count; r++)
                {
                    _rowWidgets[r].IsSelected = r == _selectedIndex;
                }

                // Uses the captured tuple m, so the preview follows the row tapped, not a lookup
                // by index.
                thumbFrame.SetMission(m.Id);
                if (_missionDescLabel is not null)
                {
                    // A null or empty description falls back to a generic line instead of a blank
                    // box.
                    _missionDescLabel.Text = string.IsNullOrEmpty(m.Description)
                        ? "Execute tactical espionage objectives."
                        : m.Description;
                }
            };
            _rowWidgets.Add(row);
            listPanel.AddChild(row);
        }

        // Seeds the preview and text from the kept selection; this needs at least one mission,
        // which the built-in table provides when the catalogue is empty.
        var selected = missions[_selectedIndex];
        thumbFrame.SetMission(selected.Id);
        if (_missionDescLabel is not null)
        {
            _missionDescLabel.Text = string.IsNullOrEmpty(selected.Description)
                ? "Execute tactical espionage objectives."
                : selected.Description;
        }

        _scroll.AddChild(listPanel);
        scrollContainer.AddChild(_scroll);
        topRow.Add(scrollContainer, 0f);

        tacticalFrame.AddChild(topRow);

        // Footer with OK / Cancel buttons at the bottom right: OK starts the selected mission,
        // Cancel returns to the main menu.
        var footerButtons = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 16f,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0f, 0f, 32f, 28f)
        };

        var okButton = new IgiMenuButton(theme, "OK")
        {
            TextSize = 32f,
            Height = 54f,
            Width = 140f,
            NormalColor = Bgra32.FromRgb(60, 230, 95),
            HoverColor = Bgra32.FromRgb(220, 255, 220)
        };

        okButton.Activated += () =>
        {
            // Item1 is the mission Id; it reads _selectedIndex at click time, and the mission
            // starts with difficulty 1.
            var mid = missions[_selectedIndex].Item1;
            Context.Host.StartMission(mid, 1);
        };
        footerButtons.AddChild(okButton);

        var cancelButton = new IgiMenuButton(theme, "Cancel")
        {
            TextSize = 32f,
            Height = 54f,
            Width = 140f,
            NormalColor = Bgra32.FromRgb(60, 230, 95),
            HoverColor = Bgra32.FromRgb(220, 255, 220)
        };
        cancelButton.Activated += () =>
        {
            // Reset replaces the stack rather than pushing, so the campaign screen is not left
            // underneath the menu.
            Context.Stack.Reset(new MainMenuScreen(Context), transitionIn: true);
        };
        footerButtons.AddChild(cancelButton);

        tacticalFrame.AddChild(footerButtons);

        canvas.Add(tacticalFrame, new Anchor(UiVec2.Zero, UiVec2.One));
        return canvas;
    }

    protected override bool HandleInput(UiNavigation nav, InputState input)
    {
        // Back leaves for the main menu and returns before the base handler sees the input.
        if (nav.Back)
        {
            Context.Stack.Reset(new MainMenuScreen(Context), transitionIn: true);
            return false;
        }

        // Custom touch scroll handling for mission list ScrollView
        if (_scroll is not null)
        {
            // The same pointer position is used for the press hit test, the drag delta and the tap
            // location.
            var pos = new UiVec2(input.Mouse.X, input.Mouse.Y);
            bool isInsideBounds = _scroll.Bounds.Contains(pos);

            if (input.Mouse.WasPressed(MouseButton.Left))
            {
                // Presses on the scrollbar or outside the list are not captured and fall through
                // to base.HandleInput, so the ScrollView keeps handling its own bar.
                if (isInsideBounds && !_scroll.IsOverScrollbar(pos))
                {
                    _touchDragStart = pos;
                    _touchDragStartOffset = _scroll.ScrollOffset;
                    _isDragging = false;
                    // With no focus manager, or nothing focusable under the pointer, there is no
                    // tap target and release does nothing.
                    _pendingTapTarget = Focus?.FocusAt(pos) as Control;
                    return false;
                }
            }
            else if (_touchDragStart is { } startPos)
            {
                if (input.Mouse.IsDown(MouseButton.Left))
                {
                    // Measured from the press point: pressing at y=300 and moving to y=285 gives
                    // -15, past the threshold, so the offset becomes start + 15 and the content
                    // follows the finger.
                    float deltaY = pos.Y - startPos.Y;
                    // The 10-unit dead zone keeps small jitter during a tap from turning it into a
                    // scroll.
                    if (!_isDragging && Math.Abs(deltaY) > 10f)
                    {
                        _isDragging = true;
                    }

                    if (_isDragging)
                    {
                        _scroll.ScrollOffset = _touchDragStartOffset - deltaY;
                        return false;
                    }
                }
                else if (input.Mouse.WasReleased(MouseButton.Left) || !input.Mouse.IsDown(MouseButton.Left))
                {
                    // Ends tracking whether or not WasReleased reports the release, since the
                    // button is already known to be up; the flags are cleared for the next press.
                    if (_touchDragStart is not null)
                    {
                        _touchDragStart = null;
                        // No drag took place, so the release counts as a tap at the current
                        // pointer position.
                        if (!_isDragging)
                        {
                            // Simulate tap
                            _pendingTapTarget?.ActivateAt(pos);
                        }
                        _isDragging = false;
                        _pendingTapTarget = null;
                        return false;
                    }
                }
            }
        }

        // Anything not consumed above, including presses outside the list, gets the shell screen's
        // default handling.
        return base.HandleInput(nav, input);
    }
}
