namespace FentaTec.Game.Computer;

/// <summary>
///   <para>A slot of the computer's save card as a screen lists it.</para>
///   <para>A slot lists <see cref="Info"/> under <see cref="When"/> while <see cref="IsFree"/> is clear, a free one an empty space. The screen reads it off the card when a menu opens.</para>
/// </summary>
/// <seealso cref="ComputerSaveFlow"/>
public readonly record struct ComputerSaveSlot(int Slot, bool IsFree, string Info, string When);
