/*
 * Runs one simulation tick for a player-controlled human and handles its swimming and
 * wire-climbing states. Update loads input into Channels, limits jumping and stances, refreshes
 * water depth and the Swimming signal, then ticks the Locomotion and Action state machines before
 * the climb handlers, view updates, body movement, animation, firing and per-tick timers, in a
 * fixed order. RunSwim and RunTreadWater hold the body near SwimDepth, switch between swim states
 * from the Forward and Backward signals, and pass control back to ground or dying states through
 * LeaveWater. ClimbWire and SlideWire share LockOntoWire, WireLetsGo and LetGoOfWire, which set
 * and later reset the same group of flags.
 */
namespace FentaTec.Game.Igi2.Player;

using System;
using System.Globalization;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2.Animation;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Pickups;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Physics;
using FentaTec.Game.Weapons;

public sealed partial class Igi2HumanPlayer : Igi2Human, IIgi2BoneCallbacks, IIgi2ExplosionTarget, IIgi2ElectricTarget, IIgi2LadderClimber, IIgi2PickupTaker, IIgi2WeaponHitTarget, IAiPlayer, IIgi2GunOperator {
  /// <summary>
  /// Passed to View.UpdateView on every view refresh, from both Update and AimAgain.
  /// </summary>
  public bool UnfilteredMouse { get; set; }
  /// <summary>
  /// Ticks left before jumping is allowed again after landing; Update reloads it with 15 on every
  /// tick spent airborne or hit.
  /// </summary>
  public int JumpWaitTimer { get; set; }
  /// <summary>
  /// When set, Update zeroes the Activate channel only after UpdateActivate and weapon selection
  /// have run, so only later steps of that tick, such as the state ticks and WireLetsGo, see it
  /// released.
  /// </summary>
  public bool IsActivateLocked { get; set; }
  private void RunSwim() {
    SwimUpdateActivate();
    var signal = Signal;
    // Signal was copied into signal before this clear, so later tests in this pass still see the
    // old bits. Each StopAnimation consumed here advances to the next stroke sound.
    if ((signal & Igi2PlayerSignal.StopAnimation) != 0) {
      Signal &= ~Igi2PlayerSignal.StopAnimation;
      SwimStrokeSound();
    }
    KeepSwimDepth();
    // Forward takes precedence when both directions are held; backward passes HalfTurn to
    // StepOnGround instead of 0.
    if ((signal & Igi2PlayerSignal.Forward) != 0) {
      StepOnGround(SwimForwardSpeed, 0.0f);
    } else if ((signal & Igi2PlayerSignal.Backward) != 0) {
      StepOnGround(SwimBackwardSpeed, HalfTurn);
    }
    // Once LeaveWater has chosen a ground or dying state, the swim transitions below must not
    // overwrite it, hence the early return.
    if (LeaveWater(signal)) {
      return;
    }
    var direction = signal & (Igi2PlayerSignal.Forward | Igi2PlayerSignal.Backward);
    var state = Locomotion.CurrentState;
    // Only a single reversed direction flips between SwimForward and SwimBackward; with both held,
    // direction is Forward|Backward, no branch matches and the state stays; with neither held the
    // player drops to TreadWater.
    if (state == (int)Igi2SwimLocomotionState.SwimForward && direction == Igi2PlayerSignal.Backward) {
      Go((int)Igi2SwimLocomotionState.SwimBackward);
    } else if (state == (int)Igi2SwimLocomotionState.SwimBackward && direction == Igi2PlayerSignal.Forward) {
      Go((int)Igi2SwimLocomotionState.SwimForward);
    } else if (direction == 0) {
      Go((int)Igi2SwimLocomotionState.TreadWater);
    }
  }
  /// <summary>
  /// Mirrors RunSwim without moving the body or playing strokes: after the depth correction and
  /// exit check, exactly one held direction starts swimming that way, while none or both keep
  /// treading.
  /// </summary>
  private void RunTreadWater() {
    SwimUpdateActivate();
    var signal = Signal;
    KeepSwimDepth();
    if (LeaveWater(signal)) {
      return;
    }
    var direction = signal & (Igi2PlayerSignal.Forward | Igi2PlayerSignal.Backward);
    if (direction == Igi2PlayerSignal.Forward) {
      Go((int)Igi2SwimLocomotionState.SwimForward);
    } else if (direction == Igi2PlayerSignal.Backward) {
      Go((int)Igi2SwimLocomotionState.SwimBackward);
    }
  }
  /// <summary>
  /// Leaves a band of ±4.096 around SwimDepth; outside it the whole error goes onto Z in one step.
  /// Example: WaterDepth 20 and SwimDepth 10 give error 10, so Z rises by 10; WaterDepth 8 gives
  /// error -2, inside the band, so nothing changes. Ground movement speed is cleared so no carried
  /// velocity adds to the corrected position.
  /// </summary>
  private void KeepSwimDepth() {
    var error = WaterDepth - SwimDepth;
    if (Math.Abs(error) <= 4.096f) {
      return;
    }
    var position = Position;
    PopPosition(new Vector3d(position.X, position.Y, error + position.Z));
    GroundMovementSpeed = default;
  }
  /// <summary>
  /// Shallow water exits only together with Grounded, using the same strict WaterDepth &lt;
  /// SwimDepth test as SoundWater's Swimming flag. The exit is tested before death, so a grounded
  /// dead player in shallow water takes the ground path.
  /// </summary>
  private bool LeaveWater(Igi2PlayerSignal signal) {
    if (WaterDepth < SwimDepth && (signal & Igi2PlayerSignal.Grounded) != 0) {
      // The vertical parts of peek speed and peek offset are zeroed before the view returns to
      // ground use.
      View.PeekSpeed = new Vector3f(View.PeekSpeed.X, View.PeekSpeed.Y, 0.0f);
      View.PeekOffset = new Vector3f(View.PeekOffset.X, View.PeekOffset.Y, 0.0f);
      // The weapon in PreviousWeaponType is reactivated only if the inventory still holds it;
      // otherwise PreviousWeaponType keeps its value.
      if (PreviousWeaponType is { } typeTask && Weapon.Inventory?.FindWeapon(typeTask.WeaponId) is { } weapon) {
        Weapon.Activate(weapon);
        PreviousWeaponType = null;
      }
      SetUpperBody(12);
      // The action state waits for the raise animation; RunRaiseAfterSwim marks the weapon ready
      // only once AnimationEnded arrives.
      Action.Current = new TaskStateFunction((_, _) => RunRaiseAfterSwim());
      IsSwimming = false;
      IsLockAction = false;
      Go(0);
      return true;
    }
    if ((signal & Igi2PlayerSignal.Dead) != 0) {
      IsLockAction = false;
      Go((int)Igi2DeadLocomotionState.Dying);
      return true;
    }
    return false;
  }
  /// <summary>
  /// Polls ActionSignal each action tick; SetWeaponTypeAnim raises AnimationEnded at once when no
  /// animation exists, so this also completes when nothing plays.
  /// </summary>
  private void RunRaiseAfterSwim() {
    if ((ActionSignal & Igi2PlayerSignal.AnimationEnded) != 0) {
      IsWeaponReady = true;
      GoAction(1);
    }
  }
  /// <summary>
  /// Offers every activatable within reach to one Igi2EvaluateActivate and stores the candidate it
  /// ranks best in EvaluateTarget.
  /// </summary>
  private void SwimUpdateActivate() {
    var rotation = View.Orientation;
    // The view orientation is passed as its nine matrix entries in row order, M11 through M33.
    var evaluate = new Igi2EvaluateActivate(View.Position, [rotation.M11, rotation.M12, rotation.M13, rotation.M21, rotation.M22, rotation.M23, rotation.M31, rotation.M32, rotation.M33], true) { Activator = this };
    var translation = RootTranslation;
    // Search radius is the length of RootTranslation plus ModelRadius, computed in double;
    // RootTranslation (3, 4, 0) with ModelRadius 10 gives 5 + 10 = 15.
    var range = (float)(Math.Sqrt((double)translation.X * translation.X + (double)translation.Y * translation.Y + (double)translation.Z * translation.Z) + ModelRadius);
    foreach (var candidate in Surroundings.FindActivatables(Position, range)) {
      candidate.EvaluateActivate(evaluate);
    }
    EvaluateTarget = evaluate.Best;
  }
  public void Update(ReadOnlySpan<float> frame) {
    Channels.Accept(frame);
    Update();
  }
  public void Update() {
    // Jump is withheld while airborne or hit and for 15 grounded ticks after: each grounded tick
    // clears Jump and counts the timer from 15 down to 0, so Jump is first left alone on the 16th
    // grounded tick.
    if ((Signal & Igi2PlayerSignal.Grounded) == 0 || (Signal & Igi2PlayerSignal.Hit) != 0) {
      AllowedStance &= ~Igi2AllowedStance.Jump;
      JumpWaitTimer = 15;
    } else if (JumpWaitTimer != 0) {
      AllowedStance &= ~Igi2AllowedStance.Jump;
      --JumpWaitTimer;
    }
    UpdateDie();
    UpdateActivate();
    SelectWeaponFromCategory();
    SelectWeapon(false);
    if (IsActivateLocked) {
      Channels[Igi2HumanChannel.Activate] = 0.0f;
    }
    // Refreshes WaterDepth, stance limits and the Swimming signal before the state ticks that read
    // them.
    SoundWater();
    IsWeaponDisplay = !IsSwimming;
    // Forward and backward input is dropped on ground whose normal Z falls below SteepGround.
    if (GroundCollider != null && GroundIntersection.Normal.Z < SteepGround) {
      Channels[Igi2HumanChannel.MoveForwards] = 0.0f;
      Channels[Igi2HumanChannel.MoveBackwards] = 0.0f;
    }
    if (Weapon.ActiveIsMissileLauncher) {
      AllowedStance &= ~Igi2AllowedStance.Lie;
    }
    // Fire is suppressed while any of the four computer screens is held.
    if (Channels.IsHeld(Igi2HumanChannel.ComputerMap) || Channels.IsHeld(Igi2HumanChannel.ComputerLog) || Channels.IsHeld(Igi2HumanChannel.ComputerObjectives) || Channels.IsHeld(Igi2HumanChannel.ComputerIgiHq)) {
      Channels[Igi2HumanChannel.Fire] = 0.0f;
    }
    // The channel edits above must come before these ticks, which consume the channels and
    // signals.
    Locomotion.Tick(this);
    Action.Tick(this);
    if (Channels.WasPressed(Igi2HumanChannel.ToggleWalkRun)) {
      IsWalk = !IsWalk;
    }
    // Relies on pose ordering: Crouching and every pose after it turn running off.
    if (Pose >= Igi2HumanPose.Crouching) {
      IsRunning = false;
    }
    if (IsInitClimbLadder || IsClimbLadder) {
      ClimbLadder();
    }
    if (IsInitClimbFence || IsClimbFence) {
      ClimbFence();
    }
    if (IsInitClimbWire || IsClimbWire) {
      ClimbWire();
    }
    if (IsInitSlideWire || IsSlideWire) {
      SlideWire();
    }
    // Lock is cleared after the state ticks and climb handlers, so a Lock set during them lasts
    // only until here.
    Signal &= ~Igi2PlayerSignal.Lock;
    // The facing from before UpdateBody is kept and passed to CarrySpeedThroughTurn.
    var facing = Orientation;
    UpdateBody();
    CarrySpeedThroughTurn(facing);
    View.UpdateView(Channels, UnfilteredMouse);
    CheckViewCollision();
    // Wire climbing and sliding set IsDisableDeltaTranslationScale, which skips this scaling.
    if (!IsDisableDeltaTranslationScale) {
      var scale = General.DeltaTranslationScale;
      DeltaTranslation = new Vector3f(scale * DeltaTranslation.X, scale * DeltaTranslation.Y, scale * DeltaTranslation.Z);
    }
    // A dead swimmer gets the same ±4.096 depth correction as KeepSwimDepth, with Speed and
    // ImpactSpeed also zeroed.
    if (IsDead && IsSwimming) {
      if (Math.Abs(WaterDepth - SwimDepth) > 4.096) {
        Speed = default;
        ImpactSpeed = default;
        PopPosition(new Vector3d(Position.X, Position.Y, WaterDepth - SwimDepth + Position.Z));
        GroundMovementSpeed = default;
      }
    }
    MoveBody();
    // While lying flat, the body's Z axis follows the averaged ground normal except on a collider
    // whose owner is of TrainType.
    if (Pose == Igi2HumanPose.LyingFlat && GroundCollider?.Owner is not Igi2CollisionOwner { TypeName: TrainType }) {
      InterpolateZAxisToAveragedGroundNormal();
      UpdatePlatformPosition(false, true);
    }
    Animation.StepMain();
    TouchPose();
    UpdateViewBody(true);
    // A pending shot fires once, after animation and view are updated, and resets
    // PerfectShotTimer.
    if (IsFire) {
      Weapon.Fire(FireType);
      IsFire = false;
      PerfectShotTimer = 0;
    }
    Weapon.UpdateStatus();
    Notify();
    Pickup();
    UpdateDamageFlash();
    UpdateFlashBangFlash();
    // ElectricDamageTimeout counts down by one per tick and stops at zero.
    if (ElectricDamageTimeout != 0) {
      ElectricDamageTimeout--;
    }
    View.DampenOffsets();
    MaintainCough();
  }
  /// <summary>
  /// Advances _swimStroke with wrap-around before playing, so index 2 in a three-entry table wraps
  /// to 0; the entry is formatted with at least two digits in invariant culture, 3 giving swim_03.
  /// </summary>
  private void SwimStrokeSound() {
    _swimStroke = _swimStroke + 1 < SwimStrokes.Length ? _swimStroke + 1 : 0;
    Surroundings.PlaySound(string.Create(CultureInfo.InvariantCulture, $"swim_{SwimStrokes[_swimStroke]:00}"));
  }
  public bool IsSwimming { get; set; }
  public bool IsDisableDeltaTranslationScale { get; set; }
  private void SoundWater() {
    if (Surroundings.IsUnderWater(out var depth)) {
      WaterDepth = depth;
      // State 1 and TreadWater stir without the running flag, state 0 stirs nothing, and every
      // other state stirs with IsRunning.
      switch (Locomotion.CurrentState) {
        case 1 or (int)Igi2SwimLocomotionState.TreadWater:
          Surroundings.StirWater(false);
          break;
        case 0:
          break;
        default:
          Surroundings.StirWater(IsRunning);
          break;
      }
    } else {
      WaterDepth = 0.0f;
    }
    // These depth thresholds only remove stance options: from 819.2 lying is forbidden, and from
    // 3276.8 crouching as well.
    if (WaterDepth >= 819.2f) {
      AllowedStance &= ~Igi2AllowedStance.Lie;
    }
    if (WaterDepth >= 3276.8f) {
      AllowedStance &= ~(Igi2AllowedStance.Crouch | Igi2AllowedStance.Lie);
    }
    // Swimming is set exactly when the water depth reaches SwimDepth; LeaveWater uses the same
    // comparison to decide when the player is out.
    Signal = WaterDepth < SwimDepth ? (Signal & ~Igi2PlayerSignal.Swimming) : (Signal | Igi2PlayerSignal.Swimming);
  }
  private void MoveBody() {
    // Dead states from Drowned through LyingDead skip movement entirely.
    if (Locomotion.CurrentState is >= (int)Igi2DeadLocomotionState.Drowned and <= (int)Igi2DeadLocomotionState.LyingDead) {
      return;
    }
    // An attached body follows its parent instead of calling Move: a ladder without footing drops
    // grounding, and any other parent first gets a ground probe reaching 819.2.
    if (AttachParent != null) {
      if (AttachParent is IIgi2Ladder { KeepsFooting: false }) {
        Signal &= ~Igi2PlayerSignal.Grounded;
        DropGround();
      } else {
        var position = Position;
        GroundCollision(position, ref position, 819.2f);
      }
      FollowAttachment();
      return;
    }
    // Ground movement speed is added to DeltaTranslation only while grounded and alive; otherwise
    // it is cleared so it cannot push the body later.
    if ((Signal & Igi2PlayerSignal.Grounded) == 0 || IsDead) {
      GroundMovementSpeed = default;
    } else {
      var ground = GroundMovementSpeed;
      DeltaTranslation = new Vector3f(ground.X + DeltaTranslation.X, ground.Y + DeltaTranslation.Y, ground.Z + DeltaTranslation.Z);
    }
    Move();
  }
  /// <summary>
  /// Only a lying player is checked. Two probes start 2048 units from the eye along the
  /// orientation's second column, and each hit can clamp IdealPitch, clear LookY input pushing
  /// further that way, and re-aim.
  /// </summary>
  public void CheckViewCollision() {
    if (Pose != Igi2HumanPose.LyingFlat) {
      return;
    }
    var view = View;
    var raw = Orientation;
    var probeX = (float)(raw.M12 * 2048.0);
    var probeY = (float)(raw.M22 * 2048.0);
    var probeZ = (float)(raw.M32 * 2048.0);
    var eye = view.Position;
    var start = new Vector3d(probeX + eye.X, probeY + eye.Y, probeZ + eye.Z);
    _viewProbe.Starts[0] = start;
    _viewProbe.Starts[1] = start;
    Surroundings.Collision.NextZ(_viewProbe, ViewProbeDistances, ViewCollisionGroups);
    // The probe offset becomes the unit vector ahead; a zero offset stays zero.
    if (probeX != 0.0f || probeY != 0.0f || probeZ != 0.0f) {
      var scale = (float)(1.0 / Math.Sqrt((double)probeX * probeX + (double)probeY * probeY + (double)probeZ * probeZ));
      probeX *= scale;
      probeY *= scale;
      probeZ *= scale;
    }
    var ahead = new Vector3f(probeX, probeY, probeZ);
    var up = _viewProbe.Intersections[0];
    if (up.IsHit && up.Normal.Z > 0.0f) {
      // An upward-facing first hit gives the lower limit -acos(cosine); a cosine of 1 makes the
      // limit 0. IdealPitch at or below it is raised to it and negative LookY is cleared.
      var maxPitch = -Igi2Pose.Acos(Cosine(up, view, ahead));
      if (maxPitch >= view.IdealPitch) {
        view.IdealPitch = maxPitch;
        Channels[Igi2HumanChannel.LookY] = Channels[Igi2HumanChannel.LookY] >= 0.0f ? Channels[Igi2HumanChannel.LookY] : 0.0f;
        AimAgain(view);
      }
    }
    var down = _viewProbe.Intersections[1];
    if (!down.IsHit) {
      return;
    }
    var minPitch = Igi2Pose.Acos(Cosine(down, view, ahead));
    // A downward-facing second hit caps IdealPitch at acos(cosine) and clears positive LookY; the
    // return skips the upward case.
    if (down.Normal.Z < 0.0f && view.IdealPitch >= minPitch) {
      view.IdealPitch = minPitch;
      Channels[Igi2HumanChannel.LookY] = Channels[Igi2HumanChannel.LookY] <= 0.0f ? Channels[Igi2HumanChannel.LookY] : 0.0f;
      AimAgain(view);
      return;
    }
    // An upward-facing second hit instead raises IdealPitch to minPitch; the ternary always picks
    // minPitch because this branch already requires IdealPitch < minPitch.
    if (down.Normal.Z > 0.0f && view.IdealPitch < minPitch) {
      view.IdealPitch = view.IdealPitch <= minPitch ? minPitch : view.IdealPitch;
      Channels[Igi2HumanChannel.LookY] = Channels[Igi2HumanChannel.LookY] >= 0.0f ? Channels[Igi2HumanChannel.LookY] : 0.0f;
      AimAgain(view);
    }
  }
  /// <summary>
  /// Returns the dot product of the unit eye-to-hit direction with ahead; a hit exactly at the eye
  /// gives 0.
  /// </summary>
  private static float Cosine(WorldIntersection hit, Igi2HumanView view, Vector3f ahead) {
    var eye = view.Position;
    var dx = (float)(hit.Position.X - eye.X);
    var dy = (float)(hit.Position.Y - eye.Y);
    var dz = (float)(hit.Position.Z - eye.Z);
    if (dx != 0.0f || dy != 0.0f || dz != 0.0f) {
      var scale = (float)(1.0 / Math.Sqrt((double)dx * dx + (double)dy * dy + (double)dz * dz));
      dx *= scale;
      dy *= scale;
      dz *= scale;
    }
    return dz * ahead.Z + dy * ahead.Y + dx * ahead.X;
  }
  /// <summary>
  /// Snaps the actual pitch to the new IdealPitch and recomputes the view with the LookY clamp just
  /// applied.
  /// </summary>
  private void AimAgain(Igi2HumanView view) {
    view.Pitch = view.IdealPitch;
    view.PitchOffset = 0.0f;
    view.UpdateView(Channels, UnfilteredMouse);
  }
  public void SetWeaponTypeAnim(Igi2WeaponAnimRequest request, int time, bool reverse) {
    if (!Weapon.IsHolding) {
      return;
    }
    var controller = View.ObjectAnimation;
    if (Weapon.GetAnim(request, View.ObjectRig, FireType) is { } anim) {
      var timeScale = reverse ? -anim.TimeScale : anim.TimeScale;
      // Reversal negates the time scale, and a negative scale starts from the mirrored time:
      // TotalTime 100 and time 20 start at 80. TimeStep is 160 times the scale as an int, so 0.5
      // gives 80 and -1 gives -160.
      controller.SetAnimationAndTime(anim.Clip, timeScale < 0.0f ? anim.Clip.TotalTime - time : time);
      controller.TimeStep = X87Single.ToInt32(new X87Single(160.0 * timeScale));
      // Keeps only the listed signals; AnimationEnded is not among them, so an earlier end flag is
      // cleared for the new animation.
      ActionSignal &= Igi2PlayerSignal.Left | Igi2PlayerSignal.Right | Igi2PlayerSignal.Forward | Igi2PlayerSignal.Backward
        | Igi2PlayerSignal.Fire | Igi2PlayerSignal.AlternateFire | Igi2PlayerSignal.Reload | Igi2PlayerSignal.Activate
        | Igi2PlayerSignal.Crouch | Igi2PlayerSignal.Jump | Igi2PlayerSignal.Peek | Igi2PlayerSignal.NextWeapon
        | Igi2PlayerSignal.LowerStance | Igi2PlayerSignal.RaiseStance | Igi2PlayerSignal.ModifyWalkRun | Igi2PlayerSignal.Turning
        | Igi2PlayerSignal.StandUp | Igi2PlayerSignal.LieDown | Igi2PlayerSignal.Carried;
      return;
    }
    // Without an animation the controller is marked ended and AnimationEnded raised at once, so
    // waiting actions proceed immediately.
    controller.Flags |= Igi2AnimControllerBits.Ended;
    ActionSignal |= Igi2PlayerSignal.AnimationEnded;
  }
  public bool IsInitClimbWire { get; private set; }
  public bool IsClimbWire { get; private set; }
  public bool IsInitSlideWire { get; private set; }
  public bool IsSlideWire { get; private set; }
  /// <summary>
  /// Unit direction between the wire's end vertices, flipped when needed so its Z part is never
  /// positive.
  /// </summary>
  public Vector3f SlideWireDirection { get; private set; }
  public float SlideWireSpeed { get; private set; }
  public int ClimbWireSoundSequence { get; private set; }
  private void ClimbWire() {
    if (ActivatingTarget is not IIgi2Wire wire) {
      IsInitClimbWire = false;
      IsClimbWire = false;
      return;
    }
    if (IsInitClimbWire) {
      var slow = wire.Local(Position).Item2;
      var low = (double)wire.LocalMagicVertex(0).Y + WireEndMargin;
      var high = (double)wire.LocalMagicVertex(1).Y - WireEndMargin;
      // The along-wire coordinate is clamped to WireEndMargin inside both end vertices: with ends
      // at 0 and 1000 and margin 50, 20 becomes 50 and 990 becomes 950.
      if (low > slow) {
        slow = low;
      } else if (high < slow) {
        slow = high;
      }
      PopPosition(wire.World(new Vector3d(0.0, slow, 0.0)));
      GroundMovementSpeed = default;
      Speed = default;
      ImpactSpeed = default;
      SlidingSpeed = default;
      var yaw = Igi2Pose.Angles(wire.Frame).Item3;
      // The player faces the wire frame's yaw, turned by HalfTurn when starting on the positive
      // side of the local origin.
      PopOrientation(slow > 0.0 ? yaw + HalfTurn : yaw);
      IsInitClimbWire = false;
      IsClimbWire = true;
      LockOntoWire();
      Go((int)Igi2ClimbLocomotionState.ClimbWire);
    } else if (WireLetsGo(wire)) {
      IsClimbWire = false;
      LetGoOfWire(wire);
    }
  }
  private void SlideWire() {
    if (ActivatingTarget is not IIgi2Wire wire) {
      IsInitSlideWire = false;
      IsSlideWire = false;
      return;
    }
    if (IsInitSlideWire) {
      var slow = wire.Local(Position).Item2;
      var high = (double)wire.LocalMagicVertex(0).Y + WireEndMargin;
      // Clamps the start like ClimbWire: below vertex 0 plus margin uses that value, up to vertex
      // 1 minus margin keeps slow, beyond it uses vertex 1 minus margin. Vertex 0's local X and Z
      // are used, then world Z is lowered by WireEndMargin.
      if (high <= slow) {
        high = (double)wire.LocalMagicVertex(1).Y - WireEndMargin;
        if (high >= slow) {
          high = slow;
        }
      }
      var position = wire.World(new Vector3d(wire.LocalMagicVertex(0).X, high, wire.LocalMagicVertex(0).Z));
      PopPosition(new Vector3d(position.X, position.Y, position.Z - WireEndMargin));
      GroundMovementSpeed = default;
      var yaw = Igi2Pose.Angles(wire.Frame).Item3;
      var base0 = wire.World(new Vector3d((double)wire.LocalMagicVertex(0).X, (double)wire.LocalMagicVertex(0).Y, (double)wire.LocalMagicVertex(0).Z));
      var end1 = wire.World(new Vector3d((double)wire.LocalMagicVertex(1).X, (double)wire.LocalMagicVertex(1).Y, (double)wire.LocalMagicVertex(1).Z));
      var dx = (float)(end1.X - base0.X);
      var dy = (float)(end1.Y - base0.Y);
      var dz = (float)(end1.Z - base0.Z);
      // When vertex 1 is higher, the direction is reversed and yaw turned by HalfTurn, so the
      // slide runs level or downhill. Example: ends (0,0,100) and (300,0,0) give (300,0,-100),
      // normalised to about (0.949, 0, -0.316).
      if (dz > 0.0) {
        dx = -dx;
        dy = -dy;
        dz = -dz;
        yaw += HalfTurn;
      }
      SlideWireSpeed = 0.0f;
      var inv = (float)(1.0 / Math.Sqrt((double)dx * dx + (double)dy * dy + (double)dz * dz));
      SlideWireDirection = new Vector3f(inv * dx, inv * dy, inv * dz);
      PopOrientation(yaw);
      IsInitSlideWire = false;
      IsSlideWire = true;
      LockOntoWire();
      // Any slide sound still running is deleted before a new one starts, so only one plays.
      _slideSound?.Delete();
      _slideSound = Surroundings.StartSound("wire_slide_1");
      Go((int)Igi2ClimbLocomotionState.SlideWire);
    } else if (WireLetsGo(wire)) {
      IsSlideWire = false;
      _timedActionSound?.Delete();
      _timedActionSound = null;
      _slideSound?.Delete();
      _slideSound = null;
      LetGoOfWire(wire);
    }
  }
  /// <summary>
  /// Setup shared by both wire modes; LetGoOfWire resets each of these flags, and CameraMode goes
  /// from 3 back to 1.
  /// </summary>
  private void LockOntoWire() {
    IsActivating = true;
    IsLockOrientation = true;
    View.IsLockOrientation = true;
    IsDisableCollision = true;
    SnapFromGround();
    View.LookAhead();
    IsDisableDeltaTranslationScale = true;
    CameraMode = 3;
    IsLockAction = true;
  }
  /// <summary>
  /// Releases on a fresh Activate press (nonzero now, zero in Channels.Last), on leaving the band
  /// between the end vertices less WireEndMargin, or on death. With IsActivateLocked set the
  /// channel is already zeroed, so only the band or death can release.
  /// </summary>
  private bool WireLetsGo(IIgi2Wire wire) {
    var slow = wire.Local(Position).Item2;
    var atEnd = (double)wire.LocalMagicVertex(0).Y + WireEndMargin > slow
      || (double)wire.LocalMagicVertex(1).Y - WireEndMargin < slow;
    return (Channels[Igi2HumanChannel.Activate] != 0.0f && Channels.Last[(int)Igi2HumanChannel.Activate] == 0.0f)
      || atEnd
      || Has(Igi2PlayerSignal.Dead);
  }
  private void LetGoOfWire(IIgi2Wire wire) {
    IsActivating = false;
    IsCheckActivateButton = true;
    IsLockOrientation = false;
    View.IsLockOrientation = false;
    IsDisableCollision = false;
    IsDisableDeltaTranslationScale = false;
    CameraMode = 1;
    IsLockAction = false;
    wire.Release();
    // The release leads into the dying state when dead, otherwise into a fall.
    Go(Has(Igi2PlayerSignal.Dead) ? (int)Igi2DeadLocomotionState.Dying : (int)Igi2ClimbLocomotionState.InitFall);
  }
  /// <summary>
  /// Switches locomotion to RunClimbWire from a standing pose after the ladder-state setup.
  /// </summary>
  private void EnterClimbWire() {
    Pose = Igi2HumanPose.Standing;
    BeginLadderState(false);
    Locomotion.Current = new TaskStateFunction((_, _) => RunClimbWire());
  }
}
