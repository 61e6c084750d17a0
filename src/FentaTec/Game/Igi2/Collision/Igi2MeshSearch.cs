using FentaTec.Core.Numerics;
using FentaTec.Game.Physics;

namespace FentaTec.Game.Igi2.Collision;

internal static class Igi2MeshSearch
{
        /// <summary>The no-material marker for a face or row that resolves to no material.</summary>
        public const int None = 0xFFFF;

        /// <summary>The light weight of a face that is not lightmapped: the ambient components, plus the
        /// sun's colour where the sun lies in front of the face, summed and multiplied by <c>1/3</c>.
        /// A lightmapped face weighs zero.</summary>
        public static float Light(bool lightmappedFace, Vector3f normal, IWorldSceneLighting? lighting)
        {
            if (lightmappedFace)
            {
                // A lightmapped face takes its light from the lightmap, so it adds no weight here,
                // even with a sun present.
                return 0f;
            }

            // With no lighting the ambient is zero and no sun is tested, so an unlit face weighs
            // zero.
            var ambient = lighting?.Ambient ?? default;
            var ambientX = ambient.X;
            var ambientY = ambient.Y;
            X87Single ambientZ = ambient.Z;
            Vector3f sunDirection = default, sunColor = default;
            if (lighting is not null && lighting.TryGetSun(out sunDirection, out sunColor))
            {
                // The dot product, componentwise then summed.
                X87Single dot = (X87Single)sunDirection.Z * normal.Z + (X87Single)sunDirection.Y * normal.Y +
                    (X87Single)normal.X * sunDirection.X;
                // Only a sun in front of the face adds colour; a sun behind it or exactly edge-on
                // (dot zero) leaves the ambient alone.
                if (dot.Value > 0.0)
                {
                    ambientX = (dot * sunColor.X + ambientX).F;
                    ambientY = (dot * sunColor.Y + ambientY).F;
                    ambientZ = dot * sunColor.Z + ambientZ;
                }
            }
            // The mean of the three components, e.g. ambient (0.3, 0.3, 0.3) with no sun gives 0.9
            // * 1/3 = 0.3.
            return ((ambientZ + (X87Single)ambientY + ambientX) * (X87Single)(1f / 3f)).F;
        }

        /// <summary>The unit normal of the cross product of the two directions, normalised by the square
        /// root of the sum of squares of its components. A zero cross product is returned as it is.</summary>
        public static Vector3f UnitNormal(X87Single direction2X, X87Single direction2Y, X87Single direction2Z,
            float direction1X, float direction1Y, X87Single direction1Z)
        {
            float x = (direction1Z * direction2Y - (X87Single)direction1Y * direction2Z).F;
            float y = (-(direction1Z * direction2X - (X87Single)direction1X * direction2Z)).F;
            float z = (direction1Y * direction2X - (X87Single)direction1X * direction2Y).F;
            // A zero cross product (parallel or zero directions) would divide by a zero magnitude,
            // so it is returned unscaled.
            if (x != 0f || y != 0f || z != 0f)
            {
                X87Single magnitude = X87Single.Sqrt(
                    (X87Single)x * x + (X87Single)y * y + (X87Single)z * z);
                // One reciprocal then three multiplies; for a cross product (3, 0, 4) the
                // magnitude is 5 and the normal is (0.6, 0, 0.8).
                X87Single z1 = (X87Single)1.0 / magnitude;
                x = ((X87Single)x * z1).F;
                y = ((X87Single)y * z1).F;
                z = ((X87Single)z * z1).F;
            }
            return new Vector3f(x, y, z);
        }
}
