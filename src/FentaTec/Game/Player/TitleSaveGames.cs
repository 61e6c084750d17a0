using System.Collections.Generic;
using FentaTec.Core.Content;

namespace FentaTec.Game.Player;

/// <summary>One save slot as the title-screen menu shows it.</summary>
/// <param name="Slot">The slot number.</param>
/// <param name="IsUsed"><see langword="true"/> when a snapshot is there.</param>
/// <param name="Description">What to show for a used slot.</param>
/// <param name="MissingMods">The mods the save was made under that are not installed.</param>
public readonly record struct TitleSaveSlot(
    int Slot, bool IsUsed, string Description, IReadOnlyList<ModReference>? MissingMods = null, string When = "");

/// <summary>
/// What a mission offers the single-player title screen when it can save.
/// </summary>
public interface ITitleSaveGames
{
    /// <summary>All slots, in order.</summary>
    IReadOnlyList<TitleSaveSlot> Slots { get; }

    /// <summary>
    /// How many more saves the player has.
    /// </summary>
    int SavesLeft { get; }

    bool Save(int slot);
    bool Load(int slot);

    bool CanSave => true;

    /// <summary>
    /// The battery once one more save has been spent, as a 0..1 fraction.
    /// </summary>
    float BatteryAfterSave => SavesLeft <= 0 ? 0f : BatteryLevel * (SavesLeft - 1) / SavesLeft;

    /// <summary>
    /// The battery's 0..1 fill.
    /// </summary>
    float BatteryLevel => SavesLeft == 0 ? 0f : 1f;

    bool LoadRestartsMission => false;

    bool QuickSave() => false;
    bool QuickLoad() => false;
}
