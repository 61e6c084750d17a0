using System;
using System.Globalization;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Player;

/// <summary>
/// Dev-time log explaining a player collision stop.
/// Intended for developers validating world collision.
/// Enabled only when the logger accepts Information events.
///
/// Behavior overview.
///   1. Runs only while the body is touching a wall and the player is steering into it.
///   2. Ray-casts the collision index along the body's facing at several heights
///      (0.1 m, 0.4 m, 1 m, 1.8 m).
///   3. Reports the nearest blocking object once per label change, so a single wall
///      does not spam the log every tick.
///      It reports both the name and the world coordinates of the collision contact.
///   4. When the blocking object is a fence, also reports the electrified fence
///      interaction near the contact, if any.
/// </summary>
internal sealed class PlayerWallBlockLog(IFentaTecLogger logger, PlayerBody body)
{
    // 1.5 m at 4096 units per metre.
    private const double BlockProbeReachUnits = 6 * 1024;

    /// <summary>
    /// Heights in units: 0.1 m, 0.4 m, 1 m and 1.8 m at 4096 units per metre, for example 0.4 ×
    /// 4096 = 1638.4.
    /// </summary>
    private static readonly double[] BlockProbeHeights =
        [409.6, 1638.4, 4096, 7372.8];
    private readonly IFentaTecLogger _logger = logger;
    private readonly PlayerBody _body = body;
    private string _lastBlockLabel = string.Empty;

    /// <summary>
    /// True when <see cref="LogIfAny"/> would do anything. Exposed so the caller can
    /// skip building the collision index on the per-tick steering path when this
    /// would never reach it anyway.
    /// </summary>
    internal bool IsEnabled => _logger.IsEnabled(LogLevel.Information);

    /// <summary>
    /// Logs the object in front of the player when it has stopped against a wall this
    /// tick. <paramref name="forward"/>/<paramref name="strafe"/> are the movement
    /// components that drove the collided attempt.
    /// </summary>
    internal void LogIfAny(
        ObjectCollisionIndex walls,
        WorldInteractionRegistry? interactions,
        float forward,
        float strafe)
    {
        if (!IsEnabled || walls is null)
        {
            // Clearing the last label means the next blocked contact logs again, even against the
            // same wall.
            _lastBlockLabel = string.Empty;
            return;
        }

        if (!_body.TouchedWall || (forward == 0 && strafe == 0))
        {
            _lastBlockLabel = string.Empty;
            return;
        }

        // The probe direction is (sin yaw, cos yaw) in X/Y, so a yaw of zero points along +Y.
        double sinYaw = Math.Sin(_body.Yaw);
        double cosYaw = Math.Cos(_body.Yaw);
        string label = string.Empty;
        WorldRayHit hit = default;
        double nearest = double.MaxValue;
        double probeHeight = 0;

        foreach (double height in BlockProbeHeights)
        {
            Vector3d probeFrom = new(_body.Position.X, _body.Position.Y, _body.Position.Z + height);
            Vector3d probeTo = new(
                probeFrom.X + sinYaw * BlockProbeReachUnits,
                probeFrom.Y + cosYaw * BlockProbeReachUnits,
                probeFrom.Z);
            string objectLabel = string.Empty;
            WorldRayHit objectHit = default;

            // Among all the probe heights, the nearest hit wins; on equal distance, the lower
            // probe is kept.
            if (walls.TryIdentify(probeFrom, probeTo, out objectLabel, out objectHit)
                && objectHit.Distance < nearest)
            {
                nearest = objectHit.Distance;
                label = objectLabel;
                hit = objectHit;
                probeHeight = height;
            }
        }

        // An unchanged label logs nothing, so steering into one wall every tick writes a single
        // line.
        if (label.Length == 0 || label == _lastBlockLabel)
        {
            return;
        }

        _lastBlockLabel = label;

        // For example, a probe at 1638.4 units is 0.40 m, and a hit at 2048 units is 0.50 m ahead.
        double probeMetres = probeHeight / 4096.0;
        double hitMetres = nearest / 4096.0;

        string detail = string.Create(
            CultureInfo.InvariantCulture,
            $"BLOCKED by {label} at ({hit.Position.X:F0}, {hit.Position.Y:F0}, {hit.Position.Z:F0}) — probe {probeMetres:F2}m, {hitMetres:F2}m ahead; player ({_body.Position.X:F0}, {_body.Position.Y:F0}, {_body.Position.Z:F0}) yaw {_body.Yaw:F2}");
        _logger.Information("Player", detail);

        // The fence check matches the label text ignoring case, so any label containing "fence"
        // counts.
        if (label.Contains("Fence", StringComparison.OrdinalIgnoreCase))
        {
            WorldInteraction? electrified = interactions?.FindElectrifiedFenceNear(hit.Position);

            _logger.Information(
                "Player.Fence",
                $"wall contact task={(electrified is null ? "-" : electrified.Task.Id.ToString(CultureInfo.InvariantCulture))} powered={(electrified?.IsElectrified == true ? "true" : "false")} contact={(electrified is null ? "miss" : "candidate")} player=({_body.Position.X:F0},{_body.Position.Y:F0},{_body.Position.Z:F0})");
        }
    }
}
