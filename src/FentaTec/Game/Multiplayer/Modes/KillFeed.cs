using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Net;

namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>
/// One observed death, for the clarification servers send alongside the bare
/// <c>you died to peer N</c> line — enough to draw a kill feed.
/// </summary>
/// <remarks>
/// Names rather than ids because by the time it is shown the killer may have
/// left: the listing reads them when the kill happens. Teams `-1` means free
/// for all.
/// </remarks>
public readonly record struct KillNote(string Killer, int KillerTeam, string Victim, int VictimTeam)
{
    /// <summary>Writes in the compact form the wire uses for it.</summary>
    public void Write(BitWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        // Team numbers are clamped into the -1..14 range the field can hold, so an out-of-range
        // team is sent as the nearest end rather than failing the write.
        writer.WriteString(Killer ?? string.Empty, 32);
        writer.WriteRanged(Math.Clamp(KillerTeam, -1, 14), -1, 14);
        writer.WriteString(Victim ?? string.Empty, 32);
        writer.WriteRanged(Math.Clamp(VictimTeam, -1, 14), -1, 14);
    }

    /// <summary>Reads the form <see cref="Write"/> produced.</summary>
    public static KillNote Read(ref BitReader reader)
    {
        // Fields are read in the same order Write sends them; changing one side without the other
        // shifts every field that follows.
        var killer = reader.ReadString(32);
        var killerTeam = reader.ReadRanged(-1, 14);
        var victim = reader.ReadString(32);
        return new KillNote(killer, killerTeam, victim, reader.ReadRanged(-1, 14));
    }
}

/// <summary>
/// The rolling kill feed: each entry stays for a few seconds, and only the
/// newest few are drawn.
/// </summary>
public sealed class KillFeed
{
    /// <summary>
    /// Notes are held oldest first, each with the time it was added.
    /// </summary>
    private readonly List<(KillNote Note, double Added)> _notes = [];
    /// <summary>How many notes there are room for at once.</summary>
    public const int Kept = 5;
    /// <summary>How long a note is shown for.</summary>
    public const double ShownSeconds = 6;

    /// <summary>Adds a note observed now.</summary>
    public void Add(KillNote note, double now)
    {
        _notes.Add((note, now));
        // Only one note is added per call, so dropping the single oldest note is enough to stay at
        // Kept.
        if (_notes.Count > Kept)
        {
            _notes.RemoveAt(0);
        }
    }

    /// <summary>Drops notes that have aged out, and returns those that remain.</summary>
    public IReadOnlyList<KillNote> Shown(double now)
    {
        // A note is dropped once it is exactly ShownSeconds old, not a moment later. Aged notes
        // are only pruned here, so Add alone never removes one by age.
        _notes.RemoveAll(n => now - n.Added >= ShownSeconds);
        return [.. _notes.Select(n => n.Note)];
    }
}
