namespace FentaTec.Game.Player;

/// <summary>
/// The speed, distance, health and table parameter block the game
/// installs through <c>DefineHumanPlayerGeneral</c> — forty-three arguments.
/// </summary>
/// <remarks>
/// Nine scalars come first, then two seventeen-entry float tables. Speeds are
/// converted from kilometres per hour to world units per tick, distances from metres
/// to world units and the duration from seconds to ticks.
/// </remarks>
public sealed class HumanPlayerParameters
{
    /// <summary>Number of arguments <c>DefineHumanPlayerGeneral</c> takes.</summary>
    public const int ArgumentCount = 43;

    /// <summary>Offset of the first of the two float tables in the argument vector.</summary>
    public const int FirstTableArgument = 9;

    /// <summary>Entries in each of the two float tables.</summary>
    public const int TableRowCount = 17;

    /// <summary>
    /// The world units to the metre.
    /// </summary>
    public const double UnitsPerMetre = 4096.0;

    /// <summary>
    /// The tick rate.
    /// </summary>
    public const double TicksPerSecond = 30.0;

    /// <summary>
    /// World units per tick for one kilometre per hour.
    /// </summary>
    public static readonly float UnitsPerTickPerKilometrePerHour =
        (float)(UnitsPerMetre * (1000.0 / 3600.0) / TicksPerSecond);

    /// <summary>
    /// A copy is kept so that RawArguments returns exactly what was given, even if the caller later
    /// changes its list.
    /// </summary>
    private readonly float[] _raw;
    private readonly float[] _firstTable;
    private readonly float[] _secondTable;

    /// <summary>
    /// Build from the forty-three arguments, in order.
    /// </summary>
    /// <param name="arguments">
    /// The nine scalars, the 17-entry first table and the 17-entry second table, in
    /// that order.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// The argument collection is null.
    /// </exception>
    /// <exception cref="ArgumentException">
    /// The argument collection does not have <see cref="ArgumentCount"/>
    /// elements.
    /// </exception>
    public HumanPlayerParameters(IReadOnlyList<float> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        // Only an exact count is accepted. Any other count would shift every argument into the
        // wrong slot, because slots are read by position.
        if (arguments.Count != ArgumentCount)
            throw new ArgumentException(
                $"DefineHumanPlayerGeneral takes exactly {ArgumentCount} arguments.",
                nameof(arguments));

        _raw = arguments.ToArray();
        DeltaTranslationScale = _raw[0];
        // Example: 1 km/h ≈ 4096 × 0.27778 / 30 ≈ 37.93 units per tick, so 10 km/h becomes about
        // 379.3.
        JumpHorizontalSpeed = _raw[1] * UnitsPerTickPerKilometrePerHour;
        JumpVerticalSpeed = _raw[2] * UnitsPerTickPerKilometrePerHour;
        AirControlSpeed = _raw[3] * UnitsPerTickPerKilometrePerHour;
        // Example: 2 metres become 8192 world units. The multiply is done in double and then
        // narrowed to float.
        SidewaysOffsetRange = (float)(_raw[4] * UnitsPerMetre);
        ForwardOffsetRange = (float)(_raw[5] * UnitsPerMetre);
        // Example: 1.5 seconds become 45 ticks. Truncation means 1.51 seconds also gives 45.
        OffsetEaseTicks = FentaTec.Core.Numerics.IgiMath.TruncToInt32(_raw[6] * TicksPerSecond);
        // Health and the fence dose are stored unconverted.
        MaximumHealth = _raw[7];
        ElectricFenceDose = _raw[8];
        _firstTable = new float[TableRowCount];
        _secondTable = new float[TableRowCount];
        for (int row = 0; row < TableRowCount; row++)
        {
            // The first table is read from slots 9–25 and the second from slots 26–42; row r of
            // each is 17 slots apart.
            _firstTable[row] = _raw[FirstTableArgument + row];
            _secondTable[row] = _raw[FirstTableArgument + TableRowCount + row];
        }
    }

    /// <summary>The forty-three arguments exactly as given, in the original order.</summary>
    public IReadOnlyList<float> RawArguments => _raw;

    /// <summary>Argument one — the delta-translation scale.</summary>
    public float DeltaTranslationScale { get; }

    /// <summary>Argument two — the horizontal take-off speed, in units per tick.</summary>
    public float JumpHorizontalSpeed { get; }

    /// <summary>Argument three — the vertical take-off speed, in units per tick.</summary>
    public float JumpVerticalSpeed { get; }

    /// <summary>Argument four — a speed, in units per tick.</summary>
    public float AirControlSpeed { get; }

    /// <summary>Argument five — a distance, in world units.</summary>
    public float SidewaysOffsetRange { get; }

    /// <summary>Argument six — a distance, in world units.</summary>
    public float ForwardOffsetRange { get; }

    /// <summary>
    /// Argument seven — a duration, in ticks.
    /// </summary>
    public int OffsetEaseTicks { get; }

    /// <summary>Argument eight — the starting health.</summary>
    public float MaximumHealth { get; }

    /// <summary>Argument nine — the electric fence dose.</summary>
    public float ElectricFenceDose { get; }

    /// <summary>The seventeen-row table at argument slots 9–25.</summary>
    public IReadOnlyList<float> FirstTable => _firstTable;

    /// <summary>The seventeen-row table at argument slots 26–42.</summary>
    public IReadOnlyList<float> SecondTable => _secondTable;
}
