using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi1.Player;

/// <summary>
/// One column of the binocular sweep in normalized screen units. Y is the column's top edge,
/// Width/Height are its extents, and Phase is the 0..1 ramp that sets its height.
/// </summary>
public readonly record struct BinocularSweepColumn(float X, float Y, float Width, float Height,
    float Phase);

/// <summary>
/// Retail UpdateBinocularView state: 12 columns, 0.01-per-tick decay, and a random re-roll of each
/// column on a roughly 30-tick cadence. The random generator is owned here and reset together with
/// the columns.
/// </summary>
public sealed class BinocularSweep
{
    public const int ColumnCount = 12;
    private const float PhaseStep = 0.01f;
    private const int Cadence = 30;
    private const int MaxCatchUpTicks = 90;
    private const float StartX = 0.125f;
    private const float ColumnStepX = 0.015625f;
    private const float ColumnWidth = 0.00625f;
    private const float BottomY = 0.8875f;
    private const float ColumnHeight = 0.125f;
    private readonly SweepRecord[] _records = new SweepRecord[ColumnCount];
    private IgiRandom _random = CreateRetailRandom();
    private int _lastSimulationTick = int.MinValue;

    public IReadOnlyList<BinocularSweepColumn> Tick(int simulationTick)
    {
        // The first tick after construction or a reset advances exactly once, whatever the tick
        // number.
        if (_lastSimulationTick == int.MinValue)
            Advance();
        else if (simulationTick < _lastSimulationTick)
        {
            Reset();
            Advance();
        }
        else
        {
            long elapsed = (long)simulationTick - _lastSimulationTick;
            // A long gap only replays 90 steps, so a stall cannot stall the caller in turn; a
            // repeated tick replays none.
            int steps = (int)Math.Min(Math.Max(0L, elapsed), MaxCatchUpTicks);
            for (int index = 0; index < steps; index++)
                Advance();
        }
        _lastSimulationTick = simulationTick;

        var columns = new BinocularSweepColumn[ColumnCount];
        for (int index = 0; index < _records.Length; index++)
        {
            float phase = _records[index].Phase;
            float height = phase * ColumnHeight;
            columns[index] = new BinocularSweepColumn(
                StartX + index * ColumnStepX,
                BottomY - height,
                ColumnWidth,
                height,
                phase);
        }
        return columns;
    }

    public void Reset()
    {
        Array.Clear(_records);
        // The generator is rebuilt with fixed seeds, so every reset replays the same sweep.
        _random = CreateRetailRandom();
        _lastSimulationTick = int.MinValue;
    }

    private static IgiRandom CreateRetailRandom() =>
        new(3371899399u, 971667286u, 2146516173u);

    private void Advance()
    {
        for (int index = 0; index < _records.Length; index++)
        {
            ref SweepRecord record = ref _records[index];
            // Decay runs every step, including while the column waits out its cooldown.
            if (record.Phase > 0f)
                record.Phase = Math.Clamp(record.Phase - PhaseStep, 0f, 1f);
            if (record.Cooldown > 0)
            {
                record.Cooldown--;
                continue;
            }
            // Only rolls above the current phase start a new height, so a tall column is rarely
            // cut short.
            if (_random.NextSingle() > record.Phase)
                record.Phase = _random.NextSingle();
            // A roll in 0..1 gives a wait of about 14 to 29 steps, so the average cadence is about
            // 30.
            record.Cooldown = (int)MathF.Round((_random.NextSingle() + 1f) * Cadence * 0.5f) - 1;
        }
    }

    private struct SweepRecord
    {
        public float Phase;
        public int Cooldown;
    }
}
