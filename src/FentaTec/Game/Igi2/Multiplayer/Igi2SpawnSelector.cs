/*
 * Picks the spawn point in an area that was chosen longest ago, stamping each pick with a running
 * counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaTec.Game.Igi2.Multiplayer;

public sealed class Igi2SpawnSelector
{
    /// <summary>
    /// Maps each picked point to the counter value it got on its last pick; points never picked
    /// read as 0.
    /// </summary>
    private readonly Dictionary<Igi2SpawnPointTask, int> _stamps = new();
    private int _uses;

    public Igi2SpawnPointTask? Pick(Igi2SpawnAreaTask area)
    {
        ArgumentNullException.ThrowIfNull(area);

        Igi2SpawnPointTask? best = null;
        int fewest = int.MaxValue;

        // The first point is skipped here and is used only when no others exist. With points A, B
        // and C, successive picks give B, C, B.
        foreach (Igi2SpawnPointTask spawn in area.Points().Skip(1))
        {
            int stamp = this._stamps.GetValueOrDefault(spawn);
            // Points are scanned in order, so the first one holding the lowest stamp wins.
            if (best == null || stamp < fewest)
            {
                best = spawn;
                fewest = stamp;
            }
        }

        // Falls back to the first point, or to null when the area has no points.
        best ??= area.Points().FirstOrDefault();
        if (best != null)
        {
            // The pre-increment gives the first pick stamp 1, so it ranks after points never used.
            this._stamps[best] = ++this._uses;
        }

        return best;
    }
}
