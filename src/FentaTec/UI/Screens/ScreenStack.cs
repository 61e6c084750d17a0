using FentaTec.Input;
using FentaTec.UI.Focus;
using FentaTec.UI.Layout;

namespace FentaTec.UI.Screens;

/// <summary>
/// A stack of <see cref="Screen"/>s for one surface (mobile or desktop). Back pops the top
/// screen; exiting screens finish their transition before being removed.
/// </summary>
public sealed class ScreenStack
{
    private readonly List<Screen> _screens = [];

    /// <summary>Hides the cursor the stack draws, for screens that show their own pointer.</summary>
    public bool PointerSuppressed { get; set; }

    /// <summary>
    /// Sound sink set on every screen's tree — current and rebuilt — whenever the stack
    /// prepares it, so no screen has to forward it by hand.
    /// </summary>
    public IUiSoundSink? Sounds { get; set; }

    /// <summary>
    /// Each tick, only the top screen reads this; all other screens get NeutralNavigation.
    /// </summary>
    private readonly UiNavigation _navigation = new();
    private UiVec2 _pointer;
    private bool _pointerVisible;

    /// <summary>The active (top) screen, or null when empty.</summary>
    public Screen? Top => TopIndex < 0 ? null : _screens[TopIndex];

    public int Count => _screens.Count;

    /// <summary>
    /// The stack's shared navigation: read once per tick and handed to the active screen.
    /// </summary>
    public UiNavigation Navigation => _navigation;

    /// <summary>Inert navigation handed to every screen but the top one.</summary>
    private static UiNavigation NeutralNavigation { get; } = new();

    // The pointer position sampled once per tick, for the cursor the stack draws at the end
    // of every frame. It hides when the keyboard or a gamepad takes over, and reappears on
    // the next pointer motion.

    /// <summary>Pushes a screen and covers the previous top screen.</summary>
    public void Push(Screen screen, bool animate = true)
    {
        ArgumentNullException.ThrowIfNull(screen);
        // Covering the old top stops its input before the new screen enters.
        Top?.Cover();
        _screens.Add(screen);
        if (animate)
        {
            screen.BeginEnter();
        }
        else
        {
            screen.SnapPresent();
        }
        // Reset so a press that pushed or popped a screen does not also act on the next top.
        _navigation.Reset();
    }

    /// <summary>Replaces the whole stack with one screen.</summary>
    public void Reset(Screen screen, bool animate = true)
    {
        foreach (Screen existing in _screens)
        {
            // Screens already exiting are not restarted; clearing the list drops every screen
            // without waiting for its exit transition.
            if (existing.Phase != ScreenPhase.Exiting)
            {
                existing.BeginExit();
            }
        }
        _screens.Clear();
        Push(screen, animate);
    }

    /// <summary>
    /// Back: exits the top screen if there is one beneath it; no-op when at the root.
    /// True when a screen was popped.
    /// </summary>
    public bool Pop()
    {
        int index = TopIndex;
        // Index 0 is the root; back never exits the last live screen.
        if (index <= 0)
        {
            return false;
        }
        _screens[index].BeginExit();
        // Exiting screens are skipped, so the nearest screen still alive below becomes the top
        // again.
        for (int i = index - 1; i >= 0; i--)
        {
            if (_screens[i].Phase != ScreenPhase.Exiting)
            {
                _screens[i].Uncover();
                break;
            }
        }
        _navigation.Reset();
        return true;
    }

    /// <summary>
    /// Advances transitions and input for the whole stack. A back request from the top
    /// screen pops it.
    /// </summary>
    public void Update(LayoutContext context, InputState input, float elapsedSeconds)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(input);

        bool topDefersQueuedKeys = TopIndex < 0
            || !_screens[TopIndex].CapturesQueuedNavigation;
        _navigation.Update(
            input,
            elapsedSeconds,
            consumeQueuedNavigation: topDefersQueuedKeys);

        _pointer = new UiVec2(input.Mouse.X, input.Mouse.Y);
        if (input.Mouse.DeltaX != 0 || input.Mouse.DeltaY != 0)
        {
            _pointerVisible = true;
        }
        else if (_navigation.Direction is not null || _navigation.Accept)
        {
            _pointerVisible = false;
        }

        // The sound sink reaches every screen's tree through Prepare below.
        foreach (Screen screen in _screens)
        {
            // Every screen is prepared, covered ones too, so all trees follow viewport changes.
            screen.Prepare(context, Sounds);
        }

        // Captured before the loop so a Pop during it does not change which screen is treated as
        // top this tick.
        int topIndex = TopIndex;
        for (int i = 0; i < _screens.Count; i++)
        {
            Screen screen = _screens[i];
            bool back = i == topIndex
                ? screen.Update(elapsedSeconds, _navigation, input)
                : screen.Update(elapsedSeconds, NeutralNavigation, input);

            if (back && i == topIndex)
            {
                Pop();
            }
        }

        // Screens pushed or flagged for layout during the updates are prepared again here,
        // before the frame is drawn.
        foreach (Screen screen in _screens)
        {
            if (screen.Root is null || screen.LayoutRequested)
            {
                screen.Prepare(context, Sounds);
            }
        }

        // Removed only after their exit transition has fully faded.
        _screens.RemoveAll(s => s.IsFinishedExiting);
    }

    /// <summary>Draws every screen bottom to top (the active screen last).</summary>
    public void Draw(UiPainter painter)
    {
        ArgumentNullException.ThrowIfNull(painter);
        foreach (Screen screen in _screens)
        {
            screen.Draw(painter);
        }

        if (_pointerVisible && !PointerSuppressed)
        {
            DrawCursor(painter);
        }
    }

    /// <summary>Draws the cursor through the shared <see cref="UiCursor"/>.</summary>
    private void DrawCursor(UiPainter painter)
    {
        UiCursor.Draw(painter, _pointer);
    }

    private int TopIndex
    {
        get
        {
            // Exiting screens are skipped, so the top is the highest screen that is not leaving.
            for (int i = _screens.Count - 1; i >= 0; i--)
            {
                if (_screens[i].Phase != ScreenPhase.Exiting)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
