namespace FentaTec.Game.Player;

/// <summary>
/// The transition graph between locomotion states.
/// </summary>
public static class HumanLocomotionGraph
{
    /// <summary>
    /// The state reached when the figure leaves the ground.
    /// </summary>
    public const int Falling = 29;

    /// <summary>
    /// The jump state.
    /// </summary>
    public const int Jump = 28;

    /// <summary>
    /// The number of movement states there are.
    /// </summary>
    public const int MovementStateCount = 28;

    /// <summary>
    /// The two death states.
    /// </summary>
    public static readonly int[] DeathStates = [46, 47];

    /// <summary>
    /// The states reachable in one step from a state.
    /// </summary>
    public static IReadOnlyList<int> From(int state)
    {
        // Both bounds are checked against the state count, so any state in [0,49) has a row in
        // Targets.
        ArgumentOutOfRangeException.ThrowIfNegative(state);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(state, HumanLocomotionStates.Count);
        return Targets[state];
    }

    /// <summary>
    /// The walking variant of a running direction state, or the running variant of a
    /// walking one; the state must be in [1,16].
    /// </summary>
    public static int RunWalkCounterpart(int state)
    {
        // Only the sixteen direction states have a run/walk counterpart.
        ArgumentOutOfRangeException.ThrowIfLessThan(state, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(state, 16);
        // Example: 3 maps to 11 and 11 back to 3; this keeps pairs 1–8 and 9–16 exactly 8 apart.
        return state > 8 ? state - 8 : state + 8;
    }

    /// <summary>
    /// Whether a state is reachable from the rest state.
    /// </summary>
    public static bool IsReachableFromIdle(int state)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(state);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(state, HumanLocomotionStates.Count);

        // Breadth-first search from state 0. The seen set stops cycles, such as 0 to 1 and back to
        // 0, from looping forever.
        var seen = new HashSet<int> { 0 };
        var queue = new Queue<int>();
        queue.Enqueue(0);
        while (queue.Count > 0)
        {
            int current = queue.Dequeue();
            // When the query is state 0 itself, this returns true on the first dequeue.
            if (current == state) return true;
            // States with an empty row, such as 29, 40 and 47, add no successors and end that
            // branch of the search.
            foreach (int target in Targets[current])
                if (seen.Add(target)) queue.Enqueue(target);
        }
        return false;
    }

    /// <summary>
    /// The states that can be entered from each state, indexed by state.
    /// </summary>
    private static readonly int[][] Targets =
    [
        /*  0 */ [29, 46, 47, 9, 12, 15, 16, 1, 4, 7, 8, 28, 19],
        /*  1 */ [29, 46, 47, 9, 28, 2, 3, 0, 20],
        /*  2 */ [29, 46, 47, 10, 28, 7, 1, 21],
        /*  3 */ [29, 46, 47, 11, 28, 8, 1, 22],
        /*  4 */ [29, 46, 47, 12, 28, 5, 6, 0, 23],
        /*  5 */ [29, 46, 47, 13, 28, 7, 4, 24],
        /*  6 */ [29, 46, 47, 14, 28, 8, 4, 25],
        /*  7 */ [29, 46, 47, 15, 28, 0, 2, 5, 26],
        /*  8 */ [29, 46, 47, 16, 28, 0, 3, 6, 27],
        /*  9 */ [29, 46, 47,  1, 28, 2, 3, 0, 20],
        /* 10 */ [29, 46, 47,  2, 28, 15, 9, 21],
        /* 11 */ [29, 46, 47,  3, 28, 16, 9, 22],
        /* 12 */ [29, 46, 47,  4, 28, 13, 14, 0, 23],
        /* 13 */ [29, 46, 47,  5, 28, 7, 12, 23],
        /* 14 */ [29, 46, 47,  6, 28, 15, 12, 23],
        /* 15 */ [29, 46, 47,  7, 28, 0, 10, 13, 26],
        /* 16 */ [29, 46, 47,  8, 28, 0, 11, 14, 27],
        /* 17 */ [29, 19],
        /* 18 */ [29, 0],
        /* 19 */ [29, 46, 47, 26, 27, 0, 20, 23],
        /* 20 */ [29, 46, 47, 21, 22, 19, 9, 1],
        /* 21 */ [29, 46, 47, 20, 26, 10, 2],
        /* 22 */ [29, 46, 47, 20, 27, 11, 3],
        /* 23 */ [29, 46, 47, 24, 25, 19, 12, 4],
        /* 24 */ [29, 46, 47, 26, 23, 13, 5],
        /* 25 */ [29, 46, 47, 27, 23, 14, 6],
        /* 26 */ [29, 46, 47, 19, 21, 24, 15, 7],
        /* 27 */ [29, 46, 47, 19, 22, 25, 16, 8],

        /* 28 */ [9, 12, 15, 16, 1, 4, 7, 8],
        /* 29 */ [],
        /* 30–33 */ [0], [0], [0], [0],
        /* 34 */ [30, 31, 32, 33, 34, 35, 36],
        /* 35, 36 */ [0], [0],
        /* 37 */ [39, 0, 40],
        /* 38 */ [37],
        /* 39 */ [0],
        /* 40 */ [],
        /* 41 */ [29],
        /* 42–44 */ [], [], [],
        /* 45 */ [47],
        /* 46 */ [47, 46, 0],
        /* 47 */ [],
        /* 48 */ [1, 0, 9, 7, 10, 8, 2, 12, 6, 8, 3, 5, 4, 11],
    ];
}
