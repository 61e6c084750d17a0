/*
 * Drives the tactical computer renderer through Open, Update and its vantage queries to check
 * where the map camera sits and how the wheel, a mouse drag, Home and the arrow keys move it.
 * Positions go in as record units of 4096 per metre and come back from Vantage in metres, so the
 * player at (409600, 204800, 8192) is seen over (100, 50). Frame is how the tests feed input: it
 * begins a keyboard frame and a mouse frame, applies the setup, then updates the computer at the
 * fixed 1280 by 720 screen.
 */
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Vfs;
using FentaTec.Input;
using FentaTec.Presentation.Cameras;
using FentaTec.Presentation.Igi2.Hud;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering.Headless;

namespace FentaTec.Tests.PresentationIgi2;

/// <summary>
/// The tactical computer the title-2 provider builds: where its map is seen from, and how the
/// player's input pans and zooms it.
/// </summary>
public sealed class TacticalComputerRendererTests
{
    private const int Width = 1280;
    private const int Height = 720;
    private static readonly Vector3d Player = new(4096 * 100, 4096 * 50, 4096 * 2);

    /// <summary>
    /// Built on a recording device and an empty registry; the text function hands back its argument
    /// unchanged.
    /// </summary>
    private static TacticalComputerRenderer Computer() => new(
        new RecordingGraphicsDevice(), new ResourceRegistry(new VirtualFileSystem()), NullLogger.Instance,
        static text => text, Igi2HudTheme.Theme);

    /// <summary>Runs one frame of the computer with the input the setup gives it.</summary>
    private static void Frame(TacticalComputerRenderer computer, InputState input, Action<InputState> setup, float seconds = 0.1f)
    {
        // The InputState is shared between frames, so a key set in one frame is still held in the
        // next unless a setup changes it.
        input.Keyboard.BeginFrame();
        input.Mouse.BeginFrame();
        setup(input);
        computer.Update(input, seconds, Player, Width, Height);
    }

    [Fact]
    public void AnOpenedMapIsSeenFromHighOverThePlayerLookingStraightDown()
    {
        var computer = Computer();

        computer.Open(Player);
        var vantage = computer.Vantage();
        var scene = computer.SceneView(Player, Width, Height);

        Assert.Equal(100d, vantage.Position.X, 6);
        Assert.Equal(50d, vantage.Position.Y, 6);
        // The eye sits the projection's altitude above the player's own height of 2 metres, which
        // is 8192 units divided by 4096.
        Assert.Equal(2d + TacticalMapProjection.AltitudeMetres, vantage.Position.Z, 6);
        Assert.Equal(MapComputerCamera.MapPitch, vantage.Pitch);
        Assert.Equal(TacticalMapProjection.FieldOfViewFor(TacticalComputerRenderer.DefaultZoom), computer.FieldOfView);
        // The map window lies between the bars, inside the screen.
        Assert.True(scene.Viewport.Y > 0 && scene.Viewport.Y + scene.Viewport.Height < Height);
        Assert.Equal(Width, scene.Viewport.Width);
    }

    [Fact]
    public void TheWheelZoomsTheMapAndDraggingPansItUntilHomeBringsItBack()
    {
        var computer = Computer();
        var input = new InputState();
        computer.Open(Player);
        var wide = computer.FieldOfView;

        Frame(computer, input, i => { i.Mouse.SetPosition(Width / 2f, Height / 2f); i.Mouse.AddWheel(2f); });
        Assert.True(computer.FieldOfView < wide);

        // Dragging the map to the right brings ground further west under the middle.
        Frame(computer, input, i => { i.Mouse.SetButton(MouseButton.Left, true); i.Mouse.AddMotion(50f, 0f); });
        Assert.True(computer.Vantage().Position.X < 100d);
        Assert.Equal(50d, computer.Vantage().Position.Y, 6);

        // Releasing the button ends the drag before Home returns the view over the player.
        Frame(computer, input, i => { i.Mouse.SetButton(MouseButton.Left, false); i.Keyboard.SetKey(KeyCode.Home, true); });
        Assert.Equal(100d, computer.Vantage().Position.X, 6);
    }

    [Fact]
    public void AnArrowKeyHeldPansTheMapNorthByTheTimePassed()
    {
        var computer = Computer();
        var input = new InputState();
        computer.Open(Player);

        Frame(computer, input, i => i.Keyboard.SetKey(KeyCode.Up, true), seconds: 0.5f);
        // Half a second with Up held moves the view north by this much; the next half second, with
        // Up still held from the earlier frame, must add the same amount again.
        var moved = computer.Vantage().Position.Y - 50d;
        Frame(computer, input, _ => { }, seconds: 0.5f);

        Assert.True(moved > 0d);
        Assert.Equal(moved * 2d, computer.Vantage().Position.Y - 50d, 6);
        Assert.Equal(100d, computer.Vantage().Position.X, 6);
    }
}
