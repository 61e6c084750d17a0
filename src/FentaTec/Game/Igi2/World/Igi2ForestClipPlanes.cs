using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// The world-space planes the forest's culling test runs against: the four side faces and the near
/// face of the camera's view volume, with two more for an outdoor camera's range cut-off.
/// </summary>
/// <remarks>
/// <see cref="Create"/> builds the planes from the camera's orientation and half-angle tangents and
/// carries them into world space once, so every box test afterwards is a plain dot product.
/// </remarks>
public readonly struct Igi2ForestClipPlanes
{
    /// <summary>The level <see cref="Igi2ForestBsp.Cull"/> starts a subtree at: nothing is inside.</summary>
    public const int NoPlanesInside = 0;

    /// <summary>The most planes a view fills.</summary>
    public const int PlaneCount = 7;

    private readonly Igi2ForestClipPlane[] _planes;

    private Igi2ForestClipPlanes(Igi2ForestClipPlane[] planes)
    {
        _planes = planes;
    }

    /// <summary>The filled planes, in order: left, top, right, bottom, near, then the range cut-off's two.</summary>
    public ReadOnlySpan<Igi2ForestClipPlane> Planes => _planes ?? [];

    /// <summary>
    /// Bakes the camera's frustum into world space.
    /// </summary>
    /// <param name="camera">The camera the view is drawn through; its orientation gives the view axes.</param>
    /// <param name="horizontalHalfTangent">The tangent of half the horizontal view angle.</param>
    /// <param name="verticalHalfTangent">The tangent of half the vertical view angle.</param>
    /// <param name="cutoff">The outdoor range cut-off; <c>0</c> adds no planes.</param>
    /// <param name="near">The distance along the view axis the near face is placed at.</param>
    /// <remarks>
    /// The side faces pass through the camera's own origin; only the near face and the cut-off
    /// faces are moved along the view axis.
    /// </remarks>
    public static Igi2ForestClipPlanes Create(
        in Camera3D camera,
        float horizontalHalfTangent,
        float verticalHalfTangent,
        float cutoff,
        float near = 0.0f)
    {
        var orientation = camera.Orientation;
        var right = new Vector3f(orientation.M11, orientation.M12, orientation.M13);
        var up = new Vector3f(orientation.M21, orientation.M22, orientation.M23);
        var forward = new Vector3f(orientation.M31, orientation.M32, orientation.M33);

        var tangent = horizontalHalfTangent;
        var vertical = verticalHalfTangent;
        // The side normals have a length of one: (-1, 0, -t) scaled by 1/sqrt(t*t + 1); with t = 1
        // each part is about 0.707.
        var scale = 1.0f / MathF.Sqrt((tangent * tangent) + 1.0f);
        var verticalScale = 1.0f / MathF.Sqrt((vertical * vertical) + 1.0f);
        // The cut-off anchor divides by the tangent, so a zero tangent drops the cut-off planes to
        // avoid dividing by zero.
        var hasCutoff = cutoff > 0.0f && tangent > 0.0f;
        var planes = new Igi2ForestClipPlane[hasCutoff ? 7 : 5];

        // The side faces are anchored on the eye; the near face on the given near distance.
        planes[0] = World(right, up, forward, default, new Vector3f(-scale, 0.0f, -tangent * scale));
        planes[1] = World(right, up, forward, default, new Vector3f(0.0f, verticalScale, -vertical * verticalScale));
        planes[2] = World(right, up, forward, default, new Vector3f(scale, 0.0f, -tangent * scale));
        planes[3] = World(right, up, forward, default, new Vector3f(0.0f, -verticalScale, -vertical * verticalScale));
        // The near normal points back along -forward, so points nearer than the near distance lie
        // on its outer side.
        planes[4] = World(right, up, forward, new Vector3f(0.0f, 0.0f, near), new Vector3f(0.0f, 0.0f, -1.0f));

        if (hasCutoff)
        {
            // The range cut-off's two slanted faces, anchored on the view axis at the cut-off
            // divided by the horizontal tangent.
            var rim = MathF.Sqrt((1.0f - scale) * 0.5f);
            var front = MathF.Sqrt((1.0f + scale) * 0.5f);
            var anchor = new Vector3f(0.0f, 0.0f, cutoff / tangent);

            planes[5] = World(right, up, forward, anchor, new Vector3f(rim, 0.0f, front));
            planes[6] = World(right, up, forward, anchor, new Vector3f(-rim, 0.0f, front));
        }

        return new Igi2ForestClipPlanes(planes);
    }

    /// <summary>
    /// Tests one box against the planes, with the two optimisations -- testing only the planes the
    /// enclosing node had not resolved, and remembering the planes that hold the whole box -- taken
    /// in their bounding-box form.
    /// </summary>
    /// <param name="maxX">The box's top face on the X axis.</param>
    /// <param name="minX">The box's bottom face on the X axis.</param>
    /// <param name="maxY">The box's top face on the Y axis.</param>
    /// <param name="minY">The box's bottom face on the Y axis.</param>
    /// <param name="minZ">The box's lowest point, with no margin.</param>
    /// <param name="maxZ">The box's highest point, with no margin.</param>
    /// <param name="standOffset">The offset the whole box is shifted by before it is tested.</param>
    /// <param name="margin">The grow applied to the box's horizontal extent.</param>
    /// <param name="inside">The planes the enclosing node had every corner on the inside of.</param>
    /// <param name="stillInside">The set to pass to the node's children.</param>
    /// <returns>Whether the whole box lies out of sight.</returns>
    public readonly bool IsBoxOutOfSight(
        float maxX,
        float minX,
        float maxY,
        float minY,
        float minZ,
        float maxZ,
        Vector3f standOffset,
        float margin,
        int inside,
        out int stillInside)
    {
        stillInside = inside;
        var planes = Planes;

        // The horizontal extent is grown by the margin and the whole box shifted by the offset.
        var minX2 = minX - margin + standOffset.X;
        var maxX2 = maxX + margin + standOffset.X;
        var minY2 = minY - margin + standOffset.Y;
        var maxY2 = maxY + margin + standOffset.Y;
        var minZ2 = minZ + standOffset.Z;
        var maxZ2 = maxZ + standOffset.Z;

        var remaining = inside;
        for (var plane = 0; plane < planes.Length; plane++)
        {
            // A plane the enclosing box was wholly inside of also holds every box within it, so it
            // is skipped.
            if ((remaining & (1 << plane)) != 0)
            {
                continue;
            }

            var candidate = planes[plane];
            var corners = 0;
            for (var corner = 0; corner < 8; corner++)
            {
                // Bit 1 of the corner index picks X, bit 2 picks Y and bit 0 picks Z, so the eight
                // values cover every corner once.
                var x = ((corner & 2) != 0 ? maxX2 : minX2) - candidate.Origin.X;
                var y = ((corner & 4) != 0 ? maxY2 : minY2) - candidate.Origin.Y;
                var z = ((corner & 1) != 0 ? maxZ2 : minZ2) - candidate.Origin.Z;

                // The plane normals point outside: a corner on the positive side is out.
                if ((x * candidate.Normal.X) + (y * candidate.Normal.Y) + (z * candidate.Normal.Z) > 0.0f)
                {
                    corners |= 1 << corner;
                }
            }

            // Every corner outside a single plane means the box is out, even when other planes
            // have not been tested yet.
            if (corners == 0xFF)
            {
                return true;
            }

            if (corners == 0)
            {
                // Only a box wholly inside a plane marks it for its children; a box the plane
                // crosses leaves it to be tested again.
                remaining |= 1 << plane;
            }
        }

        stillInside = remaining;
        return false;
    }

    /// <summary>A plane whose origin is the anchor point carried back through the view's rotation, its normal the direction the same way.</summary>
    private static Igi2ForestClipPlane World(Vector3f right, Vector3f up, Vector3f forward, Vector3f origin, Vector3f normal)
    {
        return new Igi2ForestClipPlane(
            (right * origin.X) + (up * origin.Y) + (forward * origin.Z),
            (right * normal.X) + (up * normal.Y) + (forward * normal.Z));
    }
}

/// <summary>A plane in world space: a point on it and the direction of its positive side.</summary>
public readonly record struct Igi2ForestClipPlane(Vector3f Origin, Vector3f Normal);
