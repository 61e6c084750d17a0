/*
 * Tests for keyboard and mouse state and action bindings. Raw key bytes, indexed by scan code, are
 * fed to the keyboard with Update. Bindings map action names to one or more keys and report held
 * state and press edges across BeginFrame. Further checks cover capture and suppression, and the
 * order in which queued presses come out.
 */
using FentaTec.Input;

namespace FentaTec.Tests.Input;

/// <summary>Actions bound to keys, read from the keyboard state a backend fills by scan code.</summary>
public class InputBindingTests
{
    /// <summary>
    /// Fills a KeyCount-long array with DownValue at each key's enum value, in the raw form Update
    /// takes.
    /// </summary>
    private static byte[] Held(params KeyCode[] keys)
    {
        var state = new byte[KeyboardState.KeyCount];
        foreach (KeyCode key in keys)
            state[(int)key] = KeyboardState.DownValue;
        return state;
    }

    [Fact]
    public void BoundActionFollowsItsKeysFrameByFrame()
    {
        var input = new InputState();
        var bindings = new InputBindings();
        bindings.Bind("navigate/back", KeyCode.Escape);
        bindings.Bind("Navigate/Back", KeyCode.Backspace);

        // The backend writes scan code 1 (Escape) and 14 (Backspace) into the state bytes.
        var escape = new byte[KeyboardState.KeyCount];
        escape[1] = KeyboardState.DownValue;
        input.Keyboard.Update(escape);
        Assert.True(bindings.WasPressed(input.Keyboard, "navigate/back"));
        Assert.True(bindings.IsDown(input.Keyboard, "navigate/back"));

        input.BeginFrame();
        input.Keyboard.Update(Held(KeyCode.Escape, KeyCode.Backspace));
        Assert.True(bindings.WasPressed(input.Keyboard, "navigate/back"));   // the second key's edge
        // The same bytes again give no new edge, so WasPressed turns false while IsDown stays
        // true.
        input.Keyboard.Update(Held(KeyCode.Escape, KeyCode.Backspace));
        Assert.False(bindings.WasPressed(input.Keyboard, "navigate/back"));
        Assert.True(bindings.IsDown(input.Keyboard, "navigate/back"));

        // Once the keyboard is captured, the bound action reads as up although both keys are still
        // held.
        input.Keyboard.Captured = true;
        Assert.False(bindings.IsDown(input.Keyboard, "navigate/back"));
        Assert.False(bindings.IsDown(input.Keyboard, "no/such/action"));
    }

    [Fact]
    public void SuppressionReleasesAHeldMouseButtonWithAnEdge()
    {
        var input = new InputState();
        input.Mouse.SetButton(MouseButton.Left, true);

        // Suppression is set before BeginFrame, and that frame releases the held left button and
        // reports the release as an edge.
        input.Suppressed = true;
        input.BeginFrame();

        Assert.False(input.Mouse.IsDown(MouseButton.Left));
        Assert.True(input.Mouse.WasReleased(MouseButton.Left));
    }

    [Fact]
    public void NavigationPressIsTakenFirstAndOtherPressesStayInOrder()
    {
        var keyboard = new KeyboardState();
        keyboard.SetKey(KeyCode.A, true);
        keyboard.SetKey(KeyCode.KeypadEnter, true);
        keyboard.SetKey(KeyCode.B, true);
        keyboard.SetKey(KeyCode.Up, true);

        // The navigation press comes out first even though KeypadEnter was set second; it is
        // reported as NumpadEnter.
        Assert.True(keyboard.TryDequeueNavigationPress(out KeyCode navigation));
        Assert.Equal(KeyCode.NumpadEnter, navigation);
        Assert.True(keyboard.TryDequeuePress(out KeyCode first));
        Assert.True(keyboard.TryDequeuePress(out KeyCode second));
        Assert.True(keyboard.TryDequeuePress(out KeyCode third));
        Assert.Equal([KeyCode.A, KeyCode.B, KeyCode.Up], [first, second, third]);
        // A, B and Up keep the order they were set in; Up is not taken as a navigation press here,
        // and after three dequeues the queue is empty.
        Assert.False(keyboard.TryDequeuePress(out _));
    }
}
