using System.Text.Json;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>
/// Where a mode's players spawn and what it scores on, per map.
/// </summary>
/// <remarks>
/// One file per map, in local game storage: <c>multiplayer/{title}/{map}.json</c>.
/// </remarks>
public sealed record MpLayout
{
    /// <summary>The version this reads and writes.</summary>
    public const int CurrentFormat = 1;

    /// <summary>The storage name for a map's layout.</summary>
    public static string ContentPath(string title, string map) =>
        $"LOCAL:multiplayer/{title}/{map}.json";

    /// <summary>The version of the shape this file was written to.</summary>
    public int Format { get; set; } = CurrentFormat;

    /// <summary>
    /// Which game wrote this file — a title id.
    /// </summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Which map this layout is for — the map's own name as the launcher knows it.
    /// </summary>
    public string Map { get; set; } = string.Empty;

    /// <summary>A display name, for anything that lists it.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Which modes this layout is for; empty = any.</summary>
    public string[] Modes { get; set; } = [];

    /// <summary>Where a mode's players may be. Empty = no box, play anywhere.</summary>
    public MpBox[] Bounds { get; set; } = [];

    /// <summary>Seconds outside <see cref="Bounds"/> before the kill is forced.</summary>
    public double OutOfBoundsSeconds { get; set; } = 5;

    /// <summary>Where a team's players appear.</summary>
    public MpSpawn[] Spawns { get; set; } = [];

    /// <summary>Where a mode scores, and who own.</summary>
    public MpPoint[] Points { get; set; } = [];

    /// <summary>The load-out each team's players start with.</summary>
    public MpLoadout[] Loadout { get; set; } = [];

    /// <summary>
    /// Whether the squad is the player's to keep between rounds.
    /// </summary>
    public bool KeepsSoldiers { get; set; }

    /// <summary>
    /// Whether a later round re-runs the layout's scripts before play starts.
    /// </summary>
    public bool KeepsScripts { get; set; }

    /// <summary>
    /// Whether a point is where the mode plays — with no box, everywhere.
    /// </summary>
    public bool InBounds(Vector3d position)
    {
        // Boxes are a union: a point inside any one box counts as in bounds.
        return Bounds.Length == 0 || Bounds.Any(box => box.Contains(position));
    }

    /// <summary>
    /// Whether the mode is among the layout's — with none listed, every mode.
    /// </summary>
    public bool Plays(string mode)
    {
        // Mode names compare without regard to case.
        return Modes.Length == 0 || Modes.Contains(mode, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The spawns a team's players may take — the team's own and those of no team.</summary>
    public IEnumerable<MpSpawn> SpawnsFor(int team)
    {
        // A negative team on either side matches everything: spawn.Team below zero is open to all
        // teams, and asking with team below zero returns every spawn.
        return Spawns.Where(spawn => spawn.Team < 0 || team < 0 || spawn.Team == team);
    }

    /// <summary>
    /// The layout with only the spawns this mode may use — those that name it, else those that
    /// name no mode; unchanged if no spawn names a mode or none would remain.
    /// </summary>
    public MpLayout ForMode(string mode)
    {
        ArgumentNullException.ThrowIfNull(mode);

        // If no spawn names a mode, filtering would change nothing, so the same instance is
        // returned rather than a copy.
        if (!Spawns.Any(spawn => spawn.Modes is { Length: > 0 }))
        {
            return this;
        }

        var offered = Spawns.Where(spawn => spawn.Names(mode)).ToArray();

        // Spawns naming this mode win outright; only when none do does the layout fall back to
        // spawns that name no mode at all.
        var spawns = offered.Length > 0 ? offered : Spawns.Where(spawn => spawn.Modes is not { Length: > 0 }).ToArray();
        // An empty result would leave the mode nowhere to spawn and fail the "no spawns" rule
        // Parse enforces, so the unfiltered layout is kept instead.
        return spawns.Length > 0 ? this with { Spawns = spawns } : this;
    }

    // ── Reading ───────────────────────────────────────────────────────────────

    /// <summary>
    /// Reads a layout — <c>null</c> with a reason if the file is not one this reads.
    /// </summary>
    public static MpLayout? Parse(string json, out string? problem)
    {
        ArgumentNullException.ThrowIfNull(json);

        MpLayout? layout;
        try
        {
            // Only a JsonException is turned into a problem; any other exception reaches the
            // caller.
            layout = JsonSerializer.Deserialize(json, MpLayoutJson.Default.MpLayout);
        }
        catch (JsonException ex)
        {
            problem = "not a layout: " + ex.Message;
            return null;
        }

        // Checks run in order and only the first failure is reported. A newer format is rejected
        // before its shape is checked, since its fields may mean something else.
        problem = layout switch
        {
            null => "empty",
            { Format: > CurrentFormat } => $"format {layout.Format} is newer than this game reads ({CurrentFormat})",
            { Spawns.Length: 0 } => "no spawns",
            _ when layout.Spawns.Any(s => s.Position.Length != 3)
                || layout.Points.Any(p => p.Position.Length != 3) => "a position is not x, y, z",
            _ when layout.Bounds.Any(b => b.Min.Length != 3 || b.Max.Length != 3) => "a bound is not two corners of x, y, z",
            _ => null,
        };

        // The layout is returned only when no check failed, so callers never get a partly valid
        // layout alongside a problem.
        return problem is null ? layout : null;
    }

    /// <summary>Writes a layout.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, MpLayoutJson.Default.MpLayout);
}
