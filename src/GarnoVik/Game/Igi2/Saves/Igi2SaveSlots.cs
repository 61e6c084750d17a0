using GarnoVik.Engine.Tasks;
using GarnoVik.Game.Igi2.Interaction;
using GarnoVik.Game.Igi2.Scripting;
using GarnoVik.Scripting.Runtime;

namespace GarnoVik.Game.Igi2.Saves;

/// <summary>
/// The menu save and load of <c>savegames/</c>. Every failed read or write degrades to an
/// empty result rather than propagating, so a missing or read-only folder never stops the
/// game.
/// </summary>
public sealed class Igi2SaveSlots
{
    /// <summary>The slots the menu shows, numbered 0 to 4</summary>
    public const int MenuSlots = 5;

    /// <summary>The quicksave slot</summary>
    public const int QuickSave = 5;

    /// <summary>The pseudo-slot the save screen uses to restart the mission.</summary>
    public const int RestartMission = 12_345_678;

    /// <summary>The translation key of the pseudo-slot.</summary>
    public const string RestartMissionKey = "menusystem/Restart Mission";

    /// <summary>The translation key of the level row.</summary>
    public const string MissionTimeKey = "menusystem/Mission Time";

    /// <summary>The translation key of the quicksave tag.</summary>
    public const string QuickSaveKey = "menusystem/Quicksave";

    /// <summary>
    /// Relative paths built by the static name helpers are resolved against this folder only
    /// through PathOf, so every file access goes through one root.
    /// </summary>
    private readonly string _directory;

    /// <summary>Initializes the save folder reader and writer</summary>
    /// <param name="directory">The data directory holding <c>savegames/</c></param>
    public Igi2SaveSlots(string directory) => _directory = directory ?? throw new ArgumentNullException(nameof(directory));

    /// <summary>The data directory the slots are relative to</summary>
    public string Directory => _directory;

    /// <summary>The file of one save slot</summary>
    /// <param name="owner">Who the set belongs to</param>
    /// <param name="slot">The slot number</param>
    public static string SlotFileName(Igi2SaveOwner owner, int slot) => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"savegames/{owner.Profile}-{owner.Difficulty}-{owner.Mission}-{slot}.igi2save");

    /// <summary>Parses a save slot file name into its owner and slot</summary>
    /// <param name="fileName">A file name or a path ending in a save file name</param>
    /// <param name="owner">The owner on success</param>
    /// <param name="slot">The slot on success</param>
    public static bool TryParseSlotFileName(string fileName, out Igi2SaveOwner owner, out int slot)
    {
        // On failure the outputs stay zeroed, so a caller that ignores the result sees profile,
        // difficulty, mission and slot all zero.
        ArgumentNullException.ThrowIfNull(fileName);
        owner = default;
        slot = 0;
        string file = System.IO.Path.GetFileName(fileName);
        if (!file.EndsWith(".igi2save", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // Exactly four dash-separated integers are required. A negative number adds a dash and
        // splits into more parts, so a name such as 1--2-3-4 is rejected.
        string[] parts = file[..^".igi2save".Length].Split('-');
        int[] values = new int[4];
        // values[i] is written inside the lambda, and All stops at the first failure. A true
        // result therefore means all four entries were filled in order.
        if (parts.Length != 4 || !parts.Select((p, i) => int.TryParse(p, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out values[i])).All(ok => ok))
        {
            return false;
        }
        owner = new Igi2SaveOwner(values[0], values[1], values[2]);
        slot = values[3];
        return true;
    }

    /// <summary>The carry-over file the running mission leaves for the next one</summary>
    public static string CarryOverFileName(Igi2SaveOwner owner) => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"savegames/missions/co{owner.Profile:00}{owner.Difficulty:00}{owner.Mission:00}.qsc");

    /// <summary>The number of save slots a difficulty makes available, zero when none.</summary>
    /// <param name="difficulty">The difficulty</param>
    public static int AvailableSlots(int difficulty) => difficulty switch
    {
        0 => 3,
        1 => 2,
        _ => 0,
    };

    /// <summary>The time mission time ticks show as, rounded down to whole seconds.</summary>
    /// <param name="ticks">Thirty ticks per second</param>
    public static string MissionTime(int ticks)
    {
        // Integer division drops partial seconds. For example, 3725 ticks is 124 seconds and shows
        // as 0:02:04. Hours are not wrapped, so long times show as 25:00:00 and beyond.
        int seconds = ticks / 30;
        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{seconds / 3600}:{seconds % 3600 / 60:00}:{seconds % 3600 % 60:00}");
    }

    /// <summary>The full path of a file relative to the data directory</summary>
    /// <param name="relative">The relative path, with forward slashes</param>
    public string PathOf(string relative) => System.IO.Path.Combine(_directory, relative.Replace('/', System.IO.Path.DirectorySeparatorChar));

    /// <summary>Writes the current game into a slot file</summary>
    /// <param name="owner">Who the set belongs to</param>
    /// <param name="slot">The slot number</param>
    /// <param name="root">The running task tree of the current level</param>
    /// <param name="ticks">The mission time of the save</param>
    /// <param name="glass">The level's glass containers, or null when there are none</param>
    public bool Save(Igi2SaveOwner owner, int slot, GameTask root, int ticks, Igi2GlassContainer? glass = null) => WriteText(SlotFileName(owner, slot), Igi2SaveGame.Create(root, new Igi2SaveInfo(63, owner.Mission, ticks), glass));

    /// <summary>Reads the header of a slot, invalid when the slot is empty or unreadable.</summary>
    public Igi2SaveInfo Check(Igi2SaveOwner owner, int slot) => TryRead(SlotFileName(owner, slot), out byte[] file)
        ? Igi2SaveGame.CheckFile(file)
        : default;

    /// <summary>Restores a slot into a running task tree</summary>
    /// <param name="owner">Who the set belongs to</param>
    /// <param name="slot">The slot number</param>
    /// <param name="root">The task tree to restore into</param>
    /// <param name="natives">The level's natives</param>
    /// <param name="functions">The functions the level was built with</param>
    /// <param name="glass">The level's glass containers, or null when there are none</param>
    public Igi2SaveInfo Load(Igi2SaveOwner owner, int slot, GameTask root, NativeRegistry natives, Igi2ScriptFunctions functions, Igi2GlassContainer? glass = null) => TryRead(SlotFileName(owner, slot), out byte[] file) && Igi2SaveGame.CheckFile(file) is { IsValid: true }
        ? Igi2SaveGame.LoadFile(file, root, natives, functions, null, glass)
        : default;

    /// <summary>The newest valid save slot of a set.</summary>
    /// <param name="owner">Who the set belongs to</param>
    /// <param name="slot">The slot found, when one is</param>
    public bool TryFindNewest(Igi2SaveOwner owner, out int slot)
    {
        // A -1 result with a false return means no valid slot was found. Ties keep the lower slot,
        // because only a strictly later time replaces it.
        slot = -1;
        System.DateTime newest = System.DateTime.MinValue;
        // The upper bound includes QuickSave, so the quicksave competes with the menu slots 0 to 4
        // for newest.
        for (int i = 0; i <= QuickSave; i++)
        {
            if (Check(owner, i).IsValid)
            {
                // Newest is taken from the file's UTC write time, not from anything in the save
                // header. Copying or touching a file changes the result.
                System.DateTime time = System.IO.File.GetLastWriteTimeUtc(PathOf(SlotFileName(owner, i)));
                if (time > newest)
                {
                    newest = time;
                    slot = i;
                }
            }
        }
        return slot >= 0;
    }

    /// <summary>The number of valid menu slots of a set</summary>
    public int CountValid(Igi2SaveOwner owner) => Enumerable.Range(0, MenuSlots).Count(i => Check(owner, i).IsValid);

    /// <summary>The entries the save screen lists: the valid save slots with their date and
    /// mission time, then the restart-mission entry.</summary>
    /// <param name="owner">Who the set belongs to</param>
    /// <param name="translate">Resolves a translation key</param>
    public IReadOnlyList<Igi2SaveListing> Listings(Igi2SaveOwner owner, Func<string, string> translate)
    {
        ArgumentNullException.ThrowIfNull(translate);
        var listings = new System.Collections.Generic.List<Igi2SaveListing>();
        // The quicksave is listed along with the menu slots. CountValid counts only the menu
        // slots, so it can be one less than the number of listed saves.
        for (int i = 0; i <= QuickSave; i++)
        {
            Igi2SaveInfo info = Check(owner, i);
            if (info.IsValid)
            {
                // Local time is used here because the text is shown to the player. The date and
                // time format follows the current culture, unlike the invariant formatting used
                // elsewhere.
                System.DateTime time = System.IO.File.GetLastWriteTime(PathOf(SlotFileName(owner, i)));
                string date = $"({time:d} {time:T})";
                string line = $"{translate(MissionTimeKey)}: {MissionTime(info.Ticks)}";
                listings.Add(new Igi2SaveListing(i, i >= QuickSave ? $"{date} [{translate(QuickSaveKey)}] {line}" : date + " " + line, false));
            }
        }
        // The restart entry is always added last, even when no save is valid. The list therefore
        // never comes back empty.
        listings.Add(new Igi2SaveListing(RestartMission, RestartMissionKey, true));
        return listings;
    }

    /// <summary>Writes the player's weapon set as the carry-over for the next mission</summary>
    /// <param name="owner">The set resuming with that mission</param>
    /// <param name="player">The task tree holding the player</param>
    public bool SaveCarryOver(Igi2SaveOwner owner, GameTask player) => WriteText(CarryOverFileName(owner), Igi2SaveGame.CreatePart(player, "Weapon", new Igi2SaveInfo(63, owner.Mission, 0)));

    /// <summary>Restores the carry-over of the set at mission start</summary>
    /// <param name="owner">The set resuming with that mission</param>
    /// <param name="root">The new mission's task tree</param>
    /// <param name="natives">The level's natives</param>
    /// <param name="functions">The functions the level was built with</param>
    public Igi2SaveInfo LoadCarryOver(Igi2SaveOwner owner, GameTask root, NativeRegistry natives, Igi2ScriptFunctions functions) => TryRead(CarryOverFileName(owner), out byte[] file) && Igi2SaveGame.CheckFile(file) is { IsValid: true }
        ? Igi2SaveGame.LoadFile(file, root, natives, functions, null, null)
        : default;

    /// <summary>
    /// A null script means there is nothing to save. No file is created, and an existing slot file
    /// is left as it was.
    /// </summary>
    private bool WriteText(string relative, string? script)
    {
        if (script is null)
        {
            return false;
        }
        try
        {
            string path = PathOf(relative);
            // Creates savegames/ or savegames/missions/ on first use. The path always has a
            // directory part because the relative names include a folder.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            // Latin1 maps each char to one byte, so characters above U+00FF are lost. Reading then
            // works on the raw bytes.
            System.IO.File.WriteAllText(path, script, System.Text.Encoding.Latin1);
            return true;
        }
        catch (System.IO.IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    private bool TryRead(string relative, out byte[] file)
    {
        try
        {
            string path = PathOf(relative);
            // A missing file and an empty file are treated the same way. Both give a zero-length
            // array and a false result, so an empty slot counts as absent.
            file = System.IO.File.Exists(path) ? System.IO.File.ReadAllBytes(path) : [];
        }
        catch (System.IO.IOException)
        {
            file = [];
        }
        catch (UnauthorizedAccessException)
        {
            file = [];
        }
        return file.Length > 0;
    }
}
