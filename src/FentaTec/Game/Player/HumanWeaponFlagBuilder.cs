using FentaTec.Game.World;

namespace FentaTec.Game.Player;

/// <summary>
/// Assembles the physical weapon intent word for one simulation tick.
/// </summary>
/// <remarks>
/// Bits in <see cref="PreservedMask"/> carry over from the previous word; the
/// clip-end and blending bits and the device input bits are set afresh each tick.
/// </remarks>
public static class HumanWeaponFlagBuilder
{
    /// <summary>
    /// Only bits in this mask survive from the previous word; every other bit starts at zero each
    /// tick, so a released input reads as unset unless the mask also keeps its bit.
    /// </summary>
    public const uint PreservedMask = 4294377500u;

    /// <summary>
    /// The full owner-normalised action input domain, in decode priority.
    /// </summary>
    public static IReadOnlyList<(PlayerInputSlot Slot, HumanWeaponFlagWord Flag)> InputBits { get; } =
    [
        (PlayerInputSlot.MoveLeft, HumanWeaponFlagWord.MoveLeft),
        (PlayerInputSlot.MoveRight, HumanWeaponFlagWord.MoveRight),
        (PlayerInputSlot.MoveUp, HumanWeaponFlagWord.MoveUp),
        (PlayerInputSlot.MoveDown, HumanWeaponFlagWord.MoveDown),
        (PlayerInputSlot.Fire, HumanWeaponFlagWord.Fire),
        (PlayerInputSlot.AlternateFire, HumanWeaponFlagWord.AlternateFire),
        (PlayerInputSlot.Reload, HumanWeaponFlagWord.Reload),
        (PlayerInputSlot.Activate, HumanWeaponFlagWord.Activate),
        (PlayerInputSlot.Crouch, HumanWeaponFlagWord.Crouch),
        (PlayerInputSlot.Jump, HumanWeaponFlagWord.Jump),
        (PlayerInputSlot.Peek, HumanWeaponFlagWord.Peek),
        (PlayerInputSlot.NextWeapon, HumanWeaponFlagWord.NextWeapon),
    ];

    /// <summary>
    /// Pure function of its arguments, so the same previous word, frame and booleans always give
    /// the same word.
    /// </summary>
    public static HumanWeaponFlagWord Build(
        HumanWeaponFlagWord previous,
        in PlayerInputFrame frame,
        bool clipEnded,
        bool blending
    )
    {
        // Masking must come before the ORs below; doing it after would wipe this tick's clip-end,
        // blending and input bits wherever the mask excludes them.
        uint value = (uint)previous & PreservedMask;
        if (clipEnded)
            value |= 1u;
        if (blending)
            value |= 2u;
        // Each pressed slot only ORs its flag in, so slots sharing a bit merge, and a frame with
        // no slots set adds nothing.
        foreach ((PlayerInputSlot slot, HumanWeaponFlagWord flag) in InputBits)
            if (frame.IsSet(slot))
                value |= (uint)flag;
        return (HumanWeaponFlagWord)value;
    }
}
