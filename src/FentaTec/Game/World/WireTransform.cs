/*
 * Works out how to place a cable model stretched between two points given in units of 4096 per
 * metre, whether the points come directly or from a task's "Start position" and "Stop position"
 * values. Build aims the model's local Y axis along the cable, sets ScaleY to the cable length
 * over 4096, and centres the model at the midpoint. If the model has magic vertices 0 and 1, the
 * cable ends come from them; otherwise they are the given points. Stretch then scales a mesh built
 * from the model along Y by that same ScaleY.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

/// <summary>Placement of a cable model stretched between a start and a stop position.</summary>
public readonly record struct WireTransform(
    Vector3d PositionMetres,
    Matrix3f Orientation,
    float ScaleY,
    Vector3d CableStart,
    Vector3d CableEnd)
{
    /// <summary>
    /// Turns the stored metre position back into units, at 4096 units per metre.
    /// </summary>
    public Vector3d PositionUnits => new(PositionMetres.X * 4096, PositionMetres.Y * 4096, PositionMetres.Z * 4096);
    public double CableStartLocalY { get; init; }
    public double CableEndLocalY { get; init; }
    /// <summary>
    /// With no model, the cable ends stay the given points and the local Y values stay at plus and
    /// minus half the length.
    /// </summary>
    public static bool TryCreate(DeclaredTask task, out WireTransform transform)
    { ArgumentNullException.ThrowIfNull(task); return Build(task, null, out transform); }
    public static bool TryCreate(DeclaredTask task, MefModel model, out WireTransform transform)
    { ArgumentNullException.ThrowIfNull(task); ArgumentNullException.ThrowIfNull(model); return Build(task, model, out transform); }
    public static bool TryCreate(Vector3d start, Vector3d stop, MefModel model, out WireTransform transform)
        => Build(start, stop, model, out transform);
    private static bool Build(DeclaredTask task, MefModel? model, out WireTransform transform)
    {
        // Either value missing or not a Vector3d makes the whole build fail with a default
        // transform.
        if (!TryPosition(task, "Start position", out var start) || !TryPosition(task, "Stop position", out var stop)) { transform = default; return false; }
        return Build(start, stop, model, out transform);
    }
    private static bool Build(Vector3d start, Vector3d stop, MefModel? model, out WireTransform transform)
    {
        var delta = stop - start; double length = delta.Length;
        // Coincident points have no direction, so no transform is made.
        if (length <= 0) { transform = default; return false; }
        var direction = delta / length; var up = CableUp(direction);
        var right = Vector3d.Cross(direction, up).Normalized();
        // The columns are right, direction and up, so the model's local Y axis lies along the
        // cable.
        var orientation = new Matrix3f((float)right.X, (float)direction.X, (float)up.X,
                                       (float)right.Y, (float)direction.Y, (float)up.Y,
                                       (float)right.Z, (float)direction.Z, (float)up.Z);
        // Example: points 8192 units apart along Z give scaleY 2 and a direction of (0,0,1).
        // CableUp then gives (0,-1,0), and the default local Y values are -4096 and 4096.
        float scaleY = (float)(length / 4096.0);
        var placedCentre = Vector3d.Lerp(start, stop, 0.5); var cableStart = start; var cableEnd = stop;
        double cableStartY = -length * 0.5, cableEndY = length * 0.5;
        if (model is not null && model.TryGetMagicVertex(0, out var magicStart) && model.TryGetMagicVertex(1, out var magicEnd))
        {
            cableStart = TransformMagic(placedCentre, orientation, scaleY, magicStart); cableEnd = TransformMagic(placedCentre, orientation, scaleY, magicEnd);
            // Local Y values are taken from the magic vertices after stretching, so they match the
            // stretched mesh.
            cableStartY = magicStart.Y * scaleY; cableEndY = magicEnd.Y * scaleY;
        }
        transform = new WireTransform(new Vector3d(placedCentre.X / 4096.0, placedCentre.Y / 4096.0, placedCentre.Z / 4096.0),
            orientation, scaleY, cableStart, cableEnd) { CableStartLocalY = cableStartY, CableEndLocalY = cableEndY };
        return true;
    }
    public MeshGeometry Stretch(MefModel model) => Stretch(model, ScaleY);
    public static MeshGeometry? Stretch(MefModel model, float scaleY)
    {
        ArgumentNullException.ThrowIfNull(model);
        // A null mesh from the builder is passed on as null.
        var source = MefMeshBuilder.Build(model, 1f / 4096f);
        if (source is null) return null;
        var vertices = new FentaTec.Core.Graphics.Vertex3D[source.Vertices.Length];
        for (int i = 0; i < vertices.Length; i++)
        {
            var vertex = source.Vertices[i];
            // Dividing the normal's Y by scaleY and renormalizing keeps normals at right angles to
            // surfaces stretched along Y. A scaleY of zero leaves the normal as it is.
            var normal = new Vector3f(vertex.Normal.X, scaleY == 0 ? vertex.Normal.Y : vertex.Normal.Y / scaleY, vertex.Normal.Z).NormalizedOrSelf();
            vertices[i] = new FentaTec.Core.Graphics.Vertex3D(new Vector3f(vertex.Position.X, vertex.Position.Y * scaleY, vertex.Position.Z), normal,
                vertex.DiffuseU, vertex.DiffuseV, vertex.LightmapU, vertex.LightmapV, vertex.Colour);
        }
        return new MeshGeometry(vertices, source.Indices.ToArray(), source.Subsets) { HasDerivedNormals = source.HasDerivedNormals };
    }
    /// <summary>Up vector perpendicular to the cable direction.</summary>
    public static Vector3d CableUp(Vector3d direction)
    {
        // Above this Z threshold the horizontal length gets small, and dividing by it would be
        // unstable.
        if (Math.Abs(direction.Z) <= 0.94999999)
        {
            double length = Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y);
            // The result is perpendicular to direction and of unit length when direction is of
            // unit length: the dot product is -zL + zL = 0, and z² + L² = 1.
            return new(-direction.Z * direction.X / length, -direction.Z * direction.Y / length, length);
        }
        // (0,-z,y) for cables running almost exactly along world Z.
        return new Vector3d(0, -direction.Z, direction.Y).Normalized();
    }
    private static Vector3d TransformMagic(Vector3d midpoint, Matrix3f orientation, float scaleY, Vector3f local)
    {
        var scaled = new Vector3f(local.X, local.Y * scaleY, local.Z);
        // As in Build's placement, the transposed orientation maps model-local offsets into the
        // world.
        var world = orientation.Transposed().Transform(scaled);
        return midpoint + new Vector3d(world.X, world.Y, world.Z);
    }
    private static bool TryPosition(DeclaredTask task, string name, out Vector3d position)
    {
        if (task.TryGetValue(name, out object? variable) && variable is Vector3d value) { position = value; return true; }
        position = default; return false;
    }
}
