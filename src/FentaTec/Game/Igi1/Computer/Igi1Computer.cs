/*
 * Manages the in-game computer overlay: opening and closing it, moving a clamped pointer from look
 * input, turning mouse bits into held and newly pressed buttons, and running the current screen.
 * Screen changes asked for through SetScreen wait until the next Run, and each new screen gets a
 * fresh panel. AddTab and AddLink size text items from the world's fonts, or estimate the size
 * when no fonts exist. DevicePose places the handheld device in front of and below the eye.
 */
using System;
using System.Numerics;

namespace FentaTec.Game.Igi1.Computer;

using FentaTec.Core.Numerics;
using FentaTec.Game.Computer;
using FentaTec.Game.World;
using FentaTec.Engine.Tasks;

public readonly record struct Igi1ComputerInput(
    float LookX,
    float LookY,
    bool InvertMouse,
    int Buttons );

public sealed class Igi1Computer
{
    /// <summary>
    /// Internal button bits; Run maps MouseLeft to Left and MouseRight to Right.
    /// </summary>
    public const int Left = 1 << 4;
    public const int Right = 1 << 5;

    public const int MouseLeft = 1;
    public const int MouseRight = 1 << 1;
    public const int WheelUp = 1 << 8;
    public const int WheelDown = 1 << 9;

    public const float DeviceForward = 532.48f;
    public const float DeviceDown = 40.96f;

    private ComputerScreenKind _nextScreen;

    public const string TabFont = "font3.fnt";
    public const string TextFont = "font4.fnt";
    public const string LogFont = "font1.fnt";

    public bool MapEnabled { get; set; } = true;
    public float Width { get; private set; } = 640;
    public float Height { get; private set; } = 480;
    public float PixelAspect { get; set; } = 1;

    public ComputerPanel Panel { get; private set; } = new();

    public Igi1Computer( IIgi1ComputerWorld world )
    {
        World = world ?? throw new ArgumentNullException( nameof( world ) );
    }

    public IIgi1ComputerWorld World { get; }
    public MissionObjectiveRuntime? Objectives { get; set; }
    public ComputerMapLimit? Limit { get; set; }
    public IComputerSaves? Saves { get; set; }
    public bool IsOpen { get; private set; }
    public bool ShowsDevice { get; private set; }

    public float PointerX { get; private set; }
    public float PointerY { get; private set; }
    public bool IsDragging { get; set; }

    public int Buttons { get; private set; }
    public int Pressed { get; private set; }
    public Igi1ComputerInput Input { get; private set; }

    public IComputerScreen? Screen { get; private set; }

    public int Zoom { get; set; }

    public Vector3d MapPosition { get; set; }
    public GameTask? MapStartTask { get; set; }

    public void Open( GameTask player, float width, float height )
    {
        Width = width;
        Height = height;
        IsOpen = true;
        // The device is shown only when the map is enabled; the first screen is the map, or the
        // objectives when the map is disabled.
        ShowsDevice = MapEnabled;
        Zoom = 0;

        MapStartTask = player;
        PointerX = width * 0.5f;
        PointerY = height * 0.5f;
        IsDragging = false;
        Buttons = 0;
        Pressed = 0;
        _nextScreen = ComputerScreenKind.None;

        OpenScreen( MapEnabled ? ComputerScreenKind.Map : ComputerScreenKind.Objectives );
    }

    public void Close()
    {
        IsOpen = false;
        Screen = null;
        // A fresh panel drops the old items and their handlers.
        Panel = new ComputerPanel();
        IsDragging = false;
    }

    public void SetScreen( ComputerScreenKind screen )
    {
        // Deferred so handlers running inside the current panel can ask for a switch without the
        // panel being replaced mid-iteration.
        _nextScreen = screen;
    }

    public void Run( in Igi1ComputerInput input, bool paused )
    {
        if (!IsOpen || paused)
            return;

        Input = input;

        if (_nextScreen != ComputerScreenKind.None)
        {
            OpenScreen( _nextScreen );
            _nextScreen = ComputerScreenKind.None;
        }

        var width = Width;
        var height = Height;

        if (!IsDragging)
        {
            var pitch = (X87)input.LookY;
            if (input.InvertMouse) pitch *= (X87)(-1f);

            // Look input moves the pointer by half the screen size per unit. Inverted mouse flips
            // only the vertical axis.
            var moveX = (X87)input.LookX * (X87)width * (X87)0.5f;
            var x = ((X87)moveX.F + (X87)PointerX).F;
            var y = (pitch * (X87)height * (X87)0.5f + (X87)PointerY).F;
            // Margins at 640x480: x is clamped to 31..611 and y to 26..434.
            var left = (X87)width * (X87)0.0484375f;
            var right = (X87)width - (X87)width * (X87)0.0453125f;
            var top = (X87)height * (X87)0.05416667f;
            var bottom = (X87)height - (X87)height * (X87)0.09583334f;

            PointerX = x;
            PointerY = y;

            if (left.Value > x) PointerX = left.F;
            else if (right.Value < x) PointerX = right.F;

            if (top.Value > y) PointerY = top.F;
            else if (bottom.Value < y) PointerY = bottom.F;
        }

        var buttons = 0;

        if ((input.Buttons & MouseLeft) != 0) buttons = Left;
        if ((input.Buttons & MouseRight) != 0) buttons |= Right;

        // The panel gets the truncated pointer, for example 319.9 becomes 319, before the screen
        // runs, so hit tests use this frame's position.
        Panel.SetPointer( RoundInt( PointerX ), RoundInt( PointerY ) );

        var held = Buttons;
        Buttons = buttons;
        // Rising edges only: if Left was held and Left|Right is now down, Pressed is Right.
        Pressed = ~held & buttons;

        Screen?.Run();
    }

    public ComputerTextItem AddTab( int id, float x, float y, string resource, Action<ComputerItem, int> onEvent )
    {
        var text = Text( resource );
        // Without fonts the size is estimated at 8 px per character and 16 px high, so "LOG"
        // measures 24x16.
        var size = World.Fonts is { } fonts
            ? ((float)fonts.StringWidth( TabFont, text ), (float)fonts.LineHeight( TabFont ))
            : (text.Length * 8f, 16f);

        return Panel.Add( new ComputerTextItem( id, x, y, TabFont, text, size, 1, onEvent ) );
    }

    public void AddSaveTab( Action<ComputerItem, int> onEvent )
    {
        if (Saves is not null)
            AddTab( ComputerSavePage.TabId, Width * 0.1f, Height * ComputerSavePage.TabY, "SAVE", onEvent );
    }

    public ComputerTextItem AddLink( int id, float x, float y, string text, string font, Action<ComputerItem, int> onEvent )
    {
        var size = World.Fonts is { } fonts
            ? ((float)fonts.StringWidth( font, text ), (float)fonts.LineHeight( font ))
            : (text.Length * 8f, 16f);

        return Panel.Add( new ComputerTextItem( id, x, y, font, text, size, 1, onEvent ) );
    }

    public string Text( string resource )
    {
        // A missing resource falls back to the key itself, so untranslated keys are shown as
        // written.
        return World.FindText( resource ) ?? resource;
    }

    public static (Vector3d Eye, Matrix3f Look) DevicePose( Vector3d eye, Matrix3f look )
    {
        // Moves the eye 532.48 along the matrix's second column and back 40.96 along its third
        // column.
        var offset = new Vector3d(
            look.M12 * DeviceForward - look.M13 * DeviceDown + eye.X,
            look.M22 * DeviceForward - look.M23 * DeviceDown + eye.Y,
            look.M32 * DeviceForward - look.M33 * DeviceDown + eye.Z
        );

        const float angle = MathF.PI / 2;
        // In float, cos(PI/2) comes out as a tiny nonzero value, so the rotated columns are almost
        // exactly swapped: column 2 becomes column 3, and column 3 becomes minus column 2.
        var cos = (float)Math.Cos( angle );
        var sin = (float)Math.Sin( angle );

        var rotated = new Matrix3f(
            look.M11,
            look.M12 * cos + look.M13 * sin,
            look.M12 * -sin + look.M13 * cos,
            look.M21,
            look.M22 * cos + look.M23 * sin,
            look.M22 * -sin + look.M23 * cos,
            look.M31,
            look.M32 * cos + look.M33 * sin,
            look.M32 * -sin + look.M33 * cos
        );

        return (offset, rotated);
    }

    private void OpenScreen( ComputerScreenKind kind )
    {
        // The panel is replaced before the page is built, because page constructors add their tabs
        // to Panel.
        Panel = new ComputerPanel();

        Screen = kind switch
        {
            ComputerScreenKind.Map => new ComputerMap( this ),
            ComputerScreenKind.Objectives => new ComputerObjectivesPage( this ),
            ComputerScreenKind.Log => new ComputerLogPage( this ),
            ComputerScreenKind.Save => new ComputerSavePage( this ),
            _ => null
        };
    }

    /// <summary>
    /// Truncates toward zero rather than rounding.
    /// </summary>
    private static int RoundInt( float value ) => (int)value;
}
