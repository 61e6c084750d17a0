/*
 * Tests bounding spheres against the six clip planes of a 4×4 transform, each plane taken as
 * matrix row 4 plus or minus row 1, 2 or 3. SphereVisible on the static class uses a
 * clip-from-local matrix directly and rescales each unnormalised plane per test. Frustum instead
 * normalises the planes of a projection once in FromProjection. Its tests then move only the
 * sphere centre into view space and compare plain dot products against the radius.
 * SphereWithinSides reuses the first four of those planes and skips near and far.
 */
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Rendering;

/// <summary>
/// View-frustum tests for bounding volumes.
/// </summary>
public static class FrustumCulling
{
    /// <summary>
    /// Whether a sphere is at least partly inside the frustum described by
    /// <paramref name="clipFromLocal" />. Conservative (may report a sphere
    /// visible that is not) but never rejects a visible one.
    /// </summary>
    public static bool SphereVisible(in Matrix4f clipFromLocal, in BoundingSphere sphere)
    {
        // Left, right, bottom, top, near, far.
        return Inside(clipFromLocal.M41 + clipFromLocal.M11, clipFromLocal.M42 + clipFromLocal.M12, clipFromLocal.M43 + clipFromLocal.M13, clipFromLocal.M44 + clipFromLocal.M14, sphere)
            && Inside(clipFromLocal.M41 - clipFromLocal.M11, clipFromLocal.M42 - clipFromLocal.M12, clipFromLocal.M43 - clipFromLocal.M13, clipFromLocal.M44 - clipFromLocal.M14, sphere)
            && Inside(clipFromLocal.M41 + clipFromLocal.M21, clipFromLocal.M42 + clipFromLocal.M22, clipFromLocal.M43 + clipFromLocal.M23, clipFromLocal.M44 + clipFromLocal.M24, sphere)
            && Inside(clipFromLocal.M41 - clipFromLocal.M21, clipFromLocal.M42 - clipFromLocal.M22, clipFromLocal.M43 - clipFromLocal.M23, clipFromLocal.M44 - clipFromLocal.M24, sphere)
            && Inside(clipFromLocal.M41 + clipFromLocal.M31, clipFromLocal.M42 + clipFromLocal.M32, clipFromLocal.M43 + clipFromLocal.M33, clipFromLocal.M44 + clipFromLocal.M34, sphere)
            && Inside(clipFromLocal.M41 - clipFromLocal.M31, clipFromLocal.M42 - clipFromLocal.M32, clipFromLocal.M43 - clipFromLocal.M33, clipFromLocal.M44 - clipFromLocal.M34, sphere);
    }

    /// <summary>
    /// A plane (x, y, z, w) keeps a point p when x·p.x + y·p.y + z·p.z + w ≥ 0; row 4 plus row 1
    /// gives clip w + x ≥ 0, the left bound.
    /// </summary>
    private static bool Inside(float x, float y, float z, float w, in BoundingSphere sphere)
    {
        float distance = x * sphere.Centre.X + y * sphere.Centre.Y + z * sphere.Centre.Z + w;
        // Multiplying the radius by the normal's length avoids dividing the distance by it and
        // gives the same result. Take plane (0, 0, 2, 2), centre z = -1.5, radius 1: distance -1,
        // bound -2, so the sphere is kept. Normalised, that is -0.5 ≥ -1.
        float length = MathF.Sqrt(x * x + y * y + z * z);
        return distance >= -(sphere.Radius * length);
    }

    /// <summary>
    /// A view frustum's six planes, normalised once on the CPU, so a visibility
    /// test needs no plane recomputation per test.
    /// </summary>
    public readonly struct Frustum
    {
        // Left, right, bottom, top, near, far.
        private readonly float _ax, _ay, _az, _aw, _bx, _by, _bz, _bw, _cx, _cy, _cz, _cw;
        private readonly float _dx, _dy, _dz, _dw, _ex, _ey, _ez, _ew, _fx, _fy, _fz, _fw;

        /// <summary>
        /// Copies 24 floats, four per plane in the order left, right, bottom, top, near, far, into
        /// fields, so the struct keeps no reference to the stack span.
        /// </summary>
        private Frustum(Span<float> planes)
        {
            _ax = planes[0]; _ay = planes[1]; _az = planes[2]; _aw = planes[3];
            _bx = planes[4]; _by = planes[5]; _bz = planes[6]; _bw = planes[7];
            _cx = planes[8]; _cy = planes[9]; _cz = planes[10]; _cw = planes[11];
            _dx = planes[12]; _dy = planes[13]; _dz = planes[14]; _dw = planes[15];
            _ex = planes[16]; _ey = planes[17]; _ez = planes[18]; _ew = planes[19];
            _fx = planes[20]; _fy = planes[21]; _fz = planes[22]; _fw = planes[23];
        }

        /// <summary>
        /// Frustum of a projection transform applied to view-space points.
        /// Build per view matrix and reuse for every batch.
        /// </summary>
        public static Frustum FromProjection(in Matrix4f projection)
        {
            // Each Write normalises one plane into its four-float slice, so the later tests read
            // signed distances in view-space units.
            Span<float> planes = stackalloc float[24];
            Write(planes.Slice(0, 4), projection.M41 + projection.M11, projection.M42 + projection.M12, projection.M43 + projection.M13, projection.M44 + projection.M14);
            Write(planes.Slice(4, 4), projection.M41 - projection.M11, projection.M42 - projection.M12, projection.M43 - projection.M13, projection.M44 - projection.M14);
            Write(planes.Slice(8, 4), projection.M41 + projection.M21, projection.M42 + projection.M22, projection.M43 + projection.M23, projection.M44 + projection.M24);
            Write(planes.Slice(12, 4), projection.M41 - projection.M21, projection.M42 - projection.M22, projection.M43 - projection.M23, projection.M44 - projection.M24);
            Write(planes.Slice(16, 4), projection.M41 + projection.M31, projection.M42 + projection.M32, projection.M43 + projection.M33, projection.M44 + projection.M34);
            Write(planes.Slice(20, 4), projection.M41 - projection.M31, projection.M42 - projection.M32, projection.M43 - projection.M33, projection.M44 - projection.M34);
            return new Frustum(planes);
        }

        /// <summary>Whether a sphere in mesh-local space survives the six planes in view space.</summary>
        public bool SphereVisible(in Matrix4f viewFromLocal, in BoundingSphere sphere)
        {
            // Only rows 1 to 3 transform the centre, with an implied w of 1. The radius goes
            // through unchanged.
            float x = sphere.Centre.X, y = sphere.Centre.Y, z = sphere.Centre.Z;
            float vx = viewFromLocal.M11 * x + viewFromLocal.M12 * y + viewFromLocal.M13 * z + viewFromLocal.M14;
            float vy = viewFromLocal.M21 * x + viewFromLocal.M22 * y + viewFromLocal.M23 * z + viewFromLocal.M24;
            float vz = viewFromLocal.M31 * x + viewFromLocal.M32 * y + viewFromLocal.M33 * z + viewFromLocal.M34;
            return SphereVisible(vx, vy, vz, sphere.Radius);
        }

        /// <summary>Sphere test on a centre already in view space.</summary>
        public bool SphereVisible(float x, float y, float z, float radius)
        {
            // With unit normals, each dot product is the centre's signed distance to that plane. A
            // sphere fails only when it lies wholly behind one plane. For example, a distance of
            // -0.8 with radius 1 is kept, but -1.2 is rejected.
            float negative = -radius;
            return _ax * x + _ay * y + _az * z + _aw >= negative
                && _bx * x + _by * y + _bz * z + _bw >= negative
                && _cx * x + _cy * y + _cz * z + _cw >= negative
                && _dx * x + _dy * y + _dz * z + _dw >= negative
                && _ex * x + _ey * y + _ez * z + _ew >= negative
                && _fx * x + _fy * y + _fz * z + _fw >= negative;
        }

        /// <summary>
        /// Sphere test against the four side planes only.
        /// </summary>
        public bool SphereWithinSides(in Matrix4f viewFromLocal, in BoundingSphere sphere)
        {
            // Skips the near and far planes (e and f), so a sphere is rejected only when it lies
            // outside the left, right, bottom or top planes.
            float x = sphere.Centre.X, y = sphere.Centre.Y, z = sphere.Centre.Z;
            float vx = viewFromLocal.M11 * x + viewFromLocal.M12 * y + viewFromLocal.M13 * z + viewFromLocal.M14;
            float vy = viewFromLocal.M21 * x + viewFromLocal.M22 * y + viewFromLocal.M23 * z + viewFromLocal.M24;
            float vz = viewFromLocal.M31 * x + viewFromLocal.M32 * y + viewFromLocal.M33 * z + viewFromLocal.M34;
            float negative = -sphere.Radius;
            return _ax * vx + _ay * vy + _az * vz + _aw >= negative
                && _bx * vx + _by * vy + _bz * vz + _bw >= negative
                && _cx * vx + _cy * vy + _cz * vz + _cw >= negative
                && _dx * vx + _dy * vy + _dz * vz + _dw >= negative;
        }

        private static void Write(Span<float> plane, float x, float y, float z, float w)
        {
            float length = MathF.Sqrt(x * x + y * y + z * z);
            // A zero-length normal gets scale 0 and becomes an all-zero plane. Its test then reads
            // 0 ≥ -radius, so for any non-negative radius it never culls.
            float scale = length > 0f ? 1f / length : 0f;
            plane[0] = x * scale;
            plane[1] = y * scale;
            plane[2] = z * scale;
            plane[3] = w * scale;
        }
    }
}
