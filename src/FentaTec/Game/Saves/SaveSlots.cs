using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Saves;

/// <summary>The folder of the save files and the routes to one of its files.</summary>
public class SaveSlots
{
    private readonly string _directory;
    private readonly string _folder;
    private readonly string _extension;
    private readonly SaveContext _headers;

    public SaveSlots(string directory, string folder, string extension, int version)
    {
        _directory = directory ?? throw new ArgumentNullException(nameof(directory));
        _folder = folder ?? throw new ArgumentNullException(nameof(folder));
        _extension = extension ?? throw new ArgumentNullException(nameof(extension));
        _headers = new SaveContext { Version = version };
    }

    /// <summary>The folder the save files live in.</summary>
    public string Directory => _directory;

    /// <summary>The save version the headers are checked against.</summary>
    public int Version => _headers.Version;

    /// <summary>The file name of <paramref name="slot"/> for an owner.</summary>
    public static string FileName(string folder, string extension, SaveOwner owner, int slot)
    {
        // The owner and slot are joined by '-', so a negative number adds another '-' and the name
        // no longer parses back into four parts.
        return string.Create(CultureInfo.InvariantCulture, $"{folder}/{owner.Profile}-{owner.Difficulty}-{owner.Mission}-{slot}{extension}");
    }

    /// <summary>Reads an owner and a slot back out of a save file's name.</summary>
    public static bool TryParseFileName(string fileName, string extension, out SaveOwner owner, out int slot)
    {
        ArgumentNullException.ThrowIfNull(fileName);
        ArgumentNullException.ThrowIfNull(extension);
        owner = default;
        slot = 0;

        string name = Path.GetFileName(fileName);
        if (!name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Exactly four dash-separated integers are needed, in the order profile, difficulty,
        // mission, slot.
        string[] parts = name[..^extension.Length].Split('-');
        var values = new int[4];
        // values[i] is filled as each part parses, and All stops at the first failure, so on false
        // only the earlier entries are set.
        if (parts.Length != 4 || !parts.Select((p, i) =>
            int.TryParse(p, NumberStyles.Integer, CultureInfo.InvariantCulture, out values[i])).All(ok => ok))
        {
            return false;
        }

        owner = new SaveOwner(values[0], values[1], values[2]);
        slot = values[3];
        return true;
    }

    /// <summary>The file a slot is saved to.</summary>
    public string SlotFile(SaveOwner owner, int slot)
    {
        return FileName(_folder, _extension, owner, slot);
    }

    /// <summary>The location of a file under the save folder.</summary>
    public string PathOf(string relative)
    {
        ArgumentNullException.ThrowIfNull(relative);
        // Names are built with '/', so it is turned into the platform separator before joining
        // with the folder.
        return Path.Combine(_directory, relative.Replace('/', Path.DirectorySeparatorChar));
    }

    /// <summary>When a slot was last saved.</summary>
    public DateTime WrittenAt(SaveOwner owner, int slot) =>
        File.GetLastWriteTime(PathOf(SlotFile(owner, slot)));

    /// <summary>Saves a task tree to a slot.</summary>
    public bool Save(SaveOwner owner, int slot, GameTask root, int ticks, SaveContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The info is built from the owner's mission and the given ticks, not from anything stored
        // in this instance.
        return WriteText(SlotFile(owner, slot), SaveScript.Create(root, context.Info(owner.Mission, ticks), context));
    }

    /// <summary>The header and labels of a save file, without loading it.</summary>
    public SaveInfo Check(SaveOwner owner, int slot)
    {
        // A missing, empty or unreadable file gives a default info, which is what callers check as
        // not valid.
        return !TryRead(SlotFile(owner, slot), out byte[] file)
            ? default
            : SaveScript.Check(file, _headers);
    }

    /// <summary>Loads a task tree from a slot.</summary>
    public SaveInfo Load(SaveOwner owner, int slot, GameTask root, SaveContext context)
    {
        return !TryRead(SlotFile(owner, slot), out byte[] file)
            ? default
            : SaveScript.Load(file, root, context, null);
    }

    /// <summary>
    /// The most recently saved valid slot of an owner, if any (for the quick-load and the continue).
    /// </summary>
    public bool TryFindNewest(SaveOwner owner, out int slot)
    {
        slot = -1;
        DateTime newest = DateTime.MinValue;
        // The loop includes the quick-save slot, so a quick-save newer than every menu slot wins.
        for (int i = 0; i <= SaveRules.QuickSave; i++)
        {
            if (!Check(owner, i).IsValid) continue;
            // UTC times are compared so that a change of local time cannot reorder the saves.
            DateTime written = File.GetLastWriteTimeUtc(PathOf(SlotFile(owner, i)));
            // A strict greater-than means a tie keeps the lower slot.
            if (written > newest) { newest = written; slot = i; }
        }
        return slot >= 0;
    }

    /// <summary>How many of a profile's difficulty's slots hold a manual save.</summary>
    public int CountValid(SaveOwner owner) =>
        Enumerable.Range(0, SaveRules.MenuSlots).Count(i => Check(owner, i).IsValid);

    /// <summary>Writes a file in the save folder.</summary>
    public bool WriteText(string relative, string script)
    {
        // While the save lock is held nothing is written, and the caller gets false just as for an
        // IO failure.
        if (script is null || SaveGameLock.IsHeld)
        {
            return false;
        }

        try
        {
            string path = PathOf(relative);
            // The save folder is created on the first write.
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Latin-1 maps each char to one byte, so any char above 255 is not written as itself.
            File.WriteAllText(path, script, Encoding.Latin1);
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>Reads a file from the save folder, empty when it is missing or unreadable.</summary>
    public bool TryRead(string relative, out byte[] file)
    {
        // Reads are refused while the lock is held, so a file being written is never read half
        // done.
        if (SaveGameLock.IsHeld)
        {
            file = [];
            return false;
        }

        try
        {
            string path = PathOf(relative);
            file = File.Exists(path) ? File.ReadAllBytes(path) : [];
        }
        catch (IOException) { file = []; }
        catch (UnauthorizedAccessException) { file = []; }
        // An empty file counts as missing.
        return file.Length != 0;
    }
}
