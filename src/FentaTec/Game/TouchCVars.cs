using FentaTec.Core.Configuration;

namespace FentaTec.Game;

// Everything the touch screen builds itself from, kept among the archived CVars
// so it persists. The layouts are carried as text; an empty layout is the
// shipped one.
[CVarContainer]
public static class TouchCVars
{
    // Gyroscope aim: scope turns the view only through a sight or the binoculars,
    // always turns it whenever the phone turns, off never. The default is always.
    public static readonly EnumCVar<GyroAim> Gyro = CVar.Choice(
        "touch_gyro",
        GyroAim.Always,
        CVarOptions.Archive,
        "When turning the phone turns the view: off, scope (through a sight or the binoculars) or always.");

    // How far the view turns for a turn of the phone. 1 turns it as far as the
    // phone turned.
    public static readonly NumericCVar<float> GyroSensitivity = CVar.Float(
        "touch_gyro_sensitivity", 1f, 0.2f, 4f, CVarOptions.Archive,
        "How far the view turns for a turn of the phone. 1 turns it as far as the phone turned.");

    // Tilting the top of the phone the other way.
    public static readonly BoolCVar GyroInvert = CVar.Bool(
        "touch_gyro_invert", false, CVarOptions.Archive,
        "Tilting the top of the phone away looks down instead of up.");

    // How far the view turns for a drag across the screen.
    public static readonly NumericCVar<float> LookSensitivity = CVar.Float(
        "touch_look_sensitivity", 1f, 0.2f, 4f, CVarOptions.Archive,
        "How far the view turns for a drag across the screen. 1 is the shipped rate.");

    // The three saved layouts. A single integer chooses which one is in use.
    public static readonly NumericCVar<int> Layout = CVar.Int(
        "touch_layout", 1, 1, LayoutSlots, CVarOptions.Archive,
        "Which of the three saved layouts the touch controls and the display's readouts stand by.");

    /// <summary>
    /// The upper bound of touch_layout and the length of Layouts both have to agree with this.
    /// </summary>
    public const int LayoutSlots = 3;

    /// <summary>
    /// Indexed by touch_layout minus one, since that setting runs from 1 to 3.
    /// </summary>
    public static readonly StringCVar[] Layouts =
    {
        CVar.Text("touch_layout_1", string.Empty, CVarOptions.Archive,
            "The first saved touch layout, as the layout editor wrote it. Empty is the shipped layout."),
        CVar.Text("touch_layout_2", string.Empty, CVarOptions.Archive,
            "The second saved touch layout. Empty is the shipped layout."),
        CVar.Text("touch_layout_3", string.Empty, CVarOptions.Archive,
            "The third saved touch layout. Empty is the shipped layout."),
    };

    // Turns the left mouse button into a finger, for trying the touch controls
    // without a touch screen. Not archived.
    public static readonly BoolCVar Emulate = CVar.Bool(
        "touch_emulate", false, CVarOptions.None,
        "Reads the left mouse button as a finger on a touch screen, for trying the touch controls without one.");
}
