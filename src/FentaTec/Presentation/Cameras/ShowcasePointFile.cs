/*
 * Builds JSON text by hand from a list of entries, one object per mission. Each object holds the
 * mission id, the escaped name, the camera style numbers and the point list. It then writes the
 * text to disk, creating the target folder first, and logs the entry count when a logger is given.
 * Numbers go through Invariant, so the decimal separator is a dot whatever the current culture.
 */
using FentaTec.Core.Diagnostics;

namespace FentaTec.Presentation.Cameras;

// Serialises showcase points as a JSON array, one object per mission.
public static class ShowcasePointFile
{
    private const string LogCategory = "Menu";

    /// <summary>
    /// One mission's output: Name becomes the "comment" field, Style supplies the orbit fields
    /// shared by the mission, and Points become the "points" array in list order.
    /// </summary>
    public readonly record struct Entry(int MissionId, string Name, MenuCameraSpec Style, IReadOnlyList<ShowcasePoint> Points);

    public static void Write(string path, IReadOnlyList<Entry> entries, IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(entries);

        var output = new System.Text.StringBuilder();
        output.AppendLine("[");
        for (var missionIndex = 0; missionIndex < entries.Count; missionIndex++)
        {
            var entry = entries[missionIndex];
            output.AppendLine("  {");
            output.AppendLine(Invariant($"    \"mission\": {entry.MissionId},"));
            output.AppendLine(Invariant($"    \"comment\": \"{Escape(entry.Name)}\","));
            // Format 0.# keeps at most one decimal and drops a trailing zero, so 12.34 is written
            // as 12.3 and 5.0 as 5; speed and the angles below keep three decimals.
            output.AppendLine(Invariant($"    \"radius\": {entry.Style.Radius:0.#},"));
            output.AppendLine(Invariant($"    \"height\": {entry.Style.Height:0.#},"));
            output.AppendLine(Invariant($"    \"speed\": {entry.Style.SpeedRadiansPerSecond:0.###},"));
            output.AppendLine(Invariant($"    \"startAngle\": {entry.Style.StartAngleRadians:0.###},"));
            output.AppendLine(Invariant($"    \"pitchBias\": {entry.Style.PitchBiasRadians:0.###},"));
            output.AppendLine("    \"points\": [");
            for (var pointIndex = 0; pointIndex < entry.Points.Count; pointIndex++)
            {
                var point = entry.Points[pointIndex];
                // The last point gets no comma so the array stays valid JSON, and an empty point
                // list yields an empty array.
                var suffix = pointIndex == entry.Points.Count - 1 ? string.Empty : ",";
                output.Append(Invariant($"      {{ \"x\": {point.Centre.X:0.#}, \"y\": {point.Centre.Y:0.#}, \"z\": {point.Centre.Z:0.#}"));
                output.AppendLine(Invariant($", \"radius\": {point.Orbit.Radius:0.#}, \"height\": {point.Orbit.Height:0.#} }}{suffix}"));
            }
            output.AppendLine("    ]");
            output.AppendLine(missionIndex == entries.Count - 1 ? "  }" : "  },");
        }
        output.AppendLine("]");

        // GetDirectoryName gives an empty string for a bare file name, so no folder is created and
        // the path is used as given.
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        File.WriteAllText(path, output.ToString());
        logger?.Information(LogCategory, $"Wrote {entries.Count} mission(s) of showcase points to {path}.");
    }

    private static string Invariant(FormattableString text) => text.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Backslashes are doubled before quotes are escaped; in the other order, the backslash added
    /// before each quote would itself be doubled.
    /// </summary>
    private static string Escape(string text) => text.Replace("\\", "\\\\", StringComparison.Ordinal)
        .Replace("\"", "\\\"", StringComparison.Ordinal);
}
