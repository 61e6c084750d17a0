/*
 * Builds a level's portal graph from its static placements of type "Building". Each such placement
 * becomes a shell sector plus one room sector for each model attachment that resolves to a sector
 * model, grouped into a sector object. Sectors sit in one flat list where each sector's Index
 * equals its position in that list, and ObjectIndex points into the object list. Beyond then
 * follows a portal slot from one sector to the other sectors of the same object that have a portal
 * on that slot.
 */
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Formats.World;

namespace FentaTec.Game.Igi2.World;

/// <summary>A shell or room sector; `igi2/routines/world.xcad:1506-1511,24127`.</summary>
public sealed record Igi2Sector(
    int Index,
    int ObjectIndex,
    int Room,
    string TypeName,
    int LevelId,
    string Model,
    Vector3d Position,
    Matrix3f Orientation,
    MefPortalSet Portals)
{
    /// <summary>
    /// Room value marking the shell; rooms are numbered from 0 in the order they were added.
    /// </summary>
    public const int Shell = -1;
    public bool IsShell => Room == Shell;
}

/// <summary>A buildingN sector together with its attached interiors; `igi2/villa3/world.rm`.</summary>
public sealed record Igi2SectorObject(
    int Index,
    Igi2Sector Shell,
    IReadOnlyList<Igi2Sector> Rooms,
    float Radius)
{
    /// <summary>
    /// Yields the shell first, then the rooms in attachment order.
    /// </summary>
    public IEnumerable<Igi2Sector> Sectors
    {
        get
        {
            yield return Shell;
            foreach (Igi2Sector room in Rooms) yield return room;
        }
    }
}

/// <summary>
/// The portal graph of a level. Portals live with every sector rather than
/// on the host; each sector carries its own portal set
/// (`igi2/routines/world.xcad:1553-1569`).
/// </summary>
public sealed class Igi2SectorGraph
{
    public const string SectorObjectType = "Building";

    /// <summary>
    /// Shared instance with no objects or sectors.
    /// </summary>
    public static Igi2SectorGraph Empty { get; } = new([], []);

    private readonly IReadOnlyList<Igi2SectorObject> _objects;
    private readonly IReadOnlyList<Igi2Sector> _sectors;
    private Igi2SectorGraph(IReadOnlyList<Igi2SectorObject> objects, IReadOnlyList<Igi2Sector> sectors)
    {
        _objects = objects;
        _sectors = sectors;
    }

    public IReadOnlyList<Igi2SectorObject> Objects => _objects;
    public IReadOnlyList<Igi2Sector> Sectors => _sectors;
    /// <summary>
    /// Recomputed on each read by summing every sector's portal count.
    /// </summary>
    public int PortalCount => _sectors.Sum(s => s.Portals.Portals.Count);

    public static Igi2SectorGraph Build(Igi2WorldScene scene,
        Func<string, MefModel?> models, Igi2MagicObjTypes? magic = null)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(models);
        var objects = new List<Igi2SectorObject>();
        var sectors = new List<Igi2Sector>();
        foreach (Igi2Placement placement in scene.StaticPlacements)
        {
            // Placements with inline geometry, or whose model the lookup cannot resolve, add no
            // sectors.
            if (!string.Equals(placement.TypeName, SectorObjectType, StringComparison.Ordinal)
                || placement.Geometry is not null
                || models(placement.Model) is not { } shellModel) continue;

            // Taken before the object is added, so it equals the object's later position in the
            // list.
            int objectIndex = objects.Count;
            // An explicit frame matrix takes precedence over the placement's orientation angles.
            Igi2Pose pose = placement.Frame is { } frame
                ? Igi2Pose.FromMatrix(placement.Position, frame)
                : Igi2Pose.FromAngles(placement.Position, placement.Orientation);
            // Index is the list count before adding, keeping Index equal to the sector's position
            // in the flat list.
            var shell = new Igi2Sector(sectors.Count, objectIndex, Igi2Sector.Shell,
                placement.TypeName, placement.LevelId, placement.Model, pose.Position,
                pose.ToMatrix(), shellModel.Portals);
            sectors.Add(shell);

            var rooms = new List<Igi2Sector>();
            // Skipped attachments use no index: for a shell at index n with attachments A (not a
            // sector), B and C, B becomes sector n+1 as room 0 and C becomes n+2 as room 1.
            foreach (MefAttachment attachment in shellModel.Attachments)
            {
                if (RoomModel(attachment, magic) is not { } roomModel
                    || models(roomModel) is not { IsSector: true } roomModelValue)
                    continue;
                // Each room's pose is derived from the shell's pose through its attachment.
                Igi2Pose roomPose = pose.Attach(attachment);
                var room = new Igi2Sector(sectors.Count, objectIndex, rooms.Count, placement.TypeName,
                    placement.LevelId, roomModel, roomPose.Position, roomPose.ToMatrix(),
                    roomModelValue.Portals);
                sectors.Add(room);
                rooms.Add(room);
            }
            // The object's radius comes from the shell model's `NativeMarkerBound`.
            objects.Add(new Igi2SectorObject(objectIndex, shell, rooms, shellModel.NativeMarkerBound));
        }
        return new Igi2SectorGraph(objects, sectors);
    }

    /// <summary>
    /// The model an attachment names.  Without magicobj types the name is the model
    /// itself; otherwise a name those types find yields null, and any other name
    /// yields the model they map it to.
    /// </summary>
    public static string? RoomModel(MefAttachment attachment, Igi2MagicObjTypes? magic) =>
        magic is null
            ? attachment.Name
            : magic.Find(attachment.Name) is not null
                ? null
                : magic.ModelOf(attachment.Name);

    /// <summary>The sectors a point leaving <paramref name="from"/> through a slot reaches.</summary>
    public IEnumerable<Igi2Sector> Beyond(Igi2Sector from, int slot)
    {
        // Because this is an iterator, the null check runs only when enumeration starts, not at
        // the call.
        ArgumentNullException.ThrowIfNull(from);
        // `from` must belong to this graph, because its ObjectIndex indexes this graph's object
        // list; only sectors of that same object are searched.
        foreach (Igi2Sector sector in _objects[from.ObjectIndex].Sectors)
        {
            if (sector.Index == from.Index) continue;
            foreach (MefPortal portal in sector.Portals.Portals)
                if (portal.Slot == slot) { yield return sector; break; }
        }
    }

    public override string ToString() =>
        $"I.G.I. 2 sector graph, {_objects.Count} sector objects, {_sectors.Count} sectors, {PortalCount} portals";
}
