using System;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Physics;

namespace FentaTec.Game.Igi2.Collision;

/// <summary>
/// The collision of one foliage tile, whose trees all share one placed model.
/// </summary>
public sealed partial class Igi2ForestCollider : IWorldCollider
  {
    /// <summary>Create the collision of a foliage tile.</summary>
    /// <param name="owner">The owner of the collider.</param>
    /// <param name="centre">The tile centre.</param>
    /// <param name="areaSize">The tile's area size.</param>
    /// <param name="index">The tile's tree index.</param>
    /// <param name="scales">One scale per tree, shared.</param>
    /// <param name="orientations">One orientation per tree, shared.</param>
    /// <param name="tree">The model shared by every tree.</param>
    /// <param name="treeRadius">One tree's bounding radius.</param>
    /// <param name="marginX">The margin along X when a point is tested against a region.</param>
    /// <param name="marginY">The margin along Y when a point is tested against a region.</param>
    Igi2ForestCollider(object owner, Vector3d centre, float areaSize,
      Igi2ForestBsp index, Vector3f[] scales, float[][] orientations,
      Igi2RigidObject tree, float treeRadius, float marginX, float marginY) {
      Group = 2u;
      Owner = owner;
      Position = centre;
      _index = index;
      _scales = scales;
      _orientations = orientations;
      _tree = tree;
      _treeRadius = treeRadius;
      _marginX = marginX;
      _marginY = marginY;
      // The half extent is areaSize × 2048, so an areaSize of 0.5 gives a square of ±1024 around
      // the centre.
      _halfExtent = ((X87Single)areaSize * (X87Single)2048d).F;
      // The radius is twice the half extent, so it covers the square's corners: with half extent
      // 1024 the corner lies about 1448 out and the radius is 2048.
      BoundingRadius = ((X87Single)areaSize * (X87Single)4096d).F;
      // The scratch trace ignores the foliage material, so tracing the shared model never strikes
      // the tile itself.
      _scratch = new WorldLineTrace(FoliageMaterial);
    }

    /// <summary>
    /// The material the scratch trace leaves out: the air material, the one every other trace of
    /// the world leaves out as well.
    /// </summary>
    const int FoliageMaterial = WorldLineTrace.AirMaterial;

    readonly Igi2ForestBsp _index;
    readonly Vector3f[] _scales;
    readonly float[][] _orientations;
    readonly Igi2RigidObject _tree;
    readonly float _treeRadius;
    readonly float _marginX;
    readonly float _marginY;
    readonly float _halfExtent;
    WorldLineTrace _scratch;

    /// <summary>
    /// The collision of one stand: its trees indexed over the stand's square, each tree the shared
    /// model's collision placed, turned and scaled as the tree is. Null when the model has no
    /// collision mesh.
    /// </summary>
    /// <param name="stand">The stand.</param>
    /// <param name="model">The model every tree of the stand shares.</param>
    public static Igi2ForestCollider? Build(in Igi2ForestStand stand, FentaTec.Formats.World.MefModel model) {
      ArgumentNullException.ThrowIfNull(model);
      var meshes = Igi2CollisionWorld.Meshes(model);
      if (meshes == null) {
        return null;
      }
      var owner = new Igi2CollisionOwner("Forest", stand.TaskId, stand.Model, 0);
      float radius = model.NativeMarkerBound;
      var index = Igi2ForestBsp.Build(stand.Trees, stand.Centre, stand.HalfExtent, radius);
      // The index keeps its own order of the trees inside the square; the scales and orientations
      // are laid out in that order, found through each node's record.
      var scales = new Vector3f[index.Count];
      var orientations = new float[index.Count][];
      for (int node = 0; node < index.Count; node++) {
        int kept = index.Nodes[node].Tree;
        var tree = stand.Trees[index.TreeOf(node)];
        scales[kept] = tree.Scale;
        orientations[kept] = EngineEuler.Rotation(tree.Angles.X, tree.Angles.Y, tree.Angles.Z);
      }
      var shared = new Igi2RigidObject(owner, meshes, radius, false);
      // A tree reaches past its centre by its radius grown by half the stand's scale range on
      // each axis.
      float marginX = Igi2ForestBsp.MarginOf(radius, stand.RandomScaleRangeX, stand.RandomScaleRangeX);
      float marginY = Igi2ForestBsp.MarginOf(radius, stand.RandomScaleRangeY, stand.RandomScaleRangeY);
      return new Igi2ForestCollider(owner, stand.Centre, stand.AreaSize, index, scales, orientations,
        shared, radius, marginX, marginY);
    }

    /// <summary>The collision group this tile belongs to.</summary>
    public uint Group { get; }

    /// <summary>The tile centre.</summary>
    public Vector3d Position { get; }

    /// <summary>The radius that covers the tile's square.</summary>
    public float BoundingRadius { get; }

    /// <inheritdoc/>
    public object Owner { get; }

    /// <summary>One tree's bounding radius.</summary>
    public float TreeRadius => _treeRadius;

    /// <inheritdoc/>
    /// <exception cref="ArgumentNullException">When <paramref name="trace"/> is null.</exception>
    public void NextZ(WorldLineTrace trace) {
      ArgumentNullException.ThrowIfNull(trace);
      // A root of -1 means the tile holds no trees.
      if (_index.Root == -1) {
        return;
      }
      float px = ((X87Single)trace.Starts[0].X - (X87Single)Position.X).F;
      float py = ((X87Single)trace.Starts[0].Y - (X87Single)Position.Y).F;
      // Region takes its bounds in the order MaxX, MinX, MaxY, MinY, so this is the whole tile
      // square.
      Region region = new(_halfExtent, -_halfExtent, _halfExtent, -_halfExtent);
      Ground(trace, _index.Root, 0, region, px, py);
    }

    /// <inheritdoc/>
    /// <exception cref="ArgumentNullException">When <paramref name="trace"/> is null.</exception>
    public void TraceLines(WorldLineTrace trace) {
      ArgumentNullException.ThrowIfNull(trace);
      if (_index.Root == -1) {
        return;
      }
      // The bounds of every line, in the tile's frame.
      float rminX = ((X87Single)trace.Starts[0].X - (X87Single)Position.X).F;
      float rminY = ((X87Single)trace.Starts[0].Y - (X87Single)Position.Y).F;
      float rmaxX = rminX;
      float rmaxY = rminY;
      void grow(Vector3d point) {
        float px = ((X87Single)point.X - (X87Single)Position.X).F;
        float py = ((X87Single)point.Y - (X87Single)Position.Y).F;
        rmaxX = px > rmaxX ? px : rmaxX;
        rminX = px < rminX ? px : rminX;
        rmaxY = py > rmaxY ? py : rmaxY;
        rminY = py < rminY ? py : rminY;
      }
      for (int i = 0; i < trace.Count; i++) {
        grow(trace.Starts[i]);
        grow(trace.Ends[i]);
      }
      // A scratch copy of the trace is offered to the shared model.
      if (_scratch.Starts.Length < trace.Count) {
        // The scratch trace is only reallocated when it holds fewer lines than the incoming trace.
        _scratch = new WorldLineTrace(trace.Count);
      }
      _scratch.Count = trace.Count;
      _scratch.Mesh = trace.Mesh;
      _scratch.TracePortals = trace.TracePortals;
      _scratch.IgnoreMaterial = FoliageMaterial;
      _scratch.Includes = trace.Includes;
      _scratch.Lighting = trace.Lighting;
      for (int i = 0; i < trace.Count; i++) {
        _scratch.Starts[i] = trace.Starts[i];
        _scratch.Ends[i] = trace.Ends[i];
        // The current intersections are copied in, so the model only reports hits that beat the
        // best found so far.
        _scratch.Intersections[i].CopyFrom(trace.Intersections[i]);
      }
      Rectangle lines = new(rminX, rminY, rmaxX, rmaxY);
      float px = ((X87Single)trace.Starts[0].X - (X87Single)Position.X).F;
      float py = ((X87Single)trace.Starts[0].Y - (X87Single)Position.Y).F;
      Region region = new(_halfExtent, -_halfExtent, _halfExtent, -_halfExtent);
      int struck = 0;
      // struck counts line hits, and the walk stops once it equals the line count.
      Lines(trace, _index.Root, 0, region, px, py, lines, ref struck);
    }

    /// <summary>Whether anything stands between the sight's eye and its target.</summary>
    /// <param name="sight">The sight to trace.</param>
    /// <exception cref="ArgumentNullException">When <paramref name="sight"/> is null.</exception>
    public void LineOfSight(WorldLineOfSight sight) {
      ArgumentNullException.ThrowIfNull(sight);
      if (_index.Root == -1) {
        return;
      }
      float px = ((X87Single)sight.Start.X - (X87Single)Position.X).F;
      float py = ((X87Single)sight.Start.Y - (X87Single)Position.Y).F;
      Region region = new(_halfExtent, -_halfExtent, _halfExtent, -_halfExtent);
      Sight(sight, _index.Root, 0, region, px, py);
    }

    bool Sight(WorldLineOfSight sight, int node, int level, Region region, float vx, float vy) {
      Igi2ForestBspNode bspNode = _index.Nodes[node];
      Vector3f at = _index.Positions[bspNode.Tree];
      // Depth alternates the split axis: X at even levels and Y at odd levels.
      int axis = level & 1;
      // inFront is true when the probe lies past the tree's coordinate on this axis. In that case
      // the High subtree is nearer and is searched first.
      bool inFront = Side(at, axis, vx, vy);
      Region split = region.Split(axis, !inFront, Coordinate(at, axis));
      int nearer = inFront ? bspNode.High : bspNode.Low;
      if (nearer != -1 && !IsLineOut(split, sight) && Sight(sight, nearer, level + 1, split, vx, vy)) {
        return true;
      }
      if (!IsLineOut(new(at.X, at.X, at.Y, at.Y), sight)) {
        // A tree counts only if it hits closer than the T that stood before this tree was traced.
        float cutoff = sight.T;
        Place(bspNode.Tree, at);
        // One shared model, placed at every tree's centre in turn.
        Igi2RigidLineOfSight.Meet(_tree, sight);
        if (sight.IsHit && sight.T < cutoff) {
          // A single tree hit blocks the sight completely.
          sight.Transparency = 0f;
          return true;
        }
      }
      Region beyond = region.Split(axis, inFront, Coordinate(at, axis));
      int farther = inFront ? bspNode.Low : bspNode.High;
      return farther != -1 && !IsLineOut(beyond, sight) && Sight(sight, farther, level + 1, beyond, vx, vy);
    }

    // Whether the sight's segment misses the region, widened by the tree reach.
    bool IsLineOut(Region region, WorldLineOfSight sight) {
      float ax = ((X87Single)sight.Start.X - (X87Single)Position.X).F;
      float ay = ((X87Single)sight.Start.Y - (X87Single)Position.Y).F;
      float bx = ((X87Single)sight.End.X - (X87Single)Position.X).F;
      float by = ((X87Single)sight.End.Y - (X87Single)Position.Y).F;
      // Every box is widened by 1.5 tree radii, so with a radius of 2 each side grows by 3.
      X87Single reach = (X87Single)_treeRadius * (X87Single)1.5f;
      float minX = ((X87Single)region.MinX - reach).F;
      float minY = ((X87Single)region.MinY - reach).F;
      float maxX = (reach + (X87Single)region.MaxX).F;
      float maxY = (reach + (X87Single)region.MaxY).F;
      // The flag is 1 left of the block, 2 below, 4 right, 8 above.
      int outcode(float px, float py) {
        // Each test takes the sign of a difference, so a point exactly on an edge counts as
        // inside.
        return (float.IsNegative(((X87Single)px - (X87Single)minX).F) ? 0x1 : 0) | (float.IsNegative(((X87Single)py - (X87Single)minY).F) ? 0x2 : 0) |
          (float.IsNegative(((X87Single)maxX - (X87Single)px).F) ? 0x4 : 0) | (float.IsNegative(((X87Single)maxY - (X87Single)py).F) ? 0x8 : 0);
      }
      int head = outcode(ax, ay);
      int tail = outcode(bx, by);
      // If either end lies inside the widened box, the segment meets it.
      if (head * tail == 0) {
        return false;
      }
      // Both ends beyond one edge.
      if ((head & tail) != 0) {
        return true;
      }
      if (head == 0x5 || tail == 0xa) {
        return false;
      }
      // Only the edges the start lies beyond are tested.
      if ((head & 0x1) != 0) {
        // This finds where the segment crosses the left edge, x = minX, and checks whether that
        // crossing falls within the box's Y span.
        float leftY = (((X87Single)by - (X87Single)ay) * ((X87Single)minX - (X87Single)ax) / ((X87Single)bx - (X87Single)ax) + (X87Single)ay).F;
        if (leftY > minY && leftY < maxY) {
          return false;
        }
      }
      if ((head & 0x2) != 0) {
        float bottomX = (((X87Single)minY - (X87Single)ay) * ((X87Single)bx - (X87Single)ax) / ((X87Single)by - (X87Single)ay) + (X87Single)ax).F;
        if (bottomX > minX && bottomX < maxX) {
          return false;
        }
      }
      if ((head & 0x4) != 0) {
        float rightY = (((X87Single)maxX - (X87Single)ax) * ((X87Single)by - (X87Single)ay) / ((X87Single)bx - (X87Single)ax) + (X87Single)ay).F;
        if (rightY > minY && rightY < maxY) {
          return false;
        }
      }
      // If the start is not above the box, every edge it lies beyond has already been missed.
      if ((head & 0x8) == 0) {
        return true;
      }
      float beyond = (((X87Single)maxY - (X87Single)ay) * ((X87Single)bx - (X87Single)ax) / ((X87Single)by - (X87Single)ay) + (X87Single)ax).F;
      return !(beyond > minX) || !(beyond < maxX);
    }

    bool Ground(WorldLineTrace trace, int node, int level, Region region, float px, float py) {
      Igi2ForestBspNode bspNode = _index.Nodes[node];
      Vector3f at = _index.Positions[bspNode.Tree];
      int axis = level & 1;
      bool inFront = Side(at, axis, px, py);
      Region first = region.Split(axis, !inFront, Coordinate(at, axis));
      int nearer = inFront ? bspNode.High : bspNode.Low;
      // The nearer subtree is tried first.
      if (nearer != -1 && first.Holds(px, py, _marginX, _marginY) && Ground(trace, nearer, level + 1, first, px, py)) {
        return true;
      }
      // The footprint is the tree radius scaled per axis, so a scale X of 1.2 with radius 2 gives
      // ±2.4.
      if (FootprintHolds(bspNode.Tree, at, px, py)) {
        Place(bspNode.Tree, at);
        _tree.NextZ(trace);
        // Only the first line's intersection is read for a ground probe.
        WorldIntersection intersection = trace.Intersections[0];
        // A hit on the shared model is claimed by the tile.
        if (intersection.IsHit && ReferenceEquals(intersection.HitObject, _tree)) {
          intersection.HitObject = this;
          return true;
        }
      }
      Region second = region.Split(axis, inFront, Coordinate(at, axis));
      int farther = inFront ? bspNode.Low : bspNode.High;
      return farther != -1 && second.Holds(px, py, _marginX, _marginY) && Ground(trace, farther, level + 1, second, px, py);
    }

    bool Lines(WorldLineTrace trace, int node, int level, Region region, float px, float py, Rectangle lines, ref int struck) {
      Igi2ForestBspNode bspNode = _index.Nodes[node];
      Vector3f at = _index.Positions[bspNode.Tree];
      int axis = level & 1;
      bool inFront = Side(at, axis, px, py);
      // The reach is kept in double, because Region.Meets and Rectangle.Meets take double bounds.
      double reach = ((X87Single)_treeRadius * (X87Single)1.5).Value;
      Region first = region.Split(axis, !inFront, Coordinate(at, axis));
      int nearer = inFront ? bspNode.High : bspNode.Low;
      if (nearer != -1 && first.Meets(lines, reach) && Lines(trace, nearer, level + 1, first, px, py, lines, ref struck)) {
        return true;
      }
      // A tree is traced only when the lines' bounding box meets the tree's position widened by
      // the reach.
      if (lines.Meets(at.X - reach, at.Y - reach, reach + at.X, reach + at.Y)) {
        Place(bspNode.Tree, at);
        // The scratch copy is traced here, so lines the tree misses leave the caller's trace
        // untouched.
        _tree.NextZ(_scratch);
        for (int j = 0; j < trace.Count; j++) {
          WorldIntersection intersection = _scratch.Intersections[j];
          if (!intersection.IsHit || !ReferenceEquals(intersection.HitObject, _tree)) {
            continue;
          }
          // Back to the tile's own frame.
          intersection.LocalPosition = new(((X87Single)at.X + (X87Single)intersection.LocalPosition.X).F, ((X87Single)at.Y + (X87Single)intersection.LocalPosition.Y).F, ((X87Single)at.Z + (X87Single)intersection.LocalPosition.Z).F);
          intersection.HitObject = this;
          if (!ReferenceEquals(trace.Intersections[j].HitObject, this)) {
            struck++;
          }
          trace.Intersections[j].CopyFrom(intersection);
        }
        if (struck == trace.Count) {
          return true;
        }
      }
      Region second = region.Split(axis, inFront, Coordinate(at, axis));
      int farther = inFront ? bspNode.Low : bspNode.High;
      return farther != -1 && second.Meets(lines, reach) && Lines(trace, farther, level + 1, second, px, py, lines, ref struck);
    }

    static bool Side(Vector3f at, int axis, float px, float py) {
      return float.IsNegative(axis == 0 ? ((X87Single)at.X - (X87Single)px).F : ((X87Single)at.Y - (X87Single)py).F);
    }

    static float Coordinate(Vector3f at, int axis) {
      return axis == 0 ? at.X : at.Y;
    }

    bool FootprintHolds(int tree, Vector3f at, float px, float py) {
      Vector3f scale = _scales[tree];
      float hx = ((X87Single)scale.X * (X87Single)_treeRadius).F;
      float hy = ((X87Single)scale.Y * (X87Single)_treeRadius).F;
      return px >= ((X87Single)at.X - (X87Single)hx).Value && px <= ((X87Single)hx + (X87Single)at.X).Value &&
        ((X87Single)at.Y - (X87Single)hy).Value <= py && ((X87Single)hy + (X87Single)at.Y).Value >= py;
    }

    /// <summary>
    /// This call changes the one shared model. Every test must place the model again before using
    /// it.
    /// </summary>
    void Place(int tree, Vector3f at) {
      _tree.Position = new Vector3d(((X87Single)at.X + (X87Single)Position.X).Value, ((X87Single)at.Y + (X87Single)Position.Y).Value, ((X87Single)at.Z + (X87Single)Position.Z).Value);
      // The orientation is copied into the model's own array rather than replacing that array.
      _orientations[tree].CopyTo(_tree.Orientation, 0);
      _tree.Scale = _scales[tree];
    }

    readonly record struct Rectangle(float MinX, float MinY, float MaxX, float MaxY) {
      public bool Meets(double minX, double minY, double maxX, double maxY) {
        // The comparisons are strict, so boxes that only touch at an edge do not meet.
        return MaxX > minX && MinX < maxX && MaxY > minY && MinY < maxY;
      }
    }

    /// <summary>
    /// The fields run max before min on each axis, and every constructor call follows this order.
    /// </summary>
    readonly record struct Region(float MaxX, float MinX, float MaxY, float MinY) {
      public Region Split(int axis, bool keepLow, float at) {
        // keepLow keeps the part below the split coordinate, and otherwise the part above it.
        return axis == 0
          ? keepLow ? this with { MaxX = at } : this with { MinX = at }
          : keepLow ? this with { MaxY = at } : this with { MinY = at };
      }

      public bool Holds(float x, float y, float marginX, float marginY) {
        return ((X87Single)MinX - (X87Single)marginX).Value <= x && ((X87Single)MaxX + (X87Single)marginX).Value >= x &&
          ((X87Single)MinY - (X87Single)marginY).Value <= y && ((X87Single)MaxY + (X87Single)marginY).Value >= y;
      }

      public bool Meets(Rectangle lines, double reach) {
        return lines.Meets(((X87Single)MinX - (X87Single)reach).Value, ((X87Single)MinY - (X87Single)reach).Value,
          ((X87Single)MaxX + (X87Single)reach).Value, ((X87Single)MaxY + (X87Single)reach).Value);
      }
    }
  }
