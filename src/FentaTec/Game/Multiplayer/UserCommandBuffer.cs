using System.Diagnostics.CodeAnalysis;

namespace FentaTec.Game.Multiplayer;

/// <summary>Per-client queue of received command frames, drained once per game tick.</summary>
/// <remarks>
/// <para>
/// Commands are keyed by the tick they apply on and taken in order. <see cref="Due"/> tells
/// the caller how many frames to take this tick: none while the jitter buffer is priming,
/// normally one, and two while the queue is deeper than <see cref="MaxDepth"/> and enough
/// credit is banked. <see cref="TakeOrRepeat"/> repeats the last frame when nothing is queued.
/// </para>
/// <para>
/// Views carried by commands are clamped to the server's tick and, once
/// <see cref="MaxRewindTicks"/> is set, to a learned allowance of how far views usually lag.
/// </para>
/// </remarks>
public sealed class UserCommandBuffer
{
    // What the client is still holding when nothing is left to take, so a gap repeats the
    // last intent rather than cancelling it.
    private readonly float[] _last;

    /// <summary>Gets or sets the jitter depth commands are held for before they are applied.</summary>
    public int TargetDepth { get; set; } = 2;

    /// <summary>Gets or sets the depth past which a drain steps at double speed to recover.</summary>
    public int MaxDepth { get; set; } = 6;

    /// <summary>Gets or sets the most tick credit that may be banked between drains.</summary>
    /// <remarks>
    /// Every drain adds one to the credit and each step taken spends one, so a double step is
    /// only granted once the credit has built up.
    /// </remarks>
    public int MaxCredit { get; set; } = 10;

    /// <summary>
    /// Gets or sets how many drains in a row the queue may stay deeper than
    /// <see cref="MaxDepth"/> without credit to catch up before it is cut back to
    /// <see cref="TargetDepth"/>.
    /// </summary>
    public int StaleBacklogTicks { get; set; } = 15;

    /// <summary>The tick of the frame last taken or discarded, or
    /// <see cref="long.MinValue"/> before the first.</summary>
    public long LastTakenTick { get; private set; } = long.MinValue;

    /// <summary>
    /// The view tick of the command last taken, after clamping, or
    /// <see cref="long.MinValue"/> when it carried none.
    /// </summary>
    public long LastViewTick { get; private set; } = long.MinValue;

    /// <summary>
    /// Gets or sets the least rewind allowance, in ticks, a view is clamped to.
    /// <see cref="int.MaxValue"/> accepts whatever is offered.
    /// </summary>
    public int MaxRewindTicks { get; set; } = int.MaxValue;

    /// <summary>
    /// Gets or sets the tick the simulation is at now, so a view can be clamped to the oldest
    /// moment the simulation can still rewind to. <see cref="long.MinValue"/> to take views
    /// as given.
    /// </summary>
    public long ServerTick { get; set; } = long.MinValue;

    // Running estimate of how many ticks a view lags the server tick; the clamp allows this
    // plus a tolerance.
    private double _typicalViewAge;
    private const int ViewAgeToleranceTicks = 6;

    // How many views have been measured so far, up to LearnedViews. The first is taken as
    // the estimate outright and the rest are averaged in; until then views are not clamped.
    private int _viewsSeen;
    private const int LearnedViews = 30;

    /// <summary>Creates a buffer for frames of the given width.</summary>
    /// <param name="channelCount">Values per frame; a pushed command of another width is ignored.</param>
    /// <param name="maxQueued">
    /// How many pending commands may be held at once; past it a push is refused.
    /// </param>
    public UserCommandBuffer(int channelCount, int maxQueued = 64)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(channelCount, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxQueued, 1);
        _last = new float[channelCount];
        MaxQueued = maxQueued;
    }

    /// <summary>Gets how many pending commands this buffer holds at once.</summary>
    public int MaxQueued { get; }

    /// <summary>Gets how many queued commands were discarded when a stale backlog was cut back.</summary>
    public long Dropped { get; private set; }

    /// <summary>
    /// Gets how many drains stepped fewer ticks than wanted for want of banked credit.
    /// </summary>
    public long Throttled { get; private set; }

    /// <summary>
    /// Gets how many ticks passed with nothing to step to and the input simply carried over.
    /// </summary>
    public long Missed { get; private set; }

    /// <summary>
    /// Gets how many pushed frames held non-finite channel values, which were replaced by zero.
    /// </summary>
    public long Unfit { get; private set; }

    /// <summary>
    /// Gets how many commands arrived more than eight ticks behind what was last taken.
    /// </summary>
    /// <remarks>
    /// Any command at or behind the last taken tick is refused; only the far-behind ones are
    /// counted here.
    /// </remarks>
    public long Late { get; private set; }

    /// <summary>
    /// Gets the view fraction of the command last taken, or zero when it carried no view.
    /// </summary>
    public float LastViewFraction { get; private set; }

    /// <summary>Gets how many views were clamped because they pointed outside the rewind window.</summary>
    public long Backtracked { get; private set; }

    /// <summary>Gets how many commands are queued awaiting a tick.</summary>
    public int Buffered => _pending.Count;

    // Keyed by the tick each frame applies on, which is the whole ordering: commands can
    // arrive grouped, repeated, or mixed with older ones from packets reordered in flight,
    // and the tick stamp is the only thing that says where each belongs.
    private readonly SortedDictionary<long, (float[] Frame, long View, float ViewFraction)> _pending = new();

    /// <summary>Queues one command frame to be applied on <see cref="UserCommand.Tick"/>.</summary>
    /// <param name="command">The tick stamp and one value per channel.</param>
    /// <remarks>
    /// A frame whose width differs from the buffer's channel count is ignored.
    /// </remarks>
    public void Push(in UserCommand command)
    {
        // A null or mismatched frame is dropped silently and is not counted anywhere.
        if (command.Channels == null || command.Channels.Length != _last.Length)
        {
            return;
        }

        // A non-finite channel would poison whatever consumes the frame, so it is zeroed on a
        // copy and counted.
        float[] frame = command.Channels;
        // The copy leaves the caller's array untouched; only frames that held a non-finite value
        // pay for it.
        if (Array.Exists(frame, static c => !float.IsFinite(c)))
        {
            frame = Array.ConvertAll(frame, static c => float.IsFinite(c) ? c : 0.0f);
            Unfit++;
        }

        // A command for a tick already taken carries input for a tick that is gone.
        if (command.Tick <= LastTakenTick)
        {
            // Commands up to eight ticks behind are ordinary overlap from the redundant packets
            // and are expected; only older ones are counted.
            if (command.Tick < LastTakenTick - 8)
            {
                Late++;
            }

            return;
        }

        // Once full, even a command for an earlier tick than everything queued is refused, so a
        // long stall can lose the oldest pending input.
        if (_pending.Count >= MaxQueued)
        {
            return;
        }

        // View fractions are clamped to [0, 1], and a non-finite one is taken as zero.
        _pending.TryAdd(
            command.Tick,
            (frame,
             command.ViewTick,
             float.IsFinite(command.ViewFraction) ? Math.Clamp(command.ViewFraction, 0.0f, 1.0f) : 0.0f));
        // TryAdd keeps the first copy of a tick, so a duplicate from an overlapping packet never
        // replaces it, yet NewestTick still advances as if accepted.
        NewestTick = Math.Max(NewestTick, command.Tick);
    }

    /// <summary>Gets the tick of the newest command accepted, or <see cref="long.MinValue"/> before the first.</summary>
    public long NewestTick { get; private set; } = long.MinValue;

    /// <summary>
    /// Advances one fixed tick — the number of queued frames to replay this drain, which is
    /// 0 while still priming (or after underrunning the jitter buffer), normally 1, and 2
    /// only when the queue is deeper than <see cref="MaxDepth"/> and there was enough credit
    /// banked to catch up.
    /// </summary>
    public int Due()
    {
        // Credit grows by one per drain up to MaxCredit, so a run of drains that stepped once each
        // leaves none spare; a double step needs a drain that started with at least one unspent
        // tick.
        _credit = Math.Min(_credit + 1.0, MaxCredit);

        // Until the queue first reaches TargetDepth nothing is released, so early frames are held
        // as jitter cover; a buffer that never received anything does not count those drains as
        // missed.
        if (!_primed)
        {
            if (_pending.Count < TargetDepth)
            {
                Missed += LastTakenTick == long.MinValue ? 0 : 1;
                return 0;
            }

            _primed = true;
        }

        // Emptying the queue after priming is an underrun: priming starts again, so the buffer
        // refills to TargetDepth before stepping resumes.
        if (_pending.Count == 0)
        {
            _primed = false;
            Missed++;
            return 0;
        }

        // A backlog that stays deep without the credit to work it off is cut back.
        if (_pending.Count > MaxDepth && _credit < 2.0)
        {
            // The counter only grows on consecutive drains that are both deep and short of credit;
            // any other drain resets it, so a brief spike is worked off instead of dropped.
            if (++_backlogTicks >= StaleBacklogTicks)
            {
                DropBacklog();
            }
        }
        else
        {
            _backlogTicks = 0;
        }

        // With the default depths, a queue of seven or more asks for two steps, and two are only
        // granted if the credit has reached 2.0.
        int wanted = _pending.Count > MaxDepth ? 2 : 1;
        // Credit is capped at MaxCredit, so no more than that many extra catch-up steps can ever
        // be owed.
        int steps = Math.Min(wanted, (int)Math.Floor(_credit));

        if (steps < wanted)
        {
            Throttled++;
        }

        _credit -= steps;
        return steps;
    }

    // Ticks banked for stepping: one per drain, capped at MaxCredit, spent one per step.
    private double _credit;

    // How many drains in a row a backlog has stood deep without credit to catch up — see
    // StaleBacklogTicks.
    private int _backlogTicks;

    // Whether the jitter-buffer prime has been satisfied since the last underrun.
    private bool _primed;

    // Discards the oldest frames until only the target depth is left. Each discarded frame
    // becomes the held frame and advances LastTakenTick, so a repeat carries the newest
    // discarded intent and a late copy of any of them is refused.
    private void DropBacklog()
    {
        _backlogTicks = 0;

        // Oldest first, because the sorted keys put the lowest tick first; with the default
        // TargetDepth a backlog of nine drops seven frames and keeps two.
        while (_pending.Count > TargetDepth)
        {
            KeyValuePair<long, (float[] Frame, long View, float ViewFraction)> first = _pending.First();
            _pending.Remove(first.Key);
            // Copying into the held frame means a following repeat carries the newest discarded
            // intent rather than an older one.
            first.Value.Frame.CopyTo(_last, 0);
            LastTakenTick = first.Key;
            Dropped++;
        }
    }

    /// <summary>
    /// Attempts to take the oldest queued frame into <paramref name="frame"/>.
    /// </summary>
    /// <param name="frame">
    /// Receives that frame when one is returned; it must hold at least the buffer's channel count.
    /// </param>
    /// <returns>
    /// <see langword="true"/> when a command was available and <paramref name="frame"/> was filled;
    /// <see langword="false"/> when nothing was queued, leaving <paramref name="frame"/> untouched.
    /// </returns>
    /// <remarks>
    /// Also records the command's view in <see cref="LastViewTick"/> and
    /// <see cref="LastViewFraction"/>, clamped against <see cref="ServerTick"/>.
    /// </remarks>
    public bool TryTake(Span<float> frame)
    {
        if (_pending.Count == 0)
        {
            return false;
        }

        (long tick, (float[] source, long view, float fraction)) = _pending.First();
        _pending.Remove(tick);

        // The held frame is updated before copying out, so it always matches the frame the caller
        // last received.
        source.CopyTo(_last, 0);
        _last.CopyTo(frame);
        LastTakenTick = tick;

        if (view != long.MinValue && ServerTick != long.MinValue)
        {
            // A view ahead of the server would index state that does not exist yet.
            if (view >= ServerTick)
            {
                // Pulled to the server tick itself with no fraction, since there is nothing to
                // interpolate towards.
                view = ServerTick;
                fraction = 0.0f;
            }

            if (MaxRewindTicks != int.MaxValue)
            {
                // How far behind the server's own clock the client says it was.
                long age = ServerTick - view;

                // The first view is taken as the estimate outright and the following ones are
                // averaged in; views are not clamped while it is still being learned.
                if (_viewsSeen < LearnedViews)
                {
                    // During learning each sample is capped at twice the configured rewind plus
                    // the tolerance, so one huge claimed lag cannot inflate the estimate; with
                    // MaxRewindTicks 10 the cap is 26.
                    double honest = Math.Min(age, 2.0 * MaxRewindTicks + ViewAgeToleranceTicks);

                    // A running mean: after samples 4, 6 and 8 the estimate is 6.
                    ++_viewsSeen;
                    _typicalViewAge = _viewsSeen == 1
                        ? honest
                        : _typicalViewAge + (honest - _typicalViewAge) / _viewsSeen;

                    // Views taken while learning are passed through unclamped apart from the
                    // future-tick clamp above.
                    LastViewTick = view;
                    LastViewFraction = fraction;
                    return true;
                }
                else
                {
                    // The allowance is the larger of the configured rewind and the learned lag
                    // plus a tolerance, widened by whatever is still queued behind this command.
                    double demand = Math.Max(MaxRewindTicks, _typicalViewAge + ViewAgeToleranceTicks)
                        + _pending.Count;

                    if (age > demand)
                    {
                        ++Backtracked;
                        age = (long)Math.Ceiling(demand);
                        view = ServerTick - age;
                        fraction = 0.0f;
                    }

                    // Slow exponential smoothing of the lag estimate.
                    _typicalViewAge += (age - _typicalViewAge) / 16.0;
                }
            }
        }

        LastViewTick = view;
        // A command without a view reports a zero fraction whatever was stored.
        LastViewFraction = view == long.MinValue ? 0.0f : fraction;
        return true;
    }

    /// <summary>
    /// Takes the next queued frame when present; otherwise repeats the previous frame —
    /// intent persists until a newer one arrives.
    /// </summary>
    public bool TakeOrRepeat(Span<float> frame)
    {
        if (TryTake(frame))
        {
            return true;
        }

        // The repeated frame is the last taken or discarded one, or all zeros before any.
        ++Missed;
        _last.CopyTo(frame);
        return false;
    }
}
