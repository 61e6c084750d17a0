/*
 * Runs the portable computer's display: opening and closing it, turning each frame's mouse and
 * keyboard input into pointer and button state, building the menu items for each screen, laying
 * out log and objective text, and stepping a save/load exchange. Open centres the pointer, binds
 * the map to the player's position and builds the computer's active menu. Run then moves the
 * pointer, derives button edges, feeds them to the item list, runs it, and finally steps the save
 * exchange or map. Item callbacks never swap screens themselves: they call RequestMenu or set a
 * pending save request, and these are applied later by Run or RunSave. The layout methods and
 * Print all fill the shared objective line list, which Build and Close empty.
 */
using System.Globalization;
using GarnoVik.Core.Numerics;
using GarnoVik.Game.Computer;

namespace GarnoVik.Game.Igi2.Computer;

/// <summary>The portable World console.</summary>
public sealed class Igi2ComputerDisplay
{
    public const string LabelFont = "font3.fnt";
    public const string TextFont = "font4.fnt";
    public const string LogFont = "font1.fnt";
    /// <summary>
    /// Number of log entries shown at once; it also caps how far LogScroll can go down.
    /// </summary>
    public const int LogLines = 15;
    /// <summary>
    /// Ids 5 and up are reused across screens (log arrows, plan arrows, objective buttons); this
    /// works because each screen builds a fresh item list.
    /// </summary>
    public const int LogUpId = 5;
    public const int LogDownId = 6;
    public const int ObjectiveButtonId = 5;
    /// <summary>
    /// With ObjectiveButtonId 5, the objective buttons take ids 5 to 12.
    /// </summary>
    public const int ObjectiveCount = 8;
    public const float TextDepth = 522.48f;

    private readonly Igi2Computer _computer;
    /// <summary>
    /// Last frame's button flags, from which EdgeButtons and EdgeReleaseButtons are derived.
    /// </summary>
    private Igi2ComputerButtons _previousButtons;
    /// <summary>
    /// Keyboard keys are turned into one-frame presses with these flags, while mouse buttons count
    /// on every frame they are held.
    /// </summary>
    private bool _enterWasDown;
    private bool _upWasDown;
    private bool _downWasDown;
    private bool _leftWasDown;
    private bool _rightWasDown;

    /// <summary>Display width.</summary>
    public float Width { get; set; } = 640;

    /// <summary>Display height.</summary>
    public float Height { get; set; } = 480;

    /// <summary>The player log lines.</summary>
    public IReadOnlyList<string> Log { get; set; } = [];

    /// <summary>The menu of the current screen.</summary>
    public Igi2ComputerMenuItems Items { get; private set; } = new();

    /// <summary>
    /// Shared output of Print and the layout methods; Build, Close and each layout call empty it
    /// first.
    /// </summary>
    private readonly List<Igi2ComputerObjectiveLine> _objectiveLines = [];
    /// <summary>
    /// Scratch list reused by every Print call to collect the wrapped words before they are copied
    /// out.
    /// </summary>
    private readonly List<ComputerWord> _words = [];

    /// <summary>
    /// A null computer throws at once, so _computer is never null afterwards.
    /// </summary>
    public Igi2ComputerDisplay(Igi2Computer computer) => _computer = computer ?? throw new ArgumentNullException(nameof(computer));

    public Igi2Computer Computer => _computer;

    /// <summary>Font and string measurement.</summary>
    public IComputerFonts? Fonts { get; set; }

    /// <summary>Localized text keys to text.</summary>
    public Func<string, string>? Strings { get; set; }

    /// <summary>Interface sound events.</summary>
    public Action<string>? PlaySound { get; set; }

    /// <summary>Whether the display is broken.</summary>
    public bool IsBroken { get; set; }

    /// <summary>How many lines the player Log is scrolled.</summary>
    public int LogScroll { get; private set; }

    /// <summary>The map screen.</summary>
    public Igi2ComputerMap? Map { get; set; }

    /// <summary>Whether the display is open.</summary>
    public bool IsOpen { get; private set; }

    /// <summary>The screen on the display.</summary>
    public Igi2ComputerMenu Screen { get; private set; }

    /// <summary>Whether the map is showing.</summary>
    public bool IsMapShown => IsOpen && Screen == Igi2ComputerMenu.Map && _computer.Plans.Count == 0;

    /// <summary>The mouse pointer, inside the display area.</summary>
    public float PointerX { get; private set; }

    /// <summary>
    /// Like PointerX, this is clamped to a margin box on each unlocked frame of Run.
    /// </summary>
    public float PointerY { get; private set; }

    /// <summary>Whether the pointer is held still.</summary>
    public bool IsPointerLocked { get; set; }

    /// <summary>The last menu item the pointer was over.</summary>
    public int PreviousMenuItem { get; private set; }

    /// <summary>Last frame's pointer movement, doubled.</summary>
    public float MouseSpeedX { get; private set; }

    /// <summary>
    /// Includes the invert sign, so it is negated when InvertMouse is set.
    /// </summary>
    public float MouseSpeedY { get; private set; }

    /// <summary>The buttons held this frame.</summary>
    public Igi2ComputerButtons Buttons { get; private set; }

    /// <summary>The buttons pressed this frame.</summary>
    public Igi2ComputerButtons EdgeButtons { get; private set; }

    /// <summary>The buttons released this frame.</summary>
    public Igi2ComputerButtons EdgeReleaseButtons { get; private set; }

    /// <summary>The objective text lines.</summary>
    public IReadOnlyList<Igi2ComputerObjectiveLine> ObjectiveLines => _objectiveLines;

    /// <summary>Places the pointer.</summary>
    public void HoldPointer(float x, float y)
    {
        // No clamping happens here; the next unlocked Run clamps the pointer into the margin box.
        PointerX = x;
        PointerY = y;
    }

    /// <summary>Puts the pointer back in the centre of the display.</summary>
    public void CentrePointer()
    {
        // With the default 640 by 480 display this puts the pointer at (320, 240).
        PointerX = ((X87Single)Width * (X87Single)0.5).F;
        PointerY = ((X87Single)Height * (X87Single)0.5).F;
    }

    /// <summary>Looks a localized string up.</summary>
    public string Text(string key) => Strings?.Invoke(key) ?? key;

    /// <summary>Opens the display on the computer's active menu.</summary>
    public void Open(Func<Vector3d> player)
    {
        // The delegate is checked before any state changes, so a null argument leaves the display
        // closed.
        ArgumentNullException.ThrowIfNull(player);
        IsOpen = true;
        PointerX = ((X87Single)Width * (X87Single)0.5).F;
        PointerY = ((X87Single)Height * (X87Single)0.5).F;
        IsPointerLocked = false;
        // The mouse-driven flags are reset, but the keyboard was-down flags are kept, so a key
        // held since before opening does not fire again.
        Buttons = EdgeButtons = EdgeReleaseButtons = Igi2ComputerButtons.None;
        _previousButtons = Igi2ComputerButtons.None;
        PreviousMenuItem = 0;
        MouseSpeedX = MouseSpeedY = 0;
        // The map is created on demand; PositionTask is rebound on every open and ignores its
        // argument, reading the player's position through the given delegate.
        Map ??= new Igi2ComputerMap();
        Map.PositionTask = _ => player();
        // Build also sets Screen, so the display starts on whatever menu the computer has active.
        Build(_computer.ActiveMenu);
    }

    /// <summary>Quits the computer.</summary>
    public void Close()
    {
        // The map is told it is being left only when the display is open on the map screen.
        if (IsOpen && Screen == Igi2ComputerMenu.Map) Map?.Leave();
        IsOpen = false;
        // Screen is not reset here; the next Open rebuilds from the computer's active menu anyway.
        Items = new Igi2ComputerMenuItems();
        _objectiveLines.Clear();
    }

    /// <summary>Advances the display one frame with the player's controls.</summary>
    public void Run(in Igi2ComputerInput input, IIgi2ComputerMapWorld world, IgiRandom random)
    {
        // A closed display ignores all input.
        if (!IsOpen) return;

        // Follow the menu the computer changes to.
        if (_computer.ActiveMenu != Screen)
        {
            // A change of the computer's ActiveMenu, from any source, is picked up here at the
            // start of a frame, so requests made by item callbacks show on the following frame.
            if (Screen == Igi2ComputerMenu.Map) Map?.Leave();
            Build(_computer.ActiveMenu);
        }

        // The mouse speed is doubled.
        float sign = input.InvertMouse ? -1f : 1f;
        // Adding the value to itself doubles it: LookX 0.01 gives a speed of 0.02.
        MouseSpeedX = ((X87Single)input.LookX + (X87Single)input.LookX).F;
        MouseSpeedY = ((X87Single)sign * (X87Single)input.LookY + (X87Single)sign * (X87Single)input.LookY).F;

        if (!IsPointerLocked)
        {
            // The pointer moves by speed times half the display size: a speed of 0.02 on a 640
            // wide display moves it 6.4 pixels.
            float x = ((X87Single)MouseSpeedX * (X87Single)Width * (X87Single)0.5 + (X87Single)PointerX).F;
            float y = ((X87Single)MouseSpeedY * (X87Single)Height * (X87Single)0.5 + (X87Single)PointerY).F;
            // The pointer is kept inside a margin box; for 640 by 480 that is x from 80 to 570 and
            // y from 40 to 380.
            float minX = ((X87Single)Width * (X87Single)0.125).F;
            float maxX = ((X87Single)Width - (X87Single)Width * (X87Single)0.109375).F;
            float minY = ((X87Single)Height * (X87Single)0.0833333358168602).F;
            float maxY = ((X87Single)Height - (X87Single)Height * (X87Single)0.2083333283662796).F;
            // Below the minimum gives the minimum, above the maximum gives the maximum, otherwise
            // the new value is kept.
            PointerX = minX <= x ? maxX >= x ? x : maxX : minX;
            PointerY = minY <= y ? maxY >= y ? y : maxY : minY;
            // While the mouse moves, the highlighted item is remembered so the keyboard arrows can
            // bring it back later.
            if ((MouseSpeedX != 0 || MouseSpeedY != 0) && Items.Active is { } highlighted)
                PreviousMenuItem = highlighted.Id;
        }

        Igi2ComputerButtons button = Igi2ComputerButtons.None;
        bool keyboardArrow = false;
        // Select comes from the left mouse button on every held frame, but from Enter only on the
        // frame it goes down.
        if (input.MouseLeft || (input.Enter && !_enterWasDown)) button |= Igi2ComputerButtons.Select;
        if (input.MouseRight) button |= Igi2ComputerButtons.Back;
        // Arrows count only on the frame the key goes down and mark this frame as keyboard
        // navigation.
        if (input.Up && !_upWasDown) { button |= Igi2ComputerButtons.Up; keyboardArrow = true; }
        if (input.Down && !_downWasDown) { button |= Igi2ComputerButtons.Down; keyboardArrow = true; }
        if (input.Left && !_leftWasDown) { button |= Igi2ComputerButtons.Left; keyboardArrow = true; }
        if (input.Right && !_rightWasDown) { button |= Igi2ComputerButtons.Right; keyboardArrow = true; }
        // The was-down flags are stored only after all the tests above, so the next frame can tell
        // a new press from a held key.
        _enterWasDown = input.Enter;
        _upWasDown = input.Up;
        _downWasDown = input.Down;
        _leftWasDown = input.Left;
        _rightWasDown = input.Right;

        // An arrow press with nothing highlighted restores the item the mouse last left
        // highlighted rather than moving from nothing.
        if (keyboardArrow && PreviousMenuItem != 0 && Items.Active is null)
            Items.Activate(PreviousMenuItem);

        // While the left button is held, the item list first receives an input with no buttons at
        // the origin, before the real input below.
        if (input.MouseLeft) Items.SetInput(0, 0, Igi2ComputerButtons.None);
        // With Control held the items get no arrow flags, but Buttons and the edge flags below
        // still include them.
        Igi2ComputerButtons itemButton = input.Control ? button & ~(Igi2ComputerButtons.Up | Igi2ComputerButtons.Down | Igi2ComputerButtons.Left | Igi2ComputerButtons.Right) : button;
        // The pointer position is truncated to whole pixels for the items.
        Items.SetInput((int)PointerX, (int)PointerY, itemButton);

        // Example: last frame Select, this frame Select and Up gives EdgeButtons Up and
        // EdgeReleaseButtons none.
        EdgeReleaseButtons = _previousButtons & ~button;
        EdgeButtons = button & ~_previousButtons;
        Buttons = button;
        _previousButtons = button;

        // This runs after the edge flags are set, so anything the items read from this display
        // sees the current frame's buttons.
        Items.Run();

        // The save exchange steps only on the save screen, and the map only when no plan maps
        // replace it.
        if (Screen == Igi2ComputerMenu.Save) RunSave();
        if (IsMapShown) Map?.Run(this, in input, world, random);
    }

    /// <summary>Builds the initial menu of a screen.</summary>
    private void Build(Igi2ComputerMenu screen)
    {
        // Every screen change starts from an empty item list and no text lines.
        Screen = screen;
        _objectiveLines.Clear();
        Items = new Igi2ComputerMenuItems();
        switch (screen)
        {
            // When the computer has plans, the map screen shows plan pages instead and the map
            // itself is not entered.
            case Igi2ComputerMenu.Map when _computer.Plans.Count != 0: CreatePlans(); break;
            case Igi2ComputerMenu.Map: Map ??= new Igi2ComputerMap(); Map.Enter(this); CreateScreenMenuItems(screen); break;
            case Igi2ComputerMenu.Objectives: CreateObjectives(); break;
            case Igi2ComputerMenu.Log: CreateLog(); break;
            case Igi2ComputerMenu.Save: CreateSave(); break;
            default: CreateScreenMenuItems(screen); break;
        }
    }

    /// <summary>The screen navigation items.</summary>
    public void CreateScreenMenuItems(Igi2ComputerMenu screen)
    {
        // Clearing the edges means code reading EdgeButtons later in the same frame sees no fresh
        // press.
        EdgeButtons = Igi2ComputerButtons.None;
        EdgeReleaseButtons = Igi2ComputerButtons.None;
        // Items stack upward from 0.758 of the height in steps of 1/30: on a 480 high display that
        // is 364, 348, 332, 316.
        float y = 0.7583333f;
        Igi2ComputerMenuItem? first = null, last = null;
        // Each new item links down and right to the previous one, and the previous one links up
        // and left to it, forming a chain.
        void Add(int id, string key)
        {
            if (last is not null)
            {
                last.LinkLeft = id;
                last.LinkUp = id;
            }
            int link = last?.Id ?? 0;
            var item = Items.Add(TextItem(id, link, ((X87Single)Width * (X87Single)0.15625).F, ((X87Single)y * (X87Single)Height).F, Text(key)));
            y = ((X87Single)y - (X87Single)0.03333333507180214).F;
            last = item;
            first ??= item;
        }
        // The current screen's own entry is left out, the map entry needs the computer enabled,
        // and IGI HQ is left out on the save screen; ids 1 to 4 are cast straight to
        // Igi2ComputerMenu when selected.
        if (screen != Igi2ComputerMenu.Save) Add(4, "computer/IGI HQ");
        if (screen != Igi2ComputerMenu.Map && _computer.IsEnabled) Add(1, "computer/MAP");
        if (screen != Igi2ComputerMenu.Objectives) Add(2, "computer/OBJECTIVES");
        if (screen != Igi2ComputerMenu.Log) Add(3, "computer/LOG");

        // With no items there is nothing to link or highlight.
        if (first is null || last is null) return;
        // The ends of the chain are linked to each other so navigation wraps around; a single item
        // gets no wrap links.
        if (!ReferenceEquals(first, last))
        {
            first.LinkRight = last.Id;
            first.LinkDown = last.Id;
            last.LinkLeft = first.Id;
            last.LinkUp = first.Id;
        }
        // The first item (lowest) is remembered for keyboard recovery, while the last (topmost)
        // starts highlighted.
        PreviousMenuItem = first.Id;
        Items.Activate(last.Id);
    }

    /// <summary>A screen navigation text item.</summary>
    private Igi2ComputerMenuItem TextItem(int id, int previous, float x, float y, string text) => new(id, TextItemActivated)
    {
        LinkDown = previous,
        LinkRight = previous,
        X = x,
        Y = y,
        Text = text,
        Font = LabelFont,
        Colour = Igi2ComputerColour.Green,
        HighlightColour = Igi2ComputerColour.LightGreen,
        Width = StringWidth(LabelFont, text),
        Height = LineHeight(LabelFont),
    };

    /// <summary>Plays the focus sound and changes screen on select.</summary>
    private void TextItemActivated(Igi2ComputerMenuItem item, Igi2ComputerActivation activation)
    {
        // Every item callback here opens with this focus-sound test on IsActivated and IsActive.
        if (item.IsActivated && !item.IsActive) PlaySound?.Invoke("mapcomp_05");
        // While the pointer is locked, screen items are turned off and skip the select handling.
        if (IsPointerLocked)
        {
            item.IsActive = false;
            item.IsDisabled = true;
            return;
        }
        item.IsDisabled = false;
        // Using the edge flag makes a held mouse button change screen once per press.
        if ((EdgeButtons & Igi2ComputerButtons.Select) != 0)
        {
            PlaySound?.Invoke("mapcomp_01");
            // The screen button picks the screen to change to.
            if (activation.MenuItem is >= 1 and <= 4)
                _computer.RequestMenu((Igi2ComputerMenu)activation.MenuItem);
        }
    }

    /// <summary>The objectives screen's menu items.</summary>
    private void CreateObjectives()
    {
        // The navigation items come first; the objective buttons are added only when the computer
        // is enabled.
        CreateScreenMenuItems(Igi2ComputerMenu.Objectives);
        if (!_computer.IsEnabled) return;
        for (int i = 0; i < ObjectiveCount; i++)
        {
            // Buttons start outside the display area (negative X, twice the height) until
            // LayoutObjectives moves the ones whose objective has text.
            var button = new Igi2ComputerMenuItem(ObjectiveButtonId + i, ObjectiveButtonActivated)
            {
                X = ((X87Single)Width * (X87Single)(-34d)).F,
                Y = ((X87Single)Height + (X87Single)Height).F,
                Sprites = ["objective_1.spr", "objective_2.spr", "objective_2.spr"],
                Width = 32,
                Height = 32,
            };
            Items.Add(button);
        }
    }

    /// <summary>Jumps to the Map at the objective's linked position.</summary>
    private void ObjectiveButtonActivated(Igi2ComputerMenuItem item, Igi2ComputerActivation activation)
    {
        if (item.IsActivated && !item.IsActive) PlaySound?.Invoke("mapcomp_05");
        // Only the item named by the activation reacts; the others return after the sound test.
        if (item.Id != activation.MenuItem) return;
        // This reads the held Buttons, not the edge flags; with no WasPressed check, the map
        // request repeats while Select is held.
        bool pressed = (Buttons & Igi2ComputerButtons.Select) != 0;
        item.WasPressed = item.IsPressed;
        item.IsPressed = pressed;
        if (!pressed) return;
        PlaySound?.Invoke("mapcomp_01");
        int index = item.Id - ObjectiveButtonId;
        // Guards against ids outside 5 to 12 before the objective is fetched.
        if (index < 0 || index >= ObjectiveCount) return;
        // A LinkToPosition of -1 means the objective has no map position, so nothing happens.
        if (_computer.GetObjective(index) is { LinkToPosition: not -1 } objective)
        {
            Map ??= new Igi2ComputerMap();
            Map.PositionTaskId = objective.LinkToPosition;
            _computer.RequestMenu(Igi2ComputerMenu.Map);
        }
    }

    /// <summary>The plan on show on the plan maps.</summary>
    public int PlanIndex { get; private set; }

    /// <summary>The plan map art on show, or null when the map is showing.</summary>
    public string? PlanPicture => IsOpen && Screen == Igi2ComputerMenu.Map && PlanIndex < _computer.Plans.Count
        ? _computer.Plans[PlanIndex].PictureFile
        : null;

    /// <summary>The map screen's menu items for the plan maps.</summary>
    private void CreatePlans()
    {
        // Each time the plan screen is built it starts on the first page.
        PlanIndex = 0;
        CreateScreenMenuItems(Igi2ComputerMenu.Map);
        // On 640 by 480 the arrows sit at x 94, with up at y 68 and down at y 104, each 34 high
        // with a 2 pixel gap.
        float x = ((X87Single)Width * (X87Single)0.14687499403953552).F;
        float y = ((X87Single)Height * (X87Single)0.14166666567325592).F;
        Items.Add(new Igi2ComputerMenuItem(5, PlanButtonActivated) { X = x, Y = y, Sprites = ["arrowup_1.spr", "arrowup_2.spr", "arrowup_3.spr"], Width = 34, Height = 34 });
        Items.Add(new Igi2ComputerMenuItem(6, PlanButtonActivated) { X = x, Y = y + 36, Sprites = ["arrowdown_1.spr", "arrowdown_2.spr", "arrowdown_3.spr"], Width = 34, Height = 34 });
    }

    /// <summary>Pages through the plan maps.</summary>
    private void PlanButtonActivated(Igi2ComputerMenuItem item, Igi2ComputerActivation activation)
    {
        if (item.IsActivated && !item.IsActive) PlaySound?.Invoke("mapcomp_05");
        if (item.Id != activation.MenuItem) return;
        bool pressed = (Buttons & Igi2ComputerButtons.Select) != 0;
        item.WasPressed = item.IsPressed;
        item.IsPressed = pressed;
        if (!pressed) return;
        PlaySound?.Invoke("mapcomp_01");
        // Stepping only on the first pressed frame moves one page per press; with 3 plans the
        // index stays between 0 and 2.
        if (item.WasPressed) return;
        if (item.Id == 5 && PlanIndex > 0) PlanIndex--;
        else if (item.Id == 6 && PlanIndex < _computer.Plans.Count - 1) PlanIndex++;
    }

    /// <summary>The log screen's menu items.</summary>
    private void CreateLog()
    {
        // Entering the log screen always starts at the newest entries.
        LogScroll = 0;
        CreateScreenMenuItems(Igi2ComputerMenu.Log);
        float x = ((X87Single)Width * (X87Single)0.14687499403953552).F;
        float y = ((X87Single)Height * (X87Single)0.14166666567325592).F;
        Items.Add(new Igi2ComputerMenuItem(LogUpId, LogButtonActivated) { X = x, Y = y, Sprites = ["arrowup_1.spr", "arrowup_2.spr", "arrowup_3.spr"], Width = 34, Height = 34 });
        Items.Add(new Igi2ComputerMenuItem(LogDownId, LogButtonActivated) { X = x, Y = y + 36, Sprites = ["arrowdown_1.spr", "arrowdown_2.spr", "arrowdown_3.spr"], Width = 34, Height = 34 });
    }

    /// <summary>Scrolls the player Log.</summary>
    private void LogButtonActivated(Igi2ComputerMenuItem item, Igi2ComputerActivation activation)
    {
        if (item.IsActivated && !item.IsActive) PlaySound?.Invoke("mapcomp_05");
        if (item.Id != activation.MenuItem) return;
        bool pressed = (Buttons & Igi2ComputerButtons.Select) != 0;
        item.WasPressed = item.IsPressed;
        item.IsPressed = pressed;
        if (!pressed) return;
        PlaySound?.Invoke("mapcomp_01");
        if (item.WasPressed) return;
        // Down is capped at Log.Count minus LogLines: 20 entries allow a scroll of up to 5, and 15
        // or fewer never scroll.
        if (item.Id == LogUpId && LogScroll > 0) LogScroll--;
        else if (item.Id == LogDownId && LogScroll < Log.Count - LogLines) LogScroll++;
    }

    /// <summary>Lays out the player Log.</summary>
    public IReadOnlyList<Igi2ComputerObjectiveLine> LayoutLog(List<(int Left, int Bottom)> rules)
    {
        ArgumentNullException.ThrowIfNull(rules);
        _objectiveLines.Clear();
        // The casts truncate: on a 640 by 480 display the log starts at x 146, y 58.
        int x = (int)(long)((X87Single)Width * (X87Single)0.228125).Value;
        int y = (int)(long)((X87Single)Height * (X87Single)0.12083333333333333).Value;
        for (int i = 0; i < Log.Count && i < LogLines; i++)
        {
            // Entries are drawn newest first: with 20 entries and a scroll of 5, rows show entries
            // 14 down to 0.
            int line = Log.Count - LogScroll - i - 1;
            // Stops once the oldest entry has been drawn.
            if (line < 0) break;
            // Each entry's wrapped bottom plus 2 is recorded as a rule at the left edge, and the
            // next entry starts 2 below that rule.
            int bottom = Print(x, y, Log[line], LogFont, Igi2ComputerColour.Green) + 2;
            rules.Add((x, bottom));
            y = bottom + 2;
        }
        // The returned list is the shared one, so it is replaced by the next layout or screen
        // change.
        return _objectiveLines;
    }

    /// <summary>The complete and incomplete objectives.</summary>
    public IReadOnlyList<Igi2ComputerObjectiveLine> LayoutObjectives()
    {
        _objectiveLines.Clear();
        // An enabled computer indents the text to 200 on a 640 display to leave room for the
        // buttons; otherwise it starts at 98.
        int x = (int)(long)(_computer.IsEnabled ? (X87Single)Width * (X87Single)0.3125 : (X87Single)Width * (X87Single)0.153125).Value;
        int y = (int)(long)((X87Single)Height * (X87Single)0.12083333333333333).Value;
        for (int o = 0; o < ObjectiveCount; o++)
        {
            var objective = _computer.GetObjective(o);
            // Missing or textless objectives are skipped, and their buttons stay where they were
            // created.
            if (objective is null || objective.TextResource.Length == 0) continue;
            if (_computer.IsEnabled && Items.Find(ObjectiveButtonId + o) is { } button)
            {
                // The button sits 34 pixels left of the text, just below its top.
                button.X = x - 34;
                button.Y = y + 2;
            }
            // Objectives are numbered from 1 with invariant digits; Text falls back to the key
            // itself when no string table is set.
            string prefix = Text("OBJECTIVE") + " " + (o + 1).ToString(CultureInfo.InvariantCulture) + ": ";
            // Failed takes precedence over complete.
            string outcome = Text(objective.IsFailed ? "FAILED" : objective.IsComplete ? "COMPLETE" : "INCOMPLETE");
            var outcomeColour = objective.IsFailed ? Igi2ComputerColour.Red : objective.IsComplete ? Igi2ComputerColour.Blue : Igi2ComputerColour.Green;
            Print(x, y, prefix, LabelFont, Igi2ComputerColour.White);
            // The outcome follows the prefix on the same line, and its returned bottom becomes the
            // top of the objective text, which is followed by an 8 pixel gap.
            int after = Print(x + StringWidth(LabelFont, prefix), y, outcome, LabelFont, outcomeColour);
            y = Print(x, after, Text(objective.TextResource), TextFont, Igi2ComputerColour.Green) + 8;
        }
        return _objectiveLines;
    }

    /// <summary>Word-wraps text into the given word list.</summary>
    public int Wrap(int x, int y, string text, string font, int lineWidth, Igi2ComputerColour colour, List<Igi2ComputerObjectiveLine> words)
    {
        // Unlike the layouts, this wraps into the caller's list rather than the shared line list.
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(words);
        return Print(x, y, text, font, colour, lineWidth, words);
    }

    /// <summary>
    /// Returns the bottom of the wrapped text; without a word list it appends to the shared line
    /// list, and without Fonts it measures with ComputerTextWrap.Estimated.
    /// </summary>
    private int Print(int x, int y, string text, string font, Igi2ComputerColour colour, int lineWidth = 400, List<Igi2ComputerObjectiveLine>? words = null)
    {
        words ??= _objectiveLines;
        _words.Clear();
        int bottom = ComputerTextWrap.Wrap(Fonts ?? ComputerTextWrap.Estimated, x, y, text, font, lineWidth, _words);
        // Each wrapped word is copied out with the font and colour of this call.
        foreach (var word in _words) words.Add(new Igi2ComputerObjectiveLine(word.Text, font, word.X, word.Y, colour));
        return bottom;
    }

    /// <summary>
    /// Without Fonts, text is measured at 8 pixels a character (5 characters give 40) and lines are
    /// 16 high.
    /// </summary>
    private int StringWidth(string font, string text) => Fonts?.StringWidth(font, text) ?? text.Length * 8;
    private int LineHeight(string font) => Fonts?.LineHeight(font) ?? 16;

    /// <summary>The number of save game slots.</summary>
    public const int SaveSlots = 5;

    /// <summary>The separator between the yes and no choices.</summary>
    public const string SaveSlash = " / ";

    /// <summary>The save game access.</summary>
    public IIgi2ComputerSaves? Saves { get; set; }

    /// <summary>The running save exchange.</summary>
    public Igi2ComputerSaveState SaveState { get; private set; }

    /// <summary>The slot the exchange is writing or has written.</summary>
    public int ChosenSlot { get; private set; }

    /// <summary>How much of the upload is done.</summary>
    public float UploadProgress { get; private set; }

    /// <summary>The battery level.</summary>
    public float Battery { get; private set; }

    /// <summary>The subtitle of the save screen.</summary>
    public string SaveSubtitle { get; private set; } = string.Empty;

    /// <summary>The slot labels of the slots screen.</summary>
    public IReadOnlyList<Igi2ComputerSaveSlot> SaveSlotLabels => _saveSlots;

    /// <summary>
    /// One record per slot, rewritten by NewSaveSlot whenever the slot list or overwrite prompt is
    /// built.
    /// </summary>
    private readonly Igi2ComputerSaveSlot[] _saveSlots = new Igi2ComputerSaveSlot[SaveSlots];

    /// <summary>
    /// Progress grows by this step each frame, so an upload takes about 100 frames; CompleteTicks
    /// then holds the complete state for 30 frames.
    /// </summary>
    public const float UploadStep = 0.01f;
    public const int CompleteTicks = 30;
    /// <summary>
    /// A pending state set by callbacks and applied by EnterSaveState at the end of RunSave; None
    /// means no change is pending.
    /// </summary>
    private Igi2ComputerSaveState _saveRequest;
    private int _completeTicks;

    /// <summary>The save screen's menu items.</summary>
    private void CreateSave()
    {
        // State None with a pending Main makes the first RunSave replace the navigation items with
        // the main save menu.
        CreateScreenMenuItems(Igi2ComputerMenu.Save);
        SaveState = Igi2ComputerSaveState.None;
        _saveRequest = Igi2ComputerSaveState.Main;
        // The battery is read once here and again when a save begins; without Saves it is 0, which
        // blocks uploads.
        Battery = Saves?.BatteryLevel ?? 0;
        SaveSubtitle = string.Empty;
    }

    /// <summary>Runs the upload and download exchange.</summary>
    private void RunSave()
    {
        if (SaveState == Igi2ComputerSaveState.Uploading)
        {
            // Once progress reaches 1 it is pinned there and the complete state is requested.
            UploadProgress = ((X87Single)UploadProgress + (X87Single)UploadStep).F;
            if (UploadProgress >= 1)
            {
                UploadProgress = 1;
                _saveRequest = Igi2ComputerSaveState.Complete;
            }
        }
        if (SaveState == Igi2ComputerSaveState.Complete)
        {
            // After the countdown ends, the save is finished and the computer is quit.
            if (_completeTicks <= 0)
            {
                Saves?.FinishSave(ChosenSlot);
                Saves?.QuitComputer();
            }
            else _completeTicks--;
        }
        // Requests made this frame, by item callbacks or the steps above, are applied last so the
        // next frame starts in the new state.
        if (_saveRequest != Igi2ComputerSaveState.None) EnterSaveState();
    }

    /// <summary>Moves to the screen the save exchange asked for.</summary>
    private void EnterSaveState()
    {
        // Every state change drops the edge flags and all items, so each state builds its own
        // buttons from scratch.
        EdgeButtons = Igi2ComputerButtons.None;
        EdgeReleaseButtons = Igi2ComputerButtons.None;
        Items = new Igi2ComputerMenuItems();
        // The request becomes the state and is cleared before entering, so entering code may queue
        // a further request.
        SaveState = _saveRequest;
        _saveRequest = Igi2ComputerSaveState.None;
        switch (SaveState)
        {
            case Igi2ComputerSaveState.Upload:
            case Igi2ComputerSaveState.Download:
                EnterSlots();
                break;
            case Igi2ComputerSaveState.Uploading:
                // The uploading state adds no items; it only counts progress in RunSave.
                UploadProgress = 0;
                break;
            case Igi2ComputerSaveState.Complete:
                _completeTicks = CompleteTicks;
                // The save is begun with the slot chosen earlier, and the battery is read again
                // afterwards.
                Saves?.BeginSave(ChosenSlot);
                Battery = Saves?.BatteryLevel ?? 0;
                break;
            case Igi2ComputerSaveState.Overwrite:
                EnterOverwrite();
                break;
            // Main, and any other state, shows the main save menu.
            default:
                EnterMain();
                break;
        }
    }

    /// <summary>The slot buttons.</summary>
    private void EnterSlots()
    {
        // Cancel (id 7) links up to slot 4 (id 14) and down to slot 0 (id 10), closing the loop
        // with the slot buttons.
        float x = ((X87Single)Width * (X87Single)0.15625).F;
        Items.Add(SaveTextItem(7, 14, 10, 14, 10, x, ((X87Single)Height * (X87Single)0.6145833134651184).F, Text("computer/Cancel"), LabelFont, SaveCancelActivated));
        SaveSubtitle = Text(SaveState == Igi2ComputerSaveState.Upload ? "computer/Upload mission data to IGI H.Q" : "computer/Download mission data from IGI H.Q");
        bool chose = false;
        for (int slot = 0; slot < SaveSlots; slot++)
        {
            NewSaveSlot(slot, isEnabled: true);
            // In upload mode, the first slot whose record has IsFree set is chosen and Uploading
            // is queued, which the next RunSave applies.
            if (!chose && SaveState == Igi2ComputerSaveState.Upload && _saveSlots[slot].IsFree)
            {
                // The first empty slot is where the upload lands.
                ChosenSlot = slot;
                _saveRequest = Igi2ComputerSaveState.Uploading;
                chose = true;
            }
        }
        // The last loaded slot is selected.
        int selected = Saves?.QuickLoadSlot ?? 0;
        Items.Activate(selected != 0 ? selected + 9 : 7);
    }

    /// <summary>Adds the button of one save slot.</summary>
    private void NewSaveSlot(int slot, bool isEnabled)
    {
        // Without Saves, every slot reads as the tuple (false, empty, empty).
        var (isFree, mission, subtitle) = Saves?.Slot(slot) ?? (false, string.Empty, string.Empty);
        _saveSlots[slot] = new Igi2ComputerSaveSlot(slot, IsFree: !isFree, Text: isFree ? subtitle : string.Empty);
        // Up and left go to the previous slot's item, with slot 0 going to Cancel; down and right
        // go to the next, with slot 4 going to Cancel. Slot 2 is id 12, up 11, down 13.
        int id = slot == 0 ? 7 : slot + 9;
        int next = slot == 4 ? 7 : slot + 11;
        // Rows are 0.0729 of the height apart from a quarter down: on 480 high, slot 0 is at 120,
        // slot 1 at 155 and slot 4 at 260.
        var item = SaveTextItem(slot + 10, id, next, id, next, ((X87Single)Width * (X87Single)0.15625).F, ((X87Single)(float)slot * (X87Single)0.0729166641831398 + (X87Single)0.25).F * Height, isFree ? mission : Text("computer/Unused"), TextFont, SaveSlotActivated);
        item.IsDisabled = !isEnabled;
        Items.Add(item);
    }

    /// <summary>The overwrite prompt with its yes and no buttons.</summary>
    private void EnterOverwrite()
    {
        // The prompt sits on the same row as the chosen slot.
        float y = ((X87Single)(float)ChosenSlot * (X87Single)0.0729166641831398 + (X87Single)0.25).F * Height;
        string no = Text("computer/No");
        string yes = Text("computer/Yes");
        // The choices are right-aligned to 0.875 of the width: with No 16 wide on a 640 display it
        // starts at 544, and the slash and Yes follow leftward by their widths.
        float noX = Width * 0.875f - StringWidth(TextFont, no);
        float slashX = (int)(long)(noX - StringWidth(TextFont, SaveSlash));
        float yesX = slashX - StringWidth(TextFont, yes);
        // Yes (8) and No (9) link only to each other, so navigation stays in the prompt.
        Items.Add(SaveTextItem(9, 8, 8, 8, 8, noX, y, no, TextFont, SaveNoActivated));
        Items.Add(SaveTextItem(8, 9, 9, 9, 9, yesX, y, yes, TextFont, SaveYesActivated));
        // The prompt text ends one space before Yes.
        OverwriteX = (int)(long)(yesX - StringWidth(TextFont, Text("computer/Overwrite?")) - StringWidth(TextFont, " "));
        SlashX = slashX;
        OverwriteY = (int)(long)y;
        // The chosen slot is redrawn as a disabled item under the prompt.
        NewSaveSlot(ChosenSlot, isEnabled: false);
        EdgeButtons = Igi2ComputerButtons.None;
        EdgeReleaseButtons = Igi2ComputerButtons.None;
        // Yes is highlighted first.
        Items.Activate(8);
    }

    /// <summary>Where the overwrite prompt is drawn.</summary>
    public float OverwriteX { get; private set; }

    /// <summary>Where the slash between yes and no is drawn.</summary>
    public float SlashX { get; private set; }

    /// <summary>The top of the overwrite prompt line.</summary>
    public float OverwriteY { get; private set; }

    /// <summary>The main save screen's menu items.</summary>
    private void EnterMain()
    {
        // The navigation items come first; the first and last of them, held in download and
        // upload, are relinked to the download (6) and upload (5) entries.
        CreateScreenMenuItems(Igi2ComputerMenu.Save);

        // Upload is offered only when saving is allowed.
        var upload = Items.Items.Count > 0 ? Items.Items[^1] : null;
        var download = Items.Items.Count > 0 ? Items.Items[0] : null;
        bool allowed = Saves?.IsSaveAllowed ?? false;
        if (download is not null)
        {
            download.LinkDown = 6;
            download.LinkRight = 6;
        }
        if (upload is not null)
        {
            upload.LinkUp = allowed ? 5 : 6;
            upload.LinkLeft = upload.LinkUp;
        }
        // When uploading is not allowed, moving up from Download wraps to the last navigation item
        // instead.
        int up = allowed ? 5 : upload?.Id ?? 0;
        float x = ((X87Single)Width * (X87Single)0.15625).F;
        // On 480 high, Download is at y 90 and Upload at y 107.
        Items.Add(SaveTextItem(6, download?.Id ?? 0, up, download?.Id ?? 0, up, x, ((X87Single)Height * (X87Single)0.1875).F, Text("computer/Download mission data from IGI H.Q"), LabelFont, SaveDownloadActivated));
        if (allowed)
            Items.Add(SaveTextItem(5, 6, upload?.Id ?? 0, 6, upload?.Id ?? 0, x, ((X87Single)Height * (X87Single)0.22291666269302368).F, Text("computer/Upload mission data to IGI H.Q"), LabelFont, SaveUploadActivated));
        SaveSubtitle = string.Empty;
        EdgeButtons = Igi2ComputerButtons.None;
        EdgeReleaseButtons = Igi2ComputerButtons.None;
        // The highlight goes to id 5.
        Items.Activate(5);
    }

    /// <summary>A save screen text item.</summary>
    private Igi2ComputerMenuItem SaveTextItem(int id, int up, int down, int left, int right, float x, float y, string text, string font, Action<Igi2ComputerMenuItem, Igi2ComputerActivation> activated) => new(id, activated)
    {
        LinkUp = up,
        LinkDown = down,
        LinkLeft = left,
        LinkRight = right,
        X = x,
        Y = y,
        Text = text,
        Font = font,
        Colour = Igi2ComputerColour.Green,
        HighlightColour = Igi2ComputerColour.LightGreen,
        Width = StringWidth(font, text),
        Height = LineHeight(font),
    };

    /// <summary>
    /// Plays the focus sound, then reports a click only on the frame Select goes down while this
    /// item is the activated one.
    /// </summary>
    private bool Clicked(Igi2ComputerMenuItem item, Igi2ComputerActivation activation)
    {
        if (item.IsActivated && !item.IsActive) PlaySound?.Invoke("mapcomp_05");
        return (EdgeButtons & Igi2ComputerButtons.Select) != 0 && activation.MenuItem == item.Id;
    }

    private void SaveUploadActivated(Igi2ComputerMenuItem item, Igi2ComputerActivation activation)
    {
        if (!Clicked(item, activation)) return;
        // A battery level of 0 or less refuses the upload with a different sound.
        if (Battery > 0)
        {
            PlaySound?.Invoke("mapcomp_01");
            _saveRequest = Igi2ComputerSaveState.Upload;
        }
        else PlaySound?.Invoke("mapcomp_06");
    }

    private void SaveDownloadActivated(Igi2ComputerMenuItem item, Igi2ComputerActivation activation)
    {
        if (!Clicked(item, activation)) return;
        PlaySound?.Invoke("mapcomp_01");
        _saveRequest = Igi2ComputerSaveState.Download;
    }

    private void SaveCancelActivated(Igi2ComputerMenuItem item, Igi2ComputerActivation activation)
    {
        if (!Clicked(item, activation)) return;
        PlaySound?.Invoke("mapcomp_02");
        _saveRequest = Igi2ComputerSaveState.Main;
    }

    private void SaveYesActivated(Igi2ComputerMenuItem item, Igi2ComputerActivation activation)
    {
        if (!Clicked(item, activation)) return;
        PlaySound?.Invoke("mapcomp_01");
        _saveRequest = Igi2ComputerSaveState.Uploading;
    }

    private void SaveNoActivated(Igi2ComputerMenuItem item, Igi2ComputerActivation activation)
    {
        if (!Clicked(item, activation)) return;
        PlaySound?.Invoke("mapcomp_02");
        // No returns to the slot list to pick another slot.
        _saveRequest = Igi2ComputerSaveState.Upload;
    }

    /// <summary>Uploads to or downloads from the chosen slot.</summary>
    private void SaveSlotActivated(Igi2ComputerMenuItem item, Igi2ComputerActivation activation)
    {
        if (!Clicked(item, activation)) return;
        // Called for every click on a slot, whether uploading or downloading.
        Saves?.FreezeFire();
        // Slot ids 10 to 14 map to slots 0 to 4; the range check keeps the record lookup inside
        // the array.
        int slot = item.Id - 10;
        bool isFree = slot is >= 0 and < SaveSlots && _saveSlots[slot].IsFree;
        if (SaveState == Igi2ComputerSaveState.Upload)
        {
            PlaySound?.Invoke("mapcomp_01");
            ChosenSlot = slot;
            // A slot whose record has IsFree set is uploaded to directly; any other slot goes
            // through the overwrite prompt.
            _saveRequest = isFree ? Igi2ComputerSaveState.Uploading : Igi2ComputerSaveState.Overwrite;
        }
        if (SaveState == Igi2ComputerSaveState.Download)
        {
            // Downloading an empty slot is refused.
            if (!isFree)
            {
                PlaySound?.Invoke("mapcomp_01");
                Saves?.Load(slot);
                Saves?.QuitComputer();
            }
            else PlaySound?.Invoke("mapcomp_06");
        }
    }
}
