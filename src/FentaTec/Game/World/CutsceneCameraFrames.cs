/*
 * Builds each cutscene playback frame from the scene's timed camera shots, and reads those shots
 * from the scene's EditCamera tasks. BuildFrame finds the shot active at a given time and
 * interpolates every animated value across up to four neighbouring shots. It then reshapes
 * position and orientation with linked or targeted task poses obtained through TryPose. Link and
 * target results are cached on the CutsceneSceneState, whose LastShotIndex must persist between
 * calls so shot changes can be detected.
 */
using System;
using System.Collections.Generic;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Player;

namespace FentaTec.Game.World;

/// <summary>Turns task-owned camera shots into live cutscene targets and playback frames.</summary>
internal sealed class CutsceneCameraFrames
{
    private readonly LevelMotionContext _context;
    private readonly CutsceneAttachments _attachments;

    public CutsceneCameraFrames(LevelMotionContext context, CutsceneAttachments attachments)
    {
        _context = context;
        _attachments = attachments;
    }

    /// <summary>Optional cutscene-target pose resolver injected by the level factory.</summary>
    public Func<int, CutsceneTargetPose?>? TargetPoseResolver { get; set; }

    public CutsceneFrame BuildFrame(CutsceneSceneState state, double time)
    {
        var scene = state.Task;
        var shots = state.Timed(scene.TimeScale);
        // Picks the last shot starting at or before time, or shot 0 if none does, so the list must
        // be non-empty. Starts 0, 2, 5 at time 3 give index 1, and after clamping the four keys
        // are shots 0, 1, 2 and 2.
        int index = 0; for (int i = 1; i < shots.Count; i++) { if (shots[i].Start > time) break; index = i; }
        int startIndex = Math.Max(0, index - 1), endIndex = index, beyondIndex = Math.Min(shots.Count - 1, index + 1), finalIndex = Math.Min(shots.Count - 1, index + 2);
        var before = shots[startIndex]; var current = shots[endIndex]; var afterShot = shots[beyondIndex]; var final = shots[finalIndex];
        // A key that does not smooth to its successor stands in for that successor. If the current
        // shot doesn't smooth, afterShot equals current, so Hermite gets t2 equal to t1, uses u =
        // 0 and holds the current values.
        if (!before.Shot.SmoothToNext) before = current;
        if (!current.Shot.SmoothToNext) afterShot = current;
        if (!afterShot.Shot.SmoothToNext) final = afterShot;
        var position = new Vector3d(CutsceneCameraMath.Hermite(time, before.Start, current.Start, afterShot.Start, final.Start, before.Shot.Position.X, current.Shot.Position.X, afterShot.Shot.Position.X, final.Shot.Position.X), CutsceneCameraMath.Hermite(time, before.Start, current.Start, afterShot.Start, final.Start, before.Shot.Position.Y, current.Shot.Position.Y, afterShot.Shot.Position.Y, final.Shot.Position.Y), CutsceneCameraMath.Hermite(time, before.Start, current.Start, afterShot.Start, final.Start, before.Shot.Position.Z, current.Shot.Position.Z, afterShot.Shot.Position.Z, final.Shot.Position.Z));
        float alpha = (float)CutsceneCameraMath.Hermite(time, before.Start, current.Start, afterShot.Start, final.Start, before.Shot.Alpha, current.Shot.Alpha, afterShot.Shot.Alpha, final.Shot.Alpha);
        float beta = (float)CutsceneCameraMath.Hermite(time, before.Start, current.Start, afterShot.Start, final.Start, before.Shot.Beta, current.Shot.Beta, afterShot.Shot.Beta, final.Shot.Beta);
        float gamma = (float)CutsceneCameraMath.Hermite(time, before.Start, current.Start, afterShot.Start, final.Start, before.Shot.Gamma, current.Shot.Gamma, afterShot.Shot.Gamma, final.Shot.Gamma);
        float fov = (float)CutsceneCameraMath.Hermite(time, before.Start, current.Start, afterShot.Start, final.Start, before.Shot.FieldOfView, current.Shot.FieldOfView, afterShot.Shot.FieldOfView, final.Shot.FieldOfView);
        float shake = (float)CutsceneCameraMath.Hermite(time, before.Start, current.Start, afterShot.Start, final.Start, before.Shot.Shake, current.Shot.Shake, afterShot.Shot.Shake, final.Shot.Shake);
        float noise = (float)CutsceneCameraMath.Hermite(time, before.Start, current.Start, afterShot.Start, final.Start, before.Shot.Noise, current.Shot.Noise, afterShot.Shot.Noise, final.Shot.Noise);
        // A negative shot time of day inherits the scene's value.
        float TimeOfDay(EditCameraShot shot, CutSceneTask owner) => shot.TimeOfDay < 0 ? owner.TimeOfDay : shot.TimeOfDay;
        float time01 = (float)CutsceneCameraMath.Hermite(time, before.Start, current.Start, afterShot.Start, final.Start,
            TimeOfDay(before.Shot, scene), TimeOfDay(current.Shot, scene), TimeOfDay(afterShot.Shot, scene), TimeOfDay(final.Shot, scene));
        var orientation = Matrix3f.FromEngineEulerAngles(alpha, beta, gamma);
        var shot = shots[index].Shot;
        // Compared with the index saved by the previous call, which is overwritten only after the
        // link and target steps.
        bool newShot = state.LastShotIndex != index;
        if (shot.LinkTaskId >= 0 && TryPose(shot.LinkTaskId, out var linked))
        {
            // Without a shot change or continuous link updates, the cached linked pose is reused.
            // Otherwise the position is taken relative to the link origin read by ReadShots,
            // rotated into the linked task's current frame, offset from its position, and cached.
            if (!newShot && !shot.UpdateLink && state.LinkedPosition is Vector3d cached) { position = cached; orientation = state.LinkedOrientation ?? orientation; }
            else { position = linked.Position + linked.Orientation.Transposed().Transform(shot.LinkOriginOrientation.Transform(position - shot.LinkOrigin)); orientation = linked.Orientation * shot.LinkOriginOrientation.Transposed() * orientation; state.LinkedPosition = position; state.LinkedOrientation = orientation; }
        }
        // Targeting replaces only the orientation, aiming from the final position. The aim is
        // frozen within a shot unless continuous targeting is set.
        if (shot.TargetTaskId >= 0 && TryPose(shot.TargetTaskId, out var target))
        {
            if (newShot || shot.UpdateTarget || state.TargetOrientation == null) { orientation = CutsceneCameraMath.LookAt(position, target.Position); state.TargetOrientation = orientation; }
            else orientation = state.TargetOrientation.Value;
        }
        state.LastShotIndex = index;
        // The seed depends only on the scene ID and tick count, so calls within one tick repeat
        // the same jitter. Noise lies in -0.5 to 0.5, so each axis moves at most shake × 2048
        // units, which is half of shake after the final division by 4096.
        if (shake != 0f)
        {
            uint seed = (uint)(scene.Id * 397 ^ scene.Ticks);
            position += new Vector3d(CutsceneCameraMath.Noise(ref seed), CutsceneCameraMath.Noise(ref seed), CutsceneCameraMath.Noise(ref seed)) * (shake * 4096.0);
            orientation = Matrix3f.FromEngineEulerAngles(CutsceneCameraMath.Noise(ref seed) * shake * 0.5340708f, CutsceneCameraMath.Noise(ref seed) * shake * 0.5340708f, CutsceneCameraMath.Noise(ref seed) * shake * 0.5340708f) * orientation;
        }
        double total = state.TotalTime(scene.TimeScale);
        // Fade ramps from 0 to 1 over ViewportFadeIn and back down over the last ViewportFadeOut,
        // and a non-positive length disables that ramp. A factor of 0.75, a fade-in of 2 and time
        // 1 give fade 0.5 and height 0.875.
        float fadeIn = scene.ViewportFadeIn > 0 ? MathF.Max(0, MathF.Min(1, (float)(time / scene.ViewportFadeIn))) : 1;
        float fadeOut = scene.ViewportFadeOut > 0 ? MathF.Max(0, MathF.Min(1, (float)((total - time) / scene.ViewportFadeOut))) : 1;
        float fade = MathF.Min(fadeIn, fadeOut);
        float height = 1 + (scene.ViewportHeightFactor - 1) * fade;
        // Blend is the elapsed fraction of the current interval, or 0 if the interval has no
        // length: an interval from 4 to 6 at time 5 gives 0.5. Noise-free band filters on
        // intervals longer than half a unit finish half a unit early, giving 1 / 1.5, about 0.67.
        float blend = afterShot.Start > current.Start ? MathF.Max(0, MathF.Min(1, (float)((time - current.Start) / (afterShot.Start - current.Start)))) : 0;
        if (noise == 0 && CutsceneCameraMath.IsBandFilter(shot.Filter) && afterShot.Start - current.Start > .5)
            blend = MathF.Max(0, MathF.Min(1, (float)((time - current.Start) / (afterShot.Start - current.Start - .5))));
        // The filter colour heads toward the next list entry's colour, whatever the smoothing
        // flags say.
        return new(new(position / 4096.0, CutsceneCameraMath.ToCameraOrientation(orientation)), fov, MathF.Max(0, MathF.Min(1, height)), shot.Filter, noise, Vector3f.Lerp(shot.FilterColor, shots[beyondIndex].Shot.FilterColor, blend), time01, scene, index);
    }

    /// <summary>
    /// Prefers the injected resolver, creating or updating the shared transform entry. Otherwise a
    /// task missing from that table fails, and an attachment result overwrites the stored pose.
    /// Failing that, a train member's pose is recomputed.
    /// </summary>
    private bool TryPose(int id, out TaskTransformState state)
    {
        if (TargetPoseResolver?.Invoke(id) is { } override_)
        {
            if (!_context.Transforms.TryGetValue(id, out state)) { state = new(override_.Position, override_.Orientation); _context.Transforms[id] = state; }
            else { state.Position = override_.Position; state.Orientation = override_.Orientation; }
            return true;
        }
        if (!_context.Transforms.TryGetValue(id, out state)) return false;
        var task = _context.Root.Tree.FromId(id);
        if (task != null && _attachments.TryEvaluateAttachment(task, out var attached, out var attachedOrientation))
        {
            state.Position = attached;
            state.Orientation = attachedOrientation;
            return true;
        }
        CutscenePoses.UpdateDerivedPose(state);
        return true;
    }

    /// <summary>
    /// Missing link and target IDs default to -1, which BuildFrame treats as none. FOV defaults to
    /// 1 and is clamped to 0.001 through 3, and time of day defaults to -1, meaning inherit.
    /// </summary>
    public List<EditCameraShot> ReadShots(CutSceneTask scene)
    {
        var shots = new List<EditCameraShot>();
        foreach (var task in scene.Descendants())
        {
            if (task is not DeclaredTask declared ||
                !string.Equals(task.Type.Name, "EditCamera", StringComparison.Ordinal))
                continue;
            int link = DeclaredTaskValues.IntStrict(declared, "Link task ID", -1);
            int target = DeclaredTaskValues.IntStrict(declared, "Target task ID", -1);
            // The linked task's pose at read time becomes the link origin, so the camera later
            // follows how far that task has moved and turned since.
            var initial = InitialPose(scene.Tree.FromId(link));
            var position = initial.Position;
            var rotationOrigin = initial.Orientation;
            shots.Add(new(DeclaredTaskValues.Vector(declared, "Position"),
                DeclaredTaskValues.RealStrict(declared, "Alpha"), DeclaredTaskValues.RealStrict(declared, "Beta"),
                DeclaredTaskValues.RealStrict(declared, "Gamma"), Math.Clamp(DeclaredTaskValues.RealStrict(declared, "FOV", 1), .001f, 3),
                DeclaredTaskValues.RealStrict(declared, "Duration"), link,
                DeclaredTaskValues.BoolStrict(declared, "Update link continously"), target,
                DeclaredTaskValues.BoolStrict(declared, "Update target continously"),
                DeclaredTaskValues.BoolStrict(declared, "Smooth to next"),
                DeclaredTaskValues.RealStrict(declared, "Time of day", -1), DeclaredTaskValues.TextOrEmpty(declared, "FILTER"),
                DeclaredTaskValues.RealStrict(declared, "Noise"), DeclaredTaskValues.Vector32(declared, "Filter color RGB"), DeclaredTaskValues.RealStrict(declared, "Camera shake"),
                position, rotationOrigin));
        }
        return shots;
    }

    /// <summary>
    /// Sources are tried in order: a recorded transform, then a soldier's position with only its
    /// Gamma angle, then declared Position and Orientation values, otherwise the default position
    /// and identity.
    /// </summary>
    private (Vector3d Position, Matrix3f Orientation) InitialPose(GameTask? task)
    {
        if (task != null && _context.TaskTransforms.TryGetValue(task, out var state))
            return (state.Position, state.Orientation);
        if (task is HumanSoldierTask human)
            return (human.Position, Matrix3f.FromEngineEulerAngles(0, 0, human.Gamma));
        if (task is DeclaredTask declared)
        {
            var angles = DeclaredTaskValues.Vector32(declared, "Orientation");
            return (DeclaredTaskValues.Vector(declared, "Position"),
                Matrix3f.FromEngineEulerAngles(angles.X, angles.Y, angles.Z));
        }
        return (default, Matrix3f.Identity);
    }
}
