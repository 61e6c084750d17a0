using FentaTec.Core.Numerics;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

/// <summary>
/// How a game measures and biases an object for display: whether it is
/// chosen by distance, the field of view's ceiling, and the bias applied
/// by the player's detail setting.
/// </summary>
public readonly record struct ModelLodRules(bool RigidByDistance, float FieldOfViewCeiling, float Bias)
{
	/// <summary>
	/// The second game's rules: a bias of one less the detail setting.
	/// </summary>
	public static ModelLodRules Igi2(float modelDetail) => new(RigidByDistance: true, FieldOfViewCeiling: 1f, 1f - modelDetail);

	/// <summary>
	/// The first game's rules: no distance rigidity, no field of view
	/// ceiling, and no bias.
	/// </summary>
	public static ModelLodRules Igi1 { get; } = new(RigidByDistance: false, FieldOfViewCeiling: float.PositiveInfinity, Bias: 0f);

	/// <summary>
	/// The square of the bias's scaling factor.
	/// </summary>
	public float BiasSquared => (Bias * 4f + 1f) * (Bias * 4f + 1f);

	/// <summary>
	/// Raises a level to the bias's floor, unless no bias applies or the
	/// level is held.
	/// </summary>
	public int Biased(int level, int count, bool held)
	{
		// No bias or a held level keeps the level as given. Igi1 has a zero bias, so it never
		// changes a level.
		if (Bias == 0f || held)
		{
			return level;
		}

		// A bias of 0.5 or more raises the floor to level 2, otherwise to level 1, capped at the
		// last level. With count 2 and bias 0.6 the floor is 1.
		int floor = Math.Min(Bias >= .5f ? 2 : 1, count - 1);
		return level > floor ? level : floor;
	}
}

/// <summary>
/// One of the first game's detail settings: the model's detail scaling its
/// triangle-density threshold, Cull how far past its range a model stands
/// before it is culled, Blend how much of the range is blended, and Range
/// the distance the selection is measured against.
/// </summary>
public readonly record struct ModelLodSettings(float Detail, float Cull, float Blend, float Range)
{
	/// <summary>The factor applied to a programmed quality.</summary>
	public const float Percent = .02f;
}

/// <summary>
/// The pure selection of a model's detail level.
/// </summary>
public static class ModelLodSelector
{
	/// <summary>
	/// Which level a placed model of this size is chosen at, or -1 for none.
	/// With at least five <paramref name="distances"/> the level is picked by
	/// the projected distance against them; otherwise by the triangle counts
	/// against the detail settings.
	/// </summary>
	/// <param name="depth">The distance from the viewpoint to the middle of the box, in units.</param>
	/// <param name="radius">The half-diagonal of the box, in units.</param>
	/// <param name="scale">The placement's uniform render scale, which the radius carries unscaled.</param>
	/// <param name="fieldOfView">The camera's projection's field of view, in radians.</param>
	public static int Select(double depth, double radius, double scale, float fieldOfView,
		in ModelLodSettings settings, ReadOnlySpan<int> triangles, ReadOnlySpan<float> distances)
	{
		int count = triangles.Length;

		if (count == 0)
		{
			return 0;
		}

		if (distances.Length >= 5)
		{
			// The near edge of the bounds, scaled and widened by the field of view. A depth of
			// 100, radius 10, scale 1 and field of view 1 give 90.
			float reach = (float)(fieldOfView * ((depth - radius) * scale));

			// Past the fifth distance the model is not drawn at all.
			if (reach > distances[4])
			{
				return -1;
			}

			int level = 0;

			// A zero first distance skips level 0 whenever a second level exists.
			if (distances[0] == 0f)
			{
				level = Math.Min(count - 1, 1);
			}

			// Stops at the last level even when the reach passes further switches.
			while (reach > distances[level] && level < count - 1)
			{
				level++;
			}

			return level;
		}

		// Moves the range toward the radius by the blend share. A range of 100, radius 20 and
		// blend 0.25 give 80.
		float distance = (float)((settings.Range - radius) * (1f - settings.Blend) + radius);

		double extent = (depth - distance) * scale;
		float extentF = (float)extent;

		// An object within that distance, or a NaN extent, always gets the finest level.
		if (!(extent > 0d))
		{
			return 0;
		}

		float almost = 1f / extentF;

		float quality = 1f / (settings.Detail * distance);

		int index = 0;

		// The thresholds fall with the square of each level's triangle share, so the coarser
		// levels are taken as the extent grows.
		while (index < count - 1 && fieldOfView * Threshold(triangles, index, quality) > almost)
		{
			index++;
		}

		// Only at the coarsest level is the model culled, when the extent passes Cull times the
		// distance.
		if (index == count - 1 && !(settings.Cull * distance >= fieldOfView * extentF))
		{
			return -1;
		}

		return index;
	}

	/// <summary>
	/// The distance form of the selection over <paramref name="count"/>
	/// levels, or -1 for none. With at least five
	/// <paramref name="distances"/> each switch is compared against the
	/// biased squared distance; otherwise the scaled radius times
	/// <paramref name="cutoff"/> is split evenly across the levels.
	/// </summary>
	public static int SelectByDistance(double distanceSquared, float scale, float fieldOfView,
		float biasSquared, float radius, float cutoff, int count, ReadOnlySpan<float> distances)
	{
		if (count <= 0)
		{
			return 0;
		}

		// The field of view is capped at one, so a wide view never pushes a model further away
		// than a narrow one.
		float restricted = Math.Min(fieldOfView, 1f);
		float quality = (float)(distanceSquared * restricted * restricted);

		if (distances.Length >= 5)
		{
			float biased = quality * biasSquared;

			for (int index = 0; index < count - 1; index++)
			{
				float reach = scale * distances[index];

				// The first switch the biased distance has not reached is the level chosen.
				// Written with not so that NaN picks this level.
				if (!(biased >= reach * reach))
				{
					return index;
				}
			}

			// The last switch always reads the fifth distance, whatever the count. It is compared
			// unbiased, so the bias never culls the model.
			float last = scale * distances[4];

			if (!(quality >= last * last))
			{
				return count - 1;
			}

			return -1;
		}

		float range = scale * radius * cutoff;

		// Beyond scale times radius times cutoff the model is culled.
		if (!(range * range >= quality))
		{
			return -1;
		}

		float biasedQuality = quality * biasSquared;
		// With range 100 and three levels the switches fall at about 66.7 and 33.3. A biased
		// distance of 50 stays above 33.3 and breaks below 66.7, giving level 1.
		float step = range / count;
		int level = count - 1;

		for (; level > 0; level--)
		{
			range -= step;

			if (range * range < biasedQuality)
			{
				break;
			}
		}

		return level;
	}

	private static float Threshold(ReadOnlySpan<int> triangles, int level, float first)
	{
		if (level == 0)
		{
			return first;
		}

		// Divides by the first level's triangle count, so a zero there gives an infinite or NaN
		// threshold.
		double fraction = (double)triangles[level] / triangles[0];
		return (float)(fraction * fraction * first);
	}
}

/// <summary>
/// What the level's models declared LODs as, keyed by model name, with the
/// game's own tables kept aside so every level starts from them again.
/// </summary>
public sealed class ModelLodTable
{
	/// <summary>
	/// Model names match regardless of case.
	/// </summary>
	private readonly Dictionary<string, float[]> _distances =
		new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Empty until KeepAsGame is called, so BeginLevel before that clears every declaration.
	/// </summary>
	private IReadOnlyDictionary<string, float[]> _game = new Dictionary<string, float[]>();

	/// <summary>
	/// Keeps the current declarations as the game's own.
	/// </summary>
	public void KeepAsGame() => _game = Snapshot();

	/// <summary>
	/// Brings the game's own tables back, dropping what the last level declared.
	/// </summary>
	public void BeginLevel() => Reset(_game);

	public int Count => _distances.Count;

	/// <summary>
	/// The model's declared distances from nearest to furthest, empty where
	/// it declared none.
	/// </summary>
	public bool TryGet(string model, out IReadOnlyList<float> distances)
	{
		bool hit = _distances.TryGetValue(model, out float[]? declared);
		// A miss gives an empty list, so callers can read the list without a null check.
		distances = declared ?? [];
		return hit;
	}

	/// <summary>
	/// Replaces any declaration the model already has.
	/// </summary>
	public void Set(string model, float[] distances)
	{
		ArgumentNullException.ThrowIfNull(model);
		ArgumentNullException.ThrowIfNull(distances);
		// The array is stored by reference, so a caller changing it afterwards changes the
		// declaration.
		_distances[model] = distances;
	}

	public void Reset(IReadOnlyDictionary<string, float[]> game)
	{
		ArgumentNullException.ThrowIfNull(game);
		// Cleared first, so nothing declared before survives. The arrays are shared with the given
		// table, not copied.
		_distances.Clear();

		foreach ((string name, float[] distances) in game)
		{
			_distances[name] = distances;
		}
	}

	public IReadOnlyDictionary<string, float[]> Distances => _distances;

	/// <summary>
	/// Copies the map with the same case rule, but the arrays inside are the same ones.
	/// </summary>
	public IReadOnlyDictionary<string, float[]> Snapshot() => new Dictionary<string, float[]>(_distances, StringComparer.OrdinalIgnoreCase);
}
