using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Formats.World;

namespace FentaTec.Game.World.Sectors;

/// <summary>
/// Puts a sector's portals and the spheres of what lies beyond them on the screen, so a portal walk
/// can cut each window down to what the opening lets through.
/// </summary>
/// <remarks>
/// Camera space has X to the right, Y up and Z forward, the camera's orientation rows turned onto a
/// world offset; the screen grows rightward and downward from the projection's origin.
/// </remarks>
public static class SectorPortalProjection
{
    /// <summary>The nearest depth projected; geometry nearer the eye is cut off there.</summary>
    public const float NearPlaneZ = 0.04096f;

    /// <summary>
    /// Whether a sphere's screen bounds overlap any of <paramref name="windows"/>. A sphere wholly
    /// behind the eye is seen through none; one that reaches the eye's near plane is seen through any
    /// window of some area, for its bounds cannot be put on the screen.
    /// </summary>
    public static bool SphereInAnyWindow(Camera3D eye, SectorScreenProjection projection, Vector3d centre,
        float radius, IReadOnlyList<SectorScreenRect> windows)
    {
        ArgumentNullException.ThrowIfNull(windows);
        Vector3d c = ToCamera(eye, centre);
        double r = Math.Abs(radius);
        if (c.Z + r < NearPlaneZ)
        {
            return false;
        }

        if (c.Z - r <= NearPlaneZ)
        {
            foreach (SectorScreenRect window in windows)
            {
                if (window.Width > 0 && window.Height > 0)
                {
                    return true;
                }
            }

            return false;
        }

        // The sphere lies inside the box of its radius, and a box's projection reaches its widest at
        // the box's corners: the nearer and farther faces bound it on each axis.
        double near = c.Z - r;
        double far = c.Z + r;
        double left = Math.Min((c.X - r) / near, (c.X - r) / far);
        double right = Math.Max((c.X + r) / near, (c.X + r) / far);
        double bottom = Math.Min((c.Y - r) / near, (c.Y - r) / far);
        double top = Math.Max((c.Y + r) / near, (c.Y + r) / far);
        var bounds = new SectorScreenRect(
            (float)(projection.OriginX + projection.ScreenFovX * left),
            (float)(projection.OriginY - projection.ScreenFovY * top),
            (float)(projection.OriginX + projection.ScreenFovX * right),
            (float)(projection.OriginY - projection.ScreenFovY * bottom));
        foreach (SectorScreenRect window in windows)
        {
            if (Overlaps(bounds.Intersect(window)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The screen bounds of one portal of a sector placed at <paramref name="position"/> with
    /// <paramref name="orientation"/>: its faces (or, with none, its vertices in order) cut at the near
    /// plane and projected. False when the portal lies wholly behind the eye or its bounds share no area
    /// with <paramref name="through"/>.
    /// </summary>
    public static bool TryGetPortalBounds(Camera3D camera, SectorScreenProjection projection, Vector3d position,
        Matrix3f orientation, MefPortalSet portals, MefPortal portal, SectorScreenRect through,
        out SectorScreenRect bounds)
    {
        ArgumentNullException.ThrowIfNull(portals);
        bounds = default;
        ReadOnlySpan<Vector3f> vertices = portals.VertexSpan;
        if (portal.VertexCount <= 0 || portal.FirstVertex < 0 || portal.FirstVertex + portal.VertexCount > vertices.Length)
        {
            return false;
        }

        Matrix3f toWorld = orientation.Transposed();
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        bool any = false;

        void Add(Vector3d point)
        {
            double x = projection.OriginX + projection.ScreenFovX * point.X / point.Z;
            double y = projection.OriginY - projection.ScreenFovY * point.Y / point.Z;
            minX = Math.Min(minX, x);
            maxX = Math.Max(maxX, x);
            minY = Math.Min(minY, y);
            maxY = Math.Max(maxY, y);
            any = true;
        }

        Vector3d Corner(int vertex)
        {
            Vector3f local = portals.Vertices[vertex];
            return ToCamera(camera, position + toWorld.Transform(new Vector3d(local.X, local.Y, local.Z)));
        }

        // Each edge adds its ends in front of the near plane and, where it crosses the plane, the
        // point it crosses at.
        void Edge(Vector3d from, Vector3d to)
        {
            if (from.Z >= NearPlaneZ)
            {
                Add(from);
            }

            if ((from.Z >= NearPlaneZ) != (to.Z >= NearPlaneZ))
            {
                double t = (NearPlaneZ - from.Z) / (to.Z - from.Z);
                Add(new Vector3d(from.X + (to.X - from.X) * t, from.Y + (to.Y - from.Y) * t, NearPlaneZ));
            }
        }

        ReadOnlySpan<MefPortalFace> faces = portals.FaceSpan;
        if (portal.FaceCount > 0 && portal.FirstFace >= 0 && portal.FirstFace + portal.FaceCount <= faces.Length)
        {
            foreach (MefPortalFace face in faces.Slice(portal.FirstFace, portal.FaceCount))
            {
                if ((uint)face.Vertex0 >= (uint)vertices.Length || (uint)face.Vertex1 >= (uint)vertices.Length
                    || (uint)face.Vertex2 >= (uint)vertices.Length)
                {
                    continue;
                }

                Vector3d a = Corner(face.Vertex0), b = Corner(face.Vertex1), c = Corner(face.Vertex2);
                Edge(a, b);
                Edge(b, c);
                Edge(c, a);
            }
        }
        else
        {
            for (int i = 0; i < portal.VertexCount; i++)
            {
                Edge(Corner(portal.FirstVertex + i), Corner(portal.FirstVertex + (i + 1) % portal.VertexCount));
            }
        }

        if (!any)
        {
            return false;
        }

        bounds = new SectorScreenRect((float)minX, (float)minY, (float)maxX, (float)maxY);
        return Overlaps(bounds.Intersect(through));
    }

    private static Vector3d ToCamera(Camera3D camera, Vector3d world) =>
        camera.Orientation.Transposed().Transform(world - camera.Position);

    private static bool Overlaps(SectorScreenRect rect) => rect.Width > 0 && rect.Height > 0;
}
