namespace FentaTec.Game.Weapons;

/// <summary>
/// Where a carried weapon goes (<see cref="CarrySlots.Of"/>). The slots that hold one weapon each
/// come first; <see cref="Counted"/> items stack into one set and <see cref="Free"/> ones take no
/// slot.
/// </summary>
public enum CarrySlot
{
    Knife,
    Secondary,
    SubMachinegun,
    Primary,
    Counted,
    Free,
}
