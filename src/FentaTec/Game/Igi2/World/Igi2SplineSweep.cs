using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Formats;
using FentaTec.Formats.World;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// A spline sweep: the thing a fence, a rope ladder, a gantry or a suspension bridge is bent along
/// (<c>SSplineSweep</c>).
/// </summary>
public sealed partial class Igi2SplineSweep : IIgi2PlacementGeometry
{
   /// <summary><c>kMaxAreas</c>: the bend is drawn between at most twenty of them.</summary>
   public const int MaximumAreas = 20;

   private readonly Igi2SplineFrame[] _frames;
   private readonly float[] _areaLengths;
   private readonly Vector3f _chord;
   private readonly bool _linear;
   private readonly bool _flipped;

   private Igi2SplineSweep(
      Igi2SplineFrame[] frames, Vector3d start, Vector3d stop, Vector3d midpoint, Vector3f chord,
      bool linear, bool flipped)
   {
      _frames = frames;
      _chord = chord;
      _linear = linear;
      _flipped = flipped;
      Start = start;
      Stop = stop;
      Midpoint = midpoint;
      // A sweep always has at least two frames, so there is at least one area; an area's length is
      // the straight distance between its two frame positions.
      _areaLengths = new float[frames.Length - 1];
      for (var i = 0; i < _areaLengths.Length; i++)
      {
         var delta = new Vector3f(
            frames[i + 1].Position.X - frames[i].Position.X,
            frames[i + 1].Position.Y - frames[i].Position.Y,
            frames[i + 1].Position.Z - frames[i].Position.Z);
         _areaLengths[i] = MathF.Sqrt(delta.X * delta.X + delta.Y * delta.Y + delta.Z * delta.Z);
      }
      // The length is the areas' lengths summed area by area.
      var length = 0.0f;
      foreach (var area in _areaLengths) length += area;
      Length = length;
   }

   /// <summary><c>midpoint + frame.Position</c>.</summary>
   public Vector3d PointAt(int index)
   {
      ArgumentOutOfRangeException.ThrowIfNegative(index);
      ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, _frames.Length);
      var frame = _frames[index];
      return new(Midpoint.X + frame.Position.X, Midpoint.Y + frame.Position.Y, Midpoint.Z + frame.Position.Z);
   }

   /// <summary>The point halfway between <see cref="Start"/> and <see cref="Stop"/>; the frames are
   /// stored relative to it.</summary>
   public Vector3d Midpoint { get; }

   /// <summary><c>chord.Start</c>.</summary>
   public Vector3d Start { get; }

   /// <summary><c>chord.End</c>.</summary>
   public Vector3d Stop { get; }

   /// <summary>Whether the model is bent from its far end rather than its near one.</summary>
   public bool IsFlipped => _flipped;

   /// <summary>The walk of the sweep, in order.</summary>
   public IReadOnlyList<Igi2SplineFrame> Frames => _frames;

   /// <summary>Whether this sweep was built as a straight line.</summary>
   public bool IsLinear => _linear;

   public IReadOnlyList<float> AreaLengths => _areaLengths;

   /// <summary>The sum of the area lengths.</summary>
   public float Length { get; }

   /// <summary><c>SplineSweep::SplineSweep</c>. <paramref name="areas"/> is clamped into one to
   /// twenty; a straight sweep always builds a single area.</summary>
   public static Igi2SplineSweep Create(
      Vector3d start, Vector3d stop, Matrix3f startOrientation, Matrix3f stopOrientation, int areas,
      bool linear, bool flipped)
   {
      // A straight sweep ignores areas and always has two frames; otherwise 0 becomes 1 and 50
      // becomes 20.
      var count = linear ? 1 : Math.Clamp(areas, 1, MaximumAreas);
      // The frames are stored about the midpoint.
      var chord = stop - start;
      var span = chord.Length;
      var midpoint = new Vector3d((start.X + stop.X) * 0.5, (start.Y + stop.Y) * 0.5, (start.Z + stop.Z) * 0.5);
      var delta = new Vector3f((float)chord.X, (float)chord.Y, (float)chord.Z);
      var frames = new Igi2SplineFrame[count + 1];

      // The straight branch keeps only the chord's heading: every frame is the same turn about Z
      // at a position on the line, and the matrices handed in are not used.
      if (linear)
      {
         // When start and stop coincide the heading is zero instead of the angle of a zero vector.
         var azimuth = delta is { X: 0, Y: 0, Z: 0 } ? 0 : DirectionAngles(delta).Azimuth;
         var flat = Matrix3f.RotationZ(azimuth);
         for (var i = 0; i <= count; i++)
         {
            var progress = (double)i / count;
            frames[i] = new(flat, new(
               (float)((stop.X - start.X) * progress + start.X - midpoint.X),
               (float)((stop.Y - start.Y) * progress + start.Y - midpoint.Y),
               (float)((stop.Z - start.Z) * progress + start.Z - midpoint.Z)));
         }
         return new(frames, start, stop, midpoint, delta, linear: true, flipped);
      }

      // Column1 of each matrix is used as the tangent, scaled by the chord length so the curve's
      // bulge grows with the span.
      var startTangent = startOrientation.Column1;
      var stopTangent = stopOrientation.Column1;
      // Each coordinate gets its own cubic; at progress 0 and 1 the cubic hits start and stop
      // exactly, so frames 0 and count sit on the ends.
      var x = new Hermite(start.X, stop.X, startTangent.X * span, stopTangent.X * span);
      var y = new Hermite(start.Y, stop.Y, startTangent.Y * span, stopTangent.Y * span);
      var z = new Hermite(start.Z, stop.Z, startTangent.Z * span, stopTangent.Z * span);
      var roll = RollOf(startOrientation);
      var rollEnd = RollOf(stopOrientation);
      // The roll is carried through the shorter way round rather than the long one.
      while (rollEnd - roll > MathF.PI) roll += MathF.Tau;
      while (rollEnd - roll < -MathF.PI) rollEnd += MathF.Tau;

      for (var i = 0; i <= count; i++)
      {
         var progress = (double)i / count;
         var position = new Vector3f(
            (float)(x.At(progress) - midpoint.X), (float)(y.At(progress) - midpoint.Y), (float)(z.At(progress) - midpoint.Z));
         Matrix3f orientation;
         if (i == 0)
            // Both ends are the matrices handed in, copied as they stand.
            orientation = startOrientation;
         else if (i == count)
            orientation = stopOrientation;
         else
         {
            // The rotations in between are built from the cubic's own derivative, with the roll
            // blended linearly between the two ends.
            var direction = new Vector3f((float)x.Slope(progress), (float)y.Slope(progress), (float)z.Slope(progress));
            var azimuth = 0f;
            var elevation = 0f;
            // A zero derivative leaves both angles at zero rather than taking atan2 of nothing.
            if (direction.X != 0 || direction.Y != 0 || direction.Z != 0)
            {
               var angles = DirectionAngles(direction);
               azimuth = angles.Azimuth;
               elevation = angles.Pitch;
            }
            orientation = Matrix3f.FromEngineEulerAngles((float)((rollEnd - roll) * progress + roll), elevation, azimuth);
         }
         frames[i] = new(orientation, position);
      }
      return new(frames, start, stop, midpoint, delta, linear: false, flipped);
   }

   /// <summary>The pitch is the negated arcsine of the direction's normalised Z and the azimuth its
   /// two-argument <c>atan2</c> heading, zero when X is zero.</summary>
   public static (float Pitch, float Azimuth) DirectionAngles(Vector3f direction)
   {
      // A direction with X exactly zero gets heading 0 even when Y is non-zero.
      var azimuth = direction.X == 0 ? 0f : MathF.Atan2(direction.Y, direction.X);
      var length = MathF.Sqrt(direction.X * direction.X + direction.Y * direction.Y + direction.Z * direction.Z);
      return (length == 0 ? 0 : -MathF.Asin(direction.Z / length), azimuth);
   }

   /// <summary>The matrix's roll, taken from the second row when the first column's X and Y are
   /// under 1e-4 and from the third row otherwise, wrapped into 0..2π.</summary>
   public static float RollOf(Matrix3f orientation)
   {
      // When the first column has almost no X or Y, the third-row roll is unreliable, so the
      // second row is used instead.
      var roll = MathF.Sqrt(orientation.M21 * orientation.M21 + orientation.M11 * orientation.M11) <= 0.0001f
         ? MathF.Atan2(-orientation.M23, orientation.M22)
         : MathF.Atan2(orientation.M32, orientation.M33);
      return roll < 0 ? roll + MathF.Tau : roll;
   }

   public MeshGeometry? Build(MefModel model)
   {
      ArgumentNullException.ThrowIfNull(model);
      // 0.00024414062 is 1/4096, the same factor TryExtent divides by to turn model units into
      // metres.
      var mesh = MefMeshBuilder.Build(model, 0.00024414062f);
      if (mesh is null) return null;
      if (!TryExtent(model, out var low, out var high)) return null;

      var vertices = new Vertex3D[mesh.Vertices.Length];
      if (_linear)
         BuildStraight(mesh, vertices, low, high);
      else
         BuildBent(mesh, vertices, low, high);

      return new(vertices, [.. mesh.Indices], mesh.Subsets) { HasDerivedNormals = mesh.HasDerivedNormals };
   }

   public override string ToString() =>
      $"I.G.I. 2 spline segment, {_frames.Length - 1} area(s){(_linear ? ", straight" : string.Empty)}";

   /// <summary>The model's extent along X, from its collision mesh when it has one and from its
   /// vertices otherwise, in metres.</summary>
   private static bool TryExtent(MefModel model, out float low, out float high)
   {
      low = float.MaxValue;
      high = float.MinValue;
      if (MefCollisionMesh.TryRead(model.Container, out var collision, AssetFormatProfile.Igi2.Collision)
         && collision is not null && collision.Vertices.Count > 0)
      {
         foreach (var vertex in collision.Vertices)
         {
            low = MathF.Min(low, vertex.X);
            high = MathF.Max(high, vertex.X);
         }
      }
      else
      {
         foreach (var vertex in model.Vertices)
         {
            low = MathF.Min(low, vertex.Position.X);
            high = MathF.Max(high, vertex.Position.X);
         }
      }
      low = (float)(low / 4096d);
      high = (float)(high / 4096d);
      // A model with no extent along X, or no vertices at all, cannot be spread over the areas, so
      // Build gives up and returns null.
      return high > low;
   }

   /// <summary>The bending proper: each vertex's Y and Z are rotated by the two frames either side
   /// of its place along X, and the two results blended.</summary>
   private void BuildBent(MeshGeometry source, Vertex3D[] vertices, float low, float high)
   {
      var last = _frames.Length - 1;
      // Maps the model's X extent onto the frame count; for example low 0, high 2 and 4 areas put
      // a vertex at X 1 at shoulder 2.0.
      var extent = 1.0f / (high - low);
      // A flipped sweep measures from the model's far end.
      var origin = _flipped ? -high : -low;
      // Flipping negates both the origin and the scale, so the model's high end lands on frame 0.
      var parameter = _flipped ? -last * extent : last * extent;
      const float metresPerUnit = 0.00024414062f;
      for (var i = 0; i < vertices.Length; i++)
      {
         var vertex = source.Vertices[i];
         var shoulder = (origin + vertex.Position.X) * parameter;
         // Clamping to the last area folds vertices beyond either end of the extent onto the first
         // or last area instead of indexing outside the frames.
         var area = Math.Clamp((int)shoulder, 0, last - 1);
         var along = Math.Clamp(shoulder - area, 0f, 1f);
         var bent = _frames[area];
         var after = _frames[area + 1];
         // X is dropped because the vertex's place along the sweep comes only from the frames,
         // which replace it.
         var aside = new Vector3f(0, vertex.Position.Y, vertex.Position.Z);
         var near = Add(RowsDot(bent.Orientation, aside), bent.Position, metresPerUnit);
         var far = Add(RowsDot(after.Orientation, aside), after.Position, metresPerUnit);
         // The normal turns with the nearer frame; the texture coordinates and colour carry through.
         vertices[i] = new Vertex3D(
            new(
               (far.X - near.X) * along + near.X,
               (far.Y - near.Y) * along + near.Y,
               (far.Z - near.Z) * along + near.Z),
            RowsDot(bent.Orientation, vertex.Normal), vertex.DiffuseU, vertex.DiffuseV,
            vertex.LightmapU, vertex.LightmapV, vertex.Colour);
      }
   }

   /// <summary>The straight stretch: each vertex's place along X is mapped linearly from the
   /// model's extent onto the chord between the two end frames, and its Y and Z are turned by the
   /// sweep's heading.</summary>
   private void BuildStraight(MeshGeometry source, Vertex3D[] vertices, float low, float high)
   {
      var first = _frames[0];
      var last = _frames[^1];
      var extent = 1.0f / (high - low);
      const float metresPerUnit = 0.00024414062f;
      for (var i = 0; i < vertices.Length; i++)
      {
         var vertex = source.Vertices[i];
         // A flipped sweep runs the model from its far end, so its high end lands on the start.
         var along = _flipped ? (high - vertex.Position.X) * extent : (vertex.Position.X - low) * extent;
         // Every frame of a straight sweep carries the same heading, so one rotation serves both ends.
         var aside = RowsDot(first.Orientation, new Vector3f(0, vertex.Position.Y, vertex.Position.Z));
         var near = Add(aside, first.Position, metresPerUnit);
         var far = Add(aside, last.Position, metresPerUnit);
         vertices[i] = new Vertex3D(
            new(
               (far.X - near.X) * along + near.X,
               (far.Y - near.Y) * along + near.Y,
               (far.Z - near.Z) * along + near.Z),
            RowsDot(first.Orientation, vertex.Normal), vertex.DiffuseU, vertex.DiffuseV,
            vertex.LightmapU, vertex.LightmapV, vertex.Colour);
      }
   }

   /// <summary>The matrix's rows dotted with the vector.</summary>
   private static Vector3f RowsDot(Matrix3f m, Vector3f v) =>
      new(
         m.M11 * v.X + m.M12 * v.Y + m.M13 * v.Z,
         m.M21 * v.X + m.M22 * v.Y + m.M23 * v.Z,
         m.M31 * v.X + m.M32 * v.Y + m.M33 * v.Z);

   /// <summary>Adds the frame's offset, scaled by <paramref name="metres"/>.</summary>
   private static Vector3f Add(Vector3f rotated, Vector3f unitsOffset, float metres) =>
      new(rotated.X + unitsOffset.X * metres, rotated.Y + unitsOffset.Y * metres, rotated.Z + unitsOffset.Z * metres);

   /// <summary>A cubic Hermite curve in one coordinate.</summary>
   private readonly struct Hermite(double start, double stop, double startSlope, double stopSlope)
   {
      private readonly double _cubic = start + start - (stop + stop) + startSlope + stopSlope;
      private readonly double _square = stop * 3 - start * 3 - (startSlope + startSlope) - stopSlope;
      private readonly double _slope = startSlope;
      private readonly double _origin = start;

      public double At(double t) => t * t * t * _cubic + t * t * _square + t * _slope + _origin;

      public double Slope(double t) => 3 * t * t * _cubic + 2 * t * _square + _slope;
   }
}
