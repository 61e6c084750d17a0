/*
 * Moves and orients the body. SteerTowards writes turn and pitch inputs normalised by PI. StepBody
 * later consumes them with the tick's root motion, either at once or after the clip step when
 * StepsBodyAfterClip is set. The height comes from interpolating along the current route leg, not
 * from the floor query. Recoil from weapon kicks decays each time SettleRecoil is called. Kill,
 * Retire and Respawned handle the end of a guard. TickDeadBody and TickDeadAi move the corpse and
 * decide when it leaves the world.
 */
using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;
using FentaTec.Game.Player;

namespace FentaTec.Game.Igi1.Ai;

public sealed partial class Igi1HumanAi
{
    public float ViewPitch { get; private set; }

    /// <summary>
    /// Recoil offsets are added to both pitch and yaw of the view. Body orientation takes only the
    /// yaw part.
    /// </summary>
    public Matrix3f ViewOrientation =>
        Matrix3f.FromEngineEulerAngles(ViewPitch + RecoilPitch, 0f, Facing + RecoilYaw);

    public Matrix3f Orientation =>
        Matrix3f.FromEngineEulerAngles(0f, 0f, Facing + RecoilYaw);

    public float RecoilYaw { get; private set; }

    public float RecoilPitch { get; private set; }

    /// <summary>Adds the pending weapon kick to the recoil and lets the recoil decay.</summary>
    public void SettleRecoil()
    {
        // Adds the kick, then keeps 90 percent. For example, a pitch kick of 0.1 on zero recoil
        // gives 0.09, and the next call without a kick gives 0.081.
        RecoilPitch = (float)(((double)_pendingKick.Pitch + RecoilPitch) * 0.9f);
        RecoilYaw = (float)(((double)_pendingKick.Yaw + RecoilYaw) * 0.9f);
        _pendingKick = default;
    }

    /// <summary>
    /// A second kick before SettleRecoil replaces the first rather than adding to it.
    /// </summary>
    public void TakeWeaponKick(float pitchKick, float yawKick) => _pendingKick = (pitchKick, yawKick);

    public void SetGroundQuery(GroundQuery? query) => _ground = query;

    /// <summary>Overrides the position the steering pitch is measured from.</summary>
    public Func<Vector3d>? ViewPositionProvider { get; set; }

    private void StepBodyOrWait()
    {
        // The step is only marked as pending. StepBodyAfterClip runs it once the clip's root
        // motion is known.
        if (StepsBodyAfterClip)
        {
            _bodyStepPending = true;
            return;
        }

        StepBody();
    }

    /// <summary>Runs the body step deferred to after the clip step, with the clip's root motion.</summary>
    public void StepBodyAfterClip(double rootMotion, double rootMotionLateral)
    {
        // Runs only if a deferred step exists, so one tick cannot step the body twice.
        if (!_bodyStepPending)
            return;
        _bodyStepPending = false;
        _rootMotionThisTick = rootMotion;
        _rootLateralThisTick = rootMotionLateral;
        StepBody();
    }

    /// <summary>Turns the body by the steering input and moves it by the root motion.</summary>
    private void StepBody()
    {
        // The inputs are consumed and zeroed even when mounted, so a stale steering write is never
        // applied later.
        var turn = _turnInput;
        var pitch = _pitchInput;
        _turnInput = 0f;
        _pitchInput = 0f;
        LastAdvanceRm = _rootMotionThisTick;
        // A seated gunner does not move or turn, and both turn filters are reset.
        if (IsMounted)
        {
            _bodyTurn.Reset();
            _viewPitchTurn.Reset();
            return;
        }

        var bodyTurn = _bodyTurn.Step(turn);
        // Root motion is lateral along X and forward along Y in the body frame, rotated by the new
        // facing plus the recoil yaw.
        var step = new GuardStep
        {
            Turn = bodyTurn,
            Move = FentaTec.Game.Igi1.Player.SoldierDeathFall.RotateAboutZ(
                new Vector3d(_rootLateralThisTick, _rootMotionThisTick, 0),
                Igi1AiGeometry.Wrap((float)(Facing + bodyTurn)) + RecoilYaw),
            RootMotion = _rootMotionThisTick,
            RootLateral = _rootLateralThisTick
        };
        // A movement behaviour may reshape the turn and the move before they are applied.
        if (Behaviours is { HasMovement: true } behaviours)
            behaviours.ShapeStep(ref step);
        Facing = Igi1AiGeometry.Wrap((float)(Facing + step.Turn));
        // The view pitch is held within plus or minus a quarter turn.
        ViewPitch = Math.Clamp((float)(ViewPitch + _viewPitchTurn.Step(pitch)), -MathF.PI / 2, MathF.PI / 2);
        var move = step.Move;
        var x = Position.X + move.X;
        var y = Position.Y + move.Y;
        if (move.X != 0 || move.Y != 0)
        {
            LastMovedTo = new Vector3d(x, y, Position.Z);
            LastFacingDeg = Facing * 180d / Math.PI;
        }

        // The new height comes from GroundHeight, while the X and Y come from the move.
        Position = new Vector3d(x, y, GroundHeight(x, y));
        StoodOnGraph = _graph is not null;
    }

    /// <summary>
    /// The height the body stands at: the current node's height without a route, otherwise
    /// interpolated along the leg toward the next waypoint.
    /// </summary>
    private double GroundHeight(double x, double y)
    {
        // With no route, the man stands at his current node's height, or keeps his own Z when
        // there is no node.
        if (_route.Count == 0)
            return _graph?.NodeAt(CurrentNode)?.Position.Z ?? Position.Z;
        var waypoint = _route[0].Point;
        if (!_groundLegSet)
        {
            _groundLegFrom = Position;
            _groundLegTo = Position;
            _groundLegSet = true;
        }

        // The leg moves on when the next waypoint lies more than 100 units from the leg's end.
        if (Vector3d.Distance(waypoint, _groundLegTo) > 100)
        {
            _groundLegFrom = _groundLegTo;
            _groundLegTo = waypoint;
        }

        var legLength = Vector3d.Distance(_groundLegTo, _groundLegFrom);
        var remaining = legLength > 0
            ? Math.Clamp(Vector3d.Distance(_groundLegTo, new Vector3d(x, y, Position.Z)) / legLength, 0, 1)
            : 0;
        // Interpolates by how far along the leg the man has come. For example, a leg rising from Z
        // 0 to Z 400 over 1000 units, with 250 units still to go, gives a remaining fraction of
        // 0.25 and a Z of 300.
        return (1 - remaining) * (_groundLegTo.Z - _groundLegFrom.Z) + _groundLegFrom.Z;
    }

    /// <summary>Turns toward a point with unclamped rates; true once within the tolerance.</summary>
    internal bool TurnTowards(Vector3d target, float tolerance, bool level = false)
    {
        // Opens both clamps to PI, so the normalised inputs can reach plus or minus 1.
        _steering.YawClamp = MathF.PI;
        _steering.PitchClamp = MathF.PI;
        return SteerTowards(target, tolerance, level);
    }

    /// <summary>Writes the turn and pitch inputs toward a point; true once both errors are within the tolerance.</summary>
    private bool SteerTowards(Vector3d target, float tolerance, bool level = false)
    {
        var dx = target.X - Position.X;
        var dy = target.Y - Position.Y;
        var yawError = 0f;
        // Yaw is steered only when the point lies at least 1 unit away horizontally. Closer points
        // give no yaw error.
        if (dx * dx + dy * dy >= 1)
            yawError = Igi1AiGeometry.Wrap((float)Math.Atan2(-dx, dy) - (Facing + RecoilYaw));
        var yawClamp = _steering.YawClamp;
        _turnInput = Math.Clamp(yawError, -yawClamp, yawClamp) / MathF.PI;
        var pitch = 0f;
        if (!level)
        {
            var eye = ViewPositionProvider?.Invoke() ?? EyePosition();
            var ex = target.X - eye.X;
            var ey = target.Y - eye.Y;
            // With level set, the pitch target stays 0, so the view is levelled.
            pitch = (float)Math.Atan2(target.Z - eye.Z, Math.Sqrt(ex * ex + ey * ey));
        }

        var pitchError = pitch - (ViewPitch + RecoilPitch);
        var pitchClamp = _steering.PitchClamp;
        _pitchInput = Math.Clamp(pitchError, -pitchClamp, pitchClamp) / MathF.PI;
        // Reports whether the man already faces the point, judged on the errors from before this
        // tick's turn.
        return Math.Abs(yawError) <= tolerance && Math.Abs(pitchError) <= tolerance;
    }

    /// <summary>Kills the guard, dropping every action, route and claim on the target.</summary>
    public void Kill(Vector3d fallVelocity = default, float? facing = null)
    {
        // Clears every action's state directly and empties the pending list without calling
        // EndAction.
        Activity = AiSoldierActivity.Dead;
        DeathFallVelocity = fallVelocity;
        _deathClipEnded = false;
        Route = null;
        _route.Clear();
        DestinationNode = -1;
        _scriptedFire = null;
        _panicDestination = -1;
        _fallFlatDeadline = -1;
        _goToNode = -1;
        _combatInstalled = false;
        _runningAction = null;
        Combat = default;
        _channelWrites.Clear();
        _rawInputWrites.Clear();
        _patrolOneShotChild = null;
        _patrolRollChild = null;
        _patrolProne = false;
        _patrolKneeling = false;
        _deadClaimsReleased = false;
        _combatFreePosition = null;
        _gunnerCombat?.End();
        SetTarget(null);
        _pendingActions.Clear();
        if (facing is { } newFacing)
            Facing = Igi1AiGeometry.Wrap(newFacing);
    }

    /// <summary>Releases everything the guard holds, before it is removed.</summary>
    internal void Retire()
    {
        // Retire drops both the live and the dead node claims and any task claims before the guard
        // is removed.
        _gunnerCombat?.End();
        SetTarget(null);
        _pendingActions.Clear();
        ReleaseActivateClaims();
        _occupancy?.Release(this);
        _occupancy?.ReleaseDead(this);
    }

    /// <summary>A fresh guard at the position, wired like this one.</summary>
    public Igi1HumanAi Respawned(
        Vector3d position, float facing, Func<Igi1HumanAi, AiCombatWeaponState>? weapon = null)
    {
        // Seeds the fresh guard from its runtime id. The sweep phase is taken from the low two
        // bits. The random source itself is shared with this guard.
        var seed = Math.Max(0, RuntimeId - 1);
        var fresh = new Igi1HumanAi(_graph, position, facing, seed & 3, seed, _random, SoldierClass)
        {
            PlayerIsEnemy = PlayerIsEnemy,
            RuntimeId = RuntimeId
        };
        fresh.SetLineOfSight(_sight);
        fresh.SetEyeTransform(_eyePosition, _eyeOrientation);
        fresh.SetGroundQuery(_ground);
        fresh.SetPatrolPaths(_paths);
        fresh.SetResponseRouter(_responseRouter);
        fresh.SetScriptSound(_scriptSound);
        fresh.SetDoorQuery(_doors);
        fresh.SetAlarmStatusResolver(_alarmStatus);
        fresh.SetGunnerStatusResolver(_gunnerStatus);
        fresh.SetStationaryGunResolver(_stationaryGun);
        fresh.SetDefaultTarget(_defaultTarget);
        fresh.SetNodeOccupancy(_occupancy);
        fresh.SetGrenadeAvailable(HasGrenade);
        if (_claims is not null && _locateTask is not null && _activateTask is not null)
            fresh.SetActivateSupport(_claims, _locateTask, _activateTask);
        if (_host is not null && _script is not null)
            fresh.SetScript(_host, _script, _archetypeScript);
        // The weapon query is rebound to read the fresh guard's weapon.
        if (CombatParameters is not null && weapon is not null)
            fresh.SetCombat(_type, CombatParameters, () => weapon(fresh));
        return fresh;
    }

    public Vector3d DeathFallVelocity { get; private set; }

    /// <summary>
    /// Ticks a dead guard whose death clip ended: releases its claims once, waits out the
    /// body's stay, then lets the body leave the world unless it must stay.
    /// </summary>
    public bool TickDeadAi(bool drawnLastRender, bool generated, bool bodiesStay = false)
    {
        // Returns true only on the one call that takes the body out of the world.
        if (Activity != AiSoldierActivity.Dead || !_deathClipEnded || HasLeftWorld)
            return false;
        // Claims are released once, on the first call after the death clip ends.
        if (!_deadClaimsReleased)
        {
            _deadClaimsReleased = true;
            ReleaseActivateClaims();
            _occupancy?.ReleaseDead(this);
        }

        if (_bodyStayTicks >= 0)
        {
            _bodyStayTicks--;
            return false;
        }

        // A generated body always leaves. Any other body stays while it was drawn last render,
        // while bodies must stay, or while a behaviour keeps unseen bodies.
        if (!generated && (drawnLastRender || bodiesStay || Behaviours is { KeepsUnseenBody: true }))
            return false;
        HasLeftWorld = true;
        return true;
    }

    public bool HasLeftWorld { get; private set; }

    /// <summary>Moves a dead body by its clip's root motion and fall, settled on the ground.</summary>
    public void TickDeadBody(Vector3f rootMotionDelta, bool deathClipEnded)
    {
        if (Activity != AiSoldierActivity.Dead)
            return;
        var rootMotion = FentaTec.Game.Igi1.Player.SoldierDeathFall.RotateAboutZ(
            new Vector3d(rootMotionDelta.X, rootMotionDelta.Y, rootMotionDelta.Z), Facing);
        // The death fall is applied until the clip ends. The tick that reports the end still
        // applies it, because the flag is read before it is updated.
        var fall = _deathClipEnded ? default : DeathFallVelocity;
        _deathClipEnded |= deathClipEnded;
        var x = Position.X + rootMotion.X + fall.X;
        var y = Position.Y + rootMotion.Y + fall.Y;
        var z = FentaTec.Game.Igi1.Player.SoldierDeathFall.SettleOnGround(
            _ground, x, y, Position.Z + rootMotion.Z + fall.Z, Position.Z, GroundProbeAboveUnits);
        Position = new Vector3d(x, y, z);
    }
}
