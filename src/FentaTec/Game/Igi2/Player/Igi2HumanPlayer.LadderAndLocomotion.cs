/*
 * Runs the player's death, ladder climbing and ground-speed steering as states of the locomotion
 * TaskStateMachine that CreateLocomotion builds. Go picks an entry function from that table; each
 * Enter method sets up the animation and then replaces Locomotion.Current with its Run closure.
 * The ladder Run states do not detach the player themselves. They set IsDeInitClimbLadder, and
 * ClimbLadder then undoes the locks that its IsInitClimbLadder branch applied when attaching. Most
 * steps read the Signal bits, and MoveFree and MoveOnGround convert between the player's own axes
 * and world axes through the Orientation rows and columns.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2.Ai;
using FentaTec.Game.Igi2.Animation;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Pickups;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Weapons;

// ReSharper disable BitwiseOperatorOnEnumWithoutFlags
// ReSharper disable InconsistentNaming
// ReSharper disable MemberCanBePrivate.Global
// ReSharper disable MemberCanBeMadeStatic.Global
// ReSharper disable UnusedAutoPropertyAccessor.Global
namespace FentaTec.Game.Igi2.Player
{
    /// <summary>
    /// Port of the retail <c>CHumanPlayer</c> (<c>Game.dll</c>). A playable human
    /// built around a <see cref="TaskStateMachine"/> locomotion task: every state
    /// is a function passed to the machine at creation.
    /// </summary>
    public sealed partial class Igi2HumanPlayer : Igi2Human, IIgi2BoneCallbacks, IIgi2WeaponHitTarget, IIgi2ExplosionTarget, IIgi2ElectricTarget, IIgi2LadderClimber, IIgi2PickupTaker, IExplosionHitTarget, IWeaponHitTarget, IAiPlayer, IAiHuman, IIgi2GunOperator
    {
        /// <summary>igiv101.bin_extracted/NAKED.DTA line 7904-7917 CHumanPlayer::RunDie waits for the die animation and the ground, then drops every weapon and enters the flat corpse state.</summary>
        private void RunDie()
        {
            // This is called before any early return, so the flag that marks the end of the
            // animation is set on whichever frame the animation ends.
            NoteDeathAnimation();
            // PreviousState is the state the player was in before Die. A death that started in
            // Swim1 or Swim3 waits only for the animation to end and skips the ground check below.
            var priorState = Locomotion.PreviousState;
            bool holdsWhileDying = priorState == (int)Igi2HumanActivityState.Swim1
                                   || priorState == (int)Igi2HumanActivityState.Swim3;

            if (holdsWhileDying)
            {
                // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7904-7912 holds while a swimming death animation plays.
                if (!Has(Igi2PlayerSignal.AnimationEnded)) return;
            }
            else
            {
                // A death out of water keeps the body under air control until it is grounded or
                // its position is stabilized. Only then do both speeds drop to zero.
                ControlInAir();
                // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7910-7912 lets the flat corpse body land before dropping the weapons.
                if (!Has(Igi2PlayerSignal.Grounded) && !IsDeathPositionStabilized) return;
                Speed = Vector3f.Zero;
                ImpactSpeed = Vector3f.Zero;
            }

            // Weapon is assumed non-null here. Replacing Locomotion.Current with a closure that
            // only records the end of the animation means RunDie is not entered again, so the
            // weapons are cleared once.
            Weapon!.ClearAllWeapons();
            Locomotion.Current = (_, _) =>
            {
                NoteDeathAnimation();
                // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7915-7917 keeps the flat corpse state on its fixed death animation.
            };
        }

        /// <summary>
        /// Only sets IsDeathAnimationDone; nothing in this code clears it again.
        /// </summary>
        private void NoteDeathAnimation()
        {
            if (Has(Igi2PlayerSignal.AnimationEnded)) IsDeathAnimationDone = true;
        }

        /// <summary>0x18020764.</summary>
        public bool IsInitClimbLadder { get; private set; }

        /// <summary>0x18020765.</summary>
        public bool IsClimbLadder { get; private set; }

        /// <summary>0x18020766.</summary>
        public bool IsDeInitClimbLadder { get; private set; }

        /// <summary>NAKED.DTA CHumanPlayer::m_bLadderActivateTop.</summary>
        public bool IsLadderActivateTop { get; set; }

        /// <summary>0x1802076c.</summary>
        public int LadderSteps { get; private set; }

        /// <summary>0x18020770.</summary>
        public int LadderStep { get; private set; }

        /// <summary>0x18020774.</summary>
        public int LadderStepChange { get; private set; }

        /// <summary>NAKED.DTA CHumanPlayer::m_BeforeClimbLadderStance.</summary>
        public Igi2HumanPose StanceBeforeClimb { get; private set; }

        /// <summary>
        /// Port of 0x18003a60 CHumanPlayer::ClimbLadder: the per-frame task run
        /// while climbing, attach and detach.
        /// </summary>
        private void ClimbLadder()
        {
            // This is the attach phase. It uses the current ActivatingTarget, and if that target
            // is not a ladder the attach request is dropped without any other change.
            if (IsInitClimbLadder)
            {
                if (ActivatingTarget is not IIgi2Ladder ladder) { IsInitClimbLadder = false; return; }
                Speed = Vector3f.Zero;
                ImpactSpeed = Vector3f.Zero;
                SlidingSpeed = Vector3f.Zero;
                // A top activation pops the player to vertex 3, starts on the highest usable step
                // (Steps - 6) and shifts the player by TopStartDrop along Up.
                if (IsLadderActivateTop)
                {
                    PopPosition(ladder.MagicVertex(3));
                    GroundMovementSpeed = Vector3f.Zero;
                    FaceLadder(ladder);
                    LadderStep = ladder.Steps - 6;
                    MoveFree(TopStartDrop, Up, isPop: true);
                }
                else
                {
                    var bottom = ladder.MagicVertex(3);
                    var top = ladder.MagicVertex(2);
                    // When Position.Z is below top.Z the height used is top.Z, which gives step 0.
                    // Otherwise it is the smaller of Position.Z and bottom.Z. The offset from
                    // top.Z is scaled and converted to an int: an offset of 2458 gives about
                    // 2.0003, so step 2.
                    var step = X87Single.ToInt32(((X87Single)(top.Z <= Position.Z ? (bottom.Z >= Position.Z ? Position.Z : bottom.Z) : top.Z) - (X87Single)top.Z) * (X87Single)0.0008138020509957453);
                    // A player entering from the water starts one step higher, before the clamp.
                    if (IsSwimming) ++step;
                    // The step is clamped to 0 through Steps - 6. For a ladder of 20 steps that is
                    // 0 to 14.
                    step = step < 0 ? 0 : (step > ladder.Steps - 6 ? ladder.Steps - 6 : step);
                    // t is the fraction step / Steps used to place the player between the two
                    // vertices. Step 7 of 20 gives t = 0.35, which puts the player 35% of the way
                    // from top toward bottom.
                    var t = (X87Single)(double)step / (X87Single)(float)ladder.Steps;
                    PopPosition(new Vector3d((((X87Single)bottom.X - (X87Single)top.X) * t + (X87Single)top.X).Value, (((X87Single)bottom.Y - (X87Single)top.Y) * t + (X87Single)top.Y).Value, (((X87Single)bottom.Z - (X87Single)top.Z) * t + (X87Single)top.Z).Value));
                    GroundMovementSpeed = Vector3f.Zero;
                    FaceLadder(ladder);
                    LadderStep = step;
                }
                // The speeds are zeroed again after the pops, so no motion carries onto the
                // ladder.
                Speed = Vector3f.Zero;
                ImpactSpeed = Vector3f.Zero;
                SlidingSpeed = Vector3f.Zero;
                // Each lock set from here on is undone by the detach branch below. Changing one
                // side means changing the other.
                IsInitClimbLadder = false;
                IsClimbLadder = true;
                IsActivating = true;
                IsLockOrientation = true;
                View.LookAhead();
                View.IsLockOrientation = true;
                IsDisableCollision = true;
                SnapFromGround();
                IsDisableDeltaTranslationScale = true;
                CameraMode = 3;
                IsLockAction = true;
                LadderSteps = ladder.Steps;
                // Called after the final position and orientation are set, so it receives the
                // placement the player actually ends up in.
                AttachTo(ladder, Position, OrientationRows);
                // Go enters the matching table entry: EnterClimbLadderGetOnTop for a top
                // activation, otherwise EnterClimbLadder.
                Go(IsLadderActivateTop ? (int)Igi2HumanActivityState.ClimbLadderGetOnTop : (int)Igi2HumanActivityState.ClimbLadder);
                return;
            }
            // The detach phase runs only after a Run state has set IsDeInitClimbLadder. It
            // restores collision, orientation, camera mode 1 and actions.
            if (!IsDeInitClimbLadder) return;
            IsDeInitClimbLadder = false;
            IsClimbLadder = false;
            EndActivate();
            IsLockOrientation = false;
            View.IsLockOrientation = false;
            IsDisableCollision = false;
            IsDisableDeltaTranslationScale = false;
            CameraMode = 1;
            IsLockAction = false;
            Animation.PlayState(0, 0, 0f);
            Detach();
            // A death while on the ladder is turned into the Die state only here, after the player
            // has been detached.
            if (Has(Igi2PlayerSignal.Dead)) Go((int)Igi2HumanActivityState.Die);
        }

        /// <summary>
        /// Orients the player by adding HalfTurn to the angle Igi2Pose.Gamma derives from rows 0
        /// and 3 of the ladder frame.
        /// </summary>
        private void FaceLadder(IIgi2Ladder ladder)
        {
            var frame = ladder.Frame;
            PopOrientation(((X87Single)Igi2Pose.Gamma(frame[0], frame[3]) + (X87Single)HalfTurn).F);
        }

        private void SnapFromGround()
        {
            // Clearing Grounded before DropGround makes later Has(Grounded) checks, such as the
            // one in CarrySpeedThroughTurn, treat the player as off the ground.
            Signal &= ~Igi2PlayerSignal.Grounded;      // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7048 ~Grounded drops the gait grounded flag.
            DropGround();
        }

        /// <summary>
        /// Port of 0x180064ae CHumanPlayer::MoveFree: a free-space move along the
        /// player's own axes, either applied as a pop or accumulated as a delta
        /// translation.
        /// </summary>
        private void MoveFree(float speed, Vector3f unit, bool isPop)
        {
            // The unit vector is read as forward (X), side (Y) and up (Z), and each part is scaled
            // by speed.
            float forward = ((X87Single)unit.X * (X87Single)speed).F, side = ((X87Single)unit.Y * (X87Single)speed).F, up = ((X87Single)unit.Z * (X87Single)speed).F;
            var m = Orientation;
            // Each world component is the dot product of one Orientation row with (forward, side,
            // up). With the identity orientation, unit (0,0,1) and speed 100, the move is
            // (0,0,100).
            var upMove = ((X87Single)up * (X87Single)m.M13 + (X87Single)side * (X87Single)m.M12 + (X87Single)forward * (X87Single)m.M11).F;
            var asideMove = ((X87Single)up * (X87Single)m.M23 + (X87Single)side * (X87Single)m.M22 + (X87Single)forward * (X87Single)m.M21).F;
            var forwardMove = ((X87Single)up * (X87Single)m.M33 + (X87Single)side * (X87Single)m.M32 + (X87Single)forward * (X87Single)m.M31).F;
            // A pop moves the position at once. Otherwise DeltaTranslation is overwritten, not
            // added to, so only the last MoveFree call in a frame takes effect.
            if (isPop) PopPosition(new Vector3d(((X87Single)upMove + (X87Single)Position.X).Value, ((X87Single)asideMove + (X87Single)Position.Y).Value, ((X87Single)forwardMove + (X87Single)Position.Z).Value));
            else DeltaTranslation = new Vector3f(upMove, asideMove, forwardMove);
        }

        /// <summary>Port of 0x180049ff CHumanPlayer::Climb.</summary>
        private void Climb(bool isDown, float steps)
        {
            // The distance is 0.3 per step times 4096, signed by direction, divided by 30 *
            // MainTotalTime / 4800. Climbing 2 steps with a total time of 4800 gives 0.3 * 2 *
            // 4096 / 30 = 81.92.
            var total = Animation.MainTotalTime;
            var distance = (X87Single)(isDown ? -0.3f : 0.3f) * (X87Single)steps * (X87Single)4096.0 / (X87Single)(double)(30 * total / 4800);
            MoveFree(distance.F, Up, isPop: false);
        }

        private void LadderFootstep()
        {
            // Cycles through LadderFootstepOrder and wraps to index 0 after the last entry. The
            // sound name uses the entry plus one, and no sound plays while walking.
            int fsm = LadderFootstepOrder[_ladderFootstep];
            _ladderFootstep = (_ladderFootstep + 1) % LadderFootstepOrder.Length;
            if (!Has(Igi2PlayerSignal.Walking)) Surroundings.PlaySoundAt("walk_ladder_" + (fsm + 1), Position);
        }

        /// <summary>Port of the repeated climb-state setup noted at 0x180049d7.</summary>
        private void BeginLadderState(bool fromEnd)
        {
            // The get-on-top state starts at the end because it plays at a negative rate.
            if (fromEnd) Animation.PlayStateAtEnd(Locomotion.CurrentState, 0f);
            else Animation.PlayState(Locomotion.CurrentState, 0, 0f);
            // Resets the upper-body layer so no weapon pose stays on the ladder animation.
            CurrentUpperBody = 0;
            RequestedUpperBody = 0;
            Animation.ClearUpperBody(0.4f);
            AimPrecision(Igi2PrecisionType.Standing);
        }

        /// <summary>
        /// The rate is scaled by 160 and truncated toward zero: 1.75 gives 280, -1 gives -160, and
        /// 0 freezes the animation.
        /// </summary>
        private void SetClimbRate(double rate) => Animation.MainTimeStep = (int)(160.0 * rate);

        /// <summary>
        /// Restores the pose saved in EnterClimbLadder. Any pose other than Crouching or LyingFlat
        /// returns to Stand.
        /// </summary>
        private void GoBackToStance()
        {
            Go(StanceBeforeClimb switch
            {
                Igi2HumanPose.Crouching => (int)Igi2HumanActivityState.Crouch,
                Igi2HumanPose.LyingFlat => (int)Igi2HumanActivityState.LieOnStomach,
                _ => (int)Igi2HumanActivityState.Stand,
            });
        }

        private void EnterClimbLadder()
        {
            View.PeekOffset = new Vector3f(View.PeekOffset.X, View.PeekOffset.Y, 0f);      // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7122 m_PeekOffset.z = 0.
            View.PeekSpeed = new Vector3f(View.PeekSpeed.X, View.PeekSpeed.Y, 0f);         // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7124 m_PeekCurrent.z = 0.
            // The pose is saved before it is forced to Standing, so GoBackToStance can restore it.
            StanceBeforeClimb = Pose;
            IsSwimming = false;                                                            // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7127 m_bSwimming = false.
            Pose = Igi2HumanPose.Standing;                                                 // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7129 m_HumanPose = STANDING.
            BeginLadderState(fromEnd: false);
            LadderStepChange = 0;
            // Rate 0 holds the climb animation still until RunClimbLadder starts a step.
            SetClimbRate(0);
            Locomotion.Current = (_, _) => RunClimbLadder();                              // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7132 m_Locomotion->SetCurrentState(RunClimbLadder).
        }

        private void RunClimbLadder()
        {
            // This is a snapshot. Bits cleared from Signal later in the frame still count in the
            // checks below.
            var signal = Signal;
            // With zero targets, the ground speed decays toward zero by at most GroundAcceleration
            // per call.
            MoveOnGround(0, GroundAcceleration, 0, GroundAcceleration);                     // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7055 StopClimbingMove zero target, CGait::m_fGroundAccRate.
            // StopAnimation ends a step cycle. The pending step is committed to LadderStep, the
            // animation is frozen and one footstep plays.
            if ((signal & Igi2PlayerSignal.StopAnimation) != 0)
            {
                Signal &= ~Igi2PlayerSignal.StopAnimation;
                SetClimbRate(0);
                LadderStep += LadderStepChange;
                LadderStepChange = 0;
                LadderFootstep();
            }
            else if ((signal & (Igi2PlayerSignal.Forward | Igi2PlayerSignal.Backward)) != 0 && (signal & Igi2PlayerSignal.Walking) == 0)
            {
                Surroundings.SendAiEvent(new Igi2AiEvent(Igi2AiEventType.SoundEntity,
                    Team, 1090, 81920f, Position, default, this, this, null));
            }
            // A new step starts only when none is pending. Forward on the top step leaves at the
            // top, and Backward on step 0 steps off at the bottom.
            if (LadderStepChange == 0)
            {
                if ((signal & Igi2PlayerSignal.Forward) != 0)
                {
                    // Steps - 6 is the same upper limit that ClimbLadder clamps to when attaching.
                    if (LadderStep == LadderSteps - 6) { Go((int)Igi2HumanActivityState.ClimbLadderGetOffTop); return; }
                    LadderStepChange = 1;
                }
                else if ((signal & Igi2PlayerSignal.Backward) != 0)
                {
                    if (LadderStep == 0)
                    {
                        // The player is popped StepBack along Ahead and the detach is requested,
                        // so ClimbLadder undoes the locks.
                        MoveFree(StepBack, Ahead, isPop: true);
                        IsDeInitClimbLadder = true;
                        DropGround();
                        GoBackToStance();
                        return;
                    }
                    LadderStepChange = -1;
                }
            }
            if (LadderStepChange != 0)
            {
                // Walking gives rate 1.0 and distance 2; otherwise rate 1.75 and distance 3.5. The
                // sign follows the direction of the step.
                bool walking = (signal & Igi2PlayerSignal.Walking) != 0;
                bool down = LadderStepChange <= 0;
                SetClimbRate((down ? -1 : 1) * (walking ? 1.0 : 1.75));
                Climb(down, walking ? 2f : 3.5f);
            }
            // The player slides down only while the Activate channel is nonzero and
            // Channels.Last[9] is zero. Otherwise death and water are checked here.
            if (Channels[Igi2HumanChannel.Activate] == 0.0f || Channels.Last[9] != 0.0f)
            {
                // Only requests detach; ClimbLadder then enters Die.
                if ((signal & Igi2PlayerSignal.Dead) != 0) IsDeInitClimbLadder = true;
                // Reaching water detaches the player, steps back, plays the splash sound and
                // enters Swim3.
                if ((signal & Igi2PlayerSignal.Swimming) != 0)
                {
                    IsDeInitClimbLadder = true;
                    MoveFree(StepBack, Ahead, isPop: true);
                    DropGround();
                    Surroundings.StartSound("water_land_02");
                    Go((int)Igi2HumanActivityState.Swim3);
                }
            }
            else Go((int)Igi2HumanActivityState.ClimbLadderSlideDown);
        }

        private void EnterClimbLadderGetOnTop()
        {
            BeginLadderState(fromEnd: true);
            // A negative rate runs the animation backwards from the end set by BeginLadderState.
            SetClimbRate(-1);
            Locomotion.Current = (_, _) => RunClimbLadderGetOnTop();                      // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7134 m_Locomotion->SetCurrentState(RunClimbLadderGetOnTop).
        }

        private void RunClimbLadderGetOnTop()
        {
            var signal = Signal;
            // The rate is set every frame, so a change to Walking takes effect mid-animation.
            SetClimbRate((signal & Igi2PlayerSignal.Walking) != 0 ? -1 : -2);               // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7106 animation rate -1 walking, -2 otherwise.
            if ((signal & Igi2PlayerSignal.StopAnimation) != 0)
            {
                Signal &= ~Igi2PlayerSignal.StopAnimation;
                LadderFootstep();
            }
            if ((signal & Igi2PlayerSignal.AnimationEnded) != 0)
            {
                // When the animation finishes, a TopStep delta along Up is applied as the player
                // enters the ElectricTimeout state.
                MoveFree(TopStep, Up, isPop: false);
                Go(ElectricTimeout);
            }
            else if ((signal & Igi2PlayerSignal.Dead) != 0) IsDeInitClimbLadder = true;
        }

        private void EnterClimbLadderGetOffTop()
        {
            BeginLadderState(fromEnd: false);
            // Entering applies a delta of minus TopStep along Up. The get-on-top state applies
            // plus TopStep along Up when its animation ends.
            MoveFree(TopStep * -1, Up, isPop: false);
            Locomotion.Current = (_, _) => RunClimbLadderGetOffTop();                     // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7136 m_Locomotion->SetCurrentState(RunClimbLadderGetOffTop).
        }

        private void RunClimbLadderGetOffTop()
        {
            var signal = Signal;
            SetClimbRate((signal & Igi2PlayerSignal.Walking) != 0 ? 1 : 2);                 // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7113 animation rate 1 walking, 2 otherwise.
            if ((signal & Igi2PlayerSignal.StopAnimation) != 0)
            {
                Signal &= ~Igi2PlayerSignal.StopAnimation;
                LadderFootstep();
            }
            if ((signal & Igi2PlayerSignal.AnimationEnded) != 0)
            {
                IsDeInitClimbLadder = true;
                var m = Orientation;
                // The offset is 0 forward, 6144 side and 8192 up in player axes, the same row
                // arithmetic MoveFree uses for a pop.
                PopPosition(new Vector3d(((X87Single)m.M13 * (X87Single)8192.0 + (X87Single)m.M12 * (X87Single)6144.0 + (X87Single)m.M11 * (X87Single)0.0 + (X87Single)Position.X).Value,
                    ((X87Single)m.M23 * (X87Single)8192.0 + (X87Single)m.M22 * (X87Single)6144.0 + (X87Single)m.M21 * (X87Single)0.0 + (X87Single)Position.Y).Value,
                    ((X87Single)m.M33 * (X87Single)8192.0 + (X87Single)m.M32 * (X87Single)6144.0 + (X87Single)m.M31 * (X87Single)0.0 + (X87Single)Position.Z).Value));
                GroundMovementSpeed = Vector3f.Zero;
                GoBackToStance();
            }
            else if ((signal & Igi2PlayerSignal.Dead) != 0) IsDeInitClimbLadder = true;
        }

        private void EnterClimbLadderSlideDown()
        {
            Pose = Igi2HumanPose.Standing;                                                 // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7137 m_HumanPose = STANDING.
            BeginLadderState(fromEnd: false);
            IsDisableCollision = true;
            // Deletes any earlier slide sound, so at most one instance is held in _slideSound.
            _slideSound?.Delete();
            _slideSound = Surroundings.StartSound("wire_slide_1");                         // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7141 CSoundInstance::PlaySound wire_slide_1.
            Locomotion.Current = (_, _) => RunClimbLadderSlideDown();                     // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7138 m_Locomotion->SetCurrentState(RunClimbLadderSlideDown).
        }

        private void RunClimbLadderSlideDown()
        {
            // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7119 iMagicVertex(0).
            var vertex0 = (ActivatingTarget as IIgi2Ladder)?.MagicVertex(0) ?? Position;
            var speed = Speed;
            // Each call subtracts a fixed amount from vertical speed, then keeps 99%. From rest,
            // (0 - 44.600887) * 0.99 is about -44.155. Horizontal speed also keeps 99%.
            float accel = (((X87Single)speed.Z - (X87Single)44.600887f) * (X87Single)0.99f).F;      // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7066-7067 vertical gravity step and decay.
            Speed = new Vector3f(speed.X * 0.99f, speed.Y * 0.99f, accel);
            var signal = Signal;
            // Ground counts as hit when it is within 4096 below and this call's fall exceeds the
            // distance. A distance of 30 with a speed of -44.155 stops the slide.
            bool groundHit = DistanceToGround > -4096.0 && -accel > DistanceToGround;
            bool shouldStop = false;
            // Collision comes back, and ground stops are allowed, only within 4096 of vertex 0's
            // height.
            if (((X87Single)Position.Z - (X87Single)vertex0.Z).Value < 4096.0)
            {
                IsDisableCollision = false;
                shouldStop = groundHit;
            }
            // Water ends the slide at any height. It clears both sounds and requests detach before
            // picking Swim3 or the saved stance.
            if (shouldStop || (signal & Igi2PlayerSignal.Swimming) != 0)
            {
                MoveFree(StepBack, Ahead, isPop: true);
                DropGround();
                Speed = Vector3f.Zero;
                ImpactSpeed = Vector3f.Zero;
                _timedActionSound?.Delete();
                _timedActionSound = null;
                _slideSound?.Delete();
                _slideSound = null;
                IsDisableCollision = false;
                IsDeInitClimbLadder = true;
                if ((signal & Igi2PlayerSignal.Swimming) != 0)
                {
                    Surroundings.StartSound("water_land_02");
                    Go((int)Igi2HumanActivityState.Swim3);
                }
                else GoBackToStance();
            }
        }

        /// <summary>
        /// Port of 0x18003ed0 CHumanPlayer::CreateLocomotion: the locomotion
        /// state table.
        /// </summary>
        private TaskStateMachine CreateLocomotion()
        {
            // Entry functions indexed by state number; entries not assigned stay null. A Go to an
            // index of 109 or more would be outside the array.
            var states = new TaskStateFunction[109];
            states[(int)Igi2HumanActivityState.Stand] = (_, _) => EnterStand();                 // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7598 STATE_STAND entry RunStand.
            states[(int)Igi2HumanActivityState.Turn] = (_, _) => EnterStandTurn();              // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7602 STATE_TURN entry RunStandTurn.
            states[(int)Igi2HumanActivityState.Crouch] = (_, _) => EnterCrouch();               // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7606 STATE_CROUCH entry RunCrouch.
            states[(int)Igi2HumanActivityState.CrouchTurn] = (_, _) => EnterCrouchTurn();       // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7610 STATE_CROUCH_TURN entry RunCrouchTurn.
            states[(int)Igi2HumanActivityState.Jump] = (_, _) => EnterJump();                   // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7614 STATE_JUMP entry RunJump.
            states[(int)Igi2HumanActivityState.Fall] = (_, _) => EnterFall();                   // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7618 STATE_FALL entry RunFall.
            states[(int)Igi2HumanActivityState.LieOnStomach] = (_, _) => EnterFlat();           // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7630 STATE_LIE_ON_STOMACH entry RunFlat.
            states[(int)Igi2HumanActivityState.GetHit] = (_, _) => EnterHit();                  // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7634 STATE_GET_HIT entry RunHit.
            states[(int)Igi2HumanActivityState.Die] = (_, _) => EnterDie();                     // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7638 STATE_DIE entry RunDie.
            // Swim deaths share EnterDie; RunDie tells them apart through PreviousState.
            states[SwimDeathAnimation] = (_, _) => EnterDie();                                  // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7642 STATE_SWIM_DIE1 entry RunDie.
            states[(int)Igi2HumanActivityState.LieOnStomachCrawl] = (_, _) => EnterFlatCrawl(); // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7646 STATE_LIE_ON_STOMACH_CRAWL entry RunFlatCrawl.
            // Igi2TurnAction values index the same table, so a value equal to an activity state
            // would overwrite that state's entry.
            states[(int)Igi2TurnAction.ActivateDoorBeginning] = (_, _) => EnterActivateDoor();      // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7650 STATE_ACTIVATE_CABINET entry RunActivateDoor.
            states[(int)Igi2TurnAction.ActivateTerminalBeginning] = (_, _) => EnterActivateTerminal(); // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7654 STATE_ACTIVATE_TERMINAL entry RunActivateTerminal.
            states[(int)Igi2TurnAction.ActivateGenericTbaBeginning] = (_, _) => EnterActivateGenericTba(); // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7658 STATE_ACTIVATE_LIFT entry RunActivateGenericTba.
            states[(int)Igi2HumanActivityState.ClimbLadder] = (_, _) => EnterClimbLadder();          // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7662 STATE_CABINET17 entry RunClimbLadder.
            states[(int)Igi2HumanActivityState.ClimbLadderGetOnTop] = (_, _) => EnterClimbLadderGetOnTop(); // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7666 STATE_CABINET18 entry RunClimbLadderGetOnTop.
            states[(int)Igi2HumanActivityState.ClimbLadderGetOffTop] = (_, _) => EnterClimbLadderGetOffTop(); // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7670 STATE_CABINET19 entry RunClimbLadderGetOffTop.
            states[(int)Igi2HumanActivityState.ClimbLadderSlideDown] = (_, _) => EnterClimbLadderSlideDown(); // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7674 STATE_CABINET20 entry RunClimbLadderSlideDown.
            states[(int)Igi2HumanActivityState.ClimbFence] = (_, _) => EnterClimbFence();             // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7678 STATE_CLIMB_FENCE entry RunClimbFence.
            states[(int)Igi2HumanActivityState.Cabinet] = (_, _) => EnterActivateCabinet();           // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7682 STATE_CABINET entry RunActivateCabinet.
            states[(int)Igi2HumanActivityState.ActivateStationaryGun] = (_, _) => EnterActivateStationaryGun(); // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7686 STATE_ACTIVATE_STATIONARY_GUN entry RunActivateStationaryGun.
            states[(int)Igi2HumanActivityState.ClimbWire] = (_, _) => EnterClimbWire();               // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7690 STATE_CLIMB_WIRE entry RunClimbWire.
            states[(int)Igi2HumanActivityState.SlideWire] = (_, _) => EnterSlideWire();               // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7694 STATE_SLIDE_WIRE entry RunSlideWire.
            states[(int)Igi2HumanActivityState.Peek] = (_, _) => EnterPeek();                         // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7698 STATE_PEEK entry RunPeek.
            states[(int)Igi2HumanActivityState.Computer] = (_, _) => EnterComputer();                 // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7702 STATE_COMPUTER entry RunComputerTerminal.
            states[(int)Igi2HumanActivityState.SilentKill] = (_, _) => EnterSilentKill();             // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7706 STATE_SILENT_KILL entry RunSilentKill.
            states[(int)Igi2HumanActivityState.Swim1] = (_, _) => EnterSwim();                        // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7710 STATE_SWIM entry RunSwim.
            states[(int)Igi2HumanActivityState.Swim2] = (_, _) => EnterSwim();                        // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7714 STATE_SWIM_INPLACE entry RunSwim.
            states[(int)Igi2HumanActivityState.Swim3] = (_, _) => EnterSwim();                        // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7718 STATE_SWIM_ENTER entry RunSwim.
            // The gait entries are assigned last and overwrite any earlier entry with the same
            // State index. Each closure captures its own gait.
            foreach (var gait in Gaits)
            {
                var start = gait;
                states[gait.State] = (_, _) => EnterGait(start);                                // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7622-7626 ground, walk, and run entries RunModuleState.
            }

            // Exit functions exist only for Jump and LieOnStomachCrawl; every other state leaves
            // with no exit function.
            var onExit = new TaskStateFunction[109];
            onExit[(int)Igi2HumanActivityState.Jump] = (_, _) => ExitJump();                          // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7615 STATE_JUMP exit FinishJump.
            onExit[(int)Igi2HumanActivityState.LieOnStomachCrawl] = (_, _) => ExitFlatCrawl();        // MAGIC: igiv101.bin_extracted/NAKED.DTA line 7647 STATE_LIE_ON_STOMACH_CRAWL exit FinishFlatCrawl.
            // PackSignal is handed to the machine together with the entry and exit tables.
            return new TaskStateMachine(
                (_, _) => PackSignal(),
                states,
                0,
                null,
                onExit);
        }

        /// <summary>Port of 0x1800468c CHumanPlayer::MoveOnGround.</summary>
        public void MoveOnGround(float forwardTarget, float maxForwardChange, float sideTarget, float maxSideChange)
        {
            // Projects the world ground speed onto Orientation columns 1 (side) and 2 (forward),
            // moves each toward its target by at most its max change, and rebuilds the world
            // vector. Column 3 gets weight 0, so no vertical part survives. For example, a forward
            // speed of 100 with target 0 and max 30 becomes 70.
            var m = Orientation;
            var speed = GroundMovementSpeed;
            float sideSpeed = ((X87Single)speed.Y * (X87Single)m.M21 + (X87Single)speed.X * (X87Single)m.M11 + (X87Single)m.M31 * (X87Single)speed.Z).F;
            float forwardSpeed = ((X87Single)speed.X * (X87Single)m.M12 + (X87Single)m.M32 * (X87Single)speed.Z + (X87Single)speed.Y * (X87Single)m.M22).F;
            var forward = Step((X87Single)forwardTarget - (X87Single)forwardSpeed, maxForwardChange) + (X87Single)forwardSpeed;
            var side = Step((X87Single)sideTarget - (X87Single)sideSpeed, maxSideChange) + (X87Single)sideSpeed;
            GroundMovementSpeed = new Vector3f(
                (side * (X87Single)m.M11 + forward * (X87Single)m.M12 + (X87Single)m.M13 * (X87Single)0f).F,
                (forward * (X87Single)m.M22 + side * (X87Single)m.M21 + (X87Single)m.M23 * (X87Single)0f).F,
                (side * (X87Single)m.M31 + forward * (X87Single)m.M32 + (X87Single)m.M33 * (X87Single)0f).F);
        }

        /// <summary>
        /// Enables CarrySpeedThroughTurn.
        /// </summary>
        public bool SteadyTurns { get; set; }

        /// <summary>
        /// Reads the ground speed in the axes of the old orientation and rebuilds it in the new
        /// one, so the player keeps moving the same way relative to their facing. This applies only
        /// when grounded and SteadyTurns is set, and it uses plain float arithmetic.
        /// </summary>
        private void CarrySpeedThroughTurn(Matrix3f before)
        {
            if (!SteadyTurns || !Has(Igi2PlayerSignal.Grounded)) return;
            var m = Orientation;
            var speed = GroundMovementSpeed;
            float sideSpeed = speed.X * before.M11 + speed.Y * before.M21 + speed.Z * before.M31;
            float forwardSpeed = speed.X * before.M12 + speed.Y * before.M22 + speed.Z * before.M32;
            GroundMovementSpeed = new Vector3f(
                sideSpeed * m.M11 + forwardSpeed * m.M12,
                sideSpeed * m.M21 + forwardSpeed * m.M22,
                sideSpeed * m.M31 + forwardSpeed * m.M32);
        }

        /// <summary>
        /// Clamps change to the range -maxChange to maxChange. A change of -100 with a max of 30
        /// returns -30, while 12 is returned as is.
        /// </summary>
        private static X87Single Step(X87Single change, float maxChange)
        {
            float low = -maxChange;
            return low > change.Value ? (X87Single)low : maxChange < change.Value ? (X87Single)maxChange : change;
        }
    }
}
