using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.Humans;

namespace FentaTec.Game.Igi2.Player;

/// <summary>
/// A game frame's thumbstick position and action buttons, read by
/// <c>HumanPlayerConfigItem::WriteHumanChannelsValue</c> at the head of every
/// <c>ProcessStageWork</c>.
/// </summary>
/// <param name="MouseX">Horizontal stick deflection, -1..1.</param>
/// <param name="MouseY">Vertical stick deflection, -1..1.</param>
/// <param name="Current">Held action buttons.</param>
/// <param name="Pressed">Action buttons newly pressed this frame.</param>
public readonly record struct Igi2PlayerInputState(float MouseX, float MouseY, Igi2PlayerAction Current, Igi2PlayerAction Pressed);

/// <summary>
/// Reads a game frame's thumbstick and action buttons into one frame of the 63
/// humanplayer.qvm channels, <c>HumanPlayerConfigItem::WriteHumanChannelsValue</c>.
/// </summary>
/// <remarks>
/// <para>
/// The frame is cleared to zero before the sticks. IGI 2's
/// <c>IGameObjectTask::ClearValues</c> is empty, and the frame persists in the
/// object's memblock across frames, so a stale channel is held until this
/// overwrites it.
/// </para>
/// </remarks>
public sealed class Igi2PlayerInputReader
{
    /// <summary>
    /// <c>Mouse_Sensitivity</c> is clamped to at least this
    /// (<c>Igi2PlayerSettings.cs:24</c>).
    /// </summary>
    public const float MinimumSensitivity = 0.05f;

    /// <summary>The option maximum (<c>IGI2GMenus.qvm:718</c>).</summary>
    public const float MaximumSensitivity = 1f;

    /// <summary>The keyboard turn step, <c>GTA1_TURN_SPEED</c> (<c>igi2.qh:330</c>).</summary>
    public const float TurnKeyStep = 0.05f;

    /// <summary>The number of values in a channel frame.</summary>
    private const int ChannelCount = 63;

    /// <summary>The channel of the first weapon category button.</summary>
    private const int FirstCategoryChannel = 26;

    /// <summary>humanplayer.qvm's <c>Is_Mouse_Inverted</c> setting.</summary>
    public bool InvertMouse { get; set; }

    /// <summary>
    /// <c>Set_Throw_Left_Right_Here</c>'s freeze, which holds the fire trigger low while
    /// it changes grenade type (<c>humanplayer.qvm:23876</c>). The freeze lasts until
    /// the fire button is released.
    /// </summary>
    public bool FreezeFire { get; set; }

    /// <summary>The stick sensitivity, clamped to the option range when read.</summary>
    public float MouseSensitivity { get; set; } = 1f;

    /// <summary>
    /// Writes the humanplayer.qvm channel frame for the given input into
    /// <paramref name="frame"/>.
    /// </summary>
    /// <param name="input">The game frame's stick and buttons.</param>
    /// <param name="frame">The 63-value channel frame to write.</param>
    /// <exception cref="ArgumentException">The span is not 63 values long.</exception>
    public void Read(in Igi2PlayerInputState input, Span<float> frame)
    {
        // The length is checked before anything is written, so a wrong-sized span throws without
        // touching its contents.
        if (frame.Length != ChannelCount)
        {
            throw new ArgumentException($"A channel frame is {ChannelCount} values, not {frame.Length}.", nameof(frame));
        }

        // Clearing first matters because the frame persists across frames; any channel not written
        // below would otherwise keep last frame's value.
        frame.Clear();

        // Clamping on read rather than in the setter means an out-of-range setting is kept but
        // never used, so 0 becomes 0.05 and 3 becomes 1.
        float sensitivity = Math.Clamp(MouseSensitivity, MinimumSensitivity, MaximumSensitivity);
        // The multiply goes through X87Single so the rounding matches the engine's x87 arithmetic
        // rather than plain single precision.
        float turn = ((X87Single)sensitivity * (X87Single)input.MouseX).F;
        if ((input.Current & Igi2PlayerAction.TurnLeft) != 0)
        {
            // The keys add a fixed step on top of the stick: with sensitivity 0.5, stick 0.4 and
            // TurnLeft held, turn is 0.2 - 0.05 = 0.15.
            turn = ((X87Single)turn - (X87Single)TurnKeyStep).F;
        }

        // Holding both turn keys cancels the two steps, leaving only the stick value.
        if ((input.Current & Igi2PlayerAction.TurnRight) != 0)
        {
            turn = ((X87Single)turn + (X87Single)TurnKeyStep).F;
        }

        frame[(int)Igi2HumanChannel.LookX] = turn;
        // Inversion flips the raw stick before scaling, so the vertical channel keeps the same
        // clamped sensitivity as the horizontal one.
        frame[(int)Igi2HumanChannel.LookY] = ((X87Single)sensitivity * (X87Single)(InvertMouse ? -input.MouseY : input.MouseY)).F;

        // Held buttons are level-triggered: each bound channel is 1 for every frame the button
        // stays down.
        foreach ((Igi2PlayerAction action, Igi2HumanChannel channel) in HeldBindings)
        {
            frame[(int)channel] = (input.Current & action) != 0 ? 1f : 0f;
        }

        // This channel is set to -1 each frame.
        frame[(int)Igi2HumanChannel.SelectWeapon] = -1f;

        // Category buttons are edge-triggered from Pressed, so a held category key reports 1 on
        // its first frame only; channel 26 takes category 1 and channel 34 takes category 9.
        for (int index = 0; index < Categories.Length; index++)
        {
            frame[FirstCategoryChannel + index] = (input.Pressed & Categories[index]) != 0 ? 1f : 0f;
        }

        // Immediately is driven by the Inventory button's press edge, not its held state.
        frame[(int)Igi2HumanChannel.Inventory] = (input.Pressed & Igi2PlayerAction.Inventory) != 0 ? 1f : 0f;

        // Set_Throw_Left_Right_Here freezes the fire trigger low while it changes grenade
        // type (humanplayer.qvm:23876). The freeze ends on the first frame the trigger
        // is released.
        if (FreezeFire)
        {
            // The fire channel has just been written from the held buttons, so a zero here means
            // the trigger is released this frame and the freeze can end.
            if (frame[(int)Igi2HumanChannel.Fire] == 0f)
            {
                FreezeFire = false;
            }
            else
            {
                // While the freeze lasts the held fire value is overwritten, so the script sees
                // the trigger low even with the button down.
                frame[(int)Igi2HumanChannel.Fire] = 0f;
            }
        }
    }

    /// <summary>The held-button bindings, humanplayer.qvm's channel mapping.</summary>
    private static readonly (Igi2PlayerAction Action, Igi2HumanChannel Channel)[] HeldBindings =
    [
        (Igi2PlayerAction.MoveLeft, Igi2HumanChannel.MoveLeft),
        (Igi2PlayerAction.MoveRight, Igi2HumanChannel.MoveRight),
        (Igi2PlayerAction.MoveForwards, Igi2HumanChannel.MoveForwards),
        (Igi2PlayerAction.MoveBackwards, Igi2HumanChannel.MoveBackwards),
        (Igi2PlayerAction.Fire, Igi2HumanChannel.Fire),
        (Igi2PlayerAction.AlternateFire, Igi2HumanChannel.AlternateFire),
        (Igi2PlayerAction.Reload, Igi2HumanChannel.Reload),
        (Igi2PlayerAction.Activate, Igi2HumanChannel.Activate),
        (Igi2PlayerAction.Crouch, Igi2HumanChannel.Crouch),
        (Igi2PlayerAction.RaiseStance, Igi2HumanChannel.RaiseStance),
        (Igi2PlayerAction.LowerStance, Igi2HumanChannel.LowerStance),
        (Igi2PlayerAction.ToggleStandLie, Igi2HumanChannel.ToggleStandLie),
        (Igi2PlayerAction.ModifyWalkRun, Igi2HumanChannel.ModifyWalkRun),
        (Igi2PlayerAction.Jump, Igi2HumanChannel.Jump),
        (Igi2PlayerAction.Peek, Igi2HumanChannel.Peek),
        (Igi2PlayerAction.ZoomIn, Igi2HumanChannel.ZoomIn),
        (Igi2PlayerAction.ZoomOut, Igi2HumanChannel.ZoomOut),
        (Igi2PlayerAction.DropWeapon, Igi2HumanChannel.DropWeapon),
        (Igi2PlayerAction.Button30, Igi2HumanChannel.Button30),
        (Igi2PlayerAction.Button31, Igi2HumanChannel.Button31),
        (Igi2PlayerAction.ToggleWalkRun, Igi2HumanChannel.ToggleWalkRun),
        (Igi2PlayerAction.NextWeapon, Igi2HumanChannel.NextWeapon),
        (Igi2PlayerAction.PrevWeapon, Igi2HumanChannel.PrevWeapon),
        (Igi2PlayerAction.Binoculars, Igi2HumanChannel.Binoculars),
        (Igi2PlayerAction.Thermal, Igi2HumanChannel.Thermal),
        (Igi2PlayerAction.Button49, Igi2HumanChannel.Button49),
        (Igi2PlayerAction.ComputerMap, Igi2HumanChannel.ComputerMap),
        (Igi2PlayerAction.ComputerLog, Igi2HumanChannel.ComputerLog),
        (Igi2PlayerAction.ComputerObjectives, Igi2HumanChannel.ComputerObjectives),
        (Igi2PlayerAction.ComputerIgiHq, Igi2HumanChannel.ComputerIgiHq),
    ];

    /// <summary>
    /// The weapon category buttons, in channel order from the first category channel.
    /// </summary>
    private static readonly Igi2PlayerAction[] Categories =
    [
        Igi2PlayerAction.WeaponCategory1,
        Igi2PlayerAction.WeaponCategory2,
        Igi2PlayerAction.WeaponCategory3,
        Igi2PlayerAction.WeaponCategory4,
        Igi2PlayerAction.WeaponCategory5,
        Igi2PlayerAction.WeaponCategory6,
        Igi2PlayerAction.WeaponCategory7,
        Igi2PlayerAction.WeaponCategory8,
        Igi2PlayerAction.WeaponCategory9,
    ];
}
