using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FentaTec.Game.World;

/// <summary>
/// Resolves IGI `.mef` model ids to human-readable names using a catalogue embedded in the game
/// assembly (`Resources/IGIModels.json`). This is a data/diagnostic facility: looking up a name
/// must never affect behaviour or determinism. Unknown ids simply return no name.
/// </summary>
public static partial class ModelNameRegistry
{
    /// <summary>
    /// Built once on first use of the class; an empty catalogue is kept if the resource is missing
    /// or malformed, so every lookup then returns no name.
    /// </summary>
    private static readonly Dictionary<string, string> ModelIdToName = LoadCatalog();

    public static string FormatModelId(string rawId)
    {
        if (string.IsNullOrWhiteSpace(rawId))
        {
            // A null id comes back as an empty string; whitespace-only ids come back unchanged.
            return rawId ?? string.Empty;
        }

        // IGI placements can carry numeric model ids with an embedded space. A legitimate model id
        // never contains whitespace, so when stripping it leaves only digits, use the joined id.
        if (rawId.Any(char.IsWhiteSpace))
        {
            string joined = new string(rawId.Where(character => !char.IsWhiteSpace(character)).ToArray());
            if (joined.All(char.IsDigit))
            {
                // "911 00104" becomes "91100104" and is then split below; "ab c" keeps its space
                // because the joined form is not all digits.
                rawId = joined;
            }
        }

        // An id that already has an underscore is treated as formatted, so formatting it again
        // never changes it.
        if (rawId.Contains('_'))
        {
            return rawId;
        }

        // "91100104" -> "911_00_104".
        Match match = RawModelIdRegex().Match(rawId);
        if (match.Success)
        {
            string prefix = match.Groups[1].Value;
            string suffix = match.Groups[2].Value;
            string digit = match.Groups[3].Value;
            string remainder = match.Groups[4].Value;

            // At least six leading digits are needed; anything after the sixth digit is kept
            // unchanged after the third group.
            return $"{prefix}_{suffix}_{digit}{remainder}";
        }

        return rawId;
    }

    /// <summary>
    /// Any characters are accepted after the first six digits, so "911001abc" becomes
    /// "911_00_1abc".
    /// </summary>
    [GeneratedRegex(@"^(\d{3})(\d{2})(\d{1})(.*)$")]
    private static partial Regex RawModelIdRegex();

    public static bool TryGetModelName(string modelId, out string modelName)
    {
        string formatted = FormatModelId(modelId);
        // The catalogue compares ids ignoring case, so "911_00_104" and an upper-case form of it
        // find the same entry.
        return ModelIdToName.TryGetValue(formatted, out modelName!);
    }

    public static string DescribeModel(string rawId)
    {
        string formatted = FormatModelId(rawId);
        // Passing the formatted id formats it a second time, which changes nothing because the
        // formatted id already holds its underscore.
        if (TryGetModelName(formatted, out string modelName))
        {
            return $"{formatted} ({modelName})";
        }

        return formatted;
    }

    private static Dictionary<string, string> LoadCatalog()
    {
        var catalog = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        try
        {
            using Stream? stream = typeof(ModelNameRegistry).Assembly
                .GetManifestResourceStream("FentaTec.Game.Resources.IGIModels.json");
            if (stream is null)
            {
                return catalog;
            }

            using JsonDocument document = JsonDocument.Parse(stream);
            foreach (JsonElement entry in document.RootElement.EnumerateArray())
            {
                if (entry.TryGetProperty("ModelId", out JsonElement idProp) &&
                    entry.TryGetProperty("ModelName", out JsonElement nameProp))
                {
                    string? modelId = idProp.GetString();
                    string? modelName = nameProp.GetString();
                    if (!string.IsNullOrEmpty(modelId) && !string.IsNullOrEmpty(modelName))
                    {
                        // A repeated id in the catalogue overwrites the earlier name, so the last
                        // entry wins; entries with an empty id or name are dropped.
                        catalog[modelId] = modelName;
                    }
                }
            }
        }
        catch
        {
            // Missing or malformed catalogue degrades to "no name" rather than failing the game.
        }

        return catalog;
    }
}
