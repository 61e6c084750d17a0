using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.World;

/// <summary>A chain of placed sweeps walked as one longer sweep (<c>SSplinePath</c>).</summary>
public sealed class Igi2SplinePath
{
   /// <summary>
   /// Below this turn, in radians, Solve stops trusting the triangle and interpolates along the
   /// straight line instead.
   /// </summary>
   private const float Degenerate = 0.001f;

   /// <summary>
   /// Kept as passed in, never copied, so a caller that later changes the array changes the walk
   /// while Length stays as it was summed here.
   /// </summary>
   private readonly Igi2SplineSweep[] _segments;

   /// <summary><paramref name="segments"/> are in walking order.</summary>
   public Igi2SplinePath(int levelId, Igi2SplineSweep[] segments)
   {
      ArgumentNullException.ThrowIfNull(segments);
      LevelId = levelId;
      _segments = segments;
      var total = 0.0f;
      foreach (var segment in segments) total += segment.Length;
      Length = total;
   }

   /// <summary><c>LevelId</c>.</summary>
   public int LevelId { get; }

   /// <summary><c>Length</c>, the sum of the segments' lengths.</summary>
   public float Length { get; }

   /// <summary>In walking order.</summary>
   public IReadOnlyList<Igi2SplineSweep> Segments => _segments;

   /// <summary>Walks the path from <paramref name="distance"/>, then once per entry of
   /// <paramref name="steps"/>, each point the given distance from the one before it. A path of
   /// zero length answers its first point for every entry.</summary>
   public bool TryWalk(double distance, IReadOnlyList<float> steps, out Vector3d[] points)
   {
      ArgumentNullException.ThrowIfNull(steps);
      points = [];
      // An empty path has no first point to answer, so the walk fails and points stays empty.
      if (_segments.Length == 0) return false;
      var output = new Vector3d[steps.Count + 1];
      var target = distance;
      if (Length == 0)
      {
         for (var i = 0; i < output.Length; ++i) output[i] = _segments[0].PointAt(0);
         points = output;
         return true;
      }
      // A negative offset counts from the end.
      while (target < 0) target += Length;
      while (target >= Length) target -= Length;

      // The segment and area the target lies in, and the arc length to its start.
      int segment = 0, area = 0;
      var arc = 0.0;
      while (segment < _segments.Length - 1 && arc + _segments[segment].Length < target) arc += _segments[segment++].Length;
      while (area < _segments[segment].AreaLengths.Count - 1 && arc + _segments[segment].AreaLengths[area] < target)
         arc += _segments[segment].AreaLengths[area++];
      // The first point is interpolated in a straight line inside the area, not on the cubic; for
      // example 3 units into an area 12 long gives fraction 0.25.
      output[0] = Between(segment, area, Fraction(target - arc, _segments[segment].AreaLengths[area]));

      // Stepping along is coupling: the point at the step's distance from the previous answer, on
      // the path. The distance reached is carried alongside the arc to the current area's start.
      var reached = target;
      for (var i = 0; i < steps.Count; i++)
      {
         var step = steps[i];
         reached += step;
         output[i + 1] = Couple(output[i], step, reached, ref segment, ref area, ref arc);
      }
      points = output;
      return true;
   }

   public override string ToString() =>
      $"I.G.I. 2 spline {LevelId}, {_segments.Length} segment(s), {Length / 4096f:F0}m";

   private static float Fraction(double into, float length) => length > 0 ? (float)(into / length) : 0;

   private Vector3d Couple(Vector3d from, float step, double reached, ref int segment, ref int area, ref double arc)
   {
      // Squared, so the comparisons against squared distances never need a square root; the sign
      // of step is lost here and chooses the direction on the next line.
      var target = step * step;
      return step < 0
         ? Backwards(from, step, target, reached, ref segment, ref area, ref arc)
         : Forwards(from, step, target, reached, ref segment, ref area, ref arc);
   }

   /// <summary><c>SplinePath::Backwards</c>.</summary>
   private Vector3d Backwards(
      Vector3d from, float step, float target, double reached, ref int segment, ref int area, ref double arc)
   {
      // While the current area's start is still farther than the step, the answer lies inside this
      // area and the running distance places it.
      if (SquaredDistance(from, Between(segment, area, 0)) > target)
         return Between(segment, area, Fraction(reached - arc, _segments[segment].AreaLengths[area]));
      float near, far;
      do
      {
         // At the very start of the path the walk stops there rather than wrapping round to the
         // end.
         if (area > 0)
            arc -= _segments[segment].AreaLengths[--area];
         else if (segment > 0)
            arc -= _segments[--segment].AreaLengths[area = _segments[segment].AreaLengths.Count - 1];
         else
            return _segments[segment].PointAt(0);
         near = SquaredDistance(from, Between(segment, area, 0));
         far = SquaredDistance(from, Between(segment, area, 1));
      } while (near > target == far > target);
      return Between(segment, area, Solve(near, far, _segments[segment].AreaLengths[area], -step, fromFar: true));
   }

   /// <summary><c>SplinePath::Forwards</c>.</summary>
   private Vector3d Forwards(
      Vector3d from, float step, float target, double reached, ref int segment, ref int area, ref double arc)
   {
      // While the current area's end is still farther than the step, the answer lies inside this
      // area.
      if (SquaredDistance(from, Between(segment, area, 1)) > target)
         return Between(segment, area, Fraction(reached - arc, _segments[segment].AreaLengths[area]));
      float near, far;
      do
      {
         if (area < _segments[segment].AreaLengths.Count - 1)
         {
            arc += _segments[segment].AreaLengths[area++];
         }
         else if (segment < _segments.Length - 1)
         {
            arc += _segments[segment].AreaLengths[area];
            ++segment;
            area = 0;
         }
         else
         {
            // Past the final frame the walk clamps to the last point instead of wrapping.
            return _segments[segment].PointAt(_segments[segment].Frames.Count - 1);
         }
         near = SquaredDistance(from, Between(segment, area, 0));
         far = SquaredDistance(from, Between(segment, area, 1));
      } while (near > target == far > target);
      return Between(segment, area, Solve(near, far, _segments[segment].AreaLengths[area], step, fromFar: false));
   }

   /// <summary><c>SplinePath::SolveAreaCoefficient</c>: the cosine rule fixes the angle at the
   /// measured end, the sine rule the angle at the destination, and the remaining angle the
   /// fraction of the area. Answered with the straight-line fraction when the turn is too small to
   /// trust (<c>0.001</c>).</summary>
   private static float Solve(
      float nearSquared, float farSquared, float length, float reach, bool fromFar)
   {
      var measured = MathF.Sqrt(fromFar ? farSquared : nearSquared);
      var target = fromFar ? nearSquared : farSquared;
      var answer = fromFar ? farSquared : nearSquared;
      // With no length, no measured side or no reach there is no triangle, so the answer is the
      // end the walk measured from.
      if (length <= 0 || measured <= 0 || reach <= 0)
         return fromFar ? 1f : 0f;

      // Cosine rule: the angle at the measured end between the area and the line back to from.
      var atNear = MathF.Acos(Math.Clamp((target - answer - length * length) / (-2 * measured * length), -1, 1));
      var atAnswer = MathF.Sin(atNear);
      // Sine rule gives the angle at the destination, and the triangle's remaining angle is what
      // is left of π; the clamps keep Acos and Asin inside their domains when rounding pushes them
      // just past ±1.
      var turn = MathF.PI - atNear - MathF.Asin(Math.Clamp(atAnswer / reach * measured, -1, 1));
      if (turn <= Degenerate || atAnswer == 0)
      {
         var begins = MathF.Sqrt(nearSquared);
         var ends = MathF.Sqrt(farSquared) - begins;
         // Straight-line fallback: for example near 2, far 6 and reach 3 give (3 − 2) / (6 − 2) =
         // 0.25 of the area.
         return ends == 0 ? (fromFar ? 1f : 0f) : (reach - begins) / ends;
      }
      // Sine rule again: the side opposite turn is the distance travelled into the area, here
      // divided by length to give a fraction.
      var fraction = MathF.Sin(turn) * reach / atAnswer / length;
      return fromFar ? 1 - fraction : fraction;
   }

   /// <summary><c>SplinePath::GetCurrentPositionInArea</c>: a straight line between two of the
   /// segment's own frames.</summary>
   private Vector3d Between(int segment, int area, float fraction)
   {
      var from = _segments[segment].PointAt(area);
      var to = _segments[segment].PointAt(area + 1);
      return new((to.X - from.X) * fraction + from.X, (to.Y - from.Y) * fraction + from.Y, (to.Z - from.Z) * fraction + from.Z);
   }

   private static float SquaredDistance(Vector3d left, Vector3d right)
   {
      var x = left.X - right.X;
      var y = left.Y - right.Y;
      var z = left.Z - right.Z;
      return (float)(x * x + y * y + z * z);
   }
}
