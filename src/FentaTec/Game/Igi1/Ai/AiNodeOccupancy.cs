/*
 * Hands out spread-out standing positions around graph nodes so that claimants do not stack on one
 * spot. A per-node Record, keyed by graph and node id, holds a flat weight grid and an occupant
 * count. A per-claimant Claim remembers which record and cell it stamped, so each claimant holds
 * at most one cell. TryClaim and ClaimAt both release the claimant's previous claim, pick a cell
 * and stamp the kernel through Take. Release subtracts the same kernel and drops the record when
 * its occupant count reaches zero.
 */
using FentaTec.Core.Numerics;
using FentaTec.Formats.Ai;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// Reservation of repositioning slots around graph nodes. Each claimed node gets a square
/// grid of cells, sized from the node radius and laid out along the node's heading. A claim
/// stamps a weighted five-by-five kernel around its cell; a cell counts as free while its
/// weight stays below <see cref="CellCapacity"/>. A node's grid is dropped once its last
/// claim is released.
/// </summary>
public sealed class AiNodeOccupancy
{
    /// <summary>
    /// A cell is free while its summed kernel weight stays below this value, which equals the
    /// outer-ring weight of the kernel.
    /// </summary>
    public const int CellCapacity = 25;
    /// <summary>
    /// Row pitch of the flat Cells array: cell (row, col) sits at index 20 * row + col.
    /// </summary>
    private const int CellStride = 20;
    public const double CellSizeInUnits = 8192.0;

    /// <summary>
    /// Steps through 0 to 3 on each TryClaim against an existing record to pick the sweep that
    /// ScanOrder uses. It is shared by all nodes.
    /// </summary>
    private int _pattern;
    /// <summary>
    /// Compares the claimant count with the grid's cell total rather than reading cell weights. A
    /// node with no record is never full.
    /// </summary>
    public bool IsFull(GraphFile graph, int nodeId)
    {
        ArgumentNullException.ThrowIfNull(graph);
        return _records.TryGetValue((graph, nodeId), out var record) && record.Occupants >= record.Rows * record.Cols;
    }

    /// <summary>Claim the cell of the node's grid nearest to <paramref name="at"/> and
    /// return that cell's position.</summary>
    public Vector3d ClaimAt(GraphFile graph, GraphNode node, object claimant, Vector3d at)
    {
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(node);
        ArgumentNullException.ThrowIfNull(claimant);
        Release(claimant);
        // Records are keyed by the graph reference plus the node id, so the same id in two graphs
        // gets separate grids.
        if (!_records.TryGetValue((graph, node.Id), out var record))
        {
            record = CreateRecord(graph, node);
        }
        // Rotates the offset into the node's frame by minus Gamma. With Gamma 0, ahead is the X
        // offset and left is the Y offset.
        double dx = at.X - node.Position.X;
        double dy = at.Y - node.Position.Y;
        double sin = Math.Sin((double)node.Gamma);
        double cos = Math.Cos((double)node.Gamma);
        double ahead = cos * dx + sin * dy;
        double left = -sin * dx + cos * dy;
        // Maps the offset to a cell counted from the grid centre. For Rows 4 and ahead 10000, 2 +
        // 1.22 gives 3.22, which truncates to row 3. No capacity check is made, so the claim lands
        // even on a weighted cell.
        int row = (int)Math.Clamp(record.Rows * 0.5 + ahead / CellSizeInUnits, 0, record.Rows);
        int col = (int)Math.Clamp(record.Cols * 0.5 + left / CellSizeInUnits, 0, record.Cols);
        Take(claimant, record, row, col);
        // Converts the cell back to an offset and rotates it by Gamma. The returned point is the
        // cell's position, not the requested one: row 3 of 4 lies 8192 units ahead.
        double dAhead = (row - record.Rows * 0.5) * CellSizeInUnits;
        double dLeft = (col - record.Cols * 0.5) * CellSizeInUnits;
        return new Vector3d(node.Position.X + (cos * dAhead - sin * dLeft),
            node.Position.Y + (sin * dAhead + cos * dLeft), node.Position.Z);
    }

    public int? ClaimedNode(object claimant)
    {
        ArgumentNullException.ThrowIfNull(claimant);
        return _claims.TryGetValue(claimant, out var claim) ? claim.Record.Key.NodeId : null;
    }

    public bool IsClaimedBy(GraphFile graph, int nodeId, object claimant)
    {
        ArgumentNullException.ThrowIfNull(graph);
        return _claims.TryGetValue(claimant, out var claim)
            && ReferenceEquals(claim.Record.Key.Graph, graph) && claim.Record.Key.NodeId == nodeId;
    }

    private readonly Dictionary<(GraphFile Graph, int NodeId), Record>
        _records = [];

    private readonly Dictionary<object, Claim> _claims = [];

    /// <summary>First reposition position whose cell is below the cell capacity.</summary>
    public bool TryClaim(GraphFile graph, GraphNode node, object claimant, out Vector3d position)
    {
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(node);
        ArgumentNullException.ThrowIfNull(claimant);
        // Releasing first lets a claimant ask again at the same node. If it was that node's only
        // occupant, the record is dropped here and rebuilt below.
        Release(claimant);
        position = default;
        // A node with no record gets a fresh grid, and its first claimant takes cell (0,0) without
        // a scan.
        if (!_records.TryGetValue((graph, node.Id), out var record))
        {
            record = CreateRecord(graph, node);
            position = SlotPosition(node, record, 0, 0);
            Take(claimant, record, row: 0, col: 0);
            return true;
        }

        _pattern = (_pattern + 1) % 4;
        foreach ((int row, int col) in ScanOrder(_pattern, record.Rows, record.Cols))
        {
            // The kernel puts at least 25 on every cell within two rows and columns of a claim. So
            // cells that this test finds free lie at least three cells away in row or column from
            // every claim.
            if (record.Cells[CellStride * row + col] < CellCapacity)
            {
                position = SlotPosition(node, record, row, col);
                Take(claimant, record, row, col);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The order in which cells are tried; the pattern rotates between four sweeps so
    /// successive claims spread over the grid.
    /// </summary>
    private static IEnumerable<(int Row, int Col)> ScanOrder(int pattern, int rows, int cols)
    {
        switch (pattern)
        {
            case 1:
                for (int col = 0; col < cols; col++)
                {
                    for (int row = rows - 1; row >= 0; row--)
                    {
                        yield return (row, col);
                    }
                }

                break;
            case 2:
                for (int col = 0; col < rows; col++)
                {
                    for (int row = cols - 1; row >= 0; row--)
                    {
                        yield return (col, row);
                    }
                }

                break;
            case 3:
                for (int col = cols - 1; col >= 0; col--)
                {
                    for (int row = rows - 1; row >= 0; row--)
                    {
                        yield return (row, col);
                    }
                }

                break;
            default:
                for (int col = 0; col < rows; col++)
                {
                    for (int row = 0; row < cols; row++)
                    {
                        yield return (col, row);
                    }
                }

                break;
        }
    }

    /// <summary>World position of a cell, kept within the node radius.</summary>
    private static Vector3d SlotPosition(GraphNode node, Record record, int row, int col)
    {
        // The radius is scaled by 4096 units, half a cell, and both offsets are clamped to that
        // distance either way.
        double radius = node.Radius * 4096.0;
        // Uses the integer half-size: with Rows 3, row 0 lies 8192 units behind the node and row 2
        // lies 8192 ahead.
        double ahead = Math.Clamp((row - record.Rows / 2) * CellSizeInUnits, -radius, radius);
        double left = Math.Clamp((col - record.Cols / 2) * CellSizeInUnits, -radius, radius);
        double sin = Math.Sin((double)node.Gamma);
        double cos = Math.Cos((double)node.Gamma);
        return new Vector3d(node.Position.X + (cos * ahead - sin * left),
            node.Position.Y + (sin * ahead + cos * left), node.Position.Z);
    }

    public void Release(object claimant) => Release(claimant, rowForColumn: false);
    public void ReleaseDead(object claimant) => Release(claimant, rowForColumn: true);
    private void Release(object claimant, bool rowForColumn)
    {
        ArgumentNullException.ThrowIfNull(claimant);
        if (!_claims.Remove(claimant, out var claim))
        {
            return;
        }
        var record = claim.Record;
        record.Occupants--;
        // Both variants remove the kernel at (row, col), so its weights come off the same cell
        // that the claim stamped.
        Stamp(claim.Record, claim.Row, claim.Col, -1);
        // After the last occupant leaves, the grid is discarded, so the node's next TryClaim
        // starts empty at cell (0,0).
        if (claim.Record.Occupants <= 0)
        {
            _records.Remove(claim.Record.Key);
        }
    }

    private Record CreateRecord(GraphFile graph, GraphNode node)
    {
        // The grid is square, and its edge is the truncated node radius: a radius of 3.7 gives a 3
        // by 3 grid. A radius below 1 gives zero rows, and the cell array still gets one entry.
        int edge = Math.Max(0, (int)((node.Radius + node.Radius) * 0.5f));
        var record = new Record
        {
            Key = (graph, node.Id),
            Rows = edge,
            Cols = edge,
            Cells = new int[Math.Max(1, edge * CellStride + edge)]
        };
        _records[(graph, node.Id)] = record;
        return record;
    }

    private void Take(object claimant, Record record, int row, int col)
    {
        // Keeps the rule of one claim per claimant even when Take is reached directly.
        Release(claimant);
        record.Occupants++;
        Stamp(record, row, col, +1);
        _claims[claimant] = new Claim(record, row, col);
    }

    /// <summary>
    /// Weights fall from 100 at the claimed cell to 50 on its eight neighbours and 25 on the outer
    /// sixteen. So one claim blocks its whole 5 by 5 block against CellCapacity.
    /// </summary>
    private static readonly (int Row, int Col, int Count)[] Kernel =
        [(-2, -2, 25), (-1, -2, 25), (-0, -2, 25), (1, -2, 25), (2, -2, 25),
         (-2, -1, 25), (-1, -1, 50), (-0, -1, 50), (1, -1, 50), (2, -1, 25),
         (-2, -0, 25), (-1, -0, 50), (-0, -0, 100), (1, -0, 50), (2, -0, 25),
         (-2, 1, 25), (-1, 1, 50), (-0, 1, 50), (1, 1, 50), (2, 1, 25),
         (-2, 2, 25), (-1, 2, 25), (-0, 2, 25), (1, 2, 25), (2, 2, 25)];

    private sealed class Record
    {
        public required (GraphFile Graph, int NodeId) Key { get; init; }
        public required int Rows { get; init; }
        public required int Cols { get; init; }
        public required int[] Cells { get; init; }
        public int Occupants { get; set; }
    }

    private sealed record Claim(Record Record, int Row, int Col);

    /// <summary>
    /// Add (or, with a negative sign, remove) the kernel's weights around a cell, skipping
    /// cells outside the grid.
    /// </summary>
    private static void Stamp(Record record, int row, int col, int sign)
    {
        foreach ((int r, int c, int count) in Kernel)
        {
            int rr = row + r;
            int cc = col + c;
            // Near an edge, the part of the kernel outside the grid is skipped. Removal skips the
            // same cells, so stamping and unstamping stay balanced.
            if (rr >= 0 && rr < record.Rows && cc >= 0 && cc < record.Cols)
            {
                record.Cells[CellStride * rr + cc] += sign * count;
            }
        }
    }
}
