using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Player;
using FentaTec.Game.Saves;

namespace FentaTec.Game.Igi2.Saves;

/// <summary>
/// Save bookkeeping shared between the in-mission driver, the main menu and the screens the shell
/// draws, kept in one session object the way the original kept its globals.
/// </summary>
public sealed class Igi2SaveSession : SaveSession
{
    /// <summary>This game's layout and files, which the menu and the driver both consult.</summary>
    public Igi2SaveSlots? Slots { get; set; }

    /// <summary>The profile and mission the slots are read and written against.</summary>
    public SaveOwner Owner { get; set; }

    /// <summary>
    /// The menu's load-game pick, its slot or the engine's "no pick" sentinel, which clears the
    /// pending load.
    /// </summary>
    /// <param name="slot">The slot the menu made its selection over.</param>
    public void SetMenuLoadSlot(int slot) => PendingLoadSlot = slot == 12345678 ? -1 : slot;

    /// <summary>The shell's own string-table read, consulted only for the one "saving is not allowed now" phrase.</summary>
    public Func<string, string> Translate { get; set; } = key => key;
}
