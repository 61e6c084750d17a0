namespace GarnoVik.Game.Igi2.Saves;

/// <summary>
/// One line of the save screen listing.
/// </summary>
/// <param name="Slot">The save slot</param>
/// <param name="Text">The listing text: a translation key or a literal</param>
/// <param name="IsTranslated">Whether <paramref name="Text"/> is a translation key</param>
public readonly record struct Igi2SaveListing(int Slot, string Text, bool IsTranslated);
