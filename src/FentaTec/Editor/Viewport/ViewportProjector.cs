using FentaTec.Core.Numerics;
using FentaTec.Host.Editor;
using FentaTec.UI.Layout;

namespace FentaTec.Editor.Viewport;

/// <summary>
/// Everything one frame needs to project and place things in the viewport panel — strokes,
/// gizmo, grid all from the same <see cref="EditorView"/>. Nothing caches a projection.
/// </summary>
internal readonly struct ViewportProjector
{
    /// <summary>
    /// This is built fresh per frame from the view, so every user sees the same camera state.
    /// </summary>
    private readonly EditorView _view;

    public ViewportProjector(EditorView view)
    {
        _view = view;
    }

    /// <summary>The camera's position, in world metres.</summary>
    public Vector3d Eye => _view.Eye;

    /// <summary>
    /// Where <paramref name="world"/> (metres) falls on screen, in the window's pixels; false
    /// when it lies behind the eye or the view has no picture yet.
    /// </summary>
    public bool TryProject(Vector3d world, out UiVec2 screen)
    {
        screen = default;
        if (_view.Width <= 0f || _view.Height <= 0f)
        {
            return false;
        }

        // The matrix holds the rotation only; the eye is taken off in double first, so far-off
        // positions keep their precision.
        var m = _view.ViewProjection;
        var x = world.X - _view.Eye.X;
        var y = world.Y - _view.Eye.Y;
        var z = world.Z - _view.Eye.Z;
        var clipX = (m.M11 * x) + (m.M12 * y) + (m.M13 * z) + m.M14;
        var clipY = (m.M21 * x) + (m.M22 * y) + (m.M23 * z) + m.M24;
        var clipW = (m.M41 * x) + (m.M42 * y) + (m.M43 * z) + m.M44;
        if (clipW <= MinimumDepth)
        {
            return false;
        }

        // Clip y runs upward and window y downward.
        screen = new UiVec2(
            (float)((clipX / clipW + 1.0) * 0.5 * _view.Width),
            (float)((1.0 - clipY / clipW) * 0.5 * _view.Height));
        return true;
    }

    /// <summary>
    /// The unit direction from <see cref="Eye"/> through the window pixel <paramref name="point"/>;
    /// false when the view cannot be inverted (no frame drawn yet).
    /// </summary>
    public bool TryRay(UiVec2 point, out Vector3d direction)
    {
        direction = default;
        if (_view.Width <= 0f || _view.Height <= 0f || !TryInvert(_view.ViewProjection, out var inverse))
        {
            return false;
        }

        var ndcX = (2.0 * point.X / _view.Width) - 1.0;
        var ndcY = 1.0 - (2.0 * point.Y / _view.Height);
        // Any depth inside the volume lies on the ray through the eye, which sits at the origin of
        // the matrix's space; halfway serves a forward or a reversed depth range alike.
        const double depth = 0.5;
        var x = (inverse[0] * ndcX) + (inverse[1] * ndcY) + (inverse[2] * depth) + inverse[3];
        var y = (inverse[4] * ndcX) + (inverse[5] * ndcY) + (inverse[6] * depth) + inverse[7];
        var z = (inverse[8] * ndcX) + (inverse[9] * ndcY) + (inverse[10] * depth) + inverse[11];
        var w = (inverse[12] * ndcX) + (inverse[13] * ndcY) + (inverse[14] * depth) + inverse[15];
        if (Math.Abs(w) < 1e-12)
        {
            return false;
        }

        var along = new Vector3d(x / w, y / w, z / w);
        var length = along.Length;
        if (length < 1e-12 || double.IsNaN(length))
        {
            return false;
        }

        direction = along / length;
        return true;
    }

    /// <summary>
    /// The length, in metres, that spans <paramref name="pixels"/> on screen at the distance of
    /// <paramref name="world"/> — what keeps a gizmo the same size however far off it is.
    /// </summary>
    public double WorldSizeForPixels(Vector3d world, double pixels)
    {
        var distance = Vector3d.Distance(world, _view.Eye);
        if (!TryProject(world, out var at)
            || !TryRay(at, out var a)
            || !TryRay(new UiVec2(at.X + (float)pixels, at.Y), out var b))
        {
            return distance * pixels / Math.Max(1f, _view.Height);
        }

        var angle = Math.Acos(Math.Clamp(Vector3d.Dot(a, b), -1.0, 1.0));
        return distance * Math.Tan(angle);
    }

    /// <summary>The smallest clip w a point may have and still count as in front of the eye.</summary>
    private const double MinimumDepth = 1e-6;

    /// <summary>The inverse of <paramref name="m"/>, row by row, in double; false when it is singular.</summary>
    private static bool TryInvert(Matrix4f m, out double[] inverse)
    {
        double[] a =
        [
            m.M11, m.M12, m.M13, m.M14,
            m.M21, m.M22, m.M23, m.M24,
            m.M31, m.M32, m.M33, m.M34,
            m.M41, m.M42, m.M43, m.M44,
        ];
        inverse = new double[16];
        for (var i = 0; i < 4; i++)
        {
            inverse[(i * 4) + i] = 1.0;
        }

        // Gauss-Jordan elimination with partial pivoting.
        for (var column = 0; column < 4; column++)
        {
            var pivot = column;
            for (var row = column + 1; row < 4; row++)
            {
                if (Math.Abs(a[(row * 4) + column]) > Math.Abs(a[(pivot * 4) + column]))
                {
                    pivot = row;
                }
            }

            if (Math.Abs(a[(pivot * 4) + column]) < 1e-12)
            {
                return false;
            }

            if (pivot != column)
            {
                for (var k = 0; k < 4; k++)
                {
                    (a[(column * 4) + k], a[(pivot * 4) + k]) = (a[(pivot * 4) + k], a[(column * 4) + k]);
                    (inverse[(column * 4) + k], inverse[(pivot * 4) + k]) = (inverse[(pivot * 4) + k], inverse[(column * 4) + k]);
                }
            }

            var scale = 1.0 / a[(column * 4) + column];
            for (var k = 0; k < 4; k++)
            {
                a[(column * 4) + k] *= scale;
                inverse[(column * 4) + k] *= scale;
            }

            for (var row = 0; row < 4; row++)
            {
                if (row == column)
                {
                    continue;
                }

                var factor = a[(row * 4) + column];
                for (var k = 0; k < 4; k++)
                {
                    a[(row * 4) + k] -= factor * a[(column * 4) + k];
                    inverse[(row * 4) + k] -= factor * inverse[(column * 4) + k];
                }
            }
        }

        return true;
    }
}
