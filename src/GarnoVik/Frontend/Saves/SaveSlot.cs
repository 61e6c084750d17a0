/*
 * Holds the metadata for one saved game: slot number, profile, mission, save time, optional
 * screenshot file and an optional list of mods.
 */
using System;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using GarnoVik.Core.Content;

namespace GarnoVik.Frontend.Saves;

public sealed record SaveSlot(
    int Slot, string ProfileName, int MissionId, string MissionName,
    DateTimeOffset SavedAt, string? ScreenshotFile)
{
    public IReadOnlyList<ModReference>? Mods { get; init; }
}
