namespace FentaTec.Game.Igi2.Player;

using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2;
using FentaTec.Game.Igi2.Animation;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Pickups;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Weapons;
/// <summary>The player — a human whose input comes from the player, not their mind.</summary>
/// <remarks>This is the substantial piece of the player layer: the action state machine
/// that drives the long sequences the player input asks for. Firing, reloading and
/// changing weapon are not instantaneous — each runs its own run function a frame at a
/// time, waiting on an animation, and returning to idle once its animation ends, so the
/// machine is a second layer that the player's state plugs into.</remarks>
public sealed partial class Igi2HumanPlayer : Igi2Human, IIgi2BoneCallbacks, IIgi2ExplosionTarget, IExplosionHitTarget,
    IIgi2ElectricTarget, IIgi2LadderClimber, IIgi2PickupTaker, IIgi2WeaponHitTarget, IWeaponHitTarget, IAiPlayer, IAiHuman,
    IIgi2GunOperator
{
    /// <summary>The share of the fire animation a fresh shot may start into, picked at random.</summary>
    private const float FireStartSpread = 0.175f;

    /// <summary>The action state machine.</summary>
    private TaskStateMachine _action;

    /// <summary>The animation the lock button asks for.</summary>
    public const int PickLockAnimation = 69;

    /// <summary>The most the action button reaches for a lock it unlocks.</summary>
    public const double PickReach = 3481.6;

    /// <summary>The ticks a lockpick is held for once it is drawn, so that its drawing can start.</summary>
    public const int PickReleaseTicks = 20;

    /// <summary>The sound lockpicking finishes with, once its animation is over.</summary>
    public const string PickedSound = "pickloop_end";

    /// <summary>The animation the lock button asks for, when it reaches for an unlockable terminal instead of a lock.</summary>
    public const int HackAnimation = 73;

    /// <summary>The most the action button reaches for an unlockable terminal.</summary>
    public const double HackReach = 2764.8;

    /// <summary>The sound an unlocked terminal plays as it opens.</summary>
    public const string HackedSound = "typecomp_end";

    /// <summary>A half turn, in radians.</summary>
    private const float HalfTurn = 3.1415927f;

    /// <summary>The sound being worked at a lock, for as long as the lockpicking goes on.</summary>
    private IIgi2SoundInstance _timedActionSound;

    /// <summary>The ticks a mouse click still matters for, once the action is over.</summary>
    private const int ActivationMenuHide = 10;

    /// <summary>How strongly gravity pulls, in units a tick.</summary>
    public const float GravityPerTick = 84.74169f;

    /// <summary>How fast a character can land on two feet without taking anything for it.</summary>
    public const double SafeLandingSpeed = 16.5;

    /// <summary>The damage each unit of landing speed over <see cref="SafeLandingSpeed"/> costs.</summary>
    private const float LandingDamagePerMetrePerSecond = 0.07f;

    /// <summary>Whether the last landing was taken on a surface made alive.</summary>
    private bool _fallDamageProtected;

    /// <summary>The identifiers a pair of glasses is held under.</summary>
    public const string BinocularsWeaponId = "WEAPON_ID_BINOCULARS";

    /// <summary>The identifier of the thermal pair; the ordinary glasses read it as an ordinary pair.</summary>
    public const string ThermalWeaponId = "WEAPON_ID_THERMICAL";

    /// <summary>How far down a standing player reaches for ground.</summary>
    public const float UprightGroundCheck = 0x1000;

    /// <summary>How far a lying player reaches.</summary>
    public const float LyingGroundCheck = 1228.8f;

    /// <summary>How far a rolled-up player reaches, and so how far up a hit on the ground lands.</summary>
    public const float TuckedGroundCheck = 0x1800;

    /// <summary>A tucked player's radius there, against the hips' shape.</summary>
    public const float TuckedCollisionLift = 0x800;

    /// <summary>The object type that reveals two directions at once, against the dedicated scan's lone one.</summary>
    public const string TrainType = "Train";

    /// <summary>The standing upper-body state a weapon is fired in.</summary>
    private const int UnusedStandingState = 83;

    /// <summary>How fast it eases out, when the shoulders come down instead of going straight.</summary>
    private const float ShoulderPitchEase = 0.2f;

    /// <summary>The running footsteps, entered the first time the player breaks into a run.</summary>
    public const string RunningSound = "equipment_01";

    /// <summary>The sound kept for the whole of a shot breath and played the whole time it lasts.</summary>
    public const string BreatheLoopSound = "breathe_loop";

    /// <summary>The exhale a held breath stops with: played in full, never cut short.</summary>
    public const string BreatheStopSound = "breathe_stop";

    /// <summary>How far through the inhale the cycle has, from zero to a full breath.</summary>
    private int _breathPhase;

    /// <summary>The ticks the breath has been held for, or none while the cycle runs.</summary>
    private int _breathHold;

    /// <summary>The running footsteps while the player runs; stops once they stop running.</summary>
    private IIgi2SoundInstance _runningSound;

    /// <summary>The held breath's loop; stopped at once when the hold ends.</summary>
    private IIgi2SoundInstance _breatheLoop;

    /// <summary>The held breath's exhale; played in full, unaffected by the hold ending.</summary>
    private IIgi2SoundInstance _breatheStop;

    /// <summary>The animation the action button reaches for.</summary>
    public const int SearchStartClip = 70;

    /// <summary>The clip held while crouching to search, before the hand comes up to signal it.</summary>
    public const int SearchLoopClip = 71;

    /// <summary>The clip the standing search hand comes down through.</summary>
    public const int SearchEndClip = 72;

    /// <summary>The most the action button reaches for something to search.</summary>
    public const double SearchReach = 3481.6;

    /// <summary>The ticks a search item is held once it is shown, so it can be seen.</summary>
    public const int SearchReleaseTicks = 20;

    /// <summary>Normal skill's share of a player's health.</summary>
    public const float NormalHealthShare = 0.7f;

    /// <summary>Hard skill's share of the same block.</summary>
    public const float HardHealthShare = 0.4f;

    /// <summary>The category of the laser designator, which takes no alternate fire.</summary>
    public const int LaserDesignatorCategory = 10;

    /// <summary>The weapon layer the player's actions drive.</summary>
    private IIgi2PlayerWeaponControl _weapon;

    /// <summary>The most a player is ever slowed down, however long they fire.</summary>
    public const float MaxMovementSlowDown = 0.5f;

    /// <summary>How close the player is allowed to get to steady before a burst begins.</summary>
    private const float PrecisionSettling = 0.7f;

    /// <summary>The type of the weapon just dropped, until the dropping animation lets loose of it.</summary>
    private Igi2WeaponTypeTask _dropWeaponType;

    /// <summary>Whether the dropped load is a carried weapon, which changing weapon drops before its first one.</summary>
    private bool _isDropWeapon;

    /// <summary>How far, in radians, the camera's kick is felt, whatever the weapon and stance.</summary>
    private const float PlayerShakeAngle = 0.01308997f;

    /// <summary>The ticks the spark keeps the player from climbing again once they push off.</summary>
    public const int ElectricTimeout = 45;

    /// <summary>The ticks a fence climb runs for, from the same 10 Hz tick.</summary>
    public const int FenceClimbTicks = 180;

    /// <summary>The sound the drift past an open fence plays.</summary>
    public const string ElectricSparkSound = "elfence_spark1";

    /// <summary>How far a spread burst's shots fan out at most, as a factor on the gun's spread.</summary>
    private const float KickbackSpread = 0.4f;

    /// <summary>The radians in a degree.</summary>
    private const float DegreesToRadians = 0.0174532924f;

    /// <summary>A whole turn, in radians: the shake's random offset is taken from it, and wrapped at it.</summary>
    private const float WholeTurn = 6.2831855f;

    /// <summary>The ticks each bit of the perfect-shot count is worth.</summary>
    public const int PerfectShotTicks = 60;

    /// <summary>The identifier of the C4; it fires on activate rather than fire while the player is inside a bombing area.</summary>
    public const string C4BombWeaponId = "WEAPON_ID_C4BOMB";

    /// <summary>The sound a gun makes when it is fired empty.</summary>
    public const string DryFireSound = "guns_dry_1";

    /// <summary>The tick a grenade's pin is pulled at.</summary>
    public const int PullPinTick = 7;

    /// <summary>The time a thrown grenade counts down before it goes off; picking one up during it keeps that much of its fuse.</summary>
    public const int ThrowChangeTime = 6400;

    /// <summary>The sound a grenade's handling makes; the write attaches it to the first handling animations.</summary>
    public const string GrenadeHandleSound = "grenade_handle";

    /// <summary>The sound the hand's swing plays as the throw leaves.</summary>
    public const string GrenadeThrowSound = "grenade_throw";

    /// <summary>The type a precision right equips the player's trigger as.</summary>
    private const string TriggerTaskType = "HumanPlayer";

    /// <summary>The animations the player's idle upper-body hits play: the crouch's pair, the flat's pair, and the swim and falling deaths.</summary>
    public const int CrouchHitAnimation = 34;

    /// <summary>The idle hit's standing-flat animation number; the event draws from its three variations.</summary>
    public const int FlatHitAnimation = 81;

    /// <summary>The other two standing-flat hit variations: the swim and the falling deaths.</summary>
    public const int SwimDeathAnimation = 22;

    /// <summary>The idle hit's standing-flat animation number; 81 or this one.</summary>
    public const int FlatDeathAnimation = 82;

    /// <summary>The last of the standing-flat hit variations; clips from here would have to be timed by name.</summary>
    public const int AirDeathAnimation = 106;

    /// <summary>The down-the-pipe impact's height off a single step of its bottom, in the tick's height units a metre factor apart.</summary>
    private const float HitStep = 14.8457245f;

    /// <summary>The six steps of the pipe climb not cost any ground, off the drop it starts at.</summary>
    public const int TopStepsLeft = 6;

    /// <summary>The drop a pipe's climb starts at; the pole list carries signed delta heights downward.</summary>
    public const float TopStartDrop = -9830.4f;

    /// <summary>The backward step of the meshless move, in the tick's horizontal distance units a metre factor apart.</summary>
    public const float StepBack = -2048f;

    /// <summary>A step up along the rope pole's list.</summary>
    public const float TopStep = 2457.6f;

    /// <summary>The sound the climb plays as a foot is planted, one of the pair each step.</summary>
    private IIgi2SoundInstance _slideSound;

    /// <summary>Which of the climb's pair the next planted sound takes.</summary>
    private int _ladderFootstep;

    /// <summary>The per-tick force every movement stance has its held keys turned into, toward their target speed.</summary>
    public const float GroundAcceleration = 118.76579f;

    /// <summary>The time an animation blends between turns and into idle for, in seconds.</summary>
    public const float StateBlendSeconds = 0.2f;

    /// <summary>The depth a crouched player can wade in before the swim overrides the ground controller.</summary>
    public const float CrouchWaterDepthLimit = 3276.8f;

    /// <summary>Whether this tick's idle turn animation is the last one of the run.</summary>
    private bool _turnAnimationDone;

    /// <summary>Nothing is going on, so the idle animation should carry on.</summary>
    private const int Stay = -1;

    /// <summary>The speed a forward run is capped at.</summary>
    private const float RunForwardSpeed = 890.7434f;

    /// <summary>The speed a backward run is capped at; slower than forward, and the cap does not cross zero.</summary>
    private const float RunBackwardSpeed = -681.9840f;

    /// <summary>The speed a sidestep is capped at.</summary>
    private const float SideSpeed = 477.1840f;

    /// <summary>The distance a backward run animation moves the player; standing still cycles the animation and moves nothing.</summary>
    private const float RunBackwardStep = 90.93120f;

    /// <summary>The distance a sidestep animation moves the player.</summary>
    private const float SideStep = 63.62453f;

    /// <summary>The speed a forward walk is capped at.</summary>
    private const float WalkSpeed = 442.3680f;

    /// <summary>The distance a walk animation moves the player.</summary>
    private const float WalkStep = 58.982403f;

    /// <summary>The speed a crouched walk is capped at.</summary>
    private const float CrouchWalkSpeed = 221.86667f;

    /// <summary>The distance a crouched walk animation moves the player.</summary>
    private const float CrouchWalkStep = 44.373333f;

    /// <summary>The greatest view pull down, which the binoculars take: 35 degrees.</summary>
    private const float PeekObjectPitch = -0.61086524f;

    /// <summary>The greatest view turn either side: 20 degrees.</summary>
    private const float PeekObjectYaw = -0.34906587f;

    /// <summary>How fast the pull builds while the key is held.</summary>
    private const float PeekObjectPitchStep = 0.058177643f;

    /// <summary>How fast the turn builds either way.</summary>
    private const float PeekObjectYawStep = 0.033244368f;

    /// <summary>The mouse movement that makes a full tick of the binocular view's pan.</summary>
    private const double PeekLookScale = 15000;

    /// <summary>The sound a pickup plays as it is taken.</summary>
    public const string PickupSound = "weaponpickup_1";

    /// <summary>The prefix of the message a picked-up weapon leaves, carrying the weapon name for the level's filter key.</summary>
    public const string PickedUpMessagePrefix = "PICKEDUPWEAPON";

    /// <summary>How close a prone player has to be to the ground under them to be held there.</summary>
    public const float ProneGroundTolerance = 2048;

    /// <summary>The depth a prone player can wade in before the swim overrides the ground controller.</summary>
    public const float CrawlWaterDepthLimit = 819.2f;

    /// <summary>The speed a prone player moves at, along their facing.</summary>
    private const float CrawlSpeed = 136.53334f;

    /// <summary>The distance a crawl step animation moves the player.</summary>
    private const float CrawlStep = 27.306667f;

    /// <summary>The looping sound a crawl plays for as long as the player moves.</summary>
    private IIgi2SoundInstance _crawlSound;

    /// <summary>The conditions the held keys' intent can only be applied under.</summary>
    private const Igi2PlayerSignal MoveKeys =
        Igi2PlayerSignal.Left | Igi2PlayerSignal.Right | Igi2PlayerSignal.Forward
        | Igi2PlayerSignal.Backward;

    /// <summary>The keys a crawling player's intent is applied under: the held bits
    /// <see cref="MoveKeys"/> covers, plus turning.</summary>
    private const Igi2PlayerSignal CrawlKeys = MoveKeys | Igi2PlayerSignal.Turning;

    /// <summary>Every fifteenth tick of survived fire makes a bullet-pass sound.</summary>
    public const int WhizzbyInterval = 15;

    /// <summary>The number of bullet-pass sounds a player chooses among.</summary>
    public const int WhizzbySounds = 12;

    /// <summary>How far, in weight-and-speed units, a bullet's impact pushes a struck player, scaled by the bullet's mass over the player's.</summary>
    public const float BulletPush = 163.08148f;

    /// <summary>The single-shot take-down clip.</summary>
    public const string SilentKillAnimation = "tba_silent_kill_jones";

    /// <summary>The animation time units in a tick, which turn a weapon clip's time scale into its time step.</summary>
    private const int ClipUnitsPerTick = 160;

    /// <summary>The gun fires and stays until the player changes away; held fire keeps it firing.</summary>
    public const int StationaryGunClip = 74;

    /// <summary>The forward swim speed.</summary>
    public const float SwimForwardSpeed = 163.84001f;

    /// <summary>The backward swim speed; half the forward one.</summary>
    public const float SwimBackwardSpeed = 81.920006f;

    /// <summary>How far under the water the check point may sit before the player stops swimming.</summary>
    public const float SwimDepthTolerance = 4.096f;

    /// <summary>How far above the check point the camera rides: the swim shaft's viewpoint behind-distance.</summary>
    public const float SwimViewLift = 2048.0f;

    /// <summary>The tick the surface swim's two stroke clips alternate at, off the player's tick rate.</summary>
    private int _swimStroke;

    /// <summary>The ticks a jump lifts off from, before it stops being held back.</summary>
    public const int JumpWait = 15;

    /// <summary>The sine of the steepest ground a player can set hands and feet on.</summary>
    public const float SteepGround = 0.64279f;

    /// <summary>How far above the ground the player's centre sits while lying down.</summary>
    public const float LieDepthLimit = 819.2f;

    /// <summary>How far above the ground the player's centre sits while crouching.</summary>
    public const float CrouchDepthLimit = 3276.8f;

    /// <summary>How far above the ground the player's centre sits while swimming.</summary>
    public const float SwimDepth = 5734.4f;

    /// <summary>How far the player's feet stand the collision radii off the ground, the way the animation depth limit lifts the centre in the animated world.</summary>
    public const float AttachedGroundTolerance = 819.2f;

    /// <summary>The ground's own checks, the door's, and belt three's collision skin: the player's bones against it.</summary>
    private const uint ViewCollisionGroups = 0x9800_0002;

    /// <summary>The lens' reach over plain ground.</summary>
    private const float ViewProbeReach = 2048;

    /// <summary>The climb's push along the wire, per climbed frame.</summary>
    public const float WireClimbStep = 221.86667f;

    /// <summary>How short of a wire's end the climb stops, on either surface.</summary>
    public const double WireEndMargin = 3072;

    /// <summary>The action state machine, built the first time it is asked for.</summary>
    public TaskStateMachine Action => _action ??= CreateAction();

    /// <summary>The state the action machine is in.</summary>
    public int ActionState => Action.CurrentState;

    /// <summary>The signals the action machine runs on, held in its flags.</summary>
    public Igi2PlayerSignal ActionSignal
    {
        get => (Igi2PlayerSignal)Action.Flags;
        set => Action.Flags = (uint)value;
    }

    /// <summary>Whether the player is held in the lock state.</summary>
    public bool IsLockAction { get; set; }

    /// <summary>Where the weapon cycle stands.</summary>
    public int WeaponCycleIndex { get; set; }

    /// <summary>The fire type in use: 0 for the primary fire, 1 for the alternate one.</summary>
    public int FireType { get; set; }

    /// <summary>How far a weapon change has come.</summary>
    public Igi2PlayerWeaponStatus WeaponStatus { get; set; }

    /// <summary>Whether the held weapon is drawn and ready.</summary>
    public bool IsWeaponReady { get; set; }

    /// <summary>Whether the weapon change has asked for its weapon to be activated.</summary>
    public bool IsWeaponActivateRequested { get; set; }

    /// <summary>Whether the player's state is sent over the network on the next update, changed or not.</summary>
    public bool IsForceNetUpdate { get; set; }

    /// <summary>Whether the player never runs out of ammunition.</summary>
    public bool IsUnlimitedAmmo { get; set; }

    /// <summary>Whether the player stands inside a bombing area.</summary>
    public bool IsInsideBombArea { get; set; }

    /// <summary>The weapon in the player's hand, if any.</summary>
    private Igi2WeaponItem HeldItem => Weapon.Inventory?.Current;

    /// <summary>Builds the action machine, with idle as its first state.</summary>
    private TaskStateMachine CreateAction()
    {
        // Each entry only sets the state up and installs its run function as Action.Current.
        // Reordering the table renumbers the states that GoAction is called with.
        var states = new TaskStateFunction[]
        {
            (_, _) => EnterLock(),
            (_, _) => EnterIdle(),
            (_, _) => EnterInitFire(),
            (_, _) => EnterFire(),
            (_, _) => EnterFireRelease(),
            (_, _) => EnterReload(),
            (_, _) => EnterChangeWeapon(),
            (_, _) => EnterPeekAction(),
            (_, _) => EnterComputerAction(),
            (_, _) => EnterFireEmpty(),
            (_, _) => EnterThrowGrenade(),
        };
        // Idle sits at index 1 in the table above, so the machine starts in idle and GoAction(1)
        // always means "back to idle". The entry order fixes every state number used below: 0
        // lock, 2 start firing, 5 reload, 6 change weapon, 7 peek, 9 fire empty, 10 grenade throw.
        return new TaskStateMachine((_, _) => PackActionSignal(), states, 1, null, new TaskStateFunction[11]);
    }

    /// <summary>
    /// Switches the action machine to the state at this index in the table built by CreateAction.
    /// </summary>
    private void GoAction(int state)
    {
        Action.Enter(state, this);
    }

    /// <summary>Packs the held inputs into the action machine's signals.</summary>
    public void PackActionSignal()
    {
        Igi2HumanChannels channels = Channels;
        // Turning and Carried are the only bits kept from the last tick. Every other bit is
        // rebuilt from the channels here, so a released key drops out on the next pack.
        Igi2PlayerSignal signal = ActionSignal & (Igi2PlayerSignal.Turning | Igi2PlayerSignal.Carried);
        if (View.ObjectAnimation.IsEnded)
        {
            signal |= Igi2PlayerSignal.AnimationEnded;
        }
        signal |= HeldBit(Igi2HumanChannel.MoveLeft, Igi2PlayerSignal.Left);
        signal |= HeldBit(Igi2HumanChannel.MoveRight, Igi2PlayerSignal.Right);
        signal |= HeldBit(Igi2HumanChannel.MoveForwards, Igi2PlayerSignal.Forward);
        signal |= HeldBit(Igi2HumanChannel.MoveBackwards, Igi2PlayerSignal.Backward);
        signal |= HeldBit(Igi2HumanChannel.Fire, Igi2PlayerSignal.Fire);
        // While the laser designator is held, alternate fire is zeroed on the channel itself and
        // not just left out of the signal. That way the idle fire check, which reads the channel,
        // never picks fire type 1 for it.
        if (channels.IsHeld(Igi2HumanChannel.AlternateFire))
        {
            if (HeldItem?.WeaponType.WeaponCategory == LaserDesignatorCategory)
            {
                channels[Igi2HumanChannel.AlternateFire] = 0f;
            }
            else
            {
                signal |= Igi2PlayerSignal.AlternateFire;
                // Any alternate fire that is let through resets the perfect-shot timer.
                PerfectShotTimer = 0;
            }
        }
        signal |= HeldBit(Igi2HumanChannel.Reload, Igi2PlayerSignal.Reload);
        signal |= HeldBit(Igi2HumanChannel.Activate, Igi2PlayerSignal.Activate);
        // The stance keys count only on the tick they are pressed, not while held, so holding one
        // moves the stance a single step.
        if (channels.WasPressed(Igi2HumanChannel.RaiseStance))
        {
            signal |= Igi2PlayerSignal.RaiseStance;
        }
        if (channels.WasPressed(Igi2HumanChannel.LowerStance))
        {
            signal |= Igi2PlayerSignal.LowerStance;
        }
        if (channels.WasPressed(Igi2HumanChannel.ToggleStandLie))
        {
            // One key toggles between two signals, picked by the pose at the time of the press.
            signal |= Pose == Igi2HumanPose.LyingFlat ? Igi2PlayerSignal.StandUp : Igi2PlayerSignal.LieDown;
        }
        signal |= HeldBit(Igi2HumanChannel.ModifyWalkRun, Igi2PlayerSignal.ModifyWalkRun);
        signal |= HeldBit(Igi2HumanChannel.Crouch, Igi2PlayerSignal.Crouch);
        signal |= HeldBit(Igi2HumanChannel.Jump, Igi2PlayerSignal.Jump);
        signal |= HeldBit(Igi2HumanChannel.Peek, Igi2PlayerSignal.Peek);
        signal |= HeldBit(Igi2HumanChannel.NextWeapon, Igi2PlayerSignal.NextWeapon);
        // Written back through the machine's flags, which is where the run functions read it.
        ActionSignal = signal;
    }

    /// <summary>Puts the upper body into a mode, and the held weapon's animation with it.</summary>
    public void SetUpperBody(int mode)
    {
        CurrentUpperBody = mode;
        // Mode 0 clears the upper body with a 0.4 s blend and returns early. It also skips the
        // forced net update that every other mode sets.
        if (mode == 0)
        {
            RequestedUpperBody = 0;
            this.Animation.ClearUpperBody(0.4f);
            return;
        }
        IsForceNetUpdate = true;
        bool lying = Pose == Igi2HumanPose.LyingFlat;
        // The stand and lie state numbers come in pairs: mode 6 or 7 picks 76 or 83, mode 8 picks
        // 77 or 84, mode 9 picks 78 or 85, mode 10 picks 79 or 86, mode 11 picks 91 or 88, and
        // mode 12 picks 90 or 87. Modes that are not listed keep 75 when lying or 0 when standing,
        // with the FirstStand request.
        int state = lying ? 75 : 0;
        Igi2WeaponAnimRequest request = Igi2WeaponAnimRequest.FirstStand;
        int startTime = 0;
        bool reversed = false;
        bool secondaryFire = false;
        switch (mode)
        {
            case 2:
            case 3:
                request = Igi2WeaponAnimRequest.FirstMove;
                break;
            case 6:
            case 7:
                if (mode == 6)
                {
                    // Only a fresh shot (mode 6) starts part of the way into the fire animation,
                    // at a random point in [0, 0.175 × 4800), that is from 0 up to just under 840
                    // time units. Mode 7 always starts at 0.
                    startTime = X87Single.ToInt32((X87Single)Random.NextDouble() * (X87Single)FireStartSpread * (X87Single)4800f);
                }
                secondaryFire = FireType != 0;
                request = Igi2WeaponAnimRequest.FirstFire;
                state = lying ? 76 : UnusedStandingState;
                break;
            case 8:
                request = Igi2WeaponAnimRequest.FirstReloadStart;
                state = lying ? 77 : 84;
                break;
            case 9:
                request = Igi2WeaponAnimRequest.FirstReloadLoop;
                state = lying ? 78 : 85;
                break;
            case 10:
                request = Igi2WeaponAnimRequest.FirstReloadEnd;
                state = lying ? 79 : 86;
                break;
            case 11:
                state = lying ? 91 : 88;
                request = Igi2WeaponAnimRequest.FirstActivate;
                break;
            case 12:
                // Mode 12 plays the activate clip backwards from its end, and it is used once the
                // new weapon is in hand. Mode 11 plays it forwards.
                reversed = true;
                state = lying ? 90 : 87;
                request = Igi2WeaponAnimRequest.FirstActivate;
                break;
        }
        if (lying)
        {
            SetLyingUpperBody(mode, state);
        }
        else
        {
            SetStandingUpperBody(mode, state, secondaryFire);
        }
        // The first-person weapon animation is always requested after the body animation, whatever
        // pose was chosen.
        SetWeaponTypeAnim(request, startTime, reversed);
    }

    private void SetLyingUpperBody(int mode, int state)
    {
        this.Animation.ClearUpperBody(0f);
        // The lying reload states 77 to 79 play the weapon's own flat reload clip, and they take
        // the clip's time step as the main time step, not an upper-body one. If the weapon has no
        // such clip, nothing is played.
        if (state is >= 77 and <= 79)
        {
            Igi2WeaponAnimRequest reload = mode switch
            {
                8 => Igi2WeaponAnimRequest.ThirdReloadStartFlat,
                9 => Igi2WeaponAnimRequest.ThirdReloadLoopFlat,
                _ => Igi2WeaponAnimRequest.ThirdReloadEndFlat,
            };
            if (Weapon.GetAnim(reload, this.Animation.Rig, FireType) is { } reloadAnim)
            {
                this.Animation.PlayClip(reloadAnim.Clip, 0, 0f, state);
                this.Animation.MainTimeStep = reloadAnim.TimeStep;
            }
            return;
        }
        // Every lying state apart from the activate and deactivate pair (90 and 91) plays as a
        // plain animation state.
        if (state is not (90 or 91))
        {
            this.Animation.PlayState(state, 0, 0f);
            return;
        }
        this.Animation.LastUpperBodyState = state;
        // Mode 11 pairs with the deactivate clip and mode 12 with the activate clip. Mode 12 is
        // also the one played backwards.
        Igi2WeaponAnimRequest activation = mode == 11
            ? Igi2WeaponAnimRequest.ThirdDeactivateFlat
            : Igi2WeaponAnimRequest.ThirdActivateFlat;
        PlayWeaponUpperBody(Weapon.GetAnim(activation, this.Animation.Rig, FireType), mode == 12);
    }

    private void SetStandingUpperBody(int mode, int state, bool secondaryFire)
    {
        // Secondary fire plays the weapon's third-person fire clip under the standing fire state.
        // If the weapon has none, the upper body is cleared instead of playing the generic state.
        if (secondaryFire)
        {
            if (Weapon.GetAnim(Igi2WeaponAnimRequest.ThirdFire, this.Animation.Rig, FireType) is { } fireAnim)
            {
                this.Animation.LastUpperBodyState = UnusedStandingState;
                this.Animation.SetUpperBody(fireAnim.Clip, 0, 0f);
                return;
            }
            this.Animation.ClearUpperBody(0f);
            return;
        }
        Igi2WeaponAnimRequest? request = mode switch
        {
            8 => Igi2WeaponAnimRequest.ThirdReloadStart,
            9 => Igi2WeaponAnimRequest.ThirdReloadLoop,
            10 => Igi2WeaponAnimRequest.ThirdReloadEnd,
            11 => Igi2WeaponAnimRequest.ThirdDeactivate,
            12 => Igi2WeaponAnimRequest.ThirdActivate,
            _ => null,
        };
        // Modes that map to no weapon clip (1 to 7) fall back to the stored upper-body state.
        if (request is not { } weaponRequest)
        {
            this.Animation.PlayUpperBodyState(state, 0, 0f);
            return;
        }
        this.Animation.LastUpperBodyState = state;
        PlayWeaponUpperBody(Weapon.GetAnim(weaponRequest, this.Animation.Rig, FireType), mode == 12);
    }

    private void PlayWeaponUpperBody(Igi2WeaponAnim? anim, bool backwards)
    {
        // A weapon that has no clip for this request leaves the upper body cleared and not frozen
        // on an old clip.
        if (anim is not { } weaponAnim)
        {
            this.Animation.ClearUpperBody(0f);
            return;
        }
        if (backwards)
        {
            this.Animation.SetUpperBody(weaponAnim.Clip, weaponAnim.Clip.TotalTime, 0f);
            // Played backwards, the clip starts at its total time and steps back by the time scale
            // times 160 units per tick. For example, a time scale of 1.5 gives a step of -240.
            this.Animation.UpperBodyTimeStep = X87Single.ToInt32((X87Single)(-weaponAnim.TimeScale) * (X87Single)ClipUnitsPerTick);
            return;
        }
        this.Animation.SetUpperBody(weaponAnim.Clip, 0, 0f);
        this.Animation.UpperBodyTimeStep = weaponAnim.TimeStep;
    }

    /// <summary>Aims with the precision the player's state asks for.</summary>
    public void SetWeaponPrecision()
    {
        AimPrecision(PrecisionType);
    }

    private void EnterLock()
    {
        // Entering the lock state drops the upper body straight to mode 0, with the same 0.4 s
        // blend but no weapon animation.
        CurrentUpperBody = 0;
        RequestedUpperBody = 0;
        this.Animation.ClearUpperBody(0.4f);
        Action.Current = (_, _) => RunLock();
    }

    private void RunLock()
    {
        if (!IsLockAction)
        {
            GoAction(1);
            return;
        }
        // While locked, a swimming player can still activate a target, but only while the activate
        // channel is held and the target is first in the action menu.
        if (IsSwimming)
        {
            IIgi2Activatable target = EvaluateTarget;
            if (target != null && Channels[Igi2HumanChannel.Activate] != 0f && ActionMenu.IsFirst(target, null))
            {
                View.DisableZoomMode();
                InitActivate(target);
            }
        }
    }

    private void EnterIdle()
    {
        SetUpperBody(1);
        Action.Current = (_, _) => RunIdle();
    }

    private void RunIdle()
    {
        if (CurrentUpperBody != RequestedUpperBody)
        {
            // Changing between modes 4 and 5 only updates the number and does not restart the
            // upper-body animation.
            if (CurrentUpperBody == 4 && RequestedUpperBody == 5 || CurrentUpperBody == 5 && RequestedUpperBody == 4)
            {
                CurrentUpperBody = RequestedUpperBody;
            }
            else
            {
                SetUpperBody(RequestedUpperBody);
            }
        }
        Igi2WeaponItem held = HeldItem;
        SetWeaponPrecision();
        // The lock takes priority over every other idle check, and zoom is turned off before the
        // machine enters it.
        if (IsLockAction)
        {
            View.DisableZoomMode();
            GoAction(0);
            return;
        }
        if (held != null)
        {
            Igi2Inventory inventory = Weapon.Inventory;
            // Weapon type 7 and the RPG-18 are switched away from once they are spent or have
            // exploded in hand. An RPG-18 only counts as spent when it also has no loaded round.
            if (inventory != null
                && (held.WeaponType.WeaponType == 7 || Igi2Inventory.IsRpg18(held.WeaponType)))
            {
                bool spent = inventory.FireTypeRounds(held, 0).Available == 0
                    && (!Igi2Inventory.IsRpg18(held.WeaponType) || held.Loaded(0) == 0);
                if (spent || inventory.Status == Igi2WeaponStatus.ExplodedInHand)
                {
                    SelectWeapon(true);
                }
            }
        }
        CheckBinoculars(false);
        // Peeking needs the Grounded signal. Zoom is only turned off when no earlier weapon type
        // is stored.
        if (Channels[Igi2HumanChannel.Peek] != 0f && Has(Igi2PlayerSignal.Grounded))
        {
            if (PreviousWeaponType is null)
            {
                View.DisableZoomMode();
            }
            GoAction(7);
            return;
        }
        if (IsActivateComputer() && Has(Igi2PlayerSignal.Grounded))
        {
            ActivateComputer();
        }
        // While an earlier weapon type is stored, idle never fires, reloads or changes weapon.
        if (PreviousWeaponType is not null)
        {
            return;
        }
        if (held != null && TryFireFromIdle(held))
        {
            return;
        }
        // A ChangeWeaponId of -1 means no change is pending. Only then are activation and dropping
        // tried, and the bomb-area flag is cleared every such tick, so it has to be set again each
        // tick to last.
        if (ChangeWeaponId == -1)
        {
            TryActivateFromIdle();
            TryDropWeapon();
            IsInsideBombArea = false;
            return;
        }
        View.DisableZoomMode();
        GoAction(6);
    }

    private bool TryFireFromIdle(Igi2WeaponItem held)
    {
        Igi2WeaponTypeTask weaponType = held.WeaponType;
        // Inside a bombing area, holding activate with the C4 in hand sets the fire channel, so
        // the checks below treat it as firing.
        if (string.Equals(weaponType.WeaponId, C4BombWeaponId, System.StringComparison.Ordinal)
            && IsInsideBombArea && Channels[Igi2HumanChannel.Activate] > 0f)
        {
            Channels[Igi2HumanChannel.Fire] = 1f;
        }
        if (Channels[Igi2HumanChannel.Fire] == 0f && Channels[Igi2HumanChannel.AlternateFire] == 0f)
        {
            return WantsReload(held);
        }
        FireType = Channels[Igi2HumanChannel.AlternateFire] != 0f ? 1 : 0;
        Igi2Inventory inventory = Weapon.Inventory;
        Igi2FireTypeRounds rounds = inventory.FireTypeRounds(held, FireType);
        // Firing with an empty clip goes to reload when rounds remain or ammo is unlimited, and to
        // fire empty (state 9) otherwise. This is skipped while the inventory status is Waiting.
        if (rounds.AmmoType is not null && rounds.Loaded == 0 && inventory.Status != Igi2WeaponStatus.Waiting)
        {
            GoAction(rounds.Available != 0 || IsUnlimitedAmmo ? 5 : 9);
            return true;
        }
        // A fire task type of 512 never enters firing from idle; only a reload request can act on
        // it.
        if (weaponType.FireTaskType(FireType) == 512)
        {
            return WantsReload(held);
        }
        if (weaponType.WeaponType == 4)
        {
            // Grenades (weapon type 4) go to the throw state only once the inventory delay has run
            // out, and then only while fire is held or the pin is not yet pulled.
            if (inventory.Delay == 0
                && (Channels[Igi2HumanChannel.Fire] != 0f || !inventory.IsPinPulled))
            {
                GoAction(10);
                return true;
            }
            return WantsReload(held);
        }
        if (weaponType.WeaponCategory is 11 or 12)
        {
            return WantsReload(held);
        }
        GoAction(2);
        return true;
    }

    private bool WantsReload(Igi2WeaponItem held)
    {
        // Reload checks the signal bit, not the channel, and it always looks at fire type 0's
        // rounds. A full clip, or no rounds left without unlimited ammo, refuses it.
        if ((ActionSignal & Igi2PlayerSignal.Reload) == 0)
        {
            return false;
        }
        Igi2FireTypeRounds rounds = Weapon.Inventory.FireTypeRounds(held, 0);
        if (rounds.Loaded == rounds.RoundsPerClip || rounds.Available == 0 && !IsUnlimitedAmmo)
        {
            return false;
        }
        GoAction(5);
        return true;
    }

    private void EnterChangeWeapon()
    {
        // The low two bits of the roll pick one of four change-weapon sounds, 1 to 4. The roll is
        // taken even when no sound plays.
        uint roll = Random.NextRaw();
        Igi2WeaponItem held = HeldItem;
        // Only an active held weapon plays the put-away animation. Otherwise the change goes
        // straight to swapping on the first run.
        if (held != null && held.IsActive)
        {
            Surroundings.PlaySound($"changeweapon_0{(roll & 3u) + 1u}");
            SetUpperBody(11);
        }
        IsWeaponReady = false;
        WeaponStatus = Igi2PlayerWeaponStatus.None;
        SendHandleWeaponAiEvent();
        Action.Current = (_, _) => RunChangeWeapon();
    }

    private void RunChangeWeapon()
    {
        Igi2WeaponItem held = HeldItem;
        // The machine waits for the put-away animation to end, unless there is no weapon in hand
        // or the held one is no longer active.
        if ((ActionSignal & Igi2PlayerSignal.AnimationEnded) == 0 && held != null && held.IsActive)
        {
            return;
        }
        Igi2WeaponItem next = Weapon.Inventory?.WeaponByNumber(ChangeWeaponId);
        // With a weapon found under ChangeWeaponId, the status moves from None to Allowed. If none
        // is found, the status never gets to Activated or Refused, so the state waits here until
        // something outside sets it.
        if (next != null && WeaponStatus == default)
        {
            WeaponStatus = Igi2PlayerWeaponStatus.Allowed;
        }
        if (next != null && !IsWeaponActivateRequested)
        {
            DropWeapon();
        }
        // Activation is asked for only once per change. IsWeaponActivateRequested stays set until
        // the outcome arrives, so DropWeapon and Activate are not repeated on later ticks.
        if (WeaponStatus == Igi2PlayerWeaponStatus.Allowed && !IsWeaponActivateRequested)
        {
            if (next != null && Weapon.Activate(next))
            {
                WeaponStatus = Igi2PlayerWeaponStatus.Activated;
            }
            IsWeaponActivateRequested = true;
        }
        // Leaves only after the activation has succeeded or been refused. Both outcomes then reset
        // the request, the status and the pending id before the draw animation plays.
        if (WeaponStatus is not (Igi2PlayerWeaponStatus.Activated or Igi2PlayerWeaponStatus.Denied))
        {
            return;
        }
        IsWeaponActivateRequested = false;
        WeaponStatus = Igi2PlayerWeaponStatus.None;
        ChangeWeaponId = -1;
        SetUpperBody(12);
        SetWeaponPrecision();
        Action.Current = (_, _) => RunChangeWeaponDrawn();
    }

    private void RunChangeWeaponDrawn()
    {
        // The weapon is marked ready, and idle resumes, only after the draw animation has ended.
        if ((ActionSignal & Igi2PlayerSignal.AnimationEnded) != 0)
        {
            IsWeaponReady = true;
            GoAction(1);
        }
    }
}
