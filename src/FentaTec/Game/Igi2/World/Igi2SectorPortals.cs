using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// Which portals are passable, per sector solid.
/// </summary>
public sealed class Igi2SectorPortals
{
    /// <summary>The number of portal locks a sector holds.</summary>
    public const int Capacity = 64;

    /// <summary>
    /// Keyed by reference, so two solids that compare equal still keep separate locks.
    /// </summary>
    private readonly Dictionary<Igi2RigidObject, byte[]> _status =
        new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Indexed like the graph's sector list across all buildings in order; an entry is null where a
    /// sector has no solid.
    /// </summary>
    private readonly List<Igi2RigidObject?> _bySector = [];

    public Igi2SectorPortals(Igi2CollisionWorld world, Igi2SectorGraph graph)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(graph);

        foreach (var building in graph.Objects)
        {
            var solids = world.SolidsOf(building.Shell.TypeName, building.Shell.LevelId);

            foreach (var solid in solids)
                if (IsSector(solid)) Bytes(solid, create: true);

            // Added for every sector, even unmatched ones, so list positions keep lining up with
            // sector indices.
            foreach (var sector in building.Sectors) _bySector.Add(Igi2SectorLocator.SolidOf(solids, sector));
        }
    }

    /// <summary>A sector is a solid whose first mesh has at least one portal.</summary>
    public static bool IsSector(Igi2RigidObject solid) =>
        solid?.Mesh(0) is { } mesh && Array.Exists(mesh.Portals, p => p != 65535);

    /// <summary>The lock now on a portal.</summary>
    public byte this[Igi2RigidObject sector, int portal] =>
        _status.TryGetValue(sector, out var bytes) && (uint)portal < Capacity ? bytes[portal] : (byte)1;

    /// <summary>Whether a portal of a sector, by sector index, is passable.</summary>
    /// <remarks>One the passability test does not know about is open: a portal a mission never opens must not strand the player in the sector he starts in.</remarks>
    public bool IsOpen(int sector, int portal) =>
        (uint)sector >= (uint)_bySector.Count
        || _bySector[sector] is not { } solid
        || this[solid, portal] != 0;

    /// <summary>Set a lock, as the mission script does.</summary>
    public void Set(Igi2RigidObject sector, int portal, byte value)
    {
        // A solid that is not a sector, or a portal index of 64 or above, is silently ignored.
        if (Bytes(sector) is { } bytes && (uint)portal < Capacity) bytes[portal] = value;
    }
    /// <summary>'open' increments a portal's lock, so it unwinds only as far as the 'close's given against it.</summary>
    public void Open(Igi2RigidObject sector, int portal)
    {
        // A byte lock wraps from 255 back to 0, which would read as closed.
        if (Bytes(sector) is { } bytes && (uint)portal < Capacity) bytes[portal]++;
    }

    /// <summary>
    /// 'close' decrements a portal's lock and reports whether it did.
    /// </summary>
    public bool Close(Igi2RigidObject sector, int portal)
    {
        if (Bytes(sector) is not { } bytes || (uint)portal >= Capacity) return false;

        // A lock already at 0 stays at 0 and the close is reported as not done.
        if (bytes[portal] > 0) { bytes[portal]--; return true; }

        bytes[portal] = 0;
        return false;
    }

    private byte[]? Bytes(Igi2RigidObject sector, bool create = false)
    {
        if (_status.TryGetValue(sector, out var bytes)) return bytes;
        // Creates the lock array on demand only for solids that pass the sector test, unless
        // forced.
        if (!create && !IsSector(sector)) return null;

        bytes = new byte[Capacity];
        // 1 means open; a fresh array of zeros would start every portal closed.
        Array.Fill(bytes, (byte)1);

        _status[sector] = bytes;
        return bytes;
    }
}
