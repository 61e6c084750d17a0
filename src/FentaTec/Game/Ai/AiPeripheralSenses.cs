using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
namespace FentaTec.Game.Ai;

/// <summary>A revive waypoint: its anchor position, its name and its
/// progress value.</summary>
public readonly record struct ReviveMarker(Vector3d AnchorMetres, string Name, float Progress)
{
}

/// <summary>One camera's view of a living body (player, soldier,
/// ally).
///
/// <see cref="Mark"/> is computed: the mark supplier when one is set,
/// else the stored <see cref="Point"/>.</summary>
/// <param name="Key">Body's subject key.</param>
/// <param name="Point">Camera's aim point on the body.</param>
/// <param name="CamerasSide">Body on the cameras' side.</param>
/// <param name="Alive">Body is alive.</param>
/// <param name="Task">Body's task, if any.</param>
/// <param name="MarkSource">Chases the body; else <paramref name="Point"/>.</param>
public readonly record struct SecurityCameraSubject(
    object Key,
    Vector3d Point,
    bool CamerasSide,
    bool Alive,
    GameTask? Task = null,
    ISecurityCameraMark? MarkSource = null)
{
    /// <summary>Body's live mark: <see cref="MarkSource"/>, else
    /// <see cref="Point"/>.</summary>
    public Vector3d Mark => MarkSource?.CameraMark() ?? Point;
}

/// <summary>One scan sweep's inputs. Soldiers and partners are carried
/// in separate lists.</summary>
/// <param name="TargetFeet">Player's feet.</param>
/// <param name="TargetCrouching">Player crouched; pick eye height.</param>
/// <param name="TargetAlive">Player alive.</param>
/// <param name="PlayerOnCamerasSide">Player on the cameras' side.</param>
/// <param name="Soldiers">Soldier subjects.</param>
/// <param name="Partners">Ally subjects.</param>
public readonly record struct SecurityCameraScan(
    Vector3d TargetFeet,
    bool TargetCrouching,
    bool TargetAlive,
    bool PlayerOnCamerasSide,
    IReadOnlyList<SecurityCameraSubject> Soldiers,
    IReadOnlyList<SecurityCameraSubject>? Partners = null)
{
    /// <summary>
    /// Player as a camera subject: a point at
    /// <paramref name="feet"/> raised by the crouch or stand eye height
    /// (1433.6 / 2828.8).
    /// </summary>
    public static SecurityCameraSubject PlayerSubject(
        object key, Vector3d feet, bool crouching, bool camerasSide, bool alive) =>
        new(key, new Vector3d(feet.X, feet.Y, feet.Z + (crouching ? 1433.6f : 2828.8f)),
            camerasSide, alive);
}
