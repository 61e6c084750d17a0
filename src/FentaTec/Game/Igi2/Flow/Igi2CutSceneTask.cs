/*
 * Drives a scripted cutscene camera that runs as a level task, advancing a tick counter at 30
 * ticks per second and blending between child edit-camera tasks. Run compiles the task's level
 * expressions on its first call, decides each frame whether the scene is running, then
 * PlaceCameras builds a timeline from the camera children, picks the active key and passes four
 * neighbouring keys to Interpolate. Interpolate produces position, orientation, filter colour,
 * viewport fade and shake, and hands the resulting view to the level. The running and finished
 * flags and the tick are shared with script variables and saved state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Saves;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.Igi2.Flow;

public sealed class Igi2CutSceneTask : Igi2Task, ISavedState
{
    public const string TypeName = "CutScene";
    public const int MaxCameras = 100;

    /// <summary>
    /// Upper bound for task ids looked up through Tree.FromId; ids at or above it are not resolved.
    /// </summary>
    private const int LevelIds = 4096;
    private const double HalfTurn = 3.141592653589794;
    private const float FullTurn = 6.2831855f;
    private const double ShakeUnit = 1.0d / 65536.0d;

    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Position", ScriptParamType.Real64x3),
        new("Orientation", ScriptParamType.Real32x3),
        new("Run", ScriptParamType.LevelExpression),
        new("Reset", ScriptParamType.LevelExpression),
        new("Time delta (seconds)", ScriptParamType.LevelExpression),
        new("Start time (seconds)", ScriptParamType.Real32),
        new("Time scale", ScriptParamType.Real32),
        new("Viewport height factor", ScriptParamType.Real32),
        new("Viewport height factor fade in time", ScriptParamType.Real32),
        new("Viewport height factor fade out time", ScriptParamType.Real32),
        new("Time of day", ScriptParamType.Real32),
        new("Start expression", ScriptParamType.LevelExpression),
        new("Stop expression", ScriptParamType.LevelExpression),
    ];

    /// <summary>
    /// These compiled expressions stay unset until the first Run call, so Run must be called before
    /// anything else reads them.
    /// </summary>
    private LevelExpression _run;
    private LevelExpression _reset;
    private LevelExpression _forward;
    private LevelExpression _start;
    private LevelExpression _stop;
    private bool _started;
    /// <summary>
    /// Stored as bytes so the exported script variables can bind them with a one-byte size.
    /// </summary>
    private byte _isRun;
    private byte _isFinished;
    /// <summary>
    /// Starting true means a task that runs from its first frame never evaluates the start
    /// expression, while one that is not running on its first frame evaluates the stop expression
    /// once.
    /// </summary>
    private bool _wasRun = true;
    /// <summary>
    /// Index of the camera key used on the previous frame; -1 means none, so the next frame reports
    /// a camera change.
    /// </summary>
    private int _lastActive = -1;
    private Vector3d _lastPosition;
    /// <summary>
    /// Identity 3x3 rotation, reused when a target camera does not refresh its orientation.
    /// </summary>
    private float[] _lastOrientation = [1f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f];
    private Vector3d _previousPosition;
    /// <summary>
    /// Set when a camera with filter id 2 or 3 becomes active; changes how the filter colour blends
    /// and is cleared whenever the scene stops.
    /// </summary>
    private bool _isBandFilter;

    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    [ScriptParam(ScriptParamType.Real32x3, "Orientation")]
    public Vector3f Orientation { get; set; }

    [ScriptParam(ScriptParamType.LevelExpression, "Run")]
    public string RunScript { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.LevelExpression, "Reset")]
    public string ResetScript { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.LevelExpression, "Time delta (seconds)")]
    public string TimeDeltaScript { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.Real32, "Start time (seconds)")]
    public float StartTime { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Time scale")]
    public float TimeScale { get; set; } = 1f;

    [ScriptParam(ScriptParamType.Real32, "Viewport height factor")]
    public float ViewportHeightFactor { get; set; } = 1f;

    [ScriptParam(ScriptParamType.Real32, "Viewport height factor fade in time")]
    public float ViewportFadeInTime { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Viewport height factor fade out time")]
    public float ViewportFadeOutTime { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Time of day")]
    public float TimeOfDay { get; set; }

    [ScriptParam(ScriptParamType.LevelExpression, "Start expression")]
    public string StartScript { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.LevelExpression, "Stop expression")]
    public string StopScript { get; set; } = string.Empty;

    public bool IsRun => _isRun != 0;
    public bool IsFinished => _isFinished != 0;
    public int Tick { get; private set; }

    /// <summary>
    /// Start times accumulate in X87Single so the total matches the per-camera sums exactly; with
    /// no camera child the list is empty and the total is zero.
    /// </summary>
    public (IReadOnlyList<(Igi2EditCameraTask Camera, float Start)> Cameras, float Total) Cameras()
    {
        var cameras = new List<(Igi2EditCameraTask, float)>();
        X87Single total = (X87Single)0d;
        if (FirstCamera(this) is { } first) Register(cameras, first, ref total);
        return (cameras, total.F);
    }

    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        if (!_started)
        {
            ViewportFadeInTime = ViewportFadeInTime < 0f ? 0f : ViewportFadeInTime;
            ViewportFadeOutTime = ViewportFadeOutTime < 0f ? 0f : ViewportFadeOutTime;
            // Ticks are thirtieths of a second, so a start time of 2.5 s begins at tick 75.
            Tick = X87Single.ToInt32((X87Single)30d * (X87Single)StartTime);
            _run = Igi2LevelExpressions.Create(RunScript, Name, level.Natives);
            _reset = Igi2LevelExpressions.Create(ResetScript, Name, level.Natives);
            _forward = Igi2LevelExpressions.Create(TimeDeltaScript, Name, level.Natives);
            _start = Igi2LevelExpressions.Create(StartScript, Name, level.Natives);
            _stop = Igi2LevelExpressions.Create(StopScript, Name, level.Natives);
            _started = true;
        }

        // Children run before the flags are evaluated, so they see the previous frame's state.
        level.RunChildren(this);
        // An empty run expression counts as always running.
        _isRun = (byte)(_run.IsEmpty ? 1 : (byte)LevelExpression.Truncate(level.Evaluate(_run)));
        if (IsRun) level.MarkCutsceneRunning();
        // A true reset expression rewinds to tick 0 and clears the finished flag before cameras
        // are placed this frame.
        if (!_reset.IsEmpty && LevelExpression.Flag(level.Evaluate(_reset)))
        {
            Tick = 0;
            _isFinished = 0;
        }
        if (IsRun)
        {
            // Cameras are placed with the tick from before this frame's advance.
            PlaceCameras(level);
            if (!_forward.IsEmpty)
            {
                double amount = level.Evaluate(_forward);
                // The delta is converted to whole ticks and truncated, and the tick never goes
                // below zero; a delta of 0.1 s adds 3 ticks and a negative one can rewind.
                Tick = Math.Max(0, Tick + (int)LevelExpression.Truncate(amount * 30d));
            }
            else Tick++;
        }
        // Start and stop expressions fire only on the frame where the running state flips.
        if (!_wasRun && IsRun && !_start.IsEmpty) level.Evaluate(_start);
        else if (_wasRun && !IsRun && !_stop.IsEmpty) level.Evaluate(_stop);
        if (!IsRun) _isBandFilter = false;
        _wasRun = IsRun;
    }

    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        // Writes through these bindings are truncated to a byte.
        variables.BindInt(this, "isRun", () => _isRun, value => _isRun = (byte)value, sizeof(byte));
        variables.BindInt(this, "isFinished", () => _isFinished, value => _isFinished = (byte)value, sizeof(byte));
        variables.BindInt(this, "nTick", () => Tick, value => Tick = value, sizeof(int));
    }

    private static Igi2EditCameraTask? FirstCamera(GameTask task) =>
        task.Children.OfType<Igi2EditCameraTask>().FirstOrDefault();

    /// <summary>
    /// Walks the sibling chain depth-first: each camera starts at the running total, then its
    /// duration times TimeScale is added before its own camera children are visited. With durations
    /// 2 and 3 and a time scale of 1, the starts are 0 and 2 and the total is 5. Once MaxCameras
    /// are listed, later cameras and their children are skipped.
    /// </summary>
    private void Register(List<(Igi2EditCameraTask, float)> cameras, Igi2EditCameraTask first, ref X87Single total)
    {
        for (GameTask? node = first; node is not null; node = node.NextSibling)
        {
            if (node is not Igi2EditCameraTask camera || cameras.Count >= MaxCameras) continue;
            cameras.Add((camera, total.F));
            total = (X87Single)TimeScale * (X87Single)camera.Duration + total;
            if (FirstCamera(camera) is { } child) Register(cameras, child, ref total);
        }
    }

    private void PlaceCameras(Igi2LevelRun level)
    {
        var (cameras, total) = Cameras();
        if (cameras.Count == 0) return;
        X87Single rate = (X87Single)30d;
        float time = ((X87Single)(double)Tick / rate).F;
        // Rewrites the cameras' stored angles in place every time cameras are placed.
        AdjustAngles(cameras);
        int active = -1;
        // Picks the last camera whose start is not after the current time; keys are in ascending
        // start order, so the loop can stop at the first later one.
        for (int i = 0; i < cameras.Count; i++)
        {
            if (cameras[i].Start > time) break;
            active = i;
        }
        // Past the end the scene is marked finished and the tick is pinned to the end time;
        // resetting the last index makes the comparison below report a change.
        if (time > total)
        {
            _isFinished = 1;
            Tick = X87Single.ToInt32(rate * (X87Single)total);
            _lastActive = -1;
        }
        bool changed = false;
        if (_lastActive != active)
        {
            _lastActive = active;
            changed = true;
        }
        (Igi2EditCameraTask Camera, float Start) Key(int offset)
        {
            int index = Math.Clamp(active + offset, 0, cameras.Count - 1);
            return cameras[index];
        }
        (Igi2EditCameraTask, float) before = Key(-1), from = Key(0), to = Key(1), after = Key(2);
        // A key that does not smooth to the next one collapses its following neighbour onto
        // itself, so the curve holds rather than blending across that boundary.
        if (!before.Item1.SmoothToNext) before = from;
        if (!from.Item1.SmoothToNext) to = from;
        if (!to.Item1.SmoothToNext) after = to;
        Igi2CutsceneView view = Interpolate([before, from, to, after], changed, time, total, level.CutsceneShake);
        level.SetCutsceneView(view);
    }

    /// <summary>
    /// Unwraps each camera's angles to lie within a half turn of the previous camera's, so blending
    /// takes the short way round; for example 3.0 followed by -3.0 becomes about 3.28.
    /// </summary>
    private static void AdjustAngles(IReadOnlyList<(Igi2EditCameraTask Camera, float Start)> cameras)
    {
        static float Near(float angle, float to)
        {
            while (((X87Single)angle - (X87Single)to).Value > HalfTurn) angle = ((X87Single)angle - (X87Single)FullTurn).F;
            while (((X87Single)angle - (X87Single)to).Value < -HalfTurn) angle = ((X87Single)angle + (X87Single)FullTurn).F;
            return angle;
        }
        var first = cameras[0].Camera;
        float alpha = first.Alpha, beta = first.Beta, gamma = first.Gamma;
        for (int i = 1; i < cameras.Count; i++)
        {
            var camera = cameras[i].Camera;
            camera.Alpha = Near(camera.Alpha, alpha); alpha = camera.Alpha;
            camera.Beta = Near(camera.Beta, beta); beta = camera.Beta;
            camera.Gamma = Near(camera.Gamma, gamma); gamma = camera.Gamma;
        }
    }

    /// <summary>
    /// Keys are ordered before, from, to and after; each scalar is interpolated through all four
    /// using their start times.
    /// </summary>
    private Igi2CutsceneView Interpolate(
        (Igi2EditCameraTask, float)[] keys,
        bool changed,
        double time,
        double total,
        Igi2CutsceneShake? shakes)
    {
        X87Single Track(Func<Igi2EditCameraTask, double> value) =>
            Igi2CutsceneCameras.InterpolateScalar(value(keys[0].Item1), value(keys[1].Item1), value(keys[2].Item1), value(keys[3].Item1), keys[0].Item2, keys[1].Item2, keys[2].Item2, keys[3].Item2, time);
        var b = keys[1].Item1;
        var c = keys[2].Item1;
        var position = new Vector3d(
            Track(static camera => camera.Position.X).Value,
            Track(static camera => camera.Position.Y).Value,
            Track(static camera => camera.Position.Z).Value);
        float alpha = Track(static camera => camera.Alpha).F;
        float beta = Track(static camera => camera.Beta).F;
        float gamma = Track(static camera => camera.Gamma).F;
        float fieldOfView = Track(static camera => camera.FieldOfView).F;
        // A negative time of day on a camera falls back to the task's own TimeOfDay.
        float timeOfDay = Track(camera => camera.TimeOfDay < 0 ? TimeOfDay : camera.TimeOfDay).F;
        float shake = Track(static camera => camera.CameraShake).F;
        float noise = Track(static camera => camera.Noise).F;
        Vector3f filter = b.FilterColour;
        // The filter colour is blended only when the from and to keys have different start times;
        // otherwise the from key's colour is used.
        float interval = ((X87Single)keys[2].Item2 - (X87Single)keys[1].Item2).F;
        if (interval != 0)
        {
            X87Single amount;
            // For a band filter without noise, the blend finishes 0.5 s before the next key and is
            // clamped to 0..1; with a 2 s interval and time 1 s past the from key it is 1/1.5,
            // about 0.67, and intervals of 0.5 s or less jump straight to the next colour. The
            // other branch is not clamped.
            if (_isBandFilter && noise == 0)
            {
                amount = interval > 0.5f ? ((X87Single)time - (X87Single)keys[1].Item2) / ((X87Single)interval - (X87Single)0.5f) : (X87Single)1f;
                amount = amount.Value < 0 ? (X87Single)0f : 1 < amount.Value ? (X87Single)1f : amount;
            }
            else amount = ((X87Single)time - (X87Single)keys[1].Item2) / (X87Single)interval;
            var from = b.FilterColour;
            Vector3f to = c.FilterColour;
            filter = new Vector3f((((X87Single)to.X - (X87Single)from.X) * amount + (X87Single)from.X).F, (((X87Single)to.Y - (X87Single)from.Y) * amount + (X87Single)from.Y).F, (((X87Single)to.Z - (X87Single)from.Z) * amount + (X87Single)from.Z).F);
        }
        float[] orientation = EngineEuler.Rotation(alpha, beta, gamma);
        // A linked position is recomputed only when the camera changes or continuous update is on;
        // otherwise the cached one is reused. If the id is out of range or not a camera target,
        // the untransformed position is still cached.
        if (b.LinkTaskId >= 0 && (changed || b.UpdateLinkContinuously))
        {
            if ((uint)b.LinkTaskId < LevelIds && Tree.FromId(b.LinkTaskId) is IIgi2CameraTarget linked)
                Igi2CutsceneCameras.TransformRelativeToLink(ref position, orientation, b.LinkedPosition, b.LinkedOrientation, linked);
            _lastPosition = position;
        }
        else if (b.LinkTaskId >= 0) position = _lastPosition;
        // Target orientation follows the same change-or-continuous rule, and copies are stored and
        // restored so later shake does not alter the cache.
        if (b.TargetTaskId >= 0 && (changed || b.UpdateTargetContinuously))
        {
            if ((uint)b.TargetTaskId < LevelIds && Tree.FromId(b.TargetTaskId) is IIgi2CameraTarget target)
                orientation = Igi2CutsceneCameras.FollowTarget(position, target.CameraTargetPosition);
            _lastOrientation = [.. orientation];
        }
        else if (b.TargetTaskId >= 0) orientation = [.. _lastOrientation];
        // Fade in ramps as time over the fade-in time; fade out ramps as remaining time over the
        // fade-out time; the smaller wins and is clamped to 0..1.
        float fade = 1;
        if (ViewportFadeInTime != 0 && ViewportFadeInTime > time) fade = ((X87Single)time / (X87Single)ViewportFadeInTime).F;
        X87Single fadeOut = (X87Single)1f;
        if (ViewportFadeOutTime != 0 && ((X87Single)total - (X87Single)time).Value < ViewportFadeOutTime) fadeOut = ((X87Single)total - (X87Single)time) / (X87Single)ViewportFadeOutTime;
        float cutscene = fade < fadeOut.Value ? fade : fadeOut.F;
        cutscene = cutscene < 0 ? 0 : 1 < cutscene ? 1 : cutscene;
        // Six values are drawn from the shake source in a fixed order, three for the position
        // offsets then three for the angles, so reordering changes the sequence.
        if (shakes is not null)
        {
            double offset(double at) => (((X87Single)0.5f - (X87Single)(double)shakes.Next() * (X87Single)ShakeUnit) * (X87Single)shake * (X87Single)4096f + (X87Single)at).Value;
            float random(int draw) => (((X87Single)0.5f - (X87Single)(double)draw * (X87Single)ShakeUnit) * (X87Single)shake * (X87Single)0.5340708f).F;
            position = new Vector3d(offset(position.X), offset(position.Y), offset(position.Z));
            float first = random(shakes.Next());
            float second = random(shakes.Next());
            float third = random(shakes.Next());
            orientation = Igi2CutsceneCameras.Shake(orientation, EngineEuler.Rotation(third, second, first));
        }
        // Blends from 1 towards ViewportHeightFactor; with a factor of 0.75 and a fade of 0.5 the
        // result is 0.875.
        float mix = ((X87Single)cutscene * (X87Single)ViewportHeightFactor + ((X87Single)1f - (X87Single)cutscene)).F;
        // Velocity is zero at tick 0 and otherwise the change since the previous call, which is
        // why the previous position is updated on every call.
        var velocity = Tick == 0 ? default : new Vector3f(((X87Single)position.X - (X87Single)_previousPosition.X).F, ((X87Single)position.Y - (X87Single)_previousPosition.Y).F, ((X87Single)position.Z - (X87Single)_previousPosition.Z).F);
        _previousPosition = position;
        // The band-filter flag updates only on a camera change and takes effect from the next
        // frame's blend.
        if (changed) _isBandFilter = b.FilterId is 2 or 3;
        return new Igi2CutsceneView(position, orientation, fieldOfView, timeOfDay, velocity, mix, b.FilterId, filter, noise, changed);
    }

    /// <summary>
    /// Saves only the two flags and the tick; ReadState must read them back in the same order.
    /// </summary>
    public void WriteState(StateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        writer.Bool(_isRun != 0); writer.Bool(_isFinished != 0); writer.Int(Tick);
    }

    public void ReadState(StateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        _isRun = (byte)(reader.Bool() ? 1 : 0); _isFinished = (byte)(reader.Bool() ? 1 : 0); Tick = reader.Int();
    }

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// Values are read in the order of GeneratedScriptParameters, so both lists must change
    /// together.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        Position = reader.ReadReal64x3(); Orientation = reader.ReadReal32x9(); RunScript = reader.ReadString(); ResetScript = reader.ReadString(); TimeDeltaScript = reader.ReadString(); StartTime = reader.ReadReal32(); TimeScale = reader.ReadReal32(); ViewportHeightFactor = reader.ReadReal32();
        ViewportFadeInTime = reader.ReadReal32(); ViewportFadeOutTime = reader.ReadReal32(); TimeOfDay = reader.ReadReal32(); StartScript = reader.ReadString(); StopScript = reader.ReadString();
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Position": value = Position; return true;
            case "Orientation": value = Orientation; return true;
            case "Run": value = RunScript; return true;
            case "Reset": value = ResetScript; return true;
            case "Time delta (seconds)": value = TimeDeltaScript; return true;
            case "Start time (seconds)": value = StartTime; return true;
            case "Time scale": value = TimeScale; return true;
            case "Viewport height factor": value = ViewportHeightFactor; return true;
            case "Viewport height factor fade in time": value = ViewportFadeInTime; return true;
            case "Viewport height factor fade out time": value = ViewportFadeOutTime; return true;
            case "Time of day": value = TimeOfDay; return true;
            case "Start expression": value = StartScript; return true;
            case "Stop expression": value = StopScript; return true;
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// Values of the wrong type are rejected with false instead of converted; unknown names go to
    /// the base class.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Position": if (value is Vector3d position) { Position = position; return true; } return false;
            case "Orientation": if (value is Vector3f o) { Orientation = o; return true; } return false;
            case "Run": if (value is string run) { RunScript = run; return true; } return false;
            case "Reset": if (value is string reset) { ResetScript = reset; return true; } return false;
            case "Time delta (seconds)": if (value is string time) { TimeDeltaScript = time; return true; } return false;
            case "Start time (seconds)": if (value is float st) { StartTime = st; return true; } return false;
            case "Time scale": if (value is float ts) { TimeScale = ts; return true; } return false;
            case "Viewport height factor": if (value is float viewport) { ViewportHeightFactor = viewport; return true; } return false;
            case "Viewport height factor fade in time": if (value is float fadeIn) { ViewportFadeInTime = fadeIn; return true; } return false;
            case "Viewport height factor fade out time": if (value is float fadeOut) { ViewportFadeOutTime = fadeOut; return true; } return false;
            case "Time of day": if (value is float day) { TimeOfDay = day; return true; } return false;
            case "Start expression": if (value is string start) { StartScript = start; return true; } return false;
            case "Stop expression": if (value is string stop) { StopScript = stop; return true; } return false;
            default: return base.TrySetScriptValue(name, value);
        }
    }
}
