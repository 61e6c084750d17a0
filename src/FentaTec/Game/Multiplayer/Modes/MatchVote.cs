namespace FentaTec.Game.Multiplayer.Modes;

using System.Globalization;

/// <summary>
/// The target of a vote: who it hits, when it hits them, and what asks it. One value so
/// the vote tracker lives off a result, not one bit of bespoke shape per kind —
/// <see cref="VoteKind.Kick" /> wants a slot, <see cref="VoteKind.Mission" /> a number.
/// </summary>
public readonly record struct VoteResult(VoteKind Kind, int Slot = -1, int Mission = 0, string Mode = "");

/// <summary>
/// One group decision at a time, decided by the slots that take part. A called vote runs
/// for <see cref="Seconds" /> or until a majority of the live slots has said yes, or a pass
/// can no longer be reached — whichever comes first — and then it either passes (and the
/// caller applies the result) or it doesn't. Running one vote at a time is the design rather
/// than a limitation: two votes about the same client would need per-vote identity and would
/// confuse everyone, and a call per <see cref="CallerCooldownSeconds" /> per caller is the
/// spam cap. The clock is a parameter, not client state:
/// <list type="bullet">
///   <item><description>The caller is counted as 'yes' — the default of vote-call tables the
///   world over; otherwise a call would need two keypresses to mean one thing.</description></item>
///   <item><description>A slot that leaves has no vote, which is what
///   <see cref="Forget" /> is for: it drops the slot's answer and its call clock.</description></item>
/// </list>
/// </summary>
public sealed class MatchVote
{
    // How long a call runs — the RTCW length (votetime 30).
    public const double Seconds = 30.0;
    // RTCW's votedelay, and the same number: a fresh call can come sixty seconds after
    // the last one from the same caller.
    public const double CallerCooldownSeconds = 60.0;

    /// <summary>
    /// One answer per slot for the running vote only; true is yes. Emptied whenever a vote starts
    /// or ends.
    /// </summary>
    private readonly Dictionary<int, bool> _says = [];
    /// <summary>
    /// Last call time per caller slot, kept after a vote ends so the cooldown outlasts it.
    /// </summary>
    private readonly Dictionary<int, double> _calledAt = [];

    // The running vote's target, `null` while nothing is running.
    public VoteResult? Running { get; private set; }

    // What is being asked — the line a client shows for a vote on the screen: 'Kick <player>?',
    // 'Map: <mission>?'. Empty while nothing is running.
    public string Question { get; private set; } = string.Empty;

    // Which client time the running vote times out at — meaningful only while one runs.
    public double EndsAt { get; private set; }

    // Who has answered so far, split the way the room tallies them.
    public int Yes => _says.Count(static s => s.Value);
    /// <summary>
    /// Both counts walk the whole dictionary on each read, so Settle reads the current answers
    /// after pruning.
    /// </summary>
    public int No => _says.Count(static s => !s.Value);

    /// <summary>
    /// Start a vote for the question <paramref name="question" />, at client time
    /// <paramref name="now" />. The caller's <paramref name="caller" /> 'yes' is counted at
    /// once; <paramref name="vote" />'s target is what <see cref="Settle" /> hands back once
    /// the vote is over. <c>null</c> is a vote that went in, or an error line for the
    /// console of the client that asked — `"a vote is already running"`, `"you can call
    /// another vote in 42 s"` (whole seconds), or `"you can't vote yourself off"`. A rejected
    /// call changes no state at all: the running vote, the caller's 'yes', and the
    /// *caller's own cooldown clock* are all untouched, so a spurious re-ask can't reset the
    /// caller's clock for the vote that's rejecting them.
    /// </summary>
    /// <param name="caller">The asking slot.</param>
    /// <param name="vote">Who/what the vote targets; passed back out by <see cref="Settle" />.</param>
    /// <param name="question">The line a client shows for the vote itself (see <see cref="Question" />).</param>
    /// <param name="now">The current client time in seconds.</param>
    /// <returns><c>null</c> on success, or a human-readable error otherwise.</returns>
    public string? Call(int caller, VoteResult vote, string question, double now)
    {
        if (Running is not null)
        {
            return "a vote is already running";
        }

        // A caller with no recorded call has no cooldown. The clock is kept per slot across votes
        // and is cleared only by Forget.
        if (_calledAt.TryGetValue(caller, out double last) && now - last < CallerCooldownSeconds)
        {
            IFormatProvider provider = CultureInfo.InvariantCulture;
            // Invariant culture so the seconds left always render the same way; ":0" rounds, so
            // 41.6 s left shows as "42".
            return string.Create(
                provider,
                $"you can call another vote in {CallerCooldownSeconds - (now - last):0} s");
        }

        // Guard the silly vote before it touches any state (cooldown, question, running):
        // there is no vote against yourself.
        if (vote.Kind == VoteKind.Kick && vote.Slot == caller)
        {
            return "you can't vote yourself off";
        }

        // Every state change happens only after all three rejections above, so a refused call
        // leaves the previous state whole.
        _calledAt[caller] = now;
        // Clearing here drops any answers left from an earlier vote before the caller's own 'yes'
        // goes in.
        _says.Clear();
        _says[caller] = true;
        Running = vote;
        Question = question;
        EndsAt = now + Seconds;
        return null;
    }

    /// <summary>
    /// A seated slot's answer to the running vote. <c>false</c> — and no state is touched —
    /// if there's no running vote to say anything about, or if the slot is the subject of
    /// the running kick vote: their slot is the vote's subject, not a voter. A later
    /// <c>Say</c> from the same slot simply overwrites the earlier one, so everyone's latest
    /// answer is what counts.
    /// </summary>
    /// <param name="slot">The voting slot.</param>
    /// <param name="yes"><c>true</c> for 'yes', <c>false</c> for 'no'.</param>
    /// <returns><c>true</c> if this slot is allowed to vote on the running vote.</returns>
    public bool Say(int slot, bool yes)
    {
        // A kick's subject is refused here, and the caller of a kick can never be its subject
        // because Call rejects that, so the caller's counted 'yes' always stands.
        if (Running is not { } vote || (vote.Kind == VoteKind.Kick && vote.Slot == slot))
        {
            return false;
        }

        // Indexer assignment overwrites, so a slot holds one answer at most. Slots outside the
        // room are accepted here and pruned by the next Settle.
        _says[slot] = yes;
        return true;
    }

    /// <summary>
    /// Ask whether the running vote is over, and what it decided.
    /// The rules:
    ///   - A majority of the voting slots saying yes passes the vote early.
    ///   - The vote times out after <see cref="Seconds" /> (30 s, the RTCW length).
    ///   - A vote can also fail early when turnout can no longer reach a pass: a kick vote
    ///     whose subject is no longer a live slot (nobody is left to move), or a vote where
    ///     enough open slots have said '`no`' that a pass is arithmetically impossible.
    ///     <em>An undecided slot is not a "no"</em>; the 'can it still pass' check counts
    ///     everyone who hasn't said no.
    ///   - A timed-out vote with no majority fails.
    /// Once the vote is over (pass or failure) it is cleared (running cleared, question
    /// cleared, tallies cleared, the caller's cooldown still counts) and the
    /// <see cref="VoteResult" /> that was voted on is returned, with
    /// <paramref name="passed" /> telling the two apart. <c>null</c> means no vote is running
    /// or the running vote is still open. The caller is responsible for turning a pass into
    /// the actual kick/map-switch.
    /// </summary>
    /// <param name="players">The turnout — the live slot set, for the kick-vote rule and to prune votes from slots that have left.</param>
    /// <param name="now">The current client time in seconds.</param>
    /// <param name="passed"><c>true</c> on a pass; <c>false</c> on a failure/still-running.</param>
    /// <returns>The finished vote's result, or <c>null</c> when no vote is running or it is still open.</returns>
    public VoteResult? Settle(IReadOnlyCollection<int> players, double now, out bool passed)
    {
        ArgumentNullException.ThrowIfNull(players);

        passed = false;
        if (Running is not { } vote)
        {
            return null;
        }

        // A slot that leaves sheds its vote: only the live slots count.
        foreach (int stale in _says.Keys.Where(s => !players.Contains(s)).ToList())
        {
            _says.Remove(stale);
        }

        // The turnout with the target opted out: a kick vote is about taking the subject's seat, so they don't get a vote in it either. (If they've left, nobody needs to be excluded — the majority base is the whole room.)
        int openPlayers = players.Count(p => vote.Kind != VoteKind.Kick || p != vote.Slot);
        // Integer halving gives a strict majority: 4 open slots need 3 yes, 5 need 3, 1 needs 1.
        // With no open slots the majority is 1, so only a caller still present can pass it.
        int majority = (openPlayers / 2) + 1;
        // A kick whose subject has left can never pass; it skips both the early pass and the
        // keep-running branch and falls through to clearing as a failure.
        bool subjectGone = vote.Kind == VoteKind.Kick && !players.Contains(vote.Slot);

        // RTCW's early out: an undecided slot is not a 'no', so arithmetic decides whether yes voters can still reach a majority — when they cannot, the vote is cut short rather than running out its clock.
        if (Yes >= majority && !subjectGone)
        {
            passed = true;
        }
        else if (!subjectGone && (openPlayers - No) >= majority && now < EndsAt)
        {
            // Still open only while the slots that have not said no could still make a majority
            // and the clock has not run out. With 5 open slots (majority 3) and 3 no answers, 5 -
            // 3 = 2 < 3, so it fails now.
            return null;
        }

        // Reached on a pass, a timeout or an unreachable pass alike; `passed` stays false except
        // on the yes branch. EndsAt is left as it was and means nothing until the next call.
        Running = null;
        Question = string.Empty;
        _says.Clear();
        return vote;
    }

    /// <summary>
    /// A slot left the room: drop its call clock and any say of its own.
    /// </summary>
    /// <param name="slot">The slot that left.</param>
    public void Forget(int slot)
    {
        // Dropping the clock lets a slot number that is reused by a new client call at once. The
        // running vote itself is not touched; Settle decides a kick whose subject has left.
        _calledAt.Remove(slot);
        _says.Remove(slot);
    }
}
