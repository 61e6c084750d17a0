namespace FentaTec.Game.Igi2.Saves;

using System.Globalization;
using FentaTec.Game.Saves;

/// <summary>
/// Igi2 save slots — <c>savegames/{profile}{difficulty}{mission}.igi2save</c>
/// (<c>Util.cs</c><c>:1023-1033</c>), a short list of save names (the last slot reserved
/// for the autosave), the carry-over file (<c>Mission.cs</c><c>:2021-2038</c>) and the
/// pause menu's restart entry (<c>Mission.cs</c><c>:264-266</c>).
/// </summary>
public sealed class Igi2SaveSlots : SaveSlots
{
    /// <summary>The directory kept under the profile root.</summary>
    public const string Folder = "savegames";

    /// <summary>The extension of a profile's save files.</summary>
    public const string Extension = ".igi2save";

    /// <summary>Load result: restart the mission from its start (<c>Mission.cs</c><c>:17</c>).</summary>
    public const int RestartMission = 12345678;

    /// <summary>The pause menu's restart key (<c>Mission.cs</c><c>:265</c>).</summary>
    public const string RestartMissionKey = "menusystem/Restart Mission";

    /// <summary>The <c>[Mission Time]</c> heading key (<c>Mission.cs</c><c>:2017</c>).</summary>
    public const string MissionTimeKey = "menusystem/Mission Time";

    /// <summary>The short tag of a weapon manager's part (<c>savestates2.cs</c><c>:355</c>).</summary>
    public const string WeaponPart = "WeaponHandler";

    /// <summary>The autosave entry's extra text translation key (<c>Mission.cs</c><c>:2021</c>).</summary>
    public const string QuickSaveKey = "menusystem/Quicksave";

    /// <param name="directory">The profile root directory.</param>
    public Igi2SaveSlots(string directory)
        : base(directory, Folder, Extension, 0x3F)
    {
    }

    /// <summary>Where a (profile, difficulty, mission, slot) save lives (<c>Util.cs</c><c>:1026-1033</c>).</summary>
    public static string SlotFileName(SaveOwner owner, int slot)
        => FileName(Folder, Extension, owner, slot);

    /// <summary>Splits a file name back into (profile, difficulty, mission, slot) parts
    /// (<c>Util.cs</c><c>:1038-1049</c>).</summary>
    public static bool TryParseSlotFileName(
        string fileName, out SaveOwner owner, out int slot)
        => TryParseFileName(fileName, Extension, out owner, out slot);

    /// <summary>The carry-over file (<c>Mission.cs</c><c>:2021-2023</c>:
    /// <c>savegames/missions/co{profile}{difficulty}{mission}.qsc</c>).</summary>
    public static string CarryOverFileName(SaveOwner owner)
        => string.Create(
            CultureInfo.InvariantCulture,
            $"{Folder}/missions/co{owner.Profile:00}{owner.Difficulty:00}{owner.Mission:00}.qsc");

    /// <summary>The save load menu's rows (<c>Mission.cs</c><c>:1990-2033</c>): one per save
    /// that is valid — the date and time, the last (autosave) slot's "Quicksave", and the
    /// recorded mission time — then the "Restart Mission" entry.</summary>
    public IReadOnlyList<Igi2SaveListing> Listings(
        SaveOwner owner, Func<string, string> translate)
    {
        ArgumentNullException.ThrowIfNull(translate);
        List<Igi2SaveListing> entries = new();
        // Slots 0 to 5 are the only ones listed; a save in any higher slot never gets a row.
        for (int slot = 0; slot <= 5; slot++)
        {
            SaveInfo info = Check(owner, slot);
            if (!info.IsValid)
            {
                continue; // a slot without a save just gets no row
            }

            // The row's date is read separately from the slot check above, so it needs the save to
            // still exist when read.
            DateTime date = WrittenAt(owner, slot);
            // The date and time follow the current culture, so the same save reads differently on
            // other machines; the file names stay invariant.
            string text = string.Create(
                CultureInfo.CurrentCulture, $"({date:d} {date:T})");
            string time = translate(MissionTimeKey) + ": "
                + SaveRules.MissionTime(info.Ticks);

            // Only slot 5, the last one listed, is the autosave and carries the translated
            // "Quicksave" tag between the date and the mission time.
            bool quickSave = slot >= 5;
            string label = quickSave
                ? $"{text} [{translate(QuickSaveKey)}] {time}" : text + " " + time;
            // Save rows are finished text, so they are marked as not needing translation; the
            // restart row below is marked the other way.
            entries.Add(new Igi2SaveListing(slot, label, IsTranslated: false));
        }

        // The restart row is always added last, even when no slot holds a valid save, so the list
        // is never empty.
        entries.Add(new Igi2SaveListing(
            RestartMission, RestartMissionKey, IsTranslated: true));
        return entries;
    }

    /// <summary>Writes the carry-over file — the human player's weapon handler state
    /// (<c>Mission.cs</c><c>:2024-2038</c>).</summary>
    public bool SaveCarryOver(SaveOwner owner, FentaTec.Engine.Tasks.GameTask player) =>
        WriteText(
            CarryOverFileName(owner),
            SaveScript.CreatePart(
                player,
                WeaponPart,
                Igi2SaveFormat.Info(owner.Mission, 0),
                Igi2SaveFormat.Context()));

    /// <summary>Loads the carry-over file into <paramref name="root"/>
    /// (<c>Mission.cs</c><c>:2040-2052</c>): its save info, or the default when absent.</summary>
    public SaveInfo LoadCarryOver(SaveOwner owner, FentaTec.Engine.Tasks.GameTask root)
    {
        // A missing or unreadable carry-over file is not an error: the caller gets the default
        // save info and nothing is loaded.
        if (!TryRead(CarryOverFileName(owner), out byte[] text))
        {
            return default;
        }

        return SaveScript.Load(
            text, root, Igi2SaveFormat.Context());
    }
}
