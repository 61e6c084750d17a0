using System;
using System.Collections.Generic;
using System.Text.Json;
using FentaTec.Core.Diagnostics;

namespace FentaTec.Game.World;

/// <summary>
/// Describes which archive models are emissive — lit white from within rather than lit by a
/// fixed per-instance tint — and how bright they read.
/// </summary>
public sealed class LampManifest
{
    /// <summary>Diagnostics category for the manifest's messages.</summary>
    private const string LogCategory = "Emissive";

    /// <summary>
    /// The title an entry applies under when it names none. Entries that do not say otherwise
    /// apply only to it.
    /// </summary>
    public const string DefaultTitle = "igi1";

    /// <summary>
    /// Filled only through ReadEntry; the order kept here is the order For returns its matches in.
    /// </summary>
    private readonly List<Entry> _entries = new();

    /// <summary>A manifest with no entries. The neutral value before one is loaded.</summary>
    public static LampManifest Empty { get; } = new();

    private LampManifest()
    {
    }

    /// <summary>All entries, in the order the resources declared them.</summary>
    public IReadOnlyList<Entry> Entries => _entries;

    /// <summary>
    /// The entries that apply under the named title — those declaring it; an entry that declared
    /// none was given <see cref="DefaultTitle"/>.
    /// </summary>
    public IReadOnlyList<Entry> For(string title)
    {
        // A fresh list each call, so a caller holding one result is never changed by a later
        // lookup.
        List<Entry> list = new();
        foreach (Entry entry in _entries)
        {
            // Titles match without regard to case, so "IGI1" also selects entries given
            // DefaultTitle.
            if (string.Equals(entry.Title, title, StringComparison.OrdinalIgnoreCase))
                list.Add(entry);
        }

        return list;
    }

    /// <summary>
    /// Reads the manifest file: a JSON array of entries, kept in the file's order. An entry
    /// without a model is skipped. A missing file gives <see cref="Empty"/> quietly; an
    /// unreadable one gives it with a warning.
    /// </summary>
    public static LampManifest Load(string path, IFentaTecLogger? logger = null)
    {
        if (!File.Exists(path))
            return Empty;

        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                logger?.Warning(LogCategory, $"The lamp manifest {path} is not a list of entries.");
                return Empty;
            }

            LampManifest manifest = new();
            foreach (JsonElement element in document.RootElement.EnumerateArray())
            {
                if (ReadEntry(element) is { } entry)
                    manifest._entries.Add(entry);
            }

            logger?.Information(LogCategory, $"Lamp manifest: {manifest._entries.Count} entr(ies) from {path}.");
            return manifest;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException or FormatException)
        {
            logger?.Warning(LogCategory, $"Could not read the lamp manifest {path}: {e.Message}");
            return Empty;
        }
    }

    /// <summary>
    /// Reads one entry, or <c>null</c> when it carries no model name. The remaining fields default
    /// to a radiance of 3, a lamp, no note and <see cref="DefaultTitle"/>.
    /// </summary>
    private static Entry? ReadEntry(JsonElement element)
    {
        // An entry with no object shape, no model or an empty model name is skipped, not
        // defaulted.
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty("model", out JsonElement modelEl) || string.IsNullOrEmpty(modelEl.GetString()))
            return null;

        List<string> textures = new();
        if (element.TryGetProperty("textures", out JsonElement texEl) && texEl.ValueKind == JsonValueKind.Array)
        {
            // Empty or non-string texture names are dropped, so an array of blanks gives an empty
            // list.
            foreach (JsonElement item in texEl.EnumerateArray())
            {
                string? name = item.GetString();
                if (!string.IsNullOrEmpty(name))
                    textures.Add(name);
            }
        }

        string model = modelEl.GetString()!;
        IReadOnlyList<string> modelTextures = textures;
        // A radiance given as anything but a number falls back to 3.
        float radiance = element.TryGetProperty("radiance", out JsonElement radEl) && radEl.ValueKind == JsonValueKind.Number ? radEl.GetSingle() : 3.0f;
        // Only an explicit false clears IsLamp; a missing key, true, null or a string all leave it
        // a lamp.
        bool isLamp = !element.TryGetProperty("lamp", out JsonElement lampEl) || lampEl.ValueKind != JsonValueKind.False;
        string note = element.TryGetProperty("note", out JsonElement noteEl) ? noteEl.GetString() ?? string.Empty : string.Empty;
        // An empty title counts as none, so "" becomes DefaultTitle rather than a title of its
        // own.
        string title = element.TryGetProperty("title", out JsonElement titleEl) && !string.IsNullOrEmpty(titleEl.GetString()) ? titleEl.GetString()! : DefaultTitle;
        return new Entry(model, modelTextures, radiance, isLamp, note, title);
    }

    /// <summary>
    /// One emissive model.
    /// </summary>
    /// <param name="Model">The model file.</param>
    /// <param name="Textures">
    /// The diffuse texture files recognised as the emissive element.
    /// </param>
    /// <param name="Radiance">
    /// How far the element glows past unity.
    /// </param>
    /// <param name="IsLamp">
    /// True for a physical emitting part — a lamp, a light, a bulb — unless the entry says otherwise.
    /// </param>
    /// <param name="Note">Provenance: where the technique and the figures come from.</param>
    /// <param name="Title">The title the entry applies under; <see cref="DefaultTitle"/> otherwise.</param>
    public readonly record struct Entry(string Model, IReadOnlyList<string> Textures, float Radiance, bool IsLamp, string Note, string Title = DefaultTitle);
}
