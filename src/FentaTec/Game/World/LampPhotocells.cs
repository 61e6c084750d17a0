using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>
/// Dusk and dawn on the lamps: a photocell for each fixture on a <see cref="LampSwitchboard"/>,
/// grouped into circuits by position, or for some a circuit of their own. Each circuit's
/// comparator has its own on and off levels, and a crossing reaches each lamp after the
/// circuit's reaction delay plus the lamp's own spread.
/// </summary>
public sealed class LampPhotocells
{
    /// <summary>
    /// The horizontal size of the square a shared circuit serves, in metres.
    /// </summary>
    public const double CircuitMetres = 36;

    /// <summary>The share of photocells on a circuit of their own.</summary>
    private const float OwnCellShare = 0.30f;

    private readonly LampSwitchboard _board;
    private readonly Cell[] _cells;
    private readonly Circuit[] _circuits;
    private bool _settled;

    /// <summary>
    /// Connects the photocells to the lamps the switchboard controls. Every photocell starts
    /// following its circuit and wanting its lamp on.
    /// </summary>
    public LampPhotocells(LampSwitchboard board, IReadOnlyList<LightFixture> fixtures, int seed = 0)
    {
        // The cell index doubles as the board's lamp index, so the counts must agree exactly.
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(fixtures);
        if (fixtures.Count != board.Count)
            throw new ArgumentException("The fixtures must be the board's, one for each lamp.", nameof(fixtures));

        _board = board;
        _cells = new Cell[fixtures.Count];

        List<Circuit> circuits = new();
        Dictionary<(long, long, long), int> byCell = new();
        // The circuits' shared stream, forced odd.
        uint rng = unchecked((uint)(seed * 739982445 ^ 695872825)) | 1;
        for (int i = 0; i < fixtures.Count; i++)
        {
            // The photocell's own stream, forced odd.
            uint rngs = unchecked((uint)(seed * -1640531535 + (i + 1) * -1028477387)) | 1;
            Vector3d position = fixtures[i].Position;
            int nearCircuit;
            // About three lamps in ten get a private circuit and switch apart from their
            // neighbours.
            if (XorShift32.NextUnit(ref rngs) < OwnCellShare)
            {
                nearCircuit = circuits.Count;
                circuits.Add(NewCircuit(ref rng));
            }
            else
            {
                (long, long, long) cell = (
                    (long)Math.Floor(position.X / CircuitMetres),
                    (long)Math.Floor(position.Y / CircuitMetres),
                    // A floor holds twelve metres.
                    (long)Math.Floor(position.Z / 12d));
                // The first lamp in a 36 by 36 by 12 metre cell creates its circuit; later lamps
                // there share it.
                if (!byCell.TryGetValue(cell, out nearCircuit))
                {
                    nearCircuit = circuits.Count;
                    circuits.Add(NewCircuit(ref rng));
                    byCell[cell] = nearCircuit;
                }
            }

            // Every lamp starts wanting on with nothing pending, until the first Update settles
            // it.
            _cells[i] = new Cell { Circuit = nearCircuit, Follows = true, Target = true, Pending = -1, Rng = rngs };
        }

        _circuits = circuits.ToArray();
    }

    /// <summary>The switchboard driven.</summary>
    public LampSwitchboard Board => _board;

    /// <summary>The number of circuits laid.</summary>
    public int CircuitCount => _circuits.Length;

    /// <summary>Whether <see cref="Settle"/> has run.</summary>
    public bool IsSettled => _settled;

    /// <summary>The circuit a photocell is on, or <c>-1</c>.</summary>
    public int CircuitOf(int index) => (uint)index < (uint)_cells.Length ? _cells[index].Circuit : -1;

    /// <summary>Whether a photocell follows the network.</summary>
    public bool Follows(int index) => (uint)index < (uint)_cells.Length && _cells[index].Follows;

    /// <summary>A photocell's comparator edges — its circuit's on and off levels.</summary>
    public (float On, float Off) ThresholdsOf(int index)
    {
        if ((uint)index >= (uint)_cells.Length)
            return (0, 0);
        Circuit circuit = _circuits[_cells[index].Circuit];
        return (circuit.OnSine, circuit.OffSine);
    }

    /// <summary>Lets a photocell follow — the default — or keeps its lamp wanted on.</summary>
    public void SetFollows(int index, bool follows)
    {
        if ((uint)index < (uint)_cells.Length)
            _cells[index].Follows = follows;
    }

    /// <summary>
    /// Clears the settled state, so the next update re-settles every lamp — for a retuning
    /// that is about to move the comparators.
    /// </summary>
    public void Unsettle() => _settled = false;

    /// <summary>
    /// Brings every lamp at once to where the current light puts it, each circuit judged against
    /// the middle of its two edges.
    /// </summary>
    public void Settle(float light)
    {
        for (int c = 0; c < _circuits.Length; c++)
        {
            ref Circuit circuit = ref _circuits[c];
            // Judging against the midpoint puts a lamp that starts inside the hysteresis band on a
            // definite side.
            circuit.Wants = light < (circuit.OnSine + circuit.OffSine) * 0.5f;
        }

        for (int i = 0; i < _cells.Length; i++)
        {
            ref Cell cell = ref _cells[i];
            bool want = !cell.Follows || _circuits[cell.Circuit].Wants;
            cell.Target = want;
            cell.Pending = -1;
            // Settling bypasses the delays, so no lamp is seen switching when the world first
            // appears.
            _board.SetSupplyImmediately(i, want);
        }

        _settled = true;
    }

    /// <summary>
    /// Advances the comparators and the pending switches by <paramref name="seconds"/>, at most a
    /// quarter second a call. A call before the lamps are settled only settles them.
    /// </summary>
    public void Update(float seconds, float light)
    {
        if (!_settled)
        {
            Settle(light);
            return;
        }

        // The step is capped at 0.25 s, so a long frame moves pending timers at most that far.
        float step = Math.Clamp(seconds, 0, 0.25f);

        // Each circuit's comparator, with its hysteresis.
        for (int c = 0; c < _circuits.Length; c++)
        {
            ref Circuit circuit = ref _circuits[c];
            // Hysteresis: an on circuit waits for light to pass OffSine, which is above OnSine.
            // With edges 0.05 and 0.08, light of 0.06 keeps the current state.
            bool want = circuit.Wants
                ? light < circuit.OffSine        // on: stays on below the off edge
                : light < circuit.OnSine;        // off: comes on below the on edge

            if (want == circuit.Wants)
                continue;
            circuit.Wants = want;
            // A new delay is drawn only when the circuit flips; cells that change target later in
            // this pass read it.
            circuit.Delay = ReactionDelay(ref circuit.Rng, want);
        }

        for (int i = 0; i < _cells.Length; i++)
        {
            ref Cell cell = ref _cells[i];
            bool want = !cell.Follows || _circuits[cell.Circuit].Wants;
            if (want != cell.Target)
            {
                cell.Target = want;
                // Where the switch is already the wanted way there is nothing to wait for.
                cell.Pending = want == _board.IsSupplied(i) ? -1 : (cell.Follows ? _circuits[cell.Circuit].Delay : 0) + Jitter(ref cell.Rng, want);
            }

            if (cell.Pending < 0)
                continue;
            cell.Pending -= step;
            // Reaching zero switches the lamp through the board and returns the cell to idle.
            if (cell.Pending <= 0)
            {
                cell.Pending = -1;
                _board.SetSupply(i, cell.Target);
            }
        }
    }

    /// <summary>
    /// Lays a circuit: an on edge up to <c>0.07</c>, raised by <c>0.04 … 0.09</c> on about one in
    /// eight, and an off edge <c>0.025 … 0.070</c> above it.
    /// </summary>
    private static Circuit NewCircuit(ref uint rng)
    {
        // The shared stream advances once; the circuit keeps its own from there.
        rng = rng * 747796405u + 2891336453u;
        // Forced odd because a xorshift state of zero stays zero forever.
        uint state = rng | 1;
        float onSine = XorShift32.NextUnit(ref state) * 0.07f;
        if (XorShift32.NextUnit(ref state) < 0.12f)
            onSine += 0.04f + XorShift32.NextUnit(ref state) * 0.05f;
        // OffSine always lies 0.025 to 0.070 above OnSine, so the band is never empty.
        return new Circuit { OnSine = onSine, OffSine = onSine + 0.025f + XorShift32.NextUnit(ref state) * 0.045f, Rng = state };
    }

    /// <summary>
    /// A circuit's reaction to a crossing, in seconds: most within 0.3–1.5 s, one in ten slow at
    /// 2–5 s; going dark is a fifth quicker.
    /// </summary>
    private static float ReactionDelay(ref uint rng, bool on)
    {
        float roll = XorShift32.NextUnit(ref rng);
        // Reuses OwnCellShare as the 0.3 s floor. A roll of 0.45 gives 0.3 + 0.5 × 1.2 = 0.9 s, or
        // 0.72 s going dark.
        float delay = roll < 0.9f ? OwnCellShare + (roll / 0.9f) * 1.2f : 2 + ((roll - 0.9f) / 0.1f) * 3;
        return on ? delay : delay * 0.8f;
    }

    private static float Jitter(ref uint rng, bool on)
    {
        // A lamp's own spread behind its circuit: 0.05–0.95 s switching on, up to 0.35 s
        // switching off.
        return on ? 0.05f + XorShift32.NextUnit(ref rng) * 0.9f : XorShift32.NextUnit(ref rng) * 0.35f;
    }

    /// <summary>One photocell: its circuit, whether it follows the network, what it is being
    /// asked for and the pending change.</summary>
    private struct Cell
    {
        public int Circuit;
        public bool Follows;
        public bool Target;
        /// <summary>Seconds until the lamp is switched; -1 idle.</summary>
        public float Pending;
        /// <summary>The photocell's own random stream.</summary>
        public uint Rng;
    }

    /// <summary>One circuit: its two comparator edges and what it wants.</summary>
    private struct Circuit
    {
        public float OnSine;
        public float OffSine;
        public bool Wants;
        /// <summary>The reaction delay of the last crossing, in seconds.</summary>
        public float Delay;
        /// <summary>The circuit's own random stream.</summary>
        public uint Rng;
    }
}
