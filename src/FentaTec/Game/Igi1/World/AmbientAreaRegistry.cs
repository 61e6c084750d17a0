using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.World;

public sealed record PlacedAmbientArea
{
    public PlacedAmbientArea(
        GameTask Task,
        Vector3d Position,
        Matrix3f Orientation,
        Vector3d HalfExtentsMetres,
        double MinDelaySeconds,
        double RandomWaitSeconds,
        IReadOnlyList<string> Sounds)
    {
        this.Task = Task;
        this.Position = Position;
        this.Orientation = Orientation;
        this.HalfExtentsMetres = HalfExtentsMetres;
        this.MinDelaySeconds = MinDelaySeconds;
        this.RandomWaitSeconds = RandomWaitSeconds;
        this.Sounds = Sounds;
        // Empty means no start is pending; Step and the Take methods test Length == 0.
        PendingSound = string.Empty;
        // Infinity makes the voice open-ended until a length is supplied, so VoiceTime never
        // reaches it.
        VoiceSeconds = double.PositiveInfinity;
    }

    public GameTask Task { get; init; }
    public Vector3d Position { get; init; }
    public Matrix3f Orientation { get; init; }
    public Vector3d HalfExtentsMetres { get; init; }
    public double MinDelaySeconds { get; init; }
    public double RandomWaitSeconds { get; init; }
    public IReadOnlyList<string> Sounds { get; init; }

    /// <summary>0..1, stepping at most one 0.05 per tick.</summary>
    public double Fade { get; internal set; }

    /// <summary>Whether any listener is inside the enclosed area.</summary>
    public bool Inside { get; internal set; }

    /// <summary>Ticks until a sound may start. Fading restarts the draw.</summary>
    public int Countdown { get; internal set; }

    /// <summary>
    /// The sound the simulation wants started. The audio owner plays it;
    /// this type only decides when a sound may start.
    /// </summary>
    public string PendingSound { get; internal set; }
    public bool WantsStop { get; internal set; }

    /// <summary>Returns and clears the pending start for the audio owner.</summary>
    public string TakePendingSound()
    {
        // Read and clear together, so each pending start is handed to the audio owner exactly
        // once.
        string sound = PendingSound;
        PendingSound = string.Empty;
        return sound;
    }

    /// <summary>Returns and clears a pending stop for the audio owner.</summary>
    public bool TakeStop()
    {
        // Like TakePendingSound, a stop request is consumed on read and is reported only once.
        bool stop = WantsStop;
        WantsStop = false;
        return stop;
    }

    /// <summary>
    /// Set by the audio owner, not by Step; Step reads it to decide whether a stop is needed.
    /// </summary>
    public bool IsSounding { get; set; }
    public bool IsRetired { get; internal set; }
    public bool HasVoice { get; internal set; }
    public double VoiceSeconds { get; internal set; }

    /// <summary>Seconds the current voice has played, advanced 1/30 per tick.</summary>
    public float VoiceTime { get; internal set; }
    public bool VoiceGone { get; internal set; }

    public void Deconstruct(
        out GameTask Task,
        out Vector3d Position,
        out Matrix3f Orientation,
        out Vector3d HalfExtentsMetres,
        out double MinDelaySeconds,
        out double RandomWaitSeconds,
        out IReadOnlyList<string> Sounds)
    {
        Task = this.Task;
        Position = this.Position;
        Orientation = this.Orientation;
        HalfExtentsMetres = this.HalfExtentsMetres;
        MinDelaySeconds = this.MinDelaySeconds;
        RandomWaitSeconds = this.RandomWaitSeconds;
        Sounds = this.Sounds;
    }
}

/// <summary>
/// A level's enclosed sound areas: the ambient sounds that play while the
/// player listens from inside one.
///
/// Each area tests the listener's position, uses a 0.05-per-tick fade and a
/// 30 Hz countdown. Playing the sound itself is left to the audio owner.
/// </summary>
public sealed class AmbientAreaRegistry
{
    /// <summary>1/0.05 ticks is the one-way fade time.</summary>
    public const double FadeStepPerTick = 0.05;
    /// <summary>
    /// Converts metre half-extents into the unit space of positions; a 2 m half-extent is 8192
    /// units.
    /// </summary>
    public const double UnitsPerMetre = 4096d;
    public const string TaskTypeName = "AmbientArea";
    private readonly IgiRandom _random;
    private Func<Vector3d?>? _listener;
    private Func<string, bool>? _canStart;
    private Func<string, double>? _voiceSeconds;
    private readonly List<PlacedAmbientArea> _areas = [];
    private readonly HashSet<PlacedAmbientArea> _walked = new(ReferenceEqualityComparer.Instance);

    public AmbientAreaRegistry(IgiRandom? random = null)
    {
        // With no shared generator, a fixed seed of 1 gives every registry the same sequence of
        // draws.
        _random = random ?? new IgiRandom(1u);
    }

    public IReadOnlyList<PlacedAmbientArea> Areas => _areas;

    /// <summary>
    /// Collects every ambient area task under <paramref name="root"/> in
    /// placement order. An optional <paramref name="random"/> may be shared
    /// with other owners.
    /// </summary>
    public static AmbientAreaRegistry Build(GameTask root, IgiRandom? random = null)
    {
        ArgumentNullException.ThrowIfNull(root);
        AmbientAreaRegistry registry = new(random);
        Collect(root, registry);
        return registry;
    }

    public PlacedAmbientArea Add(in InteractionSoundEvent sound)
    {
        // Interaction sounds get no delay and no random wait, so every draw of their countdown is
        // 0.
        PlacedAmbientArea area = new(sound.Task, sound.Position, sound.Orientation, sound.HalfExtentsMetres, 0d, 0d, [sound.Sound]);
        _areas.Add(area);
        return area;
    }

    public static void Retire(PlacedAmbientArea area)
    {
        ArgumentNullException.ThrowIfNull(area);
        // Marks the area only; Step then asks for a stop, and Tick drops the area once it is
        // silent and not walked.
        area.IsRetired = true;
    }

    /// <summary>
    /// Hands the ambient area tasks over to the level walker, which then steps
    /// each one from its own task update. <paramref name="listener"/> supplies
    /// the current listening position in the registry's unit space.
    /// <paramref name="voiceSeconds"/> supplies the length of a sound, if known.
    /// </summary>
    public void AttachTo(
        LevelUpdateWalker walker,
        Func<Vector3d?> listener,
        Func<string, bool> canStart,
        Func<string, double>? voiceSeconds = null)
    {
        ArgumentNullException.ThrowIfNull(walker);
        ArgumentNullException.ThrowIfNull(listener);
        ArgumentNullException.ThrowIfNull(canStart);
        _listener = listener;
        _canStart = canStart;
        _voiceSeconds = voiceSeconds;
        // Only areas present now are handed over; areas added after this call stay with Tick.
        foreach (PlacedAmbientArea area in _areas)
        {
            if (area.Task is Igi1AmbientAreaTask)
            {
                _walked.Add(area);
            }
        }
    }

    /// <summary>
    /// Steps one area when the level walker reaches its task. Does nothing
    /// until the registry is attached to a walker.
    /// </summary>
    internal void RunFromWalk(PlacedAmbientArea area)
    {
        // Areas not handed over by AttachTo are ignored here, so no area is stepped by both paths.
        if (_listener is not null && _canStart is not null && _walked.Contains(area))
        {
            Step(area, _listener(), _canStart, _voiceSeconds);
        }
    }

    /// <summary>
    /// Advances the fade, countdown, and sound of every area not stepped by
    /// the walker one tick, in placement order, and drops retired areas that
    /// no longer sound.
    /// </summary>
    public void Tick(Vector3d? listenerInUnits, Func<string, bool>? canStart = null)
    {
        // An area that is still sounding or walked survives removal so that its stop can reach the
        // audio owner.
        _areas.RemoveAll(area => area.IsRetired && !area.IsSounding && !_walked.Contains(area));
        foreach (PlacedAmbientArea area in _areas)
        {
            if (!_walked.Contains(area))
            {
                // With no canStart given, every sound may start.
                Step(area, listenerInUnits, canStart ?? (_ => true));
            }
        }
    }

    private void Step(
        PlacedAmbientArea area,
        Vector3d? listener,
        Func<string, bool> canStart,
        Func<string, double>? voiceSeconds = null)
    {
        // Records whether a voice existed before this tick, so a voice started this tick is not
        // timed until the next.
        bool wasSounding = area.HasVoice;
        if (area.IsRetired)
        {
            // A stop is asked for only when a voice was handed on; a start still pending is
            // dropped.
            area.WantsStop |= area.IsSounding || (area.HasVoice && area.PendingSound.Length == 0);
            area.PendingSound = string.Empty;
            area.HasVoice = false;
            return;
        }
        // A null listener counts as outside, so the fade drains.
        bool inside = listener is { } point && Contains(area, point);
        area.Inside = inside;
        // Steps of 0.05 take 20 ticks to go from 0 to 1, which is two-thirds of a second at 30 Hz.
        area.Fade = Math.Clamp(area.Fade + (inside ? FadeStepPerTick : -FadeStepPerTick), 0d, 1d);

        if ((area.Fade == 0d || area.VoiceGone))
        {
            // A drained fade or a finished voice restarts the countdown from a
            // fresh draw. A stop is asked for only when a voice was handed on;
            // a start still pending is simply dropped.
            area.Countdown = DrawGap(area);
            area.WantsStop |= area.IsSounding || (area.HasVoice && area.PendingSound.Length == 0);
            area.PendingSound = string.Empty;
            area.HasVoice = false;
            area.VoiceGone = false;
        }
        else if (!area.HasVoice && inside)
        {
            // NextDouble is below 1, so the index normally lies in 0..Count-1; with no sounds it
            // is 0 and the bounds test rejects it.
            int index = (int)(_random.NextDouble() * area.Sounds.Count);
            // A draw is used up even when the countdown is still running or canStart refuses, so
            // later picks shift.
            if (area.Countdown == 0 && index < area.Sounds.Count && canStart(area.Sounds[index]))
            {
                area.PendingSound = area.Sounds[index];
                area.HasVoice = true;
                // With no length supplied, the voice never ends by time and stops only when the
                // fade drains.
                area.VoiceSeconds = voiceSeconds?.Invoke(area.PendingSound) ?? double.PositiveInfinity;
                area.VoiceTime = 0f;
            }
        }

        // Decrements after the start check, so a countdown of 0 allows a start on this tick.
        if (area.Countdown > 0)
        {
            area.Countdown--;
        }

        if (wasSounding && area.HasVoice)
        {
            // Written as a negation so that a NaN length also counts as finished.
            if (!(area.VoiceSeconds > area.VoiceTime))
            {
                // The voice has run its length; the next tick restarts the
                // countdown.
                area.VoiceGone = true;
            }
            else
            {
                // Adds one 30 Hz tick; 90 ticks make 3 seconds.
                area.VoiceTime += 1f / 30f;
            }
        }
    }

    private int DrawGap(PlacedAmbientArea area)
    {
        // Gap in ticks: MinDelay 2 s, RandomWait 4 s and a draw of 0.5 give (0.5*4+2)*30 = 120
        // ticks.
        return (int)((_random.NextDouble() * area.RandomWaitSeconds + area.MinDelaySeconds) * 30d);
    }

    /// <summary>
    /// Tests a player position (in sound units) against an area's enclosing
    /// oriented box, using strict comparisons.
    /// </summary>
    public static bool Contains(PlacedAmbientArea area, Vector3d pointInUnits)
    {
        ArgumentNullException.ThrowIfNull(area);
        Vector3d local = new(
            pointInUnits.X - area.Position.X,
            pointInUnits.Y - area.Position.Y,
            pointInUnits.Z - area.Position.Z);
        // Rotates the offset into the box frame before the per-axis test against the half-extents.
        Vector3d transformed = area.Orientation.Transform(local);
        bool Within(double value, double halfExtentMetres)
        {
            double extent = halfExtentMetres * UnitsPerMetre;
            // Strict bounds make a point on a face outside, and a zero extent contains nothing.
            return value > -extent && value < extent;
        }
        return Within(transformed.X, area.HalfExtentsMetres.X)
            && Within(transformed.Y, area.HalfExtentsMetres.Y)
            && Within(transformed.Z, area.HalfExtentsMetres.Z);
    }

    private static void Collect(GameTask task, AmbientAreaRegistry registry)
    {
        if (task is Igi1AmbientAreaTask area)
        {
            PlacedAmbientArea placed = new(
                area,
                area.Position,
                WorldScene.ToOrientation(area.Orientation),
                area.Size,
                area.MinDelay,
                area.RandomWait,
                area.SoundDef.Split([' ', ';', ','], StringSplitOptions.RemoveEmptyEntries));
            registry._areas.Add(placed);
            // Links the task back to its area and registry for stepping from the level walk.
            area.Area = placed;
            area.Ambience = registry;
            // Each area starts on a fresh gap, drawn in placement order from the shared generator.
            placed.Countdown = registry.DrawGap(placed);
        }

        foreach (GameTask child in task.Children)
        {
            // Depth-first in child order, which sets placement order and so the order of random
            // draws.
            Collect(child, registry);
        }
    }
}
