using FentaTec.Core.Content;

namespace FentaTec.Frontend.Saves;

/// <summary>
///         Metadata for a quick-save slot — what the Quick Save / Load slot list
///         needs to render a row. Kept small (no campaign-state blob): actually
///         restoring a run from a save is the Loader's job. A save taken without a
///         mission or profile loaded (slot 0 / empty profile name) is valid; the
///         UI shows it as empty/flat.
///     </summary>
public sealed record SaveSlot(
    int Slot,
    string ProfileName,
    int MissionId,
    string MissionName,
    DateTimeOffset SavedAt,
    string ScreenshotFile)
{
    /// <summary>
        ///         The mods this slot's save was made with (the futures-mod system), else
        ///         not set (a vanilla save). Carried on the slot so the Load screen can flag a
        ///         run that was saved under different mods than are currently enabled.
        ///     </summary>
    public IReadOnlyList<ModReference> Mods { get; init; }
}
