/*
 * Turns a cutscene's camera shots into the camera frame for a given time. ReadShots collects
 * EditCamera tasks into shots and records each linked task's pose at read time. BuildFrame finds
 * the shot in effect and interpolates its values over four neighbouring shots. It can then ride a
 * linked task and aim at a target task through TryPose, caching those poses in the scene state
 * between shot changes. Shake, viewport fades and the filter colour blend are applied last.
 */
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Player;

namespace FentaTec.Game.World;

internal sealed class CutsceneCameraFrames
{
    private readonly CutsceneContext _context;
    private readonly CutsceneAttachments _attachments;

    public CutsceneCameraFrames(CutsceneContext context, CutsceneAttachments attachments)
    {
        _context = context;
        _attachments = attachments;
    }

    public Func<int, CutsceneTargetPose?>? TargetPoseResolver { get; set; }

    public CutsceneFrame BuildFrame(CutsceneSceneState state, double time)
    {
        static float ShotTimeOfDay(EditCameraShot shot, CutSceneTask owner)
            => shot.TimeOfDay >= 0 ? shot.TimeOfDay : owner.TimeOfDay;

        CutSceneTask scene = state.Task;
        var shots = state.Timed(scene.TimeScale);
        int shotIndex = 0;
        // Finds the last shot whose start is at or before time. With starts 0, 2 and 5, time 3
        // gives index 1, and any time before 2 gives 0.
        for (int i = 1; i < shots.Count; i++)
        {
            if (shots[i].Start > time) break;
            shotIndex = i;
        }

        // Takes four keys around the current shot, clamped to the list ends; at index 0 of three
        // shots they are 0, 0, 1 and 2.
        int index1 = Math.Max(0, shotIndex - 1);
        int index2 = shotIndex;
        int index3 = Math.Min(shots.Count - 1, shotIndex + 1);
        int index4 = Math.Min(shots.Count - 1, shotIndex + 2);
        var current0 = shots[index1];
        var current1 = shots[index2];
        var current2 = shots[index3];
        var current3 = shots[index4];

        static double Interpolate(double time, double t0, double t1, double t2, double t3, double v0, double v1, double v2, double v3)
            => CutsceneCameraMath.Hermite(time, t0, t1, t2, t3, v0, v1, v2, v3);
        // A shot that does not smooth to the next flattens the curve. When the current shot lacks
        // the flag, the next keys become the current one, t2 equals t1, and Hermite returns the
        // current shot's values for the whole shot.
        if (!current0.Shot.SmoothToNext) current0 = current1;
        if (!current1.Shot.SmoothToNext) current2 = current1;
        if (!current2.Shot.SmoothToNext) current3 = current2;
        var start0 = current0.Start;
        var start1 = current1.Start;
        var start2 = current2.Start;
        var start3 = current3.Start;

        Vector3d position = new(
            Interpolate(time, start0, start1, start2, start3, current0.Shot.Position.X, current1.Shot.Position.X, current2.Shot.Position.X, current3.Shot.Position.X),
            Interpolate(time, start0, start1, start2, start3, current0.Shot.Position.Y, current1.Shot.Position.Y, current2.Shot.Position.Y, current3.Shot.Position.Y),
            Interpolate(time, start0, start1, start2, start3, current0.Shot.Position.Z, current1.Shot.Position.Z, current2.Shot.Position.Z, current3.Shot.Position.Z));
        float alpha = (float)Interpolate(time, start0, start1, start2, start3, current0.Shot.Alpha, current1.Shot.Alpha, current2.Shot.Alpha, current3.Shot.Alpha);
        float beta = (float)Interpolate(time, start0, start1, start2, start3, current0.Shot.Beta, current1.Shot.Beta, current2.Shot.Beta, current3.Shot.Beta);
        float gamma = (float)Interpolate(time, start0, start1, start2, start3, current0.Shot.Gamma, current1.Shot.Gamma, current2.Shot.Gamma, current3.Shot.Gamma);
        float fov = (float)Interpolate(time, start0, start1, start2, start3, current0.Shot.FieldOfView, current1.Shot.FieldOfView, current2.Shot.FieldOfView, current3.Shot.FieldOfView);
        float shake = (float)Interpolate(time, start0, start1, start2, start3, current0.Shot.Shake, current1.Shot.Shake, current2.Shot.Shake, current3.Shot.Shake);
        float noise = (float)Interpolate(time, start0, start1, start2, start3, current0.Shot.Noise, current1.Shot.Noise, current2.Shot.Noise, current3.Shot.Noise);
        // A negative shot time of day, which is the ReadShots default, falls back to the scene's
        // value.
        float timeOfDay = (float)Interpolate(time, start0, start1, start2, start3, ShotTimeOfDay(current0.Shot, scene), ShotTimeOfDay(current1.Shot, scene), ShotTimeOfDay(current2.Shot, scene), ShotTimeOfDay(current3.Shot, scene));
        Matrix3f orientation = Matrix3f.FromEngineEulerAngles(alpha, beta, gamma);
        var shot = shots[shotIndex].Shot;
        bool shotChanged = state.LastShotIndex != shotIndex;
        // With a link, the interpolated position is taken as an offset from the linked task's pose
        // at read time and placed on the task's current pose, so the camera rides the task.
        if (shot.LinkTaskId >= 0 && TryPose(shot.LinkTaskId, out CutsceneTransformState? linked))
        {
            // Without continuous update, the linked pose is computed once per shot and the cached
            // result is reused, so the task's later movement is ignored until the shot changes.
            if (shotChanged || shot.UpdateLink || state.LinkedPosition is null)
            {
                Vector3d localOffset = shot.LinkOriginOrientation.Transform(position - shot.LinkOrigin);
                position = linked.Position + linked.Orientation.Transposed().Transform(localOffset);
                orientation = linked.Orientation * shot.LinkOriginOrientation.Transposed() * orientation;
                state.LinkedPosition = position;
                state.LinkedOrientation = orientation;
            }
            else
            {
                position = state.LinkedPosition.Value;
                orientation = state.LinkedOrientation ?? orientation;
            }
        }

        if (shot.TargetTaskId >= 0 && TryPose(shot.TargetTaskId, out CutsceneTransformState? target))
        {
            // Target aiming follows the same caching rule, and replaces any orientation from the
            // curve or the link.
            if (shotChanged || shot.UpdateTarget || state.TargetOrientation is null)
            {
                orientation = CutsceneCameraMath.LookAt(position, target.Position);
                state.TargetOrientation = orientation;
            }
            else
            {
                orientation = state.TargetOrientation.Value;
            }
        }

        // Stored only after both the link and target checks, because each of them compares against
        // the previous shot index.
        state.LastShotIndex = shotIndex;

        if (shake != 0)
        {
            // Seeded from the scene's Id and Ticks, so the same pair always gives the same shake.
            // Six draws, each in [-0.5, 0.5], offset the position and angles after caching, so
            // cached poses stay unshaken.
            uint random = unchecked((uint)(scene.Id * 397 ^ scene.Ticks));
            position += new Vector3d(
                CutsceneCameraMath.Noise(ref random),
                CutsceneCameraMath.Noise(ref random),
                CutsceneCameraMath.Noise(ref random)) * (shake * 4096.0);
            orientation = Matrix3f.FromEngineEulerAngles(
                CutsceneCameraMath.Noise(ref random) * shake * 0.5340708f,
                CutsceneCameraMath.Noise(ref random) * shake * 0.5340708f,
                CutsceneCameraMath.Noise(ref random) * shake * 0.5340708f) * orientation;
        }

        double total = state.TotalTime(scene.TimeScale);
        // Example: ViewportFadeIn 2, ViewportHeightFactor 0.75 and time 1 give fadeIn 0.5 and
        // height 0.875. The fade-out side measures the time left before the total.
        float fadeIn = scene.ViewportFadeIn > 0 ? Math.Clamp((float)(time / scene.ViewportFadeIn), 0, 1) : 1;
        float fadeOut = scene.ViewportFadeOut > 0 ? Math.Clamp((float)((total - time) / scene.ViewportFadeOut), 0, 1) : 1;
        float amount = Math.Min(fadeIn, fadeOut);
        float height = 1 + (scene.ViewportHeightFactor - 1) * amount;
        // The fraction of the way from the current shot's start to the next key's start. When
        // those starts are equal, as for a non-smoothing or last shot, it stays 0 and the current
        // filter colour holds.
        float letter = start2 > start1 ? Math.Clamp((float)((time - start1) / (start2 - start1)), 0, 1) : 0;
        // Band filters without noise finish the colour blend 0.5 before the next start: start1 4,
        // start2 6 and time 5 give 1 / 1.5, about 0.67.
        if (noise == 0 && CutsceneCameraMath.IsBandFilter(shot.Filter) && start2 - start1 > 0.5)
            letter = Math.Clamp((float)((time - start1) / (start2 - start1 - 0.5)), 0, 1);

        // Position goes from engine units to draw units by dividing by 4096, and the colour blends
        // toward the next shot in the list.
        return new CutsceneFrame(
            new Camera3D(position / 4096.0, CutsceneCameraMath.ToCameraOrientation(orientation)),
            fov,
            Math.Clamp(height, 0, 1),
            shot.Filter,
            noise,
            Vector3f.Lerp(shot.FilterColor, shots[index3].Shot.FilterColor, letter),
            timeOfDay,
            scene,
            shotIndex);
    }

    /// <summary>
    /// A resolver pose wins and is written into the context's Transforms. Otherwise an existing
    /// entry is refreshed from an attachment when the id resolves to an attached task, or else by
    /// UpdateDerivedPose. An unknown id returns false.
    /// </summary>
    private bool TryPose(int id, out CutsceneTransformState state)
    {
        if (TargetPoseResolver?.Invoke(id) is { } pose)
        {
            if (!_context.Transforms.TryGetValue(id, out var transform))
            {
                transform = new CutsceneTransformState(pose.Position, pose.Orientation);
                _context.Transforms[id] = transform;
            }
            else
            {
                transform.Position = pose.Position;
                transform.Orientation = pose.Orientation;
            }

            state = transform;
            return true;
        }

        if (!_context.Transforms.TryGetValue(id, out var existingTransform))
        {
            state = null!;
            return false;
        }

        state = existingTransform;

        GameTask? resolved = _context.Root.Tree.FromId(id);
        if (resolved is not null &&
            _attachments.TryEvaluateAttachment(resolved, out Vector3d attachedPosition, out Matrix3f attachedOrientation))
        {
            state.Position = attachedPosition;
            state.Orientation = attachedOrientation;
            return true;
        }

        CutscenePoses.UpdateDerivedPose(state);
        return true;
    }

    public List<EditCameraShot> ReadShots(CutSceneTask scene)
    {
        var shots = new List<EditCameraShot>();
        foreach (var task in scene.Descendants())
        {
            if (task is not DeclaredTask declared ||
                !task.Type.Name.Equals("EditCamera", StringComparison.Ordinal))
                continue;
            // -1 means no link or no target, since BuildFrame only follows ids of zero or more.
            int link = DeclaredTaskValues.IntStrict(declared, "Link task ID", -1);
            int target = DeclaredTaskValues.IntStrict(declared, "Target task ID", -1);
            // The linked task's current pose becomes the link origin, and BuildFrame measures the
            // task's later movement against it.
            var (origin, originOrientation) = InitialPose(scene.Tree.FromId(link));
            var position = DeclaredTaskValues.Vector(declared, "Position", default);
            // FOV defaults to 1 and is clamped to [0.001, 3]. Time of day defaults to -1, so the
            // scene's value is used.
            shots.Add(new EditCameraShot(position,
                DeclaredTaskValues.RealStrict(declared, "Alpha"),
                DeclaredTaskValues.RealStrict(declared, "Beta"),
                DeclaredTaskValues.RealStrict(declared, "Gamma"),
                Math.Clamp(DeclaredTaskValues.RealStrict(declared, "FOV", 1), 0.001f, 3),
                DeclaredTaskValues.RealStrict(declared, "Duration"),
                link,
                DeclaredTaskValues.BoolStrict(declared, "Update link continously"),
                target,
                DeclaredTaskValues.BoolStrict(declared, "Update target continously"),
                DeclaredTaskValues.BoolStrict(declared, "Smooth to next"),
                DeclaredTaskValues.RealStrict(declared, "Time of day", -1),
                DeclaredTaskValues.TextOrEmpty(declared, "FILTER"),
                DeclaredTaskValues.RealStrict(declared, "Noise"),
                DeclaredTaskValues.Vector32(declared, "Filter color RGB"),
                DeclaredTaskValues.RealStrict(declared, "Camera shake"),
                origin,
                originOrientation));
        }

        return shots;
    }

    /// <summary>
    /// Lookup order: the task's transform state, then a soldier's position with only its Gamma
    /// angle, then a declared task's Position and Orientation values, and finally the origin with
    /// identity.
    /// </summary>
    private (Vector3d Position, Matrix3f Orientation) InitialPose(GameTask? task)
    {
        if (task is not null &&
            _context.TaskTransforms.TryGetValue(task, out var transform))
            return (transform.Position, transform.Orientation);
        if (task is HumanSoldierTask soldier)
            return (soldier.Position, Matrix3f.FromEngineEulerAngles(0, 0, soldier.Gamma));
        if (task is DeclaredTask declared)
        {
            Vector3f angles = DeclaredTaskValues.Vector32(declared, "Orientation");
            return (DeclaredTaskValues.Vector(declared, "Position", default),
                Matrix3f.FromEngineEulerAngles(angles.X, angles.Y, angles.Z));
        }

        return (default, Matrix3f.Identity);
    }
}
