using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using FentaTec.Core.Content;
using FentaTec.Core.Graphics;

namespace FentaTec.Frontend.Saves;

/// <summary>
/// The save-slot manifest.
///
/// One <c>saves.json</c> plus a screenshot PNG per slot, under the directory the store was created with.
///
/// <para>The store is keyed by (<seealso cref="SaveSlot.ProfileName"/>, <c>Slot</c>) pairs.</para>
///
/// <para><b>A corrupt manifest is not a disaster.</b> <see cref="Reload"/> swallows I/O and parse errors
/// and comes up empty.</para>
/// </summary>
public sealed partial class SaveSlotStore
{
    private const string ManifestName = "saves.json";

    private readonly string _directory;
    private readonly List<SaveSlot> _slots = [];

    public SaveSlotStore(string directory)
    {
        ArgumentNullException.ThrowIfNull(directory);
        _directory = directory;
        Reload();
    }

    public IReadOnlyList<SaveSlot> Slots => _slots;

    public string Directory => _directory;

    public void Reload()
    {
        _slots.Clear();
        string path = Path.Combine(_directory, ManifestName);
        if (!File.Exists(path)) return;

        try
        {
            // A manifest containing the JSON literal null deserializes to null and is treated as
            // empty.
            var loaded = JsonSerializer.Deserialize(File.ReadAllText(path), SaveSlotJsonContext.Default.SaveSlotArray);
            if (loaded is { })
            {
                _slots.AddRange(loaded);
                // Entries are kept ordered by slot number so Slots enumerates in slot order and
                // Find(int) returns the lowest-sorted match.
                _slots.Sort((a, b) => a.Slot.CompareTo(b.Slot));
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // A partly loaded list is discarded, so the store comes up empty rather than
            // half-filled.
            _slots.Clear();
        }
    }

    /// <summary>First slot numbered <paramref name="slot"/>, whatever its profile, or <c>null</c>.</summary>
    public SaveSlot? Find(int slot)
    {
        return _slots.Find(s => s.Slot == slot);
    }

    /// <summary>Slot for (<paramref name="profileName"/>, <paramref name="slot"/>), or <c>null</c>.</summary>
    public SaveSlot? Find(string profileName, int slot)
    {
        ArgumentNullException.ThrowIfNull(profileName);
        return _slots.Find(s => s.Slot == slot && string.Equals(s.ProfileName, profileName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Writes (or overwrites) the slot for (<paramref name="profileName"/>, <paramref name="slot"/>) —
    /// screenshot first, manifest second.
    ///
    /// The OLD screenshot is deleted before the new one is written: it may be named differently (say,
    /// the profile name's casing changed), and leaving it behind would grow the save directory slowly forever.
    /// </summary>
    /// <param name="mods">
    /// The active mod stack at save time; <c>null</c> or empty stores none.
    /// </param>
    public SaveSlot Save(int slot, string profileName, int missionId, string missionName, DateTimeOffset savedAt,
                         ReadOnlySpan<Bgra32> screenshot, int width, int height, IReadOnlyList<ModReference>? mods = null)
    {
        // Created here as well as in Flush, because the PNG is written before the manifest.
        System.IO.Directory.CreateDirectory(_directory);

        // Same profile + same slot number replaces the prior save — profile is part of the filename and
        // of the in-memory key.
        var existing = Find(profileName, slot);
        // This runs before the new PNG is written, so when the old and new file names are the
        // same, the fresh screenshot is not the one deleted.
        if (existing is not null) DeleteScreenshot(existing);

        string? screenshotFile = null;
        if (!screenshot.IsEmpty)
        {
            // Extra pixels past width × height are allowed and cut off by the slice below; fewer
            // throw before any file is touched.
            if (screenshot.Length < width * height)
                throw new ArgumentException($"Screenshot is {screenshot.Length} pixels, need {width}×{height}.", nameof(screenshot));
            screenshotFile = ScreenshotFileName(slot, profileName);
            PngWriter.Write(Path.Combine(_directory, screenshotFile), screenshot[..(width * height)], width, height);
        }

        var entry = new SaveSlot(slot, profileName, missionId, missionName, savedAt, screenshotFile)
        {
            Mods = mods is { Count: > 0 } ? [.. mods] : null,
        };

        // RemoveAll rather than a single Remove, so a manifest that somehow holds duplicate
        // (profile, slot) pairs comes out with exactly one entry.
        _slots.RemoveAll(s => s.Slot == slot && string.Equals(s.ProfileName, profileName, StringComparison.OrdinalIgnoreCase));
        _slots.Add(entry);
        // List.Sort is not stable, so slots sharing a number under different profiles may swap
        // places on each save. Only the order by slot number is kept.
        _slots.Sort((a, b) => a.Slot.CompareTo(b.Slot));
        Flush();
        return entry;
    }

    /// <summary>Deletes the slot with the given number. Slot doesn't exist → <c>false</c>.</summary>
    public bool Delete(int slot)
    {
        // Without a profile this picks the first slot with that number in sort order. With several
        // profiles sharing the number, which one is removed is not fixed.
        var existing = Find(slot);
        if (existing is null) return false;
        return Delete(existing.ProfileName, slot);
    }

    /// <summary>Deletes slot (<paramref name="profileName"/>, <paramref name="slot"/>). Slot doesn't exist → <c>false</c>.</summary>
    public bool Delete(string profileName, int slot)
    {
        ArgumentNullException.ThrowIfNull(profileName);
        var existing = Find(profileName, slot);
        if (existing is null) return false;

        _slots.RemoveAll(s => s.Slot == slot && string.Equals(s.ProfileName, profileName, StringComparison.OrdinalIgnoreCase));
        DeleteScreenshot(existing);
        Flush();
        return true;
    }

    /// <summary>
    /// Deletes every slot saved under <paramref name="profileName"/>. Returns the number removed.
    /// </summary>
    public int DeleteByProfile(string profileName)
    {
        ArgumentNullException.ThrowIfNull(profileName);
        // The matches are copied with ToArray first, because Delete changes _slots and would break
        // a live enumeration.
        var removed = _slots.Where(slot => string.Equals(slot.ProfileName, profileName, StringComparison.OrdinalIgnoreCase)).ToArray();
        foreach (var slot in removed)
            Delete(slot.ProfileName, slot.Slot);
        return removed.Length;
    }

    /// <summary>
    /// Re-keys every slot saved under <paramref name="profileName"/> onto <paramref name="newName"/> — the
    /// manager's rename, which must follow the saves so nothing is orphaned. Returns the number moved.
    /// </summary>
    public int RenameProfile(string profileName, string newName)
    {
        ArgumentNullException.ThrowIfNull(profileName);
        ArgumentException.ThrowIfNullOrWhiteSpace(newName);
        // Renaming a profile onto its exact own name is a no-op — there's nothing to re-key.
        if (string.Equals(profileName, newName, StringComparison.Ordinal)) return 0;

        int moved = 0;
        for (int i = 0; i < _slots.Count; i++)
        {
            var slot = _slots[i];
            if (string.Equals(slot.ProfileName, profileName, StringComparison.OrdinalIgnoreCase))
            {
                _slots[i] = slot with
                {
                    ProfileName = newName,
                    ScreenshotFile = MoveScreenshot(slot, newName),
                };
                moved++;
            }
        }
        // The manifest is written only if something changed; renaming a profile with no saves
        // leaves the file untouched.
        if (moved > 0) Flush();
        return moved;
    }

    /// <summary>
    /// Renames slot <paramref name="slot"/>'s screenshot file on disk to match the profile it now belongs
    /// to, returning the new file name (or <c>null</c> when the slot has no screenshot). A file that's
    /// already under the right name, or that isn't on disk, is left alone; a move that fails (file held
    /// open, access denied) keeps the OLD name on the slot rather than pointing the manifest at a file that
    /// isn't where it claims to be.
    /// </summary>
    private string? MoveScreenshot(SaveSlot slot, string newName)
    {
        string? oldFile = slot.ScreenshotFile;
        if (oldFile is null) return null;

        string newFile = ScreenshotFileName(slot.Slot, newName);
        string oldPath = Path.Combine(_directory, oldFile);
        // Casing alone never changes the target file: the comparison ignores case, so a rename
        // that only changes case keeps the old file and name.
        if (string.Equals(oldFile, newFile, StringComparison.OrdinalIgnoreCase) || !File.Exists(oldPath))
            return oldFile;

        try
        {
            // overwrite: true lets a leftover file from an earlier save under the new profile name
            // be replaced instead of failing the whole rename.
            File.Move(oldPath, Path.Combine(_directory, newFile), overwrite: true);
            return newFile;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return oldFile;
        }
    }

    /// <summary>The on-disk path of a slot's screenshot, or <c>null</c> if it has none.</summary>
    public string? ScreenshotPath(SaveSlot slot)
    {
        ArgumentNullException.ThrowIfNull(slot);
        return slot.ScreenshotFile is string file ? Path.Combine(_directory, file) : null;
    }

    private void Flush()
    {
        System.IO.Directory.CreateDirectory(_directory);
        string path = Path.Combine(_directory, ManifestName);
        // The list is written in full each time. A failed write leaves memory ahead of disk until
        // the next Flush succeeds.
        try { File.WriteAllText(path, JsonSerializer.Serialize(_slots.ToArray(), SaveSlotJsonContext.Default.SaveSlotArray)); }
        catch (IOException) { /* A manifest that can't be written leaves the in-memory list as it is; the caller is told. */ throw; }
    }

    private static string ScreenshotFileName(int slot, string profileName)
    {
        // The profile name is hex-encoded so any characters it holds, including path separators,
        // give a valid file name. Example: slot 3, profile "Ab" gives "slot-3-4162.png".
        byte[] utf8 = System.Text.Encoding.UTF8.GetBytes(profileName);
        return $"slot-{slot}-{Convert.ToHexString(utf8)}.png";
    }

    private void DeleteScreenshot(SaveSlot slot)
    {
        if (slot.ScreenshotFile is null) return;
        string path = Path.Combine(_directory, slot.ScreenshotFile);
        if (!File.Exists(path)) return;
        try { File.Delete(path); }
        catch (IOException) { /* A file that won't delete is a PNG nothing reads, not a save that won't load. */ }
    }

    [JsonSourceGenerationOptions(WriteIndented = true)]
    [JsonSerializable(typeof(SaveSlot[]))]
    private sealed partial class SaveSlotJsonContext : JsonSerializerContext;
}
