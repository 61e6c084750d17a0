namespace FentaTec.Game.Igi2.World;

/// <summary>
/// A minimum/maximum pyramid over a terrain tile's heights.
/// </summary>
public sealed class Igi2TerrainHeightPyramid
{
   private readonly float[][] _minimum;
   private readonly float[][] _maximum;
   private readonly int[] _pitch;

   private Igi2TerrainHeightPyramid(float[][] minimum, float[][] maximum, int[] pitch)
   {
      _minimum = minimum;
      _maximum = maximum;
      _pitch = pitch;
   }

   public int LevelCount => _pitch.Length;

   /// <summary>
   /// Level 0 is the height grid itself; each level above is the component-wise minimum and maximum
   /// of a two-by-two group of the one beneath, rounded up so that an odd edge's group simply lacks
   /// the partner that does not exist.
   /// </summary>
   public static Igi2TerrainHeightPyramid Build(Igi2TerrainTile tile)
   {
      // Enough levels for the larger side to reach one cell; for example 65 gives 8 levels, 65 →
      // 33 → 17 → 9 → 5 → 3 → 2 → 1.
      var extent = Math.Max(tile.Width, tile.Height);
      var levels = 1;
      for (var side = extent; side > 1; side = (side + 1) / 2) levels++;

      var minimum = new float[levels][];
      var maximum = new float[levels][];
      var pitch = new int[levels];
      var (width, height) = (tile.Width, tile.Height);
      pitch[0] = width;
      minimum[0] = new float[width * height];
      maximum[0] = new float[width * height];
      for (var y = 0; y < height; y++)
         for (var x = 0; x < width; x++)
         {
            var value = (float)tile.HeightAt(x, y);
            minimum[0][y * width + x] = value;
            maximum[0][y * width + x] = value;
         }

      for (var level = 1; level < levels; level++)
      {
         // Rounding up keeps the last odd row or column in its own group; Math.Max keeps one cell
         // once a side reaches 1.
         var nextWidth = Math.Max(1, (width + 1) / 2);
         var nextHeight = Math.Max(1, (height + 1) / 2);
         pitch[level] = nextWidth;
         minimum[level] = new float[nextWidth * nextHeight];
         maximum[level] = new float[nextWidth * nextHeight];
         width = nextWidth;
         height = nextHeight;
      }

      var result = new Igi2TerrainHeightPyramid(minimum, maximum, pitch);
      // Built bottom up: each level reads the one beneath it, so this order is required.
      for (var level = 1; level < levels; level++)
         result.Reduce(level, 0, 0, pitch[level] - 1, minimum[level].Length / pitch[level] - 1);
      return result;
   }

   /// <summary>
   /// Re-reads the inclusive range of edited cells into level 0 and folds that range, halved at
   /// each step, back up the pyramid.
   /// </summary>
   public void Update(Igi2TerrainTile tile, int left, int top, int right, int bottom)
   {
      var pitch = _pitch[0];
      var height = _minimum[0].Length / pitch;
      left = Math.Max(0, left);
      top = Math.Max(0, top);
      right = Math.Min(pitch - 1, right);
      bottom = Math.Min(height - 1, bottom);
      // A range that lies entirely outside the tile, or is inverted, changes nothing.
      if (left > right || top > bottom) return;
      for (var y = top; y <= bottom; y++)
         for (var x = left; x <= right; x++)
         {
            var value = (float)tile.HeightAt(x, y);
            _minimum[0][y * pitch + x] = value;
            _maximum[0][y * pitch + x] = value;
         }

      for (var level = 1; level < _pitch.Length; level++)
      {
         // Halving floors both edges, so a parent whose group contains any edited cell is always
         // recomputed.
         left /= 2;
         top /= 2;
         right = Math.Min(_pitch[level] - 1, right / 2);
         bottom = Math.Min(_minimum[level].Length / _pitch[level] - 1, bottom / 2);
         Reduce(level, left, top, right, bottom);
      }
   }

   private void Reduce(int level, int left, int top, int right, int bottom)
   {
      var pitch = _pitch[level - 1];
      var height = _minimum[level - 1].Length / pitch;
      var into = _pitch[level];
      for (var y = top; y <= bottom; y++)
         for (var x = left; x <= right; x++)
         {
            var minimum = float.PositiveInfinity;
            var maximum = float.NegativeInfinity;
            for (var dy = 0; dy < 2; dy++)
               for (var dx = 0; dx < 2; dx++)
               {
                  var cx = x * 2 + dx;
                  var cy = y * 2 + dy;
                  // Cells outside the level beneath are skipped, so an edge group takes its bounds
                  // from only the cells it has.
                  if (cx >= pitch || cy >= height) continue;
                  minimum = MathF.Min(minimum, _minimum[level - 1][cy * pitch + cx]);
                  maximum = MathF.Max(maximum, _maximum[level - 1][cy * pitch + cx]);
               }
            _minimum[level][y * into + x] = minimum;
            _maximum[level][y * into + x] = maximum;
         }
   }

   /// <summary>The entry under a block, with the level and the block clamped into range.</summary>
   public void GetBounds(int level, int blockX, int blockY, out float minimum, out float maximum)
   {
      // Out-of-range levels and blocks clamp to the nearest one and never throw.
      var index = Math.Clamp(level, 0, _pitch.Length - 1);
      var pitch = _pitch[index];
      var height = _minimum[index].Length / pitch;
      var cell = Math.Clamp(blockY, 0, height - 1) * pitch + Math.Clamp(blockX, 0, pitch - 1);
      minimum = _minimum[index][cell];
      maximum = _maximum[index][cell];
   }
}
