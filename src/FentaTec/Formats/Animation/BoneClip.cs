using FentaTec.Core.Numerics;

namespace FentaTec.Formats.Animation;

/// <summary>
/// Plays one animation on one bone. It keeps the interval the last Tick swept, so events can be
/// queried afterwards without being missed, however far one step moves.
/// </summary>
public sealed class BoneClip
{
    private enum EventSpan
    {
        AtStart,
        Interval,
        BeforeSeam,
        AfterSeam
    }

    private readonly BoneAnimation _animation;
    private float _eventIntervalStart;
    private float _eventIntervalEnd;
    private bool _eventIntervalBackwards;
    private bool _eventIntervalWrapped;
    private bool _eventIntervalIncludesStart;
    private bool _hasEventInterval;
    private bool _startEventsArmed;

    public BoneClip(BoneAnimation animation, int bone, bool loops = false, bool backwards = false)
    {
        ArgumentNullException.ThrowIfNull(animation);
        ArgumentOutOfRangeException.ThrowIfNegative(bone);
        _animation = animation;
        Bone = bone;
        Loops = loops;
        Backwards = backwards;
        // The play head moves 160 units per Tick. For example, with a Duration of 800, a forward
        // one-shot clip reaches its end on the fifth Tick.
        Rate = backwards ? -160f : 160f;
        Time = backwards ? animation.Duration : 0f;
    }

    /// <summary>The animation this clip is playing.</summary>
    public BoneAnimation Animation => _animation;

    /// <summary>The bone this clip drives.</summary>
    public int Bone { get; }

    /// <summary>Whether the motion wraps instead of holding its end pose.</summary>
    public bool Loops { get; }

    /// <summary>Whether the motion runs from the end to the start.</summary>
    public bool Backwards { get; }

    /// <summary>
    /// How far the play head moves each Tick. Negative plays the motion in
    /// reverse. Setting it to 0 freezes the clip; a frozen clip crosses no
    /// events unless start events are armed.
    /// </summary>
    public float Rate { get; set; }

    /// <summary>
    /// Where the play head is. For a forward looping motion it is in
    /// [0, Duration); for a backwards looping motion it is in (0, Duration].
    /// A one-shot motion holds at Duration, or at 0 when backwards, once it ends.
    /// </summary>
    public float Time { get; private set; }

    /// <summary>
    /// Whether the play head has reached the end of the motion in any Tick so
    /// far. Looping clips still wrap. Once set, the flag stays set.
    /// </summary>
    public bool Ended { get; private set; }

    /// <summary>
    /// Whether the most recent Tick reached the end of the motion, looping or
    /// not. Unlike Ended, this clears on every Tick.
    /// </summary>
    public bool EndedThisTick { get; private set; }

    /// <summary>Root motion produced by the last Tick, after loop wrapping.</summary>
    public Vector3f RootDelta { get; private set; }

    /// <summary>
    /// Arms the next Tick to include events that lie exactly where the play head
    /// was before it moved.
    /// </summary>
    public void ArmStartEvents() => _startEventsArmed = true;

    /// <summary>
    /// Advances the play head by the rate and remembers the interval it moved
    /// over. Looping clips wrap; one-shot clips clamp at the end and report it
    /// through Ended. CrossedEvent reports the events between the previous head
    /// position and the new one, including the ones a loop crossed and the ones
    /// a single fast tick ran over.
    /// </summary>
    public void Tick()
    {
        float end = _animation.Duration;
        float before = Time;
        Vector3f rootBefore = SampleRoot(before);
        // A rate of zero falls back to the Backwards flag. A frozen reverse clip is then still
        // tested against 0 rather than against Duration.
        bool backwards = Rate < 0f || (Rate == 0f && Backwards);

        Time += Rate;
        EndedThisTick = false;
        bool wrapped = false;
        // Landing exactly on the end counts as ending. A forward loop that lands on Duration wraps
        // to 0, so Time stays below Duration.
        if ((!backwards && Time >= end) || (backwards && Time <= 0f))
        {
            Ended = true;
            EndedThisTick = true;
            if (Loops)
            {
                // This wraps by a single Duration. With Duration 800, Time 720 and rate 160, Time
                // becomes 880 and then 80.
                Time += backwards ? end : -end;
                wrapped = true;
            }
            else
            {
                Time = backwards ? 0f : end;
            }
        }

        // The swept interval is stored here so that CrossedEvent and TryGetCrossedEvent can be
        // asked any number of times until the next Tick.
        _eventIntervalStart = before;
        _eventIntervalEnd = Time;
        _eventIntervalBackwards = backwards;
        _eventIntervalWrapped = wrapped;
        _eventIntervalIncludesStart = _startEventsArmed;
        // A frozen clip has an interval only when start events were armed. In that case only the
        // AtStart test can match.
        _hasEventInterval = Rate != 0f || _startEventsArmed;
        // Armed start events apply to this one Tick only.
        _startEventsArmed = false;
        Vector3f rootAfter = SampleRoot(Time);
        RootDelta = Subtract(rootAfter, rootBefore);
        // After a wrap, the plain difference would include the jump from the end pose back to the
        // start pose. The delta is summed instead: the part up to the seam plus the part after it.
        if (wrapped)
        {
            Vector3f first = SampleRoot(0f);
            Vector3f last = SampleRoot(end);
            // For a forward wrap: (last - before) + (after - first). A backwards wrap walks the
            // same pieces the other way, toward 0 first.
            RootDelta = backwards
                ? Add(Subtract(first, rootBefore), Subtract(rootAfter, last))
                : Add(Subtract(last, rootBefore), Subtract(rootAfter, first));
        }
    }

    /// <summary>
    /// Whether the last Tick's motion interval crossed an event with this id.
    /// The interval starts where the play head was before the tick and ends where
    /// it is now, so the answer holds regardless of the rate, and wraps with the
    /// loop. While the rate is zero the interval is empty and crosses nothing.
    /// The interval includes its end.
    /// </summary>
    public bool CrossedEvent(int eventId) => TryGetCrossedEvent(eventId, out _);

    /// <summary>
    /// Whether the last Tick crossed an event with this id, and the time of that
    /// event. The interval is open at its start and closed at its end; events at
    /// the start count only when start events were armed.
    /// </summary>
    public bool TryGetCrossedEvent(int eventId, out float time)
    {
        time = 0f;
        if (!_hasEventInterval)
        {
            return false;
        }

        // Start events are tested first, so an event exactly at the old play head wins over later
        // ones with the same id.
        if (_eventIntervalIncludesStart && TryFind(eventId, EventSpan.AtStart, out time))
        {
            return true;
        }

        if (!_eventIntervalWrapped)
        {
            // A frozen but armed clip stored an empty interval, so it reports only its start events.
            return TryFind(eventId, EventSpan.Interval, out time);
        }

        // A wrapped interval is split at the seam. One piece runs from the old head to the end of
        // the motion, the other from the start of the motion to the new head.
        return TryFind(eventId, EventSpan.BeforeSeam, out time)
            || TryFind(eventId, EventSpan.AfterSeam, out time);
    }

    /// <summary>
    /// Whether an event with this id lies exactly where the play head is right
    /// now.
    /// </summary>
    public bool HasEventAtCurrentTime(int eventId)
    {
        foreach (BoneAnimationEvent ev in _animation.Events)
        {
            // This is an exact float comparison. Only an event stored at exactly the play head's
            // value matches.
            if (ev.EventId == eventId && ev.Time == Time)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Whether the next step would cross an event with this id: the interval
    /// from where the play head is now to where the next step would land it,
    /// open at the play head and closed at the landing point. Looping clips
    /// also look past the seam.
    /// </summary>
    public bool UpcomingEvent(int eventId)
    {
        float end = _animation.Duration;
        float start = Time;
        float next = Time + Rate;
        foreach (BoneAnimationEvent ev in _animation.Events)
        {
            if (ev.EventId != eventId)
            {
                continue;
            }

            float at = ev.Time;
            if (Rate > 0f)
            {
                // The second test is the piece past the seam. With Duration 800, Time 720 and rate
                // 160, next - end is 80, so events up to 80 count.
                if ((at > start && at <= next)
                    || (Loops && next >= end && at > -1f && at <= next - end))
                {
                    return true;
                }
            }
            else if (Rate < 0f)
            {
                // This mirrors the forward case. Past the seam, events from next + Duration up to
                // the end count.
                if ((at < start && at >= next)
                    || (Loops && next <= 0f && at >= next + end))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the first event in list order whose id matches inside the requested span, together
    /// with its time.
    /// </summary>
    private bool TryFind(int eventId, EventSpan span, out float time)
    {
        time = 0f;
        foreach (BoneAnimationEvent ev in _animation.Events)
        {
            if (ev.EventId != eventId)
            {
                continue;
            }

            float at = ev.Time;
            // Open at the interval's start and closed at its end, in the direction of travel. The
            // seam pieces each test only one bound, because the other bound is the seam itself.
            bool crossed = span switch
            {
                EventSpan.AtStart => at == _eventIntervalStart,
                EventSpan.BeforeSeam => _eventIntervalBackwards ? at < _eventIntervalStart : at > _eventIntervalStart,
                EventSpan.AfterSeam => _eventIntervalBackwards ? at >= _eventIntervalEnd : at <= _eventIntervalEnd,
                _ => _eventIntervalBackwards
                    ? at < _eventIntervalStart && at >= _eventIntervalEnd
                    : at > _eventIntervalStart && at <= _eventIntervalEnd,
            };
            if (crossed)
            {
                time = at;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Sets the play head without running its events. This is for starting a
    /// clip part-way through its motion.
    /// </summary>
    public void SkipTo(float time) => Time = time;

    /// <summary>
    /// The local rotation of one bone at the current play head, sampled from the
    /// motion's rotation track.
    /// </summary>
    public Quaternion32 SampleRotation(int bone, bool spline = true)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(bone);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(bone, _animation.BoneCount);
        // Looping is sampled from the animation's own IsCyclic flag, not from this clip's Loops.
        return BoneRotationSampler.Sample(_animation.Rotations(bone), Time, _animation.Duration,
            _animation.IsCyclic, spline);
    }

    /// <summary>
    /// The movement of the character's centre at the current play head, or none
    /// for a motion that only turns it.
    /// </summary>
    public Vector3f SampleRoot() => SampleRoot(Time);

    /// <summary>Sets the play head without running events.</summary>
    public void SetTime(float time) => Time = time;

    /// <summary>
    /// Where the play head of a clip stepped the way Tick would step it, without
    /// stepping it.
    /// </summary>
    public float TimeAfterTick()
    {
        float end = _animation.Duration;
        bool backwards = Rate < 0f || (Rate == 0f && Backwards);
        float time = Time + Rate;
        if ((!backwards && time >= end) || (backwards && time <= 0f))
        {
            // This mirrors the wrap and clamp in Tick, so a preview lands where the real step
            // would.
            time = Loops ? time + (backwards ? end : -end) : (backwards ? 0f : end);
        }

        return time;
    }

    /// <summary>The movement of the character's centre at an absolute play-head position.</summary>
    public Vector3f SampleRoot(float time) => _animation.Translation.Length == 0
        ? default
        : BoneTrackSampler.Sample(_animation.Translation, time, spline: true);

    private static Vector3f Add(Vector3f left, Vector3f right)
        => new(left.X + right.X, left.Y + right.Y, left.Z + right.Z);

    private static Vector3f Subtract(Vector3f left, Vector3f right)
        => new(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
}
