using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace GarnoVik.Game.Igi2.Scripting;

/// <summary>
/// The generic QVM scripts installed under <c>MISSIONS/AI</c>.
/// </summary>
/// <remarks>
/// Each kind pins the file whose content most mission AI scripts share.
/// </remarks>
/// <param name="Soldier">The generic soldier script.</param>
/// <param name="Squad">The generic squad script.</param>
public sealed record Igi2GenericScripts(byte[] Soldier, byte[] Squad)
{
    /// <summary>Reads both generic scripts off disk.</summary>
    /// <param name="dataRoot">The installation root holding <c>MISSIONS</c>.</param>
    public static Igi2GenericScripts Find(string dataRoot)
    {
        ArgumentException.ThrowIfNullOrEmpty(dataRoot);

        // Scripts are counted by content digest, keeping the first path seen for each.
        var soldier = new Dictionary<string, (int Count, string Path)>(StringComparer.Ordinal);
        var squad = new Dictionary<string, (int Count, string Path)>(StringComparer.Ordinal);
        string missions = Path.Combine(dataRoot, "MISSIONS");
        if (Directory.Exists(missions))
        {
            foreach (string qvm in Directory.EnumerateFiles(missions, "*.qvm", SearchOption.AllDirectories))
            {
                // Only scripts directly inside a folder named AI count, in any letter case.
                if (!string.Equals(Path.GetFileName(Path.GetDirectoryName(qvm)), "AI", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // FNV-1a over the whole file: each byte is XORed in, then the hash is multiplied
                // by the 64-bit prime, wrapping modulo 2^64 in the default unchecked context.
                ulong hash = 14_695_981_039_346_656_037UL;
                foreach (byte value in File.ReadAllBytes(qvm))
                {
                    hash = (hash ^ value) * 1_099_511_628_211UL;
                }

                // Sixteen zero-padded hex digits, so equal content always gives the same
                // dictionary key.
                string digest = hash.ToString("x16", CultureInfo.InvariantCulture);
                // A file name starting "Squad_" in any case tallies as a squad script. Every other
                // AI script tallies as a soldier script.
                var tally = Path.GetFileName(qvm).StartsWith("Squad_", StringComparison.OrdinalIgnoreCase) ? squad : soldier;
                tally[digest] = tally.TryGetValue(digest, out var seen)
                    ? (seen.Count + 1, seen.Path)
                    : (1, qvm);
            }
        }

        // Both kinds must be present, because neither generic script has a fallback.
        if (soldier.Count == 0 || squad.Count == 0)
        {
            throw new InvalidOperationException($"I.G.I. 2's installation at {dataRoot} has no mission AI scripts.");
        }

        // The most numerous digest of each kind is the generic one.
        return new Igi2GenericScripts(File.ReadAllBytes(Commonest(soldier)), File.ReadAllBytes(Commonest(squad)));

        // Ties in count go to the ordinally smallest digest, so the choice does not depend on
        // enumeration order.
        static string Commonest(Dictionary<string, (int Count, string Path)> kind)
        {
            return kind
                .OrderByDescending(static entry => entry.Value.Count)
                .ThenBy(static entry => entry.Key, StringComparer.Ordinal)
                .First()
                .Value.Path;
        }
    }
}
