using FentaTec.Input;
using FentaTec.UI;
using FentaTec.UI.Layout;
using FentaTec.UI.Screens;
using FentaTec.UI.Text;
using FentaTec.UI.Widgets;

namespace FentaTec.Tests.UI;

/// <summary>A screen of two buttons driven by the keyboard and the mouse, as the menus are.</summary>
public class UiFocusTests
{
    private static readonly LayoutContext Context = new(1920f, 1080f);

    /// <summary>A measurement-only font: every printable character ten pixels wide at 20 px.</summary>
    private static UiTheme Theme()
    {
        var glyphs = new List<GlyphInfo>();
        for (var c = 32; c < 127; c++)
            glyphs.Add(new GlyphInfo(c, 0, 0, 0, 0, 0f, 0f, 10f));
        var atlas = new FontAtlasData(FontAtlasKind.Coverage, 1, 1, new byte[1], 20f, 16f, 4f, 0f, glyphs);
        return new UiTheme(UiFont.ForMeasurement(atlas));
    }

    private sealed class TwoButtonScreen(UiTheme theme) : Screen
    {
        public Button Play { get; } = new(theme, "Play");
        public Button Quit { get; } = new(theme, "Quit");

        protected override UiElement BuildRoot(LayoutContext context)
        {
            var stack = new StackPanel();
            stack.AddChild(Play);
            stack.AddChild(Quit);
            return stack;
        }
    }

    /// <summary>Starts an input frame, sets the keys and the left button, and runs one stack tick.</summary>
    private static void Tick(ScreenStack stack, InputState input, KeyCode? key = null, bool click = false)
    {
        input.BeginFrame();
        input.Keyboard.Reset();
        if (key is { } pressed)
            input.Keyboard.SetKey(pressed, true);
        input.Mouse.SetButton(MouseButton.Left, click);
        stack.Update(Context, input, 1f / 60f);
    }

    [Fact]
    public void ArrowMovesFocusBetweenButtonsAndEnterAndClickActivate()
    {
        var screen = new TwoButtonScreen(Theme());
        var stack = new ScreenStack();
        var input = new InputState();
        var activated = new List<string>();
        screen.Play.Activated += _ => activated.Add("play");
        screen.Quit.Activated += _ => activated.Add("quit");
        stack.Push(screen, animate: false);

        Tick(stack, input);
        Assert.Same(screen.Play, screen.Focus!.Focused);
        Assert.True(screen.Quit.Bounds.Y >= screen.Play.Bounds.Bottom);

        Tick(stack, input, KeyCode.Down);
        Assert.Same(screen.Quit, screen.Focus.Focused);

        // Down again finds nothing below the last button, so focus stays.
        Tick(stack, input, KeyCode.Down);
        Assert.Same(screen.Quit, screen.Focus.Focused);

        Tick(stack, input, KeyCode.Enter);
        Assert.Equal(["quit"], activated);

        // A click lands on the control under the pointer, focusing and activating it.
        var centre = screen.Play.Bounds.Center;
        input.Mouse.SetPosition(centre.X, centre.Y);
        Tick(stack, input, click: true);
        Assert.Same(screen.Play, screen.Focus.Focused);
        Assert.Equal(["quit", "play"], activated);
    }

    [Fact]
    public void DisabledButtonIsSkippedAndIgnoresActivation()
    {
        var screen = new TwoButtonScreen(Theme());
        screen.Play.IsEnabled = false;
        var stack = new ScreenStack();
        var input = new InputState();
        var activated = 0;
        screen.Play.Activated += _ => activated++;
        stack.Push(screen, animate: false);

        Tick(stack, input);
        Assert.Same(screen.Quit, screen.Focus!.Focused);
        Tick(stack, input, KeyCode.Up);
        Assert.Same(screen.Quit, screen.Focus.Focused);

        screen.Play.Activate();
        Assert.Equal(0, activated);
    }
}
