/*
 * Saves quick-save slots with SaveSlotStore into a temporary directory, then opens a second store
 * over the same directory. This checks that slots, screenshots and profile renames persist on
 * disk.
 */
using FentaTec.Core.Graphics;
using FentaTec.Frontend.Saves;

namespace FentaTec.Tests.Frontend;

/// <summary>The quick-save slot list as the load screen reads it back from disk.</summary>
public sealed class SaveSlotStoreTests : IDisposable
{
    /// <summary>
    /// Each test instance gets a fresh directory, and Dispose removes it only if a save created it.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "fentatec-saves-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_directory))
            Directory.Delete(_directory, recursive: true);
    }

    [Fact]
    public void SavedSlotsAreListedInSlotOrderByANewStoreAndASecondSaveReplacesTheFirst()
    {
        var store = new SaveSlotStore(_directory);
        var when = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);
        // The arguments are slot, profile, mission id, mission name, time, pixels, and their width
        // and height. Slot 1 is saved with no pixels at 0×0.
        store.Save(2, "Jones", 3, "Mission 3", when, new Bgra32[4], 2, 2);
        store.Save(1, "Jones", 1, "Mission 1", when, ReadOnlySpan<Bgra32>.Empty, 0, 0);
        store.Save(2, "Jones", 4, "Mission 4", when.AddHours(1), new Bgra32[4], 2, 2);

        var reread = new SaveSlotStore(_directory);

        Assert.Equal([1, 2], reread.Slots.Select(slot => slot.Slot));
        // Profile names match regardless of case, and slot 2 holds the second save's mission and
        // time.
        var second = reread.Find("JONES", 2)!;
        Assert.Equal((4, "Mission 4", when.AddHours(1)), (second.MissionId, second.MissionName, second.SavedAt));
        Assert.True(File.Exists(reread.ScreenshotPath(second)));
        // A save with no pixels gets no screenshot file.
        Assert.Null(reread.ScreenshotPath(reread.Find(1)!));
    }

    [Fact]
    public void RenamingAProfileCarriesItsSlotsAndScreenshotsAlong()
    {
        var store = new SaveSlotStore(_directory);
        var old = store.Save(1, "Jones", 1, "Mission 1", DateTimeOffset.UnixEpoch, new Bgra32[1], 1, 1);

        // Returns the one slot that was moved, and its screenshot moves with it to the new
        // profile's path.
        Assert.Equal(1, store.RenameProfile("Jones", "Anya"));

        var moved = new SaveSlotStore(_directory).Find("Anya", 1)!;
        Assert.True(File.Exists(store.ScreenshotPath(moved)));
        Assert.False(File.Exists(store.ScreenshotPath(old)));
        Assert.Null(store.Find("Jones", 1));
    }

    [Fact]
    public void ACorruptManifestComesUpEmpty()
    {
        Directory.CreateDirectory(_directory);
        // A manifest that is not valid JSON gives an empty slot list instead of an exception.
        File.WriteAllText(Path.Combine(_directory, "saves.json"), "[{ not json");

        Assert.Empty(new SaveSlotStore(_directory).Slots);
    }
}
