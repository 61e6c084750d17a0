/*
 * Holds a scene's task, its shot list and its interpolation progress, and derives timing from shot
 * durations multiplied by a scale, with each scaled duration clamped at zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Game.Level;

namespace FentaTec.Game.World;

/// <summary>Live CutScene item state and per-tick camera interpolation progress.</summary>
internal sealed class CutsceneSceneState
{
    public CutsceneSceneState(CutSceneTask task, List<EditCameraShot> shots)
    {
        Task = task;
        Shots = shots;
        // Starts at -1, which is below any valid list index.
        LastShotIndex = -1;
    }

    public CutSceneTask Task { get; }

    public List<EditCameraShot> Shots { get; }

    public int LastShotIndex { get; set; }

    public int? FrameTicks { get; set; }

    public Vector3d? LinkedPosition { get; set; }

    public Matrix3f? LinkedOrientation { get; set; }

    public Matrix3f? TargetOrientation { get; set; }

    public double TotalTime(float scale) =>
        Shots.Sum(shot => Math.Max(0f, shot.Duration * scale));

    /// <summary>
    /// Each entry's start is the sum of the clamped scaled durations before it. For example,
    /// durations 2, -1 and 3 at scale 0.5 give starts 0, 1 and 1.
    /// </summary>
    public List<CutsceneTimedShot> Timed(float scale)
    {
        List<CutsceneTimedShot> timed = [];
        double start = 0d;
        foreach (EditCameraShot shot in Shots)
        {
            timed.Add(new CutsceneTimedShot(shot, start));
            start += Math.Max(0f, shot.Duration * scale);
        }
        return timed;
    }
}
