using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi2.World;

/// <summary>The water of a level, gathered once after it loaded.</summary>
/// <remarks>
/// The sheets and their waves are data. The ripples, the splashes and the animated
/// textures are decided every frame; only their numbers are recorded from the reference.
/// </remarks>
public sealed class Igi2WaterSurface
{
	/// <summary>Gets the log category of this type.</summary>
	public const string LogCategory = "igi2.water";

	/// <summary>Gets how many overlay textures the engine keeps at once.</summary>
	// `GAMEINT.DLL` @ +0x10052F10 [retail]
	public const int MaximumActiveLayers = 4;

	/// <summary>Gets how many water ticks make one second.</summary>
	public const double TicksPerSecond = 60;

	/// <summary>
	/// Built only through Build, so the sheets are fixed once the level is loaded.
	/// </summary>
	private Igi2WaterSurface(IReadOnlyList<Igi2WaterSheet> sheets) => Sheets = sheets;

	/// <summary>Gets every water surface of the level, in level order.</summary>
	public IReadOnlyList<Igi2WaterSheet> Sheets { get; }

	/// <summary>Gets a value indicating whether the level has no water at all.</summary>
	/// <remarks>Most levels have none, and then none of this applies.</remarks>
	public bool IsEmpty => Sheets.Count == 0;

	/// <summary>Collects the water a loaded level asked for.</summary>
	public static Igi2WaterSurface Build(GameTask levelRoot, IFentaTecLogger? logger = null)
	{
		ArgumentNullException.ThrowIfNull(levelRoot);
		IFentaTecLogger log = logger ?? NullLogger.Instance;

		var sheets = new List<Igi2WaterSheet>();
		// Every water task anywhere under the root is taken, in walk order, so sheet order follows
		// the level tree.
		foreach (GameTask task in levelRoot.Descendants())
		{
			if (task is not WaterTask water)
			{
				continue;
			}

			var waves = new List<Igi2WaterWave>();
			// Only direct children that are layer tasks become waves, in child order; other
			// children are skipped.
			foreach (GameTask child in task.Children)
			{
				if (child is WaterLayerTask layer)
				{
					waves.Add(new Igi2WaterWave(layer.Frequency, layer.Amplitude, layer.Speed, layer.Angle));
				}
			}

			sheets.Add(new Igi2WaterSheet(
				task.Id,
				water.Position,
				Radius: water.Size * 4096d,
				water.Detail,
				water.Alpha,
				water.FadeOut,
				water.UvScale,
				water.DiffuseColour,
				water.EnvmapIndices,
				water.Texture,
				water.Envmap,
				waves,
				water.SpecularColour,
				water.AbsorptionLength,
				water.MaxReflectionAngle));
		}

		// A level with no water still gets an empty surface and logs zero sheets.
		log.Information(LogCategory, $"Water: {sheets.Count} sheet(s).");
		return new Igi2WaterSurface(sheets);
	}

	/// <summary>Converts a number of 60 Hz water ticks into seconds.</summary>
	// `GAMEINT.DLL` @ +0x10061F30 [retail]
	public static double TimeFor(long ticks) => ticks / TicksPerSecond;

	/// <inheritdoc/>
	public override string ToString() => $"I.G.I. 2 water, {Sheets.Count} sheet(s)";
}
