using FentaTec.Game.Igi2.Humans;

namespace FentaTec.Game.Igi2.Soldiers;

/// <summary>
/// A body's hit-response rows for one damage-tuning part — <c>Igi</c>'s <c>CHitTable</c>
/// (<c>0x1041C418</c>): the long hit, the short hits, the deaths, the tense short hits and
/// the kneeling long and short hits; -1 marks none. Timing is <c>CSoldierHit::OnLaunch</c>.
/// </summary>
public sealed record Igi2SoldierHitRows(
    int LongHit,
    IReadOnlyList<int> ShortHits,
    IReadOnlyList<int> Deaths,
    IReadOnlyList<int> TenseShortHits,
    int KneelLongHit,
    IReadOnlyList<int> KneelShortHits)
{
    /// <summary>The 17 tables, <see cref="Igi2DamagePart"/>-indexed; rows that draw the same
    /// set stay apart.</summary>
    public static IReadOnlyList<Igi2SoldierHitRows> Table { get; } = Build();

    /// <summary>
    /// The part's integer value indexes the 17-row table directly; a value outside 0..16 throws.
    /// </summary>
    public static Igi2SoldierHitRows Of(Igi2DamagePart part) => Table[(int)part];

    private static Igi2SoldierHitRows[] Build()
    {
        // Rows 0–2 use the torso set; row 1 swaps its last death for 74.
        Igi2SoldierHitRows torso = new(87, new[] { 121, 122, 123 }, new[] { 71, 72, 73 }, new[] { 136, 137, 138 }, 149, new[] { 150, 151, 152 });
        // The head set has no kneeling hits: -1 for the long hit and every short one. Row 3
        // overrides its deaths with 71, 73 and 0.
        Igi2SoldierHitRows head = new(88, new[] { 127, 128, 129 }, new[] { 71, 72, 73 }, new[] { 142, 143, 144 }, -1, new[] { -1, -1, -1 });
        Igi2SoldierHitRows chest = new(89, new[] { 118, 119, 120 }, new[] { 74, 75, 76 }, new[] { 133, 134, 135 }, 145, new[] { 146, 147, 148 });
        Igi2SoldierHitRows abdomen = new(90, new[] { 124, 125, 126 }, new[] { 74, 75, 76 }, new[] { 139, 140, 141 }, -1, new[] { -1, -1, -1 });
        // These arrays are shared by reference across the last five rows, so none of them may be
        // mutated.
        int[] replayed = new[] { 115, 116, 117 }, tenseDeaths = new[] { 130, 131, 132 }, unset = new[] { -1, -1, -1 };
        IReadOnlyList<int> directHit5 = new[] { 71, 72, 73 }, simpleDeaths = new[] { 74, 75, 76 }, pairedDeaths = new[] { 68, 69, 70 }, lightDeaths = new[] { 79, 79, 79 }, logisticHit6 = new[] { 65, 66, 67 };
        // Order matters: position equals the Igi2DamagePart value, and equal rows are kept as
        // separate entries.
        return new[]
        {
            torso,
            torso with { Deaths = new[] { 71, 72, 74 } },
            torso,
            head with { Deaths = new[] { 71, 73, 0 } },
            head,
            head,
            chest,
            chest,
            chest,
            abdomen,
            abdomen,
            abdomen,
            new Igi2SoldierHitRows(91, replayed, directHit5, tenseDeaths, -1, unset),
            new Igi2SoldierHitRows(91, replayed, simpleDeaths, tenseDeaths, -1, unset),
            new Igi2SoldierHitRows(91, replayed, pairedDeaths, tenseDeaths, -1, unset),
            new Igi2SoldierHitRows(91, replayed, lightDeaths, tenseDeaths, 91, replayed),
            new Igi2SoldierHitRows(91, replayed, logisticHit6, tenseDeaths, -1, unset),
        };
    }
}
