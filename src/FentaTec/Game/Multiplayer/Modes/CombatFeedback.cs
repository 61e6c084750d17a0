using FentaTec.Core.Numerics;
using FentaTec.Game.Player;

namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>What you have seen this round: the hits you landed, the damage you
/// dealt and the damage taken, read off the combat notes.</summary>
public sealed class CombatFeedback
{
    /// <summary>How long a hit marker lingers, in seconds.</summary>
    public const double MarkerSeconds = 0.25;

    /// <summary>How long a damage mark stays on screen, in seconds.</summary>
    public const double MarkSeconds = 1.6;

    /// <summary>The last shot you landed: when it was, and what it did.</summary>
    private (double At, bool Killed, bool Head)? _hit;

    /// <summary>Damage you dealt this round.</summary>
    public float Dealt { get; private set; }

    /// <summary>Damage taken this round.</summary>
    public float Taken { get; private set; }

    /// <summary>Direct hits dealt this round.</summary>
    public int Hits { get; private set; }

    /// <summary>Who killed you last, and when; null until someone has.</summary>
    public (int Slot, double At)? KilledBy { get; private set; }

    /// <summary>The tally your hits and kills are credited to, if any.</summary>
    public ShotTally? Credit { get; set; }

    /// <summary>Reads a round's notes: every hit between you and someone else,
    /// counted both ways.</summary>
    /// <param name="notes">This round's notes.</param>
    /// <param name="own">Your slot.</param>
    /// <param name="now">When the round reported, in seconds.</param>
    public void Take(IReadOnlyList<CombatNote> notes, int own, double now)
    {
        // Notes are read in order, so a later note's marker and kill record win over earlier ones
        // in the same batch.
        ArgumentNullException.ThrowIfNull(notes);
        foreach (CombatNote note in notes)
        {
            // A negative victim is not a soldier, so only hits on slots zero and up reach the shot
            // tally; hits on yourself never count.
            if (note.Attacker == own && note.Victim != own && note.Victim >= 0)
            {
                // Hits and kills on soldiers go to the shot tally.
                ShotTally? tally = Credit;
                tally?.HitPlayer(note.Head);
                if (note.Killed)
                {
                    tally?.KilledPlayer(note.Head);
                }
            }

            // Unlike the tally above, this also takes hits on negative victims, so they still show
            // a marker and raise Hits while adding no damage dealt.
            if (note.Attacker == own && note.Victim != own)
            {
                // A kill's marker stays a kill's marker while another hit lands
                // before it has faded.
                _hit = (now, note.Killed || (_hit is { } last
                    && now - last.At < MarkerSeconds && last.Killed), note.Head);
                Hits++;

                // Only a hit on a soldier counts as damage dealt.
                Dealt += note.Victim >= 0 ? note.Damage : 0f;
            }

            // A hit with a negative attacker still leaves a damage mark and adds to Taken; it only
            // cannot be named as your killer.
            if (note.Victim == own && note.Attacker != own)
            {
                if (note.Killed && note.Attacker >= 0)
                {
                    KilledBy = (note.Attacker, now);
                }

                // Heavier hits leave a stronger mark.
                _struck.Add((note.From, Math.Clamp(0.45f + note.Damage * 2f, 0.45f, 1f), now));
                Taken += note.Damage;
            }
        }

        // Marks older than MarkSeconds are dropped here, so the list only shrinks when notes
        // arrive; Shown skips any stale ones left in between.
        _struck.RemoveAll(s => now - s.At > MarkSeconds);
    }

    /// <summary>Clears the round's damage and hit counts.</summary>
    public void ResetTally()
    {
        Dealt = 0f;
        Taken = 0f;
        Hits = 0;
    }

    /// <summary>The bearing of a hit's source relative to where you are
    /// looking.</summary>
    /// <param name="from">Where the hit came from, in map units.</param>
    /// <param name="eye">Where you are, in map units.</param>
    /// <param name="view">The view rotation.</param>
    /// <returns>A bearing in radians, to the right positive; zero ahead.</returns>
    public static float BearingOf(Vector3d from, Vector3d eye, Matrix3f view)
    {
        double dx = from.X - eye.X;
        // The map's horizontal plane is X and Y, so the vector's Y is used as the depth axis and
        // Z, the height, is ignored.
        double dz = from.Y - eye.Y;

        // Only yaw matters, so only the horizontal parts of the view's side
        // and forward rows are used.
        Vector3f side = view.Row1;
        Vector3f ahead = view.Row3;
        double across = dx * side.X + dz * side.Y;
        double forward = dx * ahead.X + dz * ahead.Y;
        // A source straight above or below you has no horizontal offset; that case gives zero,
        // straight ahead, rather than an undefined bearing.
        return forward == 0 && across == 0 ? 0f : (float)Math.Atan2(across, forward);
    }

    /// <summary>What the feedback shows right now, with the round's tally once
    /// a round is over.</summary>
    /// <param name="now">The render clock, in seconds.</param>
    /// <param name="eye">Where your head is, in map units.</param>
    /// <param name="view">The view rotation.</param>
    /// <param name="match">The match being played (the tally resets at the
    /// start of every round).</param>
    /// <returns>The marks to paint, or null when there is nothing to show.</returns>
    public CombatHud? Shown(double now, Vector3d eye, Matrix3f view, MatchState? match = null)
    {
        // A new round starts a new tally.
        if (match is not null && match.Round != _round)
        {
            // The first call with a match always resets, as _round starts at -1, so anything
            // counted before it is cleared.
            _round = match.Round;
            ResetTally();
        }

        // The report only shows between rounds and only if something happened; a round with no
        // hits and no damage taken shows nothing.
        RoundReport? report = (match?.Phase is MatchPhase.RoundOver or MatchPhase.Intermission)
            && (Hits > 0 || Taken > 0)
                ? new RoundReport(Dealt, Taken, Hits)
                : null;

        (double, bool, bool)? last = _hit;

        // A kill's marker lasts twice as long as a hit's.
        HitMarker? marker = last is ({ } at, var killed, var headshot)
            && now - at < (killed ? 0.5 : MarkerSeconds)
            ? new HitMarker((float)(1 - (now - at) / (killed ? 0.5 : MarkerSeconds)),
                killed, headshot)
            : null;

        var marks = new List<DamageMark>();
        foreach ((Vector3d where, float damage, double struckAt) in _struck)
        {
            // Example: a mark of strength 1.0 struck 0.8 s ago paints at 1.0 * (1 - 0.8 / 1.6) =
            // 0.5.
            double age = now - struckAt;
            if (age < MarkSeconds)
            {
                marks.Add(new DamageMark(BearingOf(where, eye, view), damage * (float)(1 - age / MarkSeconds)));
            }
        }

        // Null rather than an empty HUD whenever there is no marker, no mark and no report.
        return marker.HasValue || marks.Count > 0 || report.HasValue
            ? new CombatHud(marker, marks, report)
            : null;
    }

    private readonly List<(Vector3d Where, float Damage, double At)> _struck = [];

    private int _round = -1;
}
