using FentaTec.Core.Numerics;

namespace FentaTec.Game.Multiplayer;

/// <summary>One tick's worth of the world as it stood while standing on the hull of
/// a platform that was moving under it. Carrying the frame, not just the position,
/// is what lets the reconciler tell "it moved under you" apart from "you were wrong".</summary>
public readonly record struct PlatformFrame(int Index, Vector3d Origin);

/// <summary>Checks each tick the server reports against what the client predicted for
/// that tick, and corrects what is predicted later when the two disagree.</summary>
/// <remarks>The server's round trip is a few ticks, so every snapshot concerns a tick
/// the client is well past — comparing against <i>now</i> instead would be comparing
/// two things that are never the same moment.
///
/// Doubles throughout, on purpose: the sim runs <c>double</c>.</remarks>
public sealed class PredictionReconciler
{
    /// <summary>
    /// Predictions older than this many ticks behind the newest recorded are dropped.
    /// </summary>
    private const int History = 128;

    /// <summary>The tolerance a new reconciler starts with.</summary>
    public const double DefaultTolerance = 64;

    /// <summary>How far a prediction may be off before it is corrected.</summary>
    public double Tolerance { get; set; } = DefaultTolerance;

    private readonly Dictionary<long, Vector3d> _predicted = new();
    private readonly Dictionary<long, PlatformFrame> _platforms = new();
    private bool _correctedSinceRecord;

    /// <summary>
    /// Starting at long.MinValue lets the first snapshot of any tick be checked.
    /// </summary>
    private long _lastChecked = long.MinValue;
    private long _newest = long.MinValue;
    private long _correctedThrough = long.MinValue;

    /// <summary>The size of the error the last <see cref="Check"/> measured.</summary>
    public double LastError { get; private set; }

    /// <summary>How many corrections have been applied in all.</summary>
    public long Corrections { get; private set; }

    /// <summary>Records what the local simulation predicted for a tick. A platform
    /// frame absent from the packet needs no explicit "none this time" — simply
    /// having nothing recorded means this prediction never rode one, and
    /// <see cref="Check"/> already compares raw positions in that case.</summary>
    public void Record(long tick, Vector3d position, PlatformFrame? platform = null)
    {
        _newest = Math.Max(_newest, tick);
        // Recording the same tick again replaces the earlier prediction and its platform frame.
        _predicted[tick] = position;
        if (platform is { } frame) _platforms[tick] = frame;
        else _platforms.Remove(tick);

        // The first prediction after a correction was made from the corrected
        // position already, so it is not checked again either.
        if (_correctedSinceRecord)
        {
            _correctedSinceRecord = false;
            _correctedThrough = Math.Max(_correctedThrough, tick);
        }

        // Pruning only runs once over the limit, and removes predictions and platform frames
        // together so the two stay aligned.
        if (_predicted.Count > History)
            foreach (var stale in _predicted.Keys.Where(t => t < tick - History).ToArray())
            {
                _predicted.Remove(stale);
                _platforms.Remove(stale);
            }
    }

    /// <summary>Shifts the newest retained predictions by the given offsets — for when
    /// something outside the simulation moved the avatar, so those predictions stand
    /// where the avatar now is. <c>offsets</c> is one entry per tick, oldest first,
    /// lined up to the newest <c>offsets.Count</c> ticks recorded.</summary>
    public void ShiftNewest(IReadOnlyList<Vector3d> offsets)
    {
        ArgumentNullException.ThrowIfNull(offsets);
        for (int i = 0; i < offsets.Count; i++)
        {
            // With _newest 100 and three offsets, they land on ticks 98, 99 and 100. Ticks not
            // recorded are skipped.
            long tick = _newest - (offsets.Count - 1) + i;
            if (_predicted.TryGetValue(tick, out var p)) _predicted[tick] = p + offsets[i];
        }
    }

    /// <summary>
    /// Compares the server's position for <paramref name="commandTick"/> against what
    /// was predicted for it, shifting every later prediction by the difference if the
    /// two disagree by more than <see cref="Tolerance"/>. Returns the shift applied,
    /// which is also what a correction smoother spreads out over the following few
    /// ticks.
    /// </summary>
    /// <remarks><paramref name="serverPlatform"/> gives where the server has platform N
    /// this tick. When the prediction rode a platform and the server's origin for it is
    /// known, the two positions are compared relative to their own platform origins, so
    /// the platform's own travel is not taken as an error.</remarks>
    public Vector3d? Check(long commandTick, Vector3d server, Func<int, Vector3d?>? serverPlatform = null)
    {
        // Snapshots for a tick already checked, or older, or one with no prediction, are ignored,
        // so reordered packets cannot move the client back.
        if (commandTick <= _lastChecked || !_predicted.TryGetValue(commandTick, out var predicted))
            return null;

        _lastChecked = commandTick;
        // Already shifted by an earlier correction; checking it again would apply
        // the same correction twice.
        if (commandTick <= _correctedThrough) return null;

        var error = server - predicted;
        if (_platforms.TryGetValue(commandTick, out var frame) &&
            serverPlatform?.Invoke(frame.Index) is { } serverOrigin)
        {
            // Each side's position is taken relative to its own platform origin, so the platform
            // moving differently on the server is not counted as error.
            error = server - serverOrigin - (predicted - frame.Origin);
        }

        LastError = error.Length;
        // An error exactly at Tolerance is still accepted.
        if (LastError <= Tolerance) return null;

        Corrections++;
        // Every prediction recorded so far is shifted below, so all of them count as corrected and
        // none is checked again.
        _correctedThrough = _newest;
        _correctedSinceRecord = true;
        // Only ticks after the checked one are shifted; the checked tick keeps its old value, and
        // it cannot be checked again anyway.
        foreach (var later in _predicted.Keys.Where(t => t > commandTick).ToArray())
            _predicted[later] += error;

        return error;
    }
}
