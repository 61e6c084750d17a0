using System;
using System.Collections.Generic;
using System.Globalization;
using FentaTec.Core.Numerics;
using FentaTec.Game.Computer;
using FentaTec.Game.Flow;

namespace FentaTec.Game.Igi2.Computer;

/// <summary>
/// It packages every item of one computer screen, reads the keyboard and mouse, and arranges
/// the display.
/// </summary>
public sealed class Igi2ComputerDisplay
{
    /// <summary>The fonts the screens use.</summary>
    public const string LabelFont = "font3.fnt";
    public const string TextFont = "font4.fnt";
    public const string LogFont = "font1.fnt";

    /// <summary>The report log shows 15 lines and can be scrolled through them.</summary>
    public const int LogLines = 15;

    /// <summary>The two arrow buttons that scroll the report log.</summary>
    public const int LogUpId = 5;
    public const int LogDownId = 6;

    /// <summary>
    /// The objectives list links to up to eight positions. The first of the eight buttons
    /// takes the id <see cref="ObjectiveButtonId"/>, the rest follow on from it.
    /// </summary>
    public const int ObjectiveButtonId = 5;
    public const int ObjectiveCount = 8;

    public const float TextDepth = 522.48f;

    private readonly Igi2Computer _computer;

    private Igi2ComputerButtons _previousButtons;
    private bool _enterWasDown;
    private bool _upWasDown;
    private bool _downWasDown;
    private bool _leftWasDown;
    private bool _rightWasDown;

    public float Width { get; set; } = 640f;
    public float Height { get; set; } = 480f;

    /// <summary>The strings the screens draw, by their key in the localisation file.</summary>
    public Func<string, string>? Strings { get; set; }

    /// <summary>The report log the report screen shows, newest line last.</summary>
    public IReadOnlyList<string> Log { get; set; } = Array.Empty<string>();

    /// <summary>
    /// The fonts the screens are set in. <see cref="ComputerTextWrap.Estimated"/> is the
    /// fallback while none are set.
    /// </summary>
    public IComputerFonts? Fonts { get; set; }

    /// <summary>
    /// Plays a computer sound by its name. The display raises it for the clicks, clears and
    /// error beeps; the audio layer turns the name into a voice.
    /// </summary>
    public Action<string>? PlaySound { get; set; }

    public bool IsBroken { get; set; }

    /// <summary>How many report lines the screen is scrolled back.</summary>
    public int LogScroll { get; private set; }

    /// <summary>The list of menu items, in the order they were added.</summary>
    public Igi2ComputerMenuItems Items { get; private set; } = new();

    /// <summary>The schematic screen's map, used when <see cref="Igi2ComputerMenu.Map"/> is shown.</summary>
    public Igi2ComputerMap? Map { get; set; }

    private readonly List<Igi2ComputerObjectiveLine> _objectiveLines = new();

    private readonly List<ComputerWord> _words = new();

    public bool IsOpen { get; private set; }

    /// <summary>Whether the live map is showing: the map screen with no schematics to show instead.</summary>
    public bool IsMapShown => IsOpen && Screen == Igi2ComputerMenu.Map && _computer.Plans.Count == 0;

    /// <summary>Which screen is showing.</summary>
    public Igi2ComputerMenu Screen { get; private set; }

    /// <summary>The schematic being shown.</summary>
    public int PlanIndex { get; private set; }

    /// <summary>The picture of the schematic being shown, if <see cref="IsOpen"/>.</summary>
    public string? PlanPicture =>
        IsOpen && Screen == Igi2ComputerMenu.Map && PlanIndex < _computer.Plans.Count
            ? _computer.Plans[PlanIndex].PictureFile
            : null;

    public float PointerX { get; private set; }
    public float PointerY { get; private set; }

    /// <summary>Between the screens the pointer is held in the middle of the screen.</summary>
    public bool IsPointerLocked { get; set; }

    public int PreviousMenuItem { get; private set; }
    public float MouseSpeedX { get; private set; }
    public float MouseSpeedY { get; private set; }
    public Igi2ComputerButtons Buttons { get; private set; }
    public Igi2ComputerButtons EdgeButtons { get; private set; }
    public Igi2ComputerButtons EdgeReleaseButtons { get; private set; }

    /// <summary>Holds the pointer at a screen position, while no mouse is driving it.</summary>
    public void HoldPointer(float x, float y)
    {
        PointerX = x;
        PointerY = y;
    }

    /// <summary>Puts the pointer back in the middle of the screen.</summary>
    public void CentrePointer()
    {
        PointerX = ((X87Single)Width * (X87Single)0.5).F;
        PointerY = ((X87Single)Height * (X87Single)0.5).F;
    }

    /// <summary>The lines the screen is built from, in the order they were added.</summary>
    public IReadOnlyList<Igi2ComputerObjectiveLine> ObjectiveLines => _objectiveLines;

    /// <summary>Looks a string up by its key in the localisation file.</summary>
    public string Text(string key) => Strings?.Invoke(key) ?? key;

    public Igi2Computer Computer => _computer;

    public Igi2ComputerDisplay(Igi2Computer computer)
        => _computer = computer ?? throw new ArgumentNullException(nameof(computer));

    public void Open(Func<Vector3d> player)
    {
        ArgumentNullException.ThrowIfNull(player);

        IsOpen = true;
        PointerX = ((X87Single)Width * (X87Single)0.5).F;
        PointerY = ((X87Single)Height * (X87Single)0.5).F;
        IsPointerLocked = false;
        Buttons = EdgeButtons = EdgeReleaseButtons = Igi2ComputerButtons.None;
        _previousButtons = Igi2ComputerButtons.None;
        PreviousMenuItem = 0;
        MouseSpeedX = MouseSpeedY = 0f;
        // The map survives across opens. Only its position source is replaced, so it reads the
        // player through the delegate passed to this call.
        Map ??= new Igi2ComputerMap();
        Map.PositionTask = _ => player();
        Build(_computer.ActiveMenu);
    }

    public void Close()
    {
        // Only the live map needs leaving. Schematics and other screens hold nothing the map would
        // release.
        if (IsOpen && Screen == Igi2ComputerMenu.Map)
            Map?.Leave();

        IsOpen = false;
        // A fresh item list replaces the old one rather than clearing it, so nothing keeps a
        // reference into the closed screen.
        Items = new Igi2ComputerMenuItems();
        _objectiveLines.Clear();
    }

    /// <summary>
    /// Reads the input and runs the computer: the schematic screen, the buttons and their links.
    /// </summary>
    public void Run(in Igi2ComputerInput input, IIgi2ComputerMapWorld world, IgiRandom random)
    {
        if (!IsOpen) return;

        // The computer may ask for another screen at any time. The screen is rebuilt at the start
        // of the next Run, not when the request is made.
        if (_computer.ActiveMenu != Screen)
        {
            // Leaving the map hands the music back to the pointer.
            if (Screen == Igi2ComputerMenu.Map) Map?.Leave();
            Build(_computer.ActiveMenu);
        }

        float sign = input.InvertMouse ? -1f : 1f;
        // Look input is doubled before use. With a look of 0.01 the speed is 0.02, and at 640 wide
        // that moves the pointer 0.02 * 640 * 0.5 = 6.4 pixels.
        MouseSpeedX = ((X87Single)input.LookX + (X87Single)input.LookX).F;
        MouseSpeedY = ((X87Single)sign * (X87Single)input.LookY + (X87Single)sign * (X87Single)input.LookY).F;

        if (!IsPointerLocked)
        {
            // The pointer moves by half the screen size per unit of speed, starting from where it
            // last stood.
            float x = ((X87Single)MouseSpeedX * (X87Single)Width * (X87Single)0.5 + (X87Single)PointerX).F;
            float y = ((X87Single)MouseSpeedY * (X87Single)Height * (X87Single)0.5 + (X87Single)PointerY).F;

            // The pointer wanders inside the viewport.
            float left = ((X87Single)Width * (X87Single)0.125).F;
            float right = ((X87Single)Width - (X87Single)Width * (X87Single)0.109375).F;
            float top = ((X87Single)Height * (X87Single)0.0833333358168602).F;
            float bottom = ((X87Single)Height - (X87Single)Height * (X87Single)0.2083333283662796).F;

            // Clamps to the bounds. A position past one edge is pinned to that edge and never
            // wraps.
            PointerX = left <= x ? right >= x ? x : right : left;
            PointerY = top <= y ? bottom >= y ? y : bottom : top;

            // Any mouse movement records the hovered item. A later direction key can then pick the
            // menu back up from it.
            if (MouseSpeedX != 0f || MouseSpeedY != 0f)
            {
                Igi2ComputerMenuItem? item = Items.Active;
                if (item != null) PreviousMenuItem = item.Id;
            }
        }

        // A click or a key counts once, on the edge where it goes down.
        var pressed = Igi2ComputerButtons.None;
        bool keyDown = false;

        // The left mouse button counts on every frame it is held, but Enter counts only on the
        // frame it goes down. Select is assigned here rather than OR-ed in, so it starts the set.
        if (input.MouseLeft || (input.Enter && !_enterWasDown)) pressed = Igi2ComputerButtons.Select;
        // The right button also counts on every frame it is held, not just on its down edge.
        if (input.MouseRight) pressed |= Igi2ComputerButtons.Back;
        if (input.Up && !_upWasDown) { pressed |= Igi2ComputerButtons.Up; keyDown = true; }
        if (input.Down && !_downWasDown) { pressed |= Igi2ComputerButtons.Down; keyDown = true; }
        if (input.Left && !_leftWasDown) { pressed |= Igi2ComputerButtons.Left; keyDown = true; }
        if (input.Right && !_rightWasDown) { pressed |= Igi2ComputerButtons.Right; keyDown = true; }

        // The key states are stored after the edges are worked out, so the next frame compares
        // against this one.
        _enterWasDown = input.Enter;
        _upWasDown = input.Up;
        _downWasDown = input.Down;
        _leftWasDown = input.Left;
        _rightWasDown = input.Right;

        // Typing a direction activates the last item the pointer was over, if there is one.
        if (keyDown && PreviousMenuItem != 0 && Items.Active == null)
            Items.Activate(PreviousMenuItem);

        // A left click first feeds the menu a neutral input at 0,0. Only then is the real pointer
        // and buttons input given below.
        if (input.MouseLeft) Items.SetInput(0, 0, Igi2ComputerButtons.None);

        // The movement keys do not drive the menu while the player is holding Control.
        Igi2ComputerButtons driving = input.Control ? pressed & ~Igi2ComputerButtons.Arrows : pressed;
        Items.SetInput((int)PointerX, (int)PointerY, driving);

        // Releases and presses are found against the previous frame's set. They must be worked out
        // before _previousButtons is overwritten.
        EdgeReleaseButtons = _previousButtons & ~pressed;
        EdgeButtons = pressed & ~_previousButtons;
        Buttons = pressed;
        _previousButtons = pressed;

        // The items run after EdgeButtons and Buttons are set, because their activation callbacks
        // read those values.
        Items.Run();

        // The save flow and the live map run only after the menu has handled this frame's input.
        if (Screen == Igi2ComputerMenu.Save) RunSave();
        if (IsMapShown) Map?.Run(this, in input, world, random);
    }

    private void Build(Igi2ComputerMenu screen)
    {
        Screen = screen;
        _objectiveLines.Clear();
        Items = new Igi2ComputerMenuItems();

        switch (screen)
        {
            // The map screen shows schematics instead of the live map whenever the computer holds
            // any plans. Order matters: this guarded case must come before the plain Map case.
            case Igi2ComputerMenu.Map when _computer.Plans.Count != 0:
                CreatePlans();
                break;
            case Igi2ComputerMenu.Map:
                (Map ??= new Igi2ComputerMap()).Enter(this);
                // The map has no screen of its own: the strip runs over it too.
                CreateScreenMenuItems(screen);
                break;
            case Igi2ComputerMenu.Objectives:
                CreateObjectives();
                break;
            case Igi2ComputerMenu.Log:
                CreateLog();
                break;
            case Igi2ComputerMenu.Save:
                CreateSave();
                break;
            default:
                CreateScreenMenuItems(screen);
                break;
        }
    }

    /// <summary>
    /// The strip: each screen's name, and the ring that links them. A screen is left
    /// out of the ring while it is the one being shown.
    /// </summary>
    public void CreateScreenMenuItems(Igi2ComputerMenu screen)
    {
        // Edges are cleared so the click that opened this screen does not also press a button on
        // it.
        EdgeButtons = EdgeReleaseButtons = Igi2ComputerButtons.None;

        // Buttons stack upward from 0.758 of the height in steps of 0.0333. At 480 high that
        // places them at about y 364, 348, 332.
        float y = 0.7583333f;
        Igi2ComputerMenuItem? first = null;
        Igi2ComputerMenuItem? last = null;

        void Add(int id, string key)
        {
            // Each new item links left and up to the one added next, and down and right back to
            // the one before, which forms a chain.
            if (last != null)
            {
                last.LinkLeft = id;
                last.LinkUp = id;
            }

            Igi2ComputerMenuItem item = Items.Add(TextItem(id, last?.Id ?? 0, ((X87Single)Width * (X87Single)0.15625).F, ((X87Single)y * (X87Single)Height).F, Text(key)));
            y = ((X87Single)y - (X87Single)0.03333333507180214).F;
            last = item;

            first ??= item;
        }

        // The ids match Igi2ComputerMenu values 1 to 4. TextItemActivated casts the id straight to
        // a screen.
        if (screen != Igi2ComputerMenu.Save) Add(4, "computer/IGI HQ");
        if (screen != Igi2ComputerMenu.Map && _computer.IsEnabled) Add(1, "computer/MAP");
        if (screen != Igi2ComputerMenu.Objectives) Add(2, "computer/OBJECTIVES");
        if (screen != Igi2ComputerMenu.Log) Add(3, "computer/LOG");

        // This happens only when every screen was excluded. There is then nothing to link or
        // activate.
        if (first == null || last == null) return;

        // This closes the chain into a ring. With a single item there is no ring, and its links
        // stay 0.
        if (!ReferenceEquals(first, last))
        {
            first.LinkRight = last.Id;
            first.LinkDown = last.Id;
            last.LinkLeft = first.Id;
            last.LinkUp = first.Id;
        }

        // The topmost (last-added) item starts active. The first is remembered for the direction
        // keys.
        PreviousMenuItem = first.Id;
        Items.Activate(last.Id);
    }

    /// <summary>A text button: a screen name in the strip.</summary>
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
        Height = LineHeight(LabelFont)
    };

    private void TextItemActivated(Igi2ComputerMenuItem item, Igi2ComputerActivation activation)
    {
        // The hover sound plays when an item is activated but not yet active.
        if (item.IsActivated && !item.IsActive) PlaySound?.Invoke("mapcomp_05");

        // Between screens the buttons are inert; the screen rebuilds a moment later.
        if (IsPointerLocked)
        {
            // While the pointer is locked, the item is dropped and disabled. It is re-enabled on
            // the first unlocked frame.
            item.IsActive = false;
            item.IsDisabled = true;
            return;
        }

        item.IsDisabled = false;

        // The item reacts only on the frame Select goes down, so holding the button does not
        // request the screen again.
        if ((EdgeButtons & Igi2ComputerButtons.Select) == 0) return;

        PlaySound?.Invoke("mapcomp_01");

        // The ids 1 to 4 name the screens.
        int menu = activation.MenuItem;
        if (menu is >= 1 and <= 4) _computer.RequestMenu((Igi2ComputerMenu)activation.MenuItem);
    }

    /// <summary>
    /// The objectives screen: the screen itself, and a button for each of the eight objectives
    /// that links to a position on the map.
    /// </summary>
    private void CreateObjectives()
    {
        CreateScreenMenuItems(Igi2ComputerMenu.Objectives);
        if (!_computer.IsEnabled) return;

        for (int i = 0; i < ObjectiveCount; i++)
        {
            var item = new Igi2ComputerMenuItem(ObjectiveButtonId + i, ObjectiveButtonActivated)
            {
                // Off the screen; the layout brings it up beside the objective it belongs to.
                X = ((X87Single)Width * (X87Single)(-34d)).F,
                Y = ((X87Single)Height + (X87Single)Height).F,
                Sprites = new[] { "objective_1.spr", "objective_2.spr", "objective_2.spr" },
                Width = 32f,
                Height = 32f
            };

            Items.Add(item);
        }
    }

    private void ObjectiveButtonActivated(Igi2ComputerMenuItem item, Igi2ComputerActivation activation)
    {
        if (item.IsActivated && !item.IsActive) PlaySound?.Invoke("mapcomp_05");

        // Callbacks run for every item. Only the item named by the activation acts on the press.
        if (item.Id != activation.MenuItem) return;

        // This reads the held Select state, not its edge, so a held click repeats the request
        // every frame.
        bool pressed = (Buttons & Igi2ComputerButtons.Select) != 0;
        item.WasPressed = item.IsPressed;
        item.IsPressed = pressed;

        if (!pressed) return;

        PlaySound?.Invoke("mapcomp_01");

        int index = item.Id - ObjectiveButtonId;
        if (index is < 0 or >= ObjectiveCount) return;

        ComputerObjective? objective = _computer.GetObjective(index);
        // A LinkToPosition of -1 means no map position. Such objectives press but do nothing.
        if (objective is not { LinkToPosition: not -1 }) return;

        (Map ??= new Igi2ComputerMap()).PositionTaskId = objective.LinkToPosition;
        _computer.RequestMenu(Igi2ComputerMenu.Map);
    }

    /// <summary>
    /// The schematics screen: the strip, and the two arrows that page through the schematics.
    /// </summary>
    private void CreatePlans()
    {
        // Every visit to the schematics starts at the first plan.
        PlanIndex = 0;
        CreateScreenMenuItems(Igi2ComputerMenu.Map);

        // At 640 by 480 the arrows sit at x 94, y 68 and 104. The 36 step leaves a 2 pixel gap
        // between the 34 pixel sprites.
        float x = ((X87Single)Width * (X87Single)0.14687499403953552).F;
        float y = ((X87Single)Height * (X87Single)0.14166666567325592).F;

        Items.Add(new Igi2ComputerMenuItem(5, PlanButtonActivated)
        {
            X = x,
            Y = y,
            Sprites = new[] { "arrowup_1.spr", "arrowup_2.spr", "arrowup_3.spr" },
            Width = 34f,
            Height = 34f
        });

        Items.Add(new Igi2ComputerMenuItem(6, PlanButtonActivated)
        {
            X = x,
            Y = y + 36f,
            Sprites = new[] { "arrowdown_1.spr", "arrowdown_2.spr", "arrowdown_3.spr" },
            Width = 34f,
            Height = 34f
        });
    }

    private void PlanButtonActivated(Igi2ComputerMenuItem item, Igi2ComputerActivation activation)
    {
        if (item.IsActivated && !item.IsActive) PlaySound?.Invoke("mapcomp_05");
        if (item.Id != activation.MenuItem) return;

        bool pressed = (Buttons & Igi2ComputerButtons.Select) != 0;
        item.WasPressed = item.IsPressed;
        item.IsPressed = pressed;

        if (!pressed) return;

        PlaySound?.Invoke("mapcomp_01");
        // WasPressed makes a held click page only once. Only the frame the press begins moves the
        // index.
        if (item.WasPressed) return;

        // PlanIndex stays within 0 to Plans.Count - 1. With no plans this screen is never built.
        if (item.Id == 5 && PlanIndex > 0) PlanIndex--;
        else if (item.Id == 6 && PlanIndex < _computer.Plans.Count - 1) PlanIndex++;
    }

    /// <summary>
    /// The report screen: the <see cref="LogLines"/> most recent lines, and the two arrows that
    /// walk through the rest of the log.
    /// </summary>
    private void CreateLog()
    {
        // Each visit shows the newest lines first.
        LogScroll = 0;
        CreateScreenMenuItems(Igi2ComputerMenu.Log);

        float x = ((X87Single)Width * (X87Single)0.14687499403953552).F;
        float y = ((X87Single)Height * (X87Single)0.14166666567325592).F;

        Items.Add(new Igi2ComputerMenuItem(LogUpId, LogButtonActivated)
        {
            X = x,
            Y = y,
            Sprites = new[] { "arrowup_1.spr", "arrowup_2.spr", "arrowup_3.spr" },
            Width = 34f,
            Height = 34f
        });

        Items.Add(new Igi2ComputerMenuItem(LogDownId, LogButtonActivated)
        {
            X = x,
            Y = y + 36f,
            Sprites = new[] { "arrowdown_1.spr", "arrowdown_2.spr", "arrowdown_3.spr" },
            Width = 34f,
            Height = 34f
        });
    }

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

        if (item.Id == LogUpId && LogScroll > 0) LogScroll--;
        else if (item.Id == LogDownId && LogScroll < Log.Count - LogLines) LogScroll++;
    }

    /// <summary>
    /// Lays out the report log, and adds to <paramref name="rules"/> where a rule goes under
    /// each line.
    /// </summary>
    public IReadOnlyList<Igi2ComputerObjectiveLine> LayoutLog(List<(int, int)> rules)
    {
        ArgumentNullException.ThrowIfNull(rules);

        _objectiveLines.Clear();

        // At 640 by 480 the log starts at x 146, y 58. The values go through long so that the cast
        // to int truncates.
        int x = (int)(long)((X87Single)Width * (X87Single)0.228125).Value;
        int y = (int)(long)((X87Single)Height * (X87Single)0.12083333333333333).Value;

        // Only fifteen of the lines are shown, walked back through from the newest.
        for (int line = 0; line < Log.Count && line < LogLines; line++)
        {
            // Walks from newest to oldest, offset by the scroll. With 20 lines and a scroll of 5,
            // line 0 shows index 14.
            int index = Log.Count - LogScroll - line - 1;
            if (index < 0) break;

            // The rule goes 2 below each line's bottom, and the next line starts 2 below the rule.
            int bottom = Print(x, y, Log[index], LogFont, Igi2ComputerColour.Green) + 2;
            rules.Add((x, bottom));
            y = bottom + 2;
        }

        return _objectiveLines;
    }

    /// <summary>
    /// The objectives screen: each given objective's text, with the status of its outcome and
    /// the button that takes the player to it. Objectives with no text are skipped outright.
    /// </summary>
    public IReadOnlyList<Igi2ComputerObjectiveLine> LayoutObjectives()
    {
        _objectiveLines.Clear();

        // The buttons take the left of the screen, so the objective stands clear of them.
        int x = _computer.IsEnabled
            ? (int)(long)((X87Single)Width * (X87Single)0.3125).Value
            : (int)(long)((X87Single)Width * (X87Single)0.153125).Value;
        int y = (int)(long)((X87Single)Height * (X87Single)0.12083333333333333).Value;

        for (int i = 0; i < ObjectiveCount; i++)
        {
            ComputerObjective? objective = _computer.GetObjective(i);
            // Skipped objectives leave no gap. Their buttons stay off screen, where
            // CreateObjectives put them.
            if (objective == null || objective.TextResource.Length == 0) continue;

            if (_computer.IsEnabled)
            {
                Igi2ComputerMenuItem? button = Items.Find(ObjectiveButtonId + i);
                if (button != null)
                {
                    button.X = x - 34f;
                    button.Y = y + 2f;
                }
            }

            string number = Text("OBJECTIVE") + " " + (i + 1).ToString(CultureInfo.InvariantCulture) + ": ";
            // Failed takes precedence over complete when both flags are set.
            string status = Text(objective.IsFailed ? "FAILED" : objective.IsComplete ? "COMPLETE" : "INCOMPLETE");
            Igi2ComputerColour colour = objective.IsFailed
                ? Igi2ComputerColour.DarkRed
                : objective.IsComplete
                    ? Igi2ComputerColour.LightGreen
                    : Igi2ComputerColour.Green;

            Print(x, y, number, LabelFont, Igi2ComputerColour.White);
            // The status follows the label on the same line. The objective text then starts at the
            // bottom the status reached.
            int stopped = Print(x + StringWidth(LabelFont, number), y, status, LabelFont, colour);
            // Each objective is spaced 8 pixels below the previous one's text.
            y = Print(x, stopped, Text(objective.TextResource), TextFont, Igi2ComputerColour.Green) + 8;
        }

        return _objectiveLines;
    }

    /// <summary>Word-wraps text to fit in a line width. It only works out the words; the screen draws them.</summary>
    public int Wrap(int x, int y, string text, string font, int lineWidth, Igi2ComputerColour colour,
        List<Igi2ComputerObjectiveLine> words)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(words);
        return Print(x, y, text, font, colour, lineWidth, words);
    }

    /// <summary>
    /// Sets a piece of text down in a font, wrapped to a line width. The words go to the given
    /// list, or to <see cref="ObjectiveLines"/> when there is none.
    /// </summary>
    private int Print(int x, int y, string text, string font, Igi2ComputerColour colour,
        int lineWidth = 400, List<Igi2ComputerObjectiveLine>? words = null)
    {
        // With no list given, the words go to the shared ObjectiveLines, which the layout methods
        // clear first.
        words ??= _objectiveLines;

        _words.Clear();
        // The scratch list is reused across calls, so its contents are valid only until the next
        // Print.
        int bottom = ComputerTextWrap.Wrap(Fonts ?? ComputerTextWrap.Estimated, x, y, text, font, lineWidth, _words);

        foreach (ComputerWord word in _words)
            words.Add(new Igi2ComputerObjectiveLine(word.Text, font, word.X, word.Y, colour));

        return bottom;
    }

    /// <summary>A string's width in a font.</summary>
    private int StringWidth(string font, string text) => Fonts?.StringWidth(font, text) ?? text.Length * 8;

    /// <summary>A font's line step.</summary>
    private int LineHeight(string font) => Fonts?.LineHeight(font) ?? 16;

    /// <summary>Where the save screen keeps and reads its saves.</summary>
    public IComputerSaves? Saves
    {
        get => _save.Saves;
        set => _save.Saves = value;
    }

    public ComputerSaveState SaveState => _save.State;
    public int ChosenSlot => _save.ChosenSlot;
    public float UploadProgress => _save.UploadProgress;
    public float Battery => _save.Battery;
    public IReadOnlyList<ComputerSaveSlot> SaveSlotLabels => _save.SlotLabels;

    /// <summary>The subtitle the upload and download screens show under their title.</summary>
    public string SaveSubtitle { get; private set; } = string.Empty;

    /// <summary>Where the save screen's strings are set. The device draws them; the computer does not.</summary>
    public float OverwriteX { get; private set; }
    public float SlashX { get; private set; }
    public float OverwriteY { get; private set; }

    private readonly ComputerSaveFlow _save = new();

    public const int SaveSlots = 5;
    public const float UploadStep = 0.01f;
    public const int CompleteTicks = 30;
    public const string SaveSlash = " / ";

    private void CreateSave()
    {
        CreateScreenMenuItems(Igi2ComputerMenu.Save);
        _save.Open();
        SaveSubtitle = string.Empty;
    }

    private void RunSave()
    {
        // The items are rebuilt only when the save flow reports a change of state.
        if (_save.Run()) EnterSaveState();
    }

    /// <summary>
    /// Builds the screen's items for the state it just entered: the main choice, the slot
    /// list, or the overwrite prompt.
    /// </summary>
    private void EnterSaveState()
    {
        EdgeButtons = EdgeReleaseButtons = Igi2ComputerButtons.None;
        // Each state gets a fresh item list. Uploading and Complete get no buttons at all.
        Items = new Igi2ComputerMenuItems();

        switch (SaveState)
        {
            case ComputerSaveState.Upload:
            case ComputerSaveState.Download:
                EnterSlots();
                break;

            case ComputerSaveState.Overwrite:
                EnterOverwrite();
                break;

            case ComputerSaveState.Uploading:
            case ComputerSaveState.Complete:
                break;

            default:
                EnterMain();
                break;
        }
    }

    /// <summary>The upload and download screens: the five slots, and the button that backs out.</summary>
    private void EnterSlots()
    {
        float x = ((X87Single)Width * (X87Single)0.15625).F;

        // Cancel, id 7, links to the last slot (14) going up and to the first slot (10) going
        // down. This closes the slot list into a ring.
        Items.Add(SaveTextItem(7, 14, 10, 14, 10, x, ((X87Single)Height * (X87Single)0.6145833134651184).F, Text("computer/Cancel"), LabelFont, SaveCancelActivated));

        SaveSubtitle = Text(SaveState == ComputerSaveState.Upload
            ? "computer/Upload mission data to IGI H.Q"
            : "computer/Download mission data from IGI H.Q");

        for (int slot = 0; slot < SaveSlots; slot++)
            NewSaveSlot(slot, isEnabled: true);

        // The quick-load slot is picked first, if there is one.
        int quickLoadSlot = _save.QuickLoadSlot;
        // QuickLoadSlot counts from 1, with 0 meaning none. A quick-load slot of 1 activates id
        // 10, the first slot. With none, Cancel starts active.
        Items.Activate(quickLoadSlot != 0 ? quickLoadSlot + 9 : 7);
    }

    /// <summary>A slot button; it reads "Unused" when there is nothing saved in it.</summary>
    private void NewSaveSlot(int slot, bool isEnabled)
    {
        ComputerSaveSlot saveSlot = _save.SlotLabels[slot];

        // Slot ids run from 10 to 14. The first and last slots link to Cancel, which closes the
        // ring.
        int previous = slot == 0 ? 7 : slot + 9;
        int next = slot == SaveSlots - 1 ? 7 : slot + 11;

        var item = SaveTextItem(slot + 10, previous, next, previous, next,
            ((X87Single)Width * (X87Single)0.15625).F,
            ((X87Single)(float)slot * (X87Single)0.0729166641831398 + (X87Single)0.25).F * Height,
            saveSlot.IsFree ? Text("computer/Unused") : saveSlot.Info,
            TextFont,
            SaveSlotActivated);

        item.IsDisabled = !isEnabled;
        Items.Add(item);
    }

    /// <summary>The overwrite prompt: the string and "YES / NO", in the font the screen draws it in.</summary>
    private void EnterOverwrite()
    {
        // The prompt shares the chosen slot's row. The slot itself is redrawn disabled beneath it.
        float y = ((X87Single)(float)ChosenSlot * (X87Single)0.0729166641831398 + (X87Single)0.25).F * Height;

        string no = Text("computer/No");
        string yes = Text("computer/Yes");
        // The prompt is laid out right to left from 0.875 of the width. The order is No, then the
        // slash, then Yes, then "Overwrite?" and a space before them.
        float no_x = Width * 0.875f - StringWidth(TextFont, no);
        float slash_x = (int)(long)(no_x - StringWidth(TextFont, SaveSlash));
        float yes_x = slash_x - StringWidth(TextFont, yes);

        // Yes (8) and No (9) link only to each other in every direction.
        Items.Add(SaveTextItem(9, 8, 8, 8, 8, no_x, y, no, TextFont, SaveNoActivated));
        Items.Add(SaveTextItem(8, 9, 9, 9, 9, yes_x, y, yes, TextFont, SaveYesActivated));

        OverwriteX = (int)(long)(yes_x - StringWidth(TextFont, Text("computer/Overwrite?")) - StringWidth(TextFont, " "));
        SlashX = slash_x;
        OverwriteY = (int)(long)y;

        NewSaveSlot(ChosenSlot, isEnabled: false);

        EdgeButtons = EdgeReleaseButtons = Igi2ComputerButtons.None;
        // Yes starts active.
        Items.Activate(8);
    }

    /// <summary>The save HQ and download HQ buttons, below the screen strip.</summary>
    private void EnterMain()
    {
        CreateScreenMenuItems(Igi2ComputerMenu.Save);

        // Items comes from CreateScreenMenuItems, so the first is the lowest strip entry and the
        // last the topmost.
        Igi2ComputerMenuItem? last = Items.Items.Count > 0 ? Items.Items[^1] : null;
        Igi2ComputerMenuItem? first = Items.Items.Count > 0 ? Items.Items[0] : null;

        bool save = _save.IsSaveAllowed;

        // The screen ring wraps into the new buttons.
        if (first != null)
        {
            first.LinkDown = 6;
            first.LinkRight = 6;
        }

        if (last != null)
        {
            // Without upload allowed, the ring runs through the download button only.
            last.LinkUp = save ? 5 : 6;
            last.LinkLeft = last.LinkUp;
        }

        int upward = save ? 5 : last?.Id ?? 0;

        float x = ((X87Single)Width * (X87Single)0.15625).F;
        Items.Add(SaveTextItem(6, first?.Id ?? 0, upward, first?.Id ?? 0, upward,
            x, ((X87Single)Height * (X87Single)0.1875).F, Text("computer/Download mission data from IGI H.Q"), LabelFont, SaveDownloadActivated));

        if (save)
        {
            Items.Add(SaveTextItem(5, 6, last?.Id ?? 0, 6, last?.Id ?? 0,
                x, ((X87Single)Height * (X87Single)0.22291666269302368).F, Text("computer/Upload mission data to IGI H.Q"), LabelFont, SaveUploadActivated));
        }

        SaveSubtitle = string.Empty;

        EdgeButtons = EdgeReleaseButtons = Igi2ComputerButtons.None;
        // Activation asks for id 5 even when upload is not allowed and no item 5 exists.
        Items.Activate(5);
    }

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
        Height = LineHeight(font)
    };

    /// <summary>A save button reports only the frame it goes down, not every frame it is held.</summary>
    private bool Clicked(Igi2ComputerMenuItem item, Igi2ComputerActivation activation)
    {
        if (item.IsActivated && !item.IsActive) PlaySound?.Invoke("mapcomp_05");
        // Needs both the Select down edge and this item being the one activated, so one click acts
        // once on one button.
        return (EdgeButtons & Igi2ComputerButtons.Select) != 0 && activation.MenuItem == item.Id;
    }

    private void SaveUploadActivated(Igi2ComputerMenuItem item, Igi2ComputerActivation activation)
    { 
        if (!Clicked(item, activation)) return;
        bool ok = _save.Upload();
        PlaySound?.Invoke(ok ? "mapcomp_01" : "mapcomp_06");
    }

    private void SaveDownloadActivated(Igi2ComputerMenuItem item, Igi2ComputerActivation activation)
    {
        if (!Clicked(item, activation)) return;
        PlaySound?.Invoke("mapcomp_01");
        _save.Download();
    }

    private void SaveCancelActivated(Igi2ComputerMenuItem item, Igi2ComputerActivation activation)
    {
        if (!Clicked(item, activation)) return;
        PlaySound?.Invoke("mapcomp_02");
        _save.Cancel();
    }

    private void SaveYesActivated(Igi2ComputerMenuItem item, Igi2ComputerActivation activation)
    {
        if (!Clicked(item, activation)) return;
        PlaySound?.Invoke("mapcomp_01");
        _save.Overwrite();
    }

    private void SaveNoActivated(Igi2ComputerMenuItem item, Igi2ComputerActivation activation)
    {
        if (!Clicked(item, activation)) return;
        PlaySound?.Invoke("mapcomp_02");
        _save.Keep();
    }

    private void SaveSlotActivated(Igi2ComputerMenuItem item, Igi2ComputerActivation activation)
    {
        if (!Clicked(item, activation)) return;

        // Slot buttons have ids from 10, so subtracting 10 gives the slot index from 0 to 4.
        // Choices not listed make no sound.
        switch (_save.Choose(item.Id - 10))
        {
            case ComputerSaveChoice.Upload:
            case ComputerSaveChoice.Overwrite:
            case ComputerSaveChoice.Download:
                PlaySound?.Invoke("mapcomp_01");
                break;
            case ComputerSaveChoice.Empty:
                PlaySound?.Invoke("mapcomp_06");
                break;
        }
    }
}
