namespace GarnoVik.Game.Igi1.World;

using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Tasks;
using GarnoVik.Game.Level;
using GarnoVik.Game.World;

/// <summary>
/// Ambient-area sounds: boxes that sprinkle random voices over whoever is inside them.
/// </summary>
public sealed class AmbientAreaRegistry
{
    /// <summary>
    /// One fade step per engine tick for both directions (<c>+0.05</c> towards the listener, <c>-0.05</c> away) —
    /// <c>1/0.05 = 20</c> ticks, two-thirds of a second, the same for fading in and fading out.
    /// </summary>
    public const double FadeStepPerTick = 0.05;

    /// <summary>The mission units a metre spans, and the box's half-extent unit.</summary>
    public const double UnitsPerMetre = 4096;

    /// <summary>The task type the boxes are declared as.</summary>
    public const string TaskTypeName = "AmbientArea";

    private readonly IgiRandom random;
    private readonly List<PlacedAmbientArea> areas = new();
    /// <summary>
    /// Areas bound to the level walker are stepped only by the walker; Tick skips them, so no area
    /// is stepped twice in one tick. Reference equality keeps two records that compare equal as two
    /// separate areas.
    /// </summary>
    private readonly HashSet<PlacedAmbientArea> walked = new(ReferenceEqualityComparer.Instance);

    /// <summary>Creates a registry; <paramref name="random" /> decides each area's timing and draws (a fixed seed when <see langword="null" />).</summary>
    public AmbientAreaRegistry(IgiRandom? random = null)
    {
        // The same seed gives the same gap and voice draws on every run.
        this.random = random ?? new IgiRandom(1u);
    }

    /// <summary>Every ambient area collected, in declaration order.</summary>
    public IReadOnlyList<PlacedAmbientArea> Areas => areas;

    /// <summary>
    /// Walks a subtree for declared ambient-area boxes; arms each one's first gap (<c>Min Delay</c> plus the spread
    /// of <c>Random wait</c>) so a box is not silent until its first replay and its draws all come from
    /// <paramref name="random" />.
    /// </summary>
    /// <param name="root">The loaded level's tree.</param>
    /// <param name="random">Arms the first gaps and draws every play after it; a fixed seed when <see langword="null" />.</param>
    public static AmbientAreaRegistry Build(GameTask root, IgiRandom? random = null)
    {
        ArgumentNullException.ThrowIfNull(root);

        AmbientAreaRegistry registry = new(random);
        Collect(root, registry);

        return registry;
    }

    /// <summary>
    /// Registers a carried mission-script sound as a permanent single-voice area.
    /// </summary>
    public PlacedAmbientArea Add(in InteractionSoundEvent sound)
    {
        // Zero minimum delay and zero random wait make the first gap zero, and a silenced voice is
        // re-armed with no delay. Collect is never run for this area, so its countdown starts at
        // zero.
        PlacedAmbientArea returned = new(
            sound.Task,
            sound.Position,
            sound.Orientation,
            sound.HalfExtentsMetres,
            0,
            0,
            [sound.Sound]);

        areas.Add(returned);
        return returned;
    }

    /// <summary>
    /// Marks the carried area for removal: it silences wherever it is, then never sounds again.
    /// </summary>
    public static void Retire(PlacedAmbientArea area)
    {
        ArgumentNullException.ThrowIfNull(area);

        area.IsRetired = true;
    }

    /// <summary>
    /// Drives every area through its owning task's cycle — the level's own
    /// <see cref="GameTask.Tick">ticking</see> — walking the area and then its children, so the area steps where it
    /// stood among its siblings.
    /// </summary>
    /// <param name="walker">The level's updates.</param>
    /// <param name="listener">The listener's box, in mission units, or <see langword="null" /> when there is none.</param>
    /// <param name="canStart">Starts an area's chosen voice on a channel, or reports it unavailable; the areas play continuously.</param>
    /// <param name="voiceSeconds">A voice's length in seconds; voices never end on their own when <see langword="null" />.</param>
    public void AttachTo(
        LevelUpdateWalker walker,
        Func<Vector3d?> listener,
        Func<string, bool> canStart,
        Func<string, double>? voiceSeconds = null)
    {
        ArgumentNullException.ThrowIfNull(walker);
        ArgumentNullException.ThrowIfNull(listener);
        ArgumentNullException.ThrowIfNull(canStart);

        foreach (PlacedAmbientArea area in areas)
        {
            // Marked before binding, so a later manual Tick never steps this area as well.
            walked.Add(area);

            walker.Bind(area.Task, task =>
            {
                // The listener is read afresh on each tick, and the area steps before its
                // children, so it keeps its place in sibling order.
                Step(area, listener(), canStart, voiceSeconds);
                walker.RunChildren(task);
            });
        }
    }

    /// <summary>
    /// Runs one cycle by hand — every area's cycle (areas the <see cref="LevelUpdateWalker" /> has already cued are
    /// skipped, so cycling them twice cannot happen).
    /// </summary>
    public void Tick(Vector3d? listenerInUnits, Func<string, bool>? canStart = null)
    {
        // An area goes only after it is retired and its stop has been reported. Walked areas stay
        // in the list because the walker still holds them.
        areas.RemoveAll(area => area.IsRetired && !area.IsSounding && !walked.Contains(area));

        foreach (PlacedAmbientArea area in areas)
        {
            if (!walked.Contains(area))
            {
                Step(area, listenerInUnits, canStart ?? (_ => true), null);
            }
        }
    }

    private void Step(PlacedAmbientArea area, Vector3d? listener, Func<string, bool> canStart, Func<string, double>? voiceSeconds)
    {
        // Both outputs last one tick only; a caller reads them after this step and before the next
        // one.
        area.PendingSound = string.Empty;
        area.WantsStop = false;

        // Taken before this tick can start a voice, so a voice started now is not aged until the
        // next tick.
        bool wasPlaying = area.HasVoice;

        // A retired area stops its voice and does nothing more:
        if (area.IsRetired)
        {
            // A stop is raised only if something was playing. A second call finds nothing playing,
            // so it asks once.
            area.WantsStop = area.HasVoice || area.IsSounding;
            area.HasVoice = false;
            return;
        }

        bool inside = listener.HasValue && Contains(area, listener.Value);
        area.Inside = inside;
        // The clamp holds Fade in [0, 1]. Starting from 0, a listener inside reaches 1 after 20
        // ticks, and after leaving Fade falls back to 0 in 20 ticks.
        area.Fade = Math.Clamp(area.Fade + (inside ? FadeStepPerTick : -FadeStepPerTick), 0, 1);

        // This branch takes priority, so a finished voice clears before another can be drawn.
        // While Fade stays at 0 the countdown is drawn again every tick and never runs out.
        if (area.Fade == 0 || area.VoiceGone)
        {
            // Silence, or the voice reaching its end: the countdown is armed anew.
            area.Countdown = DrawGap(area);
            area.WantsStop = area.HasVoice;
            area.HasVoice = false;
            area.VoiceGone = false;
        }
        else if (!area.HasVoice && inside)
        {
            // A voice is drawn each tick the listener is inside and nothing plays; it starts only once the countdown
            // is at zero and a channel takes it.
            int index = (int)(random.NextDouble() * area.Sounds.Count);

            // When a channel refuses, nothing is started and the voice is drawn again on the next
            // tick.
            if (area.Countdown == 0 && index < area.Sounds.Count && canStart(area.Sounds[index]))
            {
                area.PendingSound = area.Sounds[index];
                area.HasVoice = true;
                // With no length callback the length is infinite, so the voice plays until the
                // listener leaves and Fade reaches 0.
                area.VoiceSeconds = voiceSeconds is not null ? voiceSeconds(area.PendingSound) : double.PositiveInfinity;
                area.VoiceTime = 0;
            }
        }

        // The countdown stops at zero and never goes negative.
        if (area.Countdown > 0)
        {
            area.Countdown--;
        }

        if (wasPlaying && area.HasVoice)
        {
            // The voice's age, in seconds at the game's rate of one frame per tick (0.033333335f is its reading of one
            // tick):
            if (!(area.VoiceSeconds > area.VoiceTime))
            {
                area.VoiceGone = true;
            }
            else
            {
                // The sum is done in float precision. At 30 ticks per second, a 2-second voice
                // ends after about 60 ticks of play.
                area.VoiceTime = 0.033333335f + area.VoiceTime;
            }
        }
    }

    /// <summary>A draw's gap, in ticks: the task's <c>Min Delay</c>, plus its spread of <c>Random wait</c>, at 30 Hz.</summary>
    private int DrawGap(PlacedAmbientArea area)
    {
        double waitTicks = (random.NextDouble() * area.RandomWaitSeconds) + area.MinDelaySeconds;

        // Truncated toward zero. For example, Min Delay 2 with Random wait 1 gives 60 to 89 ticks.
        return (int)(waitTicks * 30);
    }

    /// <summary>Whether a point (mission units) is inside the area's box: oriented, exclusive faces, half-extents in metres.</summary>
    public static bool Contains(PlacedAmbientArea area, Vector3d pointInUnits)
    {
        ArgumentNullException.ThrowIfNull(area);

        Vector3d local = new(pointInUnits.X - area.Position.X, pointInUnits.Y - area.Position.Y, pointInUnits.Z - area.Position.Z);
        // Moves the offset into the box's own axes before the axis-by-axis test.
        local = area.Orientation.Transform(local);

        bool Within(double value, double halfExtentMetres)
        {
            double halfExtentInUnits = halfExtentMetres * UnitsPerMetre;

            // Strictly inside: a point on a face is out:
            return value > -halfExtentInUnits && value < halfExtentInUnits;
        }

        return Within(local.X, area.HalfExtentsMetres.X)
            && Within(local.Y, area.HalfExtentsMetres.Y)
            && Within(local.Z, area.HalfExtentsMetres.Z);
    }

    // Walks one subtree, registering every declared area box.
    private static void Collect(GameTask task, AmbientAreaRegistry registry)
    {
        // The type name must match exactly, including case.
        if (task is DeclaredTask declared && string.Equals(task.Type.Name, TaskTypeName, StringComparison.Ordinal))
        {
            string soundDef = declared.TryGetValue("SoundDef", out object? value) && value is string sounds ? sounds : string.Empty;

            PlacedAmbientArea area = new(
                declared,
                ReadPosition(declared),
                ReadOrientation(declared),
                ReadSize(declared),
                ReadReal(declared, "Min Delay"),
                ReadReal(declared, "Random wait"),
                soundDef.Split([' ', ';', ','], StringSplitOptions.RemoveEmptyEntries));

            registry.areas.Add(area);

            // Mission start arms a delay:
            area.Countdown = registry.DrawGap(area);
        }

        foreach (GameTask child in task.Children)
        {
            Collect(child, registry);
        }
    }

    private static Vector3d ReadPosition(DeclaredTask declared)
    {
        // A missing or wrongly typed Position falls back to the origin.
        return declared.TryGetValue("Position", out object? value) && value is Vector3d position ? position : default;
    }

    private static Matrix3f ReadOrientation(DeclaredTask declared)
    {
        return declared.TryGetValue("Orientation", out object? value)
            ? value switch
            {
                Vector3f cast => WorldScene.ToOrientation(cast),
                float angle => Matrix3f.RotationZ(angle),
                _ => Matrix3f.Identity,
            }
            : Matrix3f.Identity;
    }

    private static Vector3d ReadSize(DeclaredTask declared)
    {
        // A missing Size gives zero half-extents, so the box contains no point.
        return declared.TryGetValue("Size", out object? value) && value is Vector3d size ? size : default;
    }

    private static double ReadReal(DeclaredTask declared, string parameter)
    {
        return declared.TryGetValue(parameter, out object? value)
            ? value switch
            {
                double cast => cast,
                float cast => cast,
                _ => 0,
            }
            : 0;
    }
}
