using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>The admission-aware trace query. It reuses the ordinary float-space mesh and portal algorithm;
/// the request decides which already-loaded records are candidates and whether portals are traced.</summary>
internal struct ObjectCollisionTraceTest : IObjectCollisionEntryTest
{
    /// <summary>The index whose meshes and portals back this query.</summary>
    private readonly ObjectCollisionIndex index;

    /// <summary>The filtered request being evaluated.</summary>
    private readonly WorldTraceRequest request;

    /// <summary>The nearest admitted hit, annotated with its owner and categorical kind.</summary>
    public WorldTraceHit Hit;

    public ObjectCollisionTraceTest(ObjectCollisionIndex index, WorldTraceRequest request)
    {
        this.index = index;
        this.request = request;
    }

    public bool Test(
        ObjectCollisionEntry entry,
        in Vector3d origin,
        in Vector3d direction,
        ref double nearest)
    {
        // Ownership filters run first and compare by reference only; any match skips the entry
        // before the cheaper sphere test.
        if (request.IgnoredOwner is not null && ReferenceEquals(entry.Owner, request.IgnoredOwner) ||
            request.IgnoredSubject is not null && ReferenceEquals(entry.Owner, request.IgnoredSubject) ||
            request.IgnoredPlacement is not null && ReferenceEquals(entry.Placement, request.IgnoredPlacement) ||
            (index.PickupTaken?.Invoke(entry.Owner) ?? false) ||
            index.IsRetired(entry) ||
            index.IsPassable(entry.Owner) ||
            !request.IncludeInactiveOwners && !ConditionalContainerGate.IsTaskActive(entry.Owner))
            return false;

        // Static entries report as level solids and dynamic ones as dynamic solids, so the request
        // mask can exclude either class.
        var (kind, mask) = entry.IsDynamic
            ? (WorldTraceHitKind.DynamicObject, WorldTraceMask.DynamicObjects)
            : (WorldTraceHitKind.StaticObject, WorldTraceMask.StaticObjects);
        bool tracePortals = request.TracePortals;
        // A mask miss or a ray that misses the bounding sphere rejects the entry before any mesh
        // work.
        if ((request.Mask & mask) == 0 ||
            !ObjectCollisionIndex.MeetsSphere(origin, direction, entry.Centre, entry.Radius))
        {
            return false;
        }

        WorldRayHit hit;
        // The retail path casts from origin to the request's end point and cannot trace portals,
        // so portal tracing always falls back to the ordinary cast.
        if (request.RetailArithmetic && !tracePortals && entry.SupportsRetailRay)
        {
            if (!entry.TryCastRetail(origin, request.End, ref nearest, out hit))
            {
                return false;
            }
        }
        else if (!entry.TryCast(
            origin,
            direction,
            ref nearest,
            useClosedTransform: false,
            tracePortals,
            tracePortals ? index.PortalIsSightOpening : null,
            out hit))
        {
            return false;
        }
        // Hit is overwritten only after a cast succeeded, so a rejected entry leaves the previous
        // nearest hit in place.
        Hit = WorldTraceHit.FromRayHit(
            in request, in hit, kind, entry.Owner, entry.Label, entry.Placement);
        return true;
    }
}
