/*
 * Drives the human player's fence climbing, weapon firing, flash-bang blinding, animation
 * triggers, grenade throwing, hit reactions and death. Each Enter method sets up one state and
 * installs a Run method as the current Locomotion or Action handler; the Run methods then switch
 * states through Go or GoAction, based on Signal and ActionSignal bits and input channels. The
 * animation trigger callbacks feed those signals and IsFire. ClimbFence reacts to one-shot init
 * and deinit flags, and RunClimbFence raises the deinit flag when the climb animation ends or the
 * player dies.
 */
namespace FentaTec.Game.Igi2.Player;

using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.Animation;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2.Ai;
using FentaTec.Game.Igi2.Animation;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Pickups;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Weapons;

public sealed partial class Igi2HumanPlayer : Igi2Human, IIgi2BoneCallbacks, IIgi2ExplosionTarget, IExplosionHitTarget, IIgi2ElectricTarget, IIgi2LadderClimber, IIgi2PickupTaker, IIgi2WeaponHitTarget, IWeaponHitTarget, IAiPlayer, IAiHuman, IIgi2GunOperator
{
  private void ClimbFence()
  {
    // The init branch runs once. It snaps the player onto the fence and locks orientation,
    // collision and actions before the climb starts.
    if (IsInitClimbFence)
    {
      if (ActivatingTarget is not IIgi2Fence fence)
      {
        IsInitClimbFence = false;
        return;
      }

      // The fence frame's first column (f[0], f[3], f[6]) is the axis the player is placed along.
      // The second column (f[1], f[4], f[7]) tells which side of the fence the player stands on.
      var f = fence.Frame;

      var dx = (X87Single)Position.X - (X87Single)fence.Position.X;
      var dy = (X87Single)Position.Y - (X87Single)fence.Position.Y;
      var dz = (X87Single)Position.Z - (X87Single)fence.Position.Z;

      // relZ and relX are the player's offsets from the fence origin projected onto those two
      // columns.
      var relZ = ((X87Single)f[3] * dy) + ((X87Single)f[6] * dz) + ((X87Single)f[0] * dx);
      var relX = ((X87Single)f[4] * dy) + ((X87Single)f[7] * dz) + ((X87Single)f[1] * dx);

      var yaw = Igi2Pose.Gamma(f[0], f[3]);

      // The new position is the fence origin plus relZ along the first column, so any offset along
      // the second column is dropped. The terms scaled by zero add nothing.
      PopPosition(new Vector3d(
        ((((X87Single)f[2] + (X87Single)f[1]) * (X87Single)0d) + ((X87Single)f[0] * relZ) + (X87Single)fence.Position.X).Value,
        ((((X87Single)f[5] + (X87Single)f[4]) * (X87Single)0d) + ((X87Single)f[3] * relZ) + (X87Single)fence.Position.Y).Value,
        ((((X87Single)f[8] + (X87Single)f[7]) * (X87Single)0d) + ((X87Single)f[6] * relZ) + (X87Single)fence.Position.Z).Value));

      GroundMovementSpeed = default;
      // The player is turned to face the fence from their own side. For example, with relX = 3 the
      // facing is yaw + HalfTurn, and with relX = -3 it is yaw.
      PopOrientation(((X87Single)yaw + (X87Single)(relX.Value >= 0d ? HalfTurn : 0f)).F);

      Speed = default;
      ImpactSpeed = default;
      SlidingSpeed = default;

      IsInitClimbFence = false;
      IsClimbFence = true;
      IsActivating = true;
      IsLockOrientation = true;

      View.LookAhead();
      View.IsLockOrientation = true;
      IsDisableCollision = true;

      SnapFromGround();
      IsDisableDeltaTranslationScale = true;
      CameraMode = 3;
      IsLockAction = true;

      Go(49);

      return;
    }

    // The deinit branch undoes the locks set at init. If the player died during the climb, it
    // moves on to the follow-up state.
    if (IsDeInitClimbFence)
    {
      IsDeInitClimbFence = false;
      IsClimbFence = false;
      EndActivate();
      IsLockOrientation = false;
      View.IsLockOrientation = false;
      CameraMode = 1;
      IsDisableCollision = false;
      IsDisableDeltaTranslationScale = false;
      IsLockAction = false;
      Animation.PlayState(0, 0, 0f);

      if (Has(Igi2PlayerSignal.Dead))
      {
        Go(55);
      }

      return;
    }

    Surroundings.SendAiEvent(
      new Igi2AiEvent(WhizzbySounds, Team, 1090, 20480f, Position, default(Vector3f), this, this, null));
  }

  private void EnterClimbFence()
  {
    // The pose is stored because the climb is done standing. RunClimbFence restores it when the
    // animation ends.
    StanceBeforeClimb = Pose;
    Pose = Igi2HumanPose.Standing;
    BeginLadderState(false);

    TimedActionTime = FenceClimbTicks;
    TimedActionTimer = 0;

    Surroundings.StartSound("tba_fenceclimb");

    Locomotion.Current = (_, _) => RunClimbFence();
  }

  private void RunClimbFence()
  {
    MoveOnGround(0f, GroundAcceleration, 0f, GroundAcceleration);

    if (TimedActionTimer < TimedActionTime)
    {
      TimedActionTimer++;
    }

    // The animation-end check comes before the death check, so a climb that ends on the same tick
    // as death still restores the pose and lands the player.
    var sig = Signal;

    if ((sig & Igi2PlayerSignal.AnimationEnded) != 0)
    {
      IsDeInitClimbFence = true;
      var m = Orientation;

      // The player is moved in their own frame: 8192 along the third orientation column, 6144
      // along the second and nothing along the first. This places them on the far side of the
      // fence.
      PopPosition(new Vector3d(
        (((X87Single)m.M13 * (X87Single)8192d) + ((X87Single)m.M12 * (X87Single)6144d) + ((X87Single)m.M11 * (X87Single)0d) + (X87Single)Position.X).Value,
        (((X87Single)m.M23 * (X87Single)8192d) + ((X87Single)m.M22 * (X87Single)6144d) + ((X87Single)m.M21 * (X87Single)0d) + (X87Single)Position.Y).Value,
        (((X87Single)m.M33 * (X87Single)8192d) + ((X87Single)m.M32 * (X87Single)6144d) + ((X87Single)m.M31 * (X87Single)0d) + (X87Single)Position.Z).Value));

      GroundMovementSpeed = default;

      Pose = StanceBeforeClimb;
      Go(37);
    }
    else if ((sig & Igi2PlayerSignal.Dead) != 0)
    {
      IsDeInitClimbFence = true;
    }
  }

  public bool IsFire { get; set; }

  public bool IsFirstFire { get; set; }

  public int GrenadeHeld { get; set; }

  public override bool IsPlayer => true;

  public override int GrenadeHeldTime => GrenadeHeld;

  public override bool HasFireFrame => true;

  /// <summary>
  /// Returns the muzzle frame. Unless a perfect shot is due, the view orientation is turned by a
  /// random angle inside a cone.
  /// </summary>
  public override Igi2FireFrame GetFireFrame(bool addInaccuracy)
  {
    var m = View.Orientation;
    var rm = new[] { m.M11, m.M12, m.M13, m.M21, m.M22, m.M23, m.M31, m.M32, m.M33 };

    // No spread is added when inaccuracy is not asked for, or when PerfectShotTimer has reached
    // PerfectShotTicks. RunFireRegular resets that timer on every firing tick.
    if (!addInaccuracy || PerfectShotTimer >= PerfectShotTicks)
    {
      return new Igi2FireFrame(View.Position, rm);
    }

    // The cone half-angle in degrees is the weapon precision plus the modified precision. alpha
    // scales how far the shot deviates, and beta picks the direction around the cone. For example,
    // a spread of 2 with alpha 0.5 gives a 1 degree deviation.
    var spread = ((X87Single)ActualWeaponPrecision + (X87Single)ActualModifiedPrecision).F;
    var alpha = (float)Random.NextDouble();
    var beta = ((X87Single)(float)Random.NextDouble() * (X87Single)WholeTurn).F;

    var cm = EngineEuler.Rotation(((X87Single)spread * (X87Single)DegreesToRadians * (X87Single)alpha).F, beta, 0f);
    var nm = new float[9];

    // This is the row-major product nm = rm × cm. Each output row r is the sum over k of rm[3r+k]
    // times row k of cm.
    for (var i = 0; i < 3; i++)
    {
      nm[i] = (((X87Single)cm[i] * (X87Single)rm[0]) + ((X87Single)cm[6 + i] * (X87Single)rm[2]) + ((X87Single)cm[3 + i] * (X87Single)rm[1])).F;
      nm[3 + i] = (((X87Single)cm[6 + i] * (X87Single)rm[5]) + ((X87Single)cm[i] * (X87Single)rm[3]) + ((X87Single)cm[3 + i] * (X87Single)rm[4])).F;
      nm[6 + i] = (((X87Single)cm[3 + i] * (X87Single)rm[7]) + ((X87Single)cm[6 + i] * (X87Single)rm[8]) + ((X87Single)cm[i] * (X87Single)rm[6])).F;
    }

    return new Igi2FireFrame(View.Position, nm);
  }

  /// <summary>
  /// In first-person camera mode 1, weapons are counted as the "weapon" attachments of the view
  /// clip, matched case-insensitively. Otherwise the body's count is used. A view with no clip
  /// yields 0.
  /// </summary>
  public override int WeaponObjectCount()
  {
    if (IsThirdPerson || CameraMode != 1)
    {
      return BodyWeaponObjectCount();
    }

    var clip = View.ObjectAnimation.Clip;
    if (clip is null)
    {
      return 0;
    }

    var total = 0;
    foreach (var at in clip.AttachObjects)
    {
      if (string.Equals(at.Name, "weapon", StringComparison.OrdinalIgnoreCase))
      {
        total++;
      }
    }

    return total;
  }

  private void Kickback(Igi2WeaponFiring firing)
  {
    var alpha = firing.AlphaKickback;
    var gamma = firing.GammaKickback;

    CrossHairDamping = firing.CrossHairDamping;
    // Each kick worsens precision by 0.4 times the sum of the two kick angles. For example, alpha
    // 2 and gamma 1 add 1.2. The same angles, converted from degrees to radians, are added to the
    // view's pitch and yaw offsets.
    ActualWeaponPrecision = ((((X87Single)alpha + (X87Single)gamma) * (X87Single)0.4f) + (X87Single)ActualWeaponPrecision).F;
    View.PitchOffset = (((X87Single)alpha * (X87Single)DegreesToRadians) + (X87Single)View.PitchOffset).F;
    View.YawOffset = (((X87Single)gamma * (X87Single)DegreesToRadians) + (X87Single)View.YawOffset).F;
    View.OffsetDamping = firing.KickbackDamping;
  }

  private void TakeKickback(Igi2WeaponFiring firing)
  {
    // A kick is applied only when the firing object reports one pending. firing.TakeKickback then
    // consumes it.
    if (!firing.IsKickback)
    {
      return;
    }

    Kickback(firing);
    firing.TakeKickback();
    SetUpperBody(6);
  }

  private void EnterInitFire()
  {
    // IsFirstFire lets the first pass fire even if the fire channel is already released. The
    // handler also runs straight away, so the shot starts on this tick.
    IsFirstFire = true;
    Action.Current = (_, _) => RunFireRegular();
    RunFireRegular();
  }

  private void RunFireRegular()
  {
    PerfectShotTimer = 0;

    if (IsLockAction)
    {
      GoAction(0);
      return;
    }

    var wf = Weapon.Firing;
    var inv = wf?.Inventory;

    // Once the trigger channel for the current fire type is released after the first pass, firing
    // stops unless the weapon is still Waiting. A missing inventory counts as not Waiting.
    if (Channels[FireTypeChannels[FireType]] == 0f && !IsFirstFire)
    {
      if (inv?.Status != Igi2WeaponStatus.Waiting)
      {
        IsFire = false;

        if (wf is not null)
        {
          TakeKickback(wf);
        }

        GoAction(4);
        return;
      }
    }

    if (wf is not null && inv is not null)
    {
      if (inv.Status == Igi2WeaponStatus.Fire)
      {
        TakeKickback(wf);
      }
      else if (inv.Status == Igi2WeaponStatus.Empty)
      {
        IsFirstFire = false;

        // With unlimited ammo an empty weapon reloads at once and keeps firing. Otherwise the fire
        // is released, the weapon goes back to Ready, and the action leaves once the animation has
        // ended.
        if (IsUnlimitedAmmo)
        {
          wf.Reload();
          SendHandleWeaponAiEvent();
        }
        else
        {
          wf.FireTypeState(FireType).IsReleaseFire = true;
          inv.Status = Igi2WeaponStatus.Ready;

          if ((ActionSignal & Igi2PlayerSignal.AnimationEnded) != 0)
          {
            GoAction(9);
            return;
          }
        }
      }
    }

    var wt = HeldItem?.WeaponType;
    if (wt is not null && wt.FireTaskType(FireType) != 512)
    {
      // IsFire is raised on the first pass, or on every pass for category 10 weapons. This happens
      // only when the fire task type is not 512.
      if (IsFirstFire || wt.WeaponCategory == 10)
      {
        IsFire = true;
      }
    }

    IsFirstFire = false;
  }

  private void EnterFire()
  {
    // The empty handler leaves this action idle until another state replaces it.
    Action.Current = (_, _) => { };
  }

  private void EnterFireRelease()
  {
    var wf = Weapon.Firing;
    if (wf is not null)
    {
      wf.FireTypeState(FireType).IsReleaseFire = true;
      wf.Inventory.Status = Igi2WeaponStatus.Ready;
    }

    Action.Current = (_, _) => RunFireRelease();
  }

  private void RunFireRelease()
  {
    if ((ActionSignal & Igi2PlayerSignal.AnimationEnded) != 0)
    {
      GoAction(1);
    }
    else if (Channels[Igi2HumanChannel.Fire] != 0f || Channels[Igi2HumanChannel.AlternateFire] != 0f)
    {
      // If both fire channels are held, the alternate fire type wins.
      FireType = Channels[Igi2HumanChannel.AlternateFire] != 0f ? 1 : 0;
      GoAction(2);
    }
  }

  private void EnterFireEmpty()
  {
    SetUpperBody(1);
    Surroundings.PlaySound(DryFireSound);
    Action.Current = (_, _) => RunFireEmpty();
  }

  private void RunFireEmpty()
  {
    // A lock takes priority. Otherwise the dry-fire state lasts until the current fire type's
    // channel is released.
    if (IsLockAction)
    {
      GoAction(0);
    }
    else if (Channels[FireTypeChannels[FireType]] == 0f)
    {
      GoAction(1);
    }
  }

  public float FlashBangFlash { get; set; }

  public override void FlashBang(in Igi2FlashBangHit hit)
  {
    if (!IsActive)
    {
      return;
    }

    // The range test uses the distance from the blast to the view position. The facing test uses
    // the direction from the body position.
    var f = hit.Position;
    var get = View.Position;

    var dx = (X87Single)f.X - (X87Single)get.X;
    var dy = (X87Single)f.Y - (X87Single)get.Y;
    var dz = (X87Single)f.Z - (X87Single)get.Z;
    var distance = X87Single.Sqrt((dy * dy) + (dz * dz) + (dx * dx));

    if (distance.Value >= hit.Range)
    {
      return;
    }

    var dx2 = (X87Single)hit.Position.X - (X87Single)Position.X;
    var dy2 = (X87Single)hit.Position.Y - (X87Single)Position.Y;
    var dz2 = (X87Single)hit.Position.Z - (X87Single)Position.Z;

    var m = Orientation;

    // The blast direction is projected into the body frame. fy is its component along the second
    // orientation column, and a blast at or behind that plane (fy ≤ 0) has no effect.
    var fx = ((dz2 * (X87Single)m.M31) + (dy2 * (X87Single)m.M21) + (dx2 * (X87Single)m.M11)).F;
    var fy = ((dz2 * (X87Single)m.M32) + (dy2 * (X87Single)m.M22) + (dx2 * (X87Single)m.M12)).F;
    var fz = (dz2 * (X87Single)m.M33) + (dy2 * (X87Single)m.M23) + (dx2 * (X87Single)m.M13);

    if (fy <= 0f)
    {
      return;
    }

    // m2 is 5 times the cosine between that forward axis and the blast direction, so a blast
    // straight ahead gives 5.
    var m2 = ((X87Single)1d / X87Single.Sqrt(((X87Single)fx * (X87Single)fx) + ((X87Single)fy * (X87Single)fy) + (fz * fz)) * (X87Single)fy * (X87Single)5d).F;

    // The line-of-sight check starts from the blast point raised by DetectionFeetLift and ends at
    // the view position.
    var get2 = new Vector3d(
      hit.Position.X,
      hit.Position.Y,
      ((X87Single)hit.Position.Z + (X87Single)DetectionFeetLift).Value);
    var sight = hit.Sight;
    if (sight is not null && !sight.LineOfSight(get2, get, uint.MaxValue, out _, this))
    {
      return;
    }

    // The distance falloff runs from 1 at the blast point to 0 at the edge of the range. For
    // example, a blast straight ahead at half range sets FlashBangFlash to 5 × 0.5 = 2.5.
    var m3 = (X87Single)1d - (distance / (X87Single)hit.Range);
    if (m3.Value < 0d)
    {
      m3 = -m3;
    }

    FlashBangFlash = ((X87Single)m2 * m3).F;
  }

  private void UpdateFlashBangFlash()
  {
    if (FlashBangFlash != 0f)
    {
      // Values above 1 fall by 1/60 per call, and values at or below 1 fall by 1/120, clamped at
      // 0. So 2.5 takes 90 calls to reach 1 and then 120 more to clear.
      var dt = FlashBangFlash <= 1f ? 0.008333334f : 0.016666668f;
      FlashBangFlash = MathF.Max(0f, ((X87Single)FlashBangFlash - (X87Single)dt).F);
    }
  }

  public int GrenadeTickTime { get; set; }

  public Igi2AnimTriggers AnimTriggers { get; set; }

  /// <summary>
  /// Triggers the player does not answer go to the human handler. Of the player's triggers, 0 and 1
  /// set the drawer signals, 3 is ignored, 8 sets StopAnimation, and any other id is fatal.
  /// </summary>
  public void TriggerFromBody(in Igi2AnimationTrigger trigger)
  {
    if (!IsPlayerTrigger(trigger.TriggerId))
    {
      TriggerHumanType(in trigger, AnimTriggers);
      return;
    }

    if (trigger.TriggerId == 0)
    {
      Signal |= Igi2PlayerSignal.OpenDrawer;
    }
    else if (trigger.TriggerId == 1)
    {
      Signal |= Igi2PlayerSignal.CloseDrawer;
    }
    else if (trigger.TriggerId != 3)
    {
      if (trigger.TriggerId == 8)
      {
        Signal |= Igi2PlayerSignal.StopAnimation;
      }
      else
      {
        throw new EngineFatalException($"Unknown animtrigger for humanplayer: {trigger.TriggerId}");
      }
    }
  }

  public void TriggerFromView(in Igi2AnimationTrigger trigger)
  {
    // Sound triggers are consumed first. Of the remaining player triggers, only 3 (fire) and 8
    // (stop on ActionSignal) act here, and other ids are ignored.
    if (TriggerAnimSound(in trigger, AnimTriggers) || !IsPlayerTrigger(trigger.TriggerId))
    {
      return;
    }

    if (trigger.TriggerId == 3)
    {
      IsFire = true;
    }
    else if (trigger.TriggerId == 8)
    {
      ActionSignal |= Igi2PlayerSignal.StopAnimation;
    }
  }

  private bool IsPlayerTrigger(int id)
  {
    var at = AnimTriggers;
    // Returns false when there is no trigger table or the id is unknown.
    return at is not null && at.TryGet(id, out var t) && at.IsAnsweredBy(t, TriggerTaskType);
  }

  private void EnterThrowGrenade()
  {
    // No grenade can be thrown while lying flat.
    if (Pose == Igi2HumanPose.LyingFlat)
    {
      GoAction(1);
      return;
    }

    GrenadeHeld = 0;
    GrenadeTickTime = 0;
    FireType = 0;

    SetUpperBody(7);
    Action.Current = (_, _) => RunThrowGrenade();
  }

  private void RunThrowGrenade()
  {
    var signal = ActionSignal;
    var explodedInHand = false;

    var objectAnimation = View.ObjectAnimation;

    // The comparison uses the value before the increment, so the grenade fire happens on the
    // eighth call after EnterThrowGrenade.
    if (GrenadeTickTime++ == 7)
    {
      Weapon.Fire(1);
      var fir = Weapon.Firing;
      if (fir is not null)
      {
        fir.FireTypeState(1).IsReleaseFire = true;
      }

      var inv = Weapon.Inventory;
      if (inv is not null)
      {
        inv.Status = Igi2WeaponStatus.Ready;
      }

      FireType = 0;
    }

    // While the stop signal is set, holding Fire freezes both animations and counts GrenadeHeld.
    // Releasing Fire plays the throw and clears that signal bit, so this branch does not repeat.
    if ((signal & Igi2PlayerSignal.StopAnimation) != 0)
    {
      if (GrenadeHeld == 0)
      {
        Surroundings.PlaySound(GrenadeHandleSound);
      }

      if (Channels[Igi2HumanChannel.Fire] == 0f)
      {
        Surroundings.PlaySound(GrenadeThrowSound);
        objectAnimation.TimeStep = 160;
        Animation.UpperBodyTimeStep = 160;
        ActionSignal &= (Igi2PlayerSignal)0xffefffff;
      }
      else
      {
        objectAnimation.TimeStep = 0;
        Animation.UpperBodyTimeStep = 0;

        GrenadeHeld++;
        if (Weapon.Inventory?.Status == Igi2WeaponStatus.ExplodedInHand)
        {
          explodedInHand = true;
        }
      }
    }

    // The weapon changes once the grenade exploded in hand, or once the animation is past
    // ThrowChangeTime and the current item has no fire-type-0 rounds left. The code below still
    // runs in the same call after the handler is replaced.
    if (explodedInHand || (objectAnimation.Time > ThrowChangeTime && Weapon.Inventory is { } inventory
      && inventory.Current is { } item
      && inventory.FireTypeRounds(item, 0) is var rounds && rounds.Available == 0))
    {
      ActionSignal &= (Igi2PlayerSignal)0xffefffff;
      SelectWeapon(true);

      var w = Weapon.Inventory?.WeaponByNumber(ChangeWeaponId);
      // ChangeWeaponId is reset to -1 so the pending choice is used only once.
      ChangeWeaponId = -1;
      if (w is not null)
      {
        Weapon.Activate(w);
      }

      SetUpperBody(12);
      SetWeaponPrecision();
      Action.Current = (_, _) => RunChangeWeaponDrawn();
    }

    if ((signal & Igi2PlayerSignal.AnimationEnded) != 0)
    {
      var fir2 = Weapon.Firing;
      if (fir2 is not null)
      {
        fir2.FireTypeState(0).IsReleaseFire = true;
      }

      var inv2 = Weapon.Inventory;
      if (inv2 is not null)
      {
        inv2.Status = Igi2WeaponStatus.Ready;
      }

      GoAction(1);
    }
  }

  private void EnterHit()
  {
    var r = Random.NextRaw();

    switch (Pose)
    {
      case Igi2HumanPose.Standing:
        // A standing hit picks one of three short animations for the body part that was last hit.
        Animation.PlayState(ShortHitAnimations[(int)Damage.LastPart][r % 3], 0, 0.2f);
        break;
      case Igi2HumanPose.Crouching:
        Animation.PlayState(CrouchHitAnimation, 0, 0.2f);
        break;
      case Igi2HumanPose.LyingFlat:
        Animation.PlayState(FlatHitAnimation, 0, 0.2f);
        break;
      default:
        break;
    }

    // The hit plays at a rate that scales with its length. For example, a total time of 1 and
    // HitTimeScale 0.5 give 1 × 0.5 × 160 × 4 = 320.
    Animation.MainTimeStep = X87Single.ToInt32((X87Single)(double)Animation.MainTotalTime * (X87Single)HitTimeScale * (X87Single)160d * (X87Single)4f);
    CurrentUpperBody = 0;
    RequestedUpperBody = 0;

    Animation.ClearUpperBody(0.4f);
    AimPrecision(Igi2PrecisionType.Standing);

    Locomotion.Current = (_, _) => RunHit();
  }

  private void RunHit()
  {
    MoveOnGround(0f, HitStep, 0f, HitStep);

    // Death takes priority over the end of the hit animation.
    if (Has(Igi2PlayerSignal.Dead))
    {
      Go(55);
    }
    else if (Has(Igi2PlayerSignal.AnimationEnded))
    {
      Go(StillInPose());
    }
  }

  private int StillInPose()
  {
    return Pose switch
    {
      Igi2HumanPose.Crouching => 23,
      Igi2HumanPose.LyingFlat => 75,
      _ => 0,
    };
  }

  private void EnterDie()
  {
    Weapon.ClearOverlay();

    // DeathAnimation reads Pose, so it must run before Pose is forced to Standing below.
    Animation.PlayState(DeathAnimation(), 0, 0.2f);

    Pose = Igi2HumanPose.Standing;
    CurrentUpperBody = 0;
    RequestedUpperBody = 0;
    Animation.ClearUpperBody(0.4f);

    AimPrecision(Igi2PrecisionType.Standing);

    IsRotateUpperBody = false;
    IsLockAction = true;
    CameraMode = 5;
    View.IsLockOrientation = true;
    IsLockOrientation = true;

    Weapon.ReleaseTriggers();
    PlayDeathSound("player_death_", 3u);
    // Speed is set from TotalSpeed so the body keeps its momentum while dying.
    Speed = TotalSpeed;

    Locomotion.Current = (_, _) => RunDie();
  }

  private int DeathAnimation()
  {
    // The previous locomotion state chooses the swim animation (19 or 21) or the air animation (36
    // or 37). Otherwise the pose picks one, with a random choice among the kneel or stand
    // variants.
    var s = Locomotion.PreviousState;

    if (s is 19 or 21)
    {
      return SwimDeathAnimation;
    }

    if (s is 36 or 37)
    {
      return AirDeathAnimation;
    }

    return Pose switch
    {
      Igi2HumanPose.Crouching => KneelDeathAnimations[(int)Random.NextBounded((uint)KneelDeathAnimations.Length)],
      Igi2HumanPose.LyingFlat => FlatDeathAnimation,
      _ => StandDeathAnimations[(int)Random.NextBounded((uint)StandDeathAnimations.Length)],
    };
  }
}
