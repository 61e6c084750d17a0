using System.Security.Cryptography;

namespace FentaTec.Game.Igi2.Scripting;

/// <summary>
/// The game's two identical generic mission AI scripts: the soldier script every standard soldier
/// carries and the squad script the mission's squad leaders carry, byte-identical across every
/// mission (measured).
/// </summary>
public sealed record Igi2GenericScripts(byte[] Soldier, byte[] Squad)
{
    /// <summary>Discovers them: the commonest script per role under a mission tree.</summary>
    public static Igi2GenericScripts Find(string dataRoot)
    {
        // Every mission's AI folder is read, so a missing or unreadable file throws rather than
        // being skipped.
        ArgumentException.ThrowIfNullOrEmpty(dataRoot);
        // Digest to (count, path): the exemplar is the first path met.
        var soldiers = new Dictionary<string, (int Count, string Path)>(StringComparer.Ordinal);
        var squads = new Dictionary<string, (int Count, string Path)>(StringComparer.Ordinal);
        string? missions = Engine.Vfs.LocalFileDevice.ResolveExisting(dataRoot, "missions");
        if (missions != null && Directory.Exists(missions))
        {
            var options = new EnumerationOptions { RecurseSubdirectories = true, MatchCasing = MatchCasing.CaseInsensitive };
            foreach (string file in Directory.EnumerateFiles(missions, "*.qvm", options))
            {
                // Only scripts whose immediate parent folder is named AI count; other .qvm files
                // under missions are ignored.
                if (!string.Equals(Path.GetFileName(Path.GetDirectoryName(file)), "AI", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string digest = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)));
                // The Squad_ prefix alone decides the role, so any other name in an AI folder
                // counts as a soldier script.
                var kind = Path.GetFileName(file).StartsWith("Squad_", StringComparison.OrdinalIgnoreCase) ? squads : soldiers;
                // Identical contents collapse on their digest, so ten missions sharing one body
                // give one entry with count 10 and the first path seen.
                kind[digest] = kind.TryGetValue(digest, out var held) ? (held.Count + 1, held.Path) : (1, file);
            }
        }

        // Both roles must be found; one without the other is as fatal as neither.
        if (soldiers.Count == 0 || squads.Count == 0)
        {
            throw new InvalidOperationException($"I.G.I. 2's installation at {dataRoot} has no mission AI scripts.");
        }

        return new(File.ReadAllBytes(Commonest(soldiers)), File.ReadAllBytes(Commonest(squads)));
    }

    /// <summary>
    /// Ties on count fall back to the ordinal digest order, so the pick does not depend on
    /// enumeration order.
    /// </summary>
    private static string Commonest(Dictionary<string, (int Count, string Path)> kind) =>
        kind.OrderByDescending(e => e.Value.Count).ThenBy(e => e.Key, StringComparer.Ordinal).First().Value.Path;
}
