/*
 * Holds the soldier AI's action bank: static Init, Run and Delete callbacks that each drive one
 * Igi2AiActionItem on the AI's action stack. An Init callback resets the item's typed context and
 * assigns Run (and often Delete). Run is called again and again to set channels, facing and
 * movement, and Done pops the item. ReceiveSquadOrder turns squad orders into such items through
 * NewItem and AddAction. Fire, reload and cover helpers plug into an item's ChildRun slot, which
 * Run callbacks call and clear once it returns true. Actions share state through fields on the AI
 * and its world, such as TargetPosition, DestinationNode, Flags and the fire timers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Engine;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2.Detection;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Soldiers;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Igi2.World;

namespace FentaTec.Game.Igi2.Ai.Runtime;

/// <summary>The IGI-2 runtime action bank plus the translator from /AI concepts to that bank.</summary>
public static class Igi2AiContent
{
    /// <summary>Radians; ~5 degrees — the facing tolerance the content uses after a turn.</summary>
    private const float TurnTolerance = 0.08726647f;

    /// <summary>Radians; ~2 degrees.</summary>
    private const float FineTolerance = 0.034906585f;

    // Content locomotion states (IsState).
    private const int StateStand = 0;
    private const int StateCrouchStill = 2;
    private const int StateShoot = 4;
    private const int StateFireTurret = 5;
    private const int StatePressStill = 6;

    // Runtime locomotion states (Locomotion.CurrentState).
    private const int StateAimTurret = 12;
    /// <summary>
    /// StateUnknown counts like StateStand for CombatStandFireGrenadeRun: reaching either state
    /// ends the throw.
    /// </summary>
    private const int StateUnknown = 15;
    private const int StateCrouchIdle = 27;

    // Channels set through SetChannel.
    private const int ChannelCrouch = 1;
    private const int ChannelProne = 2;
    private const int ChannelActionAnimation = 3;
    private const int ChannelMountGun = 4;
    private const int ChannelLookingDir = 5;
    private const int ChannelThrow = 7;
    private const int ChannelMelee = 8;
    private const int ChannelActivateTask = 10;

    // Slots of the raw channel array.
    private const int ChannelMove = 4;
    /// <summary>
    /// These slots index the ai.Channels array directly, a separate numbering from the SetChannel
    /// ids above.
    /// </summary>
    private const int ChannelFire = 6;
    private const int ChannelReload = 8;
    private const int ChannelLookingModX = 29;
    private const int ChannelLookingModY = 30;

    // Events.
    private const int EventDisturbance = 4;
    /// <summary>
    /// Event ids; ai.Events.RankOf turns one into the rank that the code stores in item.Priority
    /// and compares with order priorities.
    /// </summary>
    private const int EventEnemyDetected = 21;
    private const int EventShoot = 26;
    private const int EventRequireInvestigation = 28;
    private const int EventCombatIdle = 30;
    private const int EventPointReached = 32;
    private const int EventExpireFacingAlertLevel = 40;
    private const int EventTempStillAndLieDown = 46;

    // Flags.
    private const int AiFlagDeadFriendlySeen = 2;
    /// <summary>
    /// Bits in ai.Flags. CombatIdleRun keeps going only while AiFlagInCombat is set.
    /// AiFlagCombatTrace is set squad-wide by combat idle and cleared for this AI by
    /// CombatIdleDelete.
    /// </summary>
    private const int AiFlagInCombat = 4;
    private const int AiFlagActivating = 8;
    private const int AiFlagCombatTrace = 16;
    /// <summary>
    /// ItemFlagNoExit goes into item.Flags. CombatIdleRun sets it while moving and clears it once
    /// settled, and Activate, grenade and gun items are created with it.
    /// </summary>
    private const int ItemFlagNoExit = 1;
    private const int PathSearchFlagBypass = 1;
    private const int UpperBodyFlagObtainedAnimation = 1;
    /// <summary>
    /// A bit in a graph node's Criteria; when the current node has it, HandleCombatIdleStance
    /// leaves the stance untouched.
    /// </summary>
    private const int NodeCriteriaAllowsFire = 2;
    private const uint LineOfSightTraceSoldiers = 402653184u;

    /// <summary>
    /// Squad type for which combat idle does not relocate and panicking flight is cancelled at
    /// once.
    /// </summary>
    private const int SquadTypeMovingGun = 2;
    private const int WeaponTypePistol = 2;
    private const int WeaponTypeGrenadeLauncher = 4;

    #region Demo's built-in sequencer actions
    /// <summary>
    /// Sets up a delayed forward of a squad event to this same AI. Run faces the event spot until
    /// the tick budget runs out or a target appears, and the Delete callback then hands the event
    /// to the squad.
    /// </summary>
    public static void DelayedEventPassOnInit(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<DelayedPassContext>();
        item.Run = DelayedEventPassOnRun;
        item.Delete = DelayedEventPassOnDelete;
        // The budget is ten times the distance factor, floored at 9 and capped at 45. A factor of
        // 2 gives 20 ticks, 0.5 gives 9 and 6 gives 45.
        double distance = 10d * ai.DelayFromDetectionTimeDistanceFactor(context.Position);
        context.Ticks = distance >= 9d
            ? X87Single.ToInt32((X87Single)(distance > 45d ? 45d : distance))
            : 9;
    }

    public static void DelayedEventPassOnRun(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<DelayedPassContext>();
        // Holding a target ends the wait early, so the event is passed on at once; otherwise the
        // AI turns toward the event position and spends one tick.
        if (context.Ticks == 0 || ai.GetTarget(true) is not null)
        {
            Done(ai, item);
            return;
        }
        ai.FacePositionSelectSpeed(context.Position, TurnTolerance, false);
        context.Ticks--;
    }

    public static void DelayedEventPassOnDelete(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        // A dead AI, or one without a squad, forwards nothing.
        if (ai.IsDead || ai.Squad is not { } squad)
        {
            return;
        }
        var context = item.ContextAs<DelayedPassContext>();
        // The event keeps the rank its kind has in this AI's own event table and lists only this
        // AI as receiver.
        var squadEvent = new Igi2AiSquadEvent
        {
            Kind = context.Event, Priority = ai.Events.RankOf(context.Event),
            Position = context.Position, Direction = context.Direction,
        };
        squadEvent.Receivers.Add(ai);
        squad.ReceiveEvent(squadEvent);
    }

    /// <summary>
    /// A dead soldier's action only keeps levelling its sight on each run and never pops itself.
    /// </summary>
    public static void DeadInit(Igi2HumanAi ai, Igi2AiActionItem item)
        => item.Run = DeadRun;

    public static void DeadRun(Igi2HumanAi ai, Igi2AiActionItem item)
        => ai.LevelSight();

    public static void PlayAnimationInit(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<AnimationContext>();
        item.Run = PlayAnimationRun;
        context.IsAnimationPlayed = false;
        // The loop flag is pushed to the soldier up front, before the animation is triggered.
        ai.Soldier.IsLoopStandAnimation = context.IsLoop;
    }

    /// <summary>
    /// Works in three phases. While the shoot state is on, nothing happens. Once standing, the
    /// action-animation channel is set and the played flag raised. The next run that is not in the
    /// shoot state pops the item.
    /// </summary>
    public static void PlayAnimationRun(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<AnimationContext>();
        if (ai.IsState(StateShoot))
        {
            return;
        }
        if (context.IsAnimationPlayed)
        {
            Done(ai, item);
            return;
        }
        if (ai.IsState(StateStand))
        {
            ai.SetChannel(ChannelActionAnimation, 1f);
            context.IsAnimationPlayed = true;
        }
    }

    public static void PlaySoundInit(Igi2HumanAi ai, Igi2AiActionItem item)
        => item.Run = PlaySoundRun;

    /// <summary>
    /// Completes in one run. An attached sound starts on the soldier's surroundings; otherwise it
    /// plays at the view position.
    /// </summary>
    public static void PlaySoundRun(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<SoundContext>();
        if (context.IsAttached)
        {
            ai.Soldier.Surroundings.StartSound(context.Sound);
        }
        else
        {
            ai.Soldier.Surroundings.PlaySoundAt(context.Sound, ai.View.Position);
        }
        Done(ai, item);
    }
    #endregion

    #region Demo's demo-game actions (Igi2AiActions)
    /// <summary>
    /// Resolves the event position to the closest graph node once. With no graph or no node, the id
    /// is -1.
    /// </summary>
    public static void MoveToEventInit(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<EventMoveContext>();
        item.Run = MoveToEventRun;
        Igi2AiGraphNode? node = null;
        ai.Graph?.ClosestNode(context.Position, false, out node);
        context.Node = node?.Id ?? -1;
    }

    /// <summary>
    /// Moves on each run at walk or run pace until AttackMoveToNode reports arrival.
    /// </summary>
    public static void MoveToEventRun(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<EventMoveContext>();
        if (context.IsRun) { ai.MakeRun(); } else { ai.MakeWalk(); }
        if (ai.AttackMoveToNode(context.Node))
        {
            Done(ai, item);
        }
    }

    public static void LookAtEventInit(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        item.Run = LookAtEventRun;
        item.ContextAs<LookContext>().StartTime = -1;
    }

    /// <summary>
    /// Faces the event position, or follows a held target's position, then holds the look for
    /// SecondsToLook converted to ticks at 30 per second. A target that is not yet being identified
    /// ends the look at once, without the expire event.
    /// </summary>
    public static void LookAtEventRun(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<LookContext>();
        IAiDetectable? modified = null;

        ai.SetChannel(ChannelLookingDir, 1f);
        if (ai.GetTarget(true) is { } target)
        {
            context.Position = target.DetectablePosition;
            var entry = ai.Detection.Find(target);
            if (entry is null || !entry.IsIdentifying)
            {
                modified = target;
            }
        }
        else
        {
            // Without a target, the event position becomes both aim fields.
            ai.LastTargetPosition = context.Position;
            ai.TargetPosition = context.Position;
        }

        ai.SelectTurnSpeed();
        // Keeps turning until facing is within about 2 degrees, unless an unidentified target
        // already ends the look.
        if (!ai.FacePosition(context.Position, FineTolerance, false) && modified is null)
        {
            return;
        }

        // StartTime -1 means the time is not yet converted: 12.5 seconds become 375 ticks.
        if (context.StartTime < 0)
        {
            context.StartTime = X87Single.ToInt32((X87Single)context.SecondsToLook * (X87Single)30.0);
        }

        // Counts down one tick per faced run. At zero, with no unidentified target, the
        // expire-facing-alert event is sent before popping.
        if (context.StartTime != 0)
        {
            if (modified is null)
            {
                context.StartTime--;
                return;
            }
        }
        else if (modified is null)
        {
            ai.Receive(new Igi2AiEvent(EventExpireFacingAlertLevel, 0, 0, 0f, null, default, null));
        }
        Done(ai, item);
    }

    public static void StunnedInit(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        item.Run = StunnedRun;
        item.ContextAs<TimedContext>().EndTick = -1;
    }

    public static void StunnedRun(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<TimedContext>();
        int tick = ai.World.LevelTick();
        if (context.EndTick < 0)
        {
            // EndTick is anchored on the first run as tick minus Seconds times -30, which is tick
            // plus the seconds in ticks. With Seconds 2 at tick 500, EndTick is 560: the stun
            // animation is requested through tick 560 and the item pops at 561.
            context.EndTick = tick - X87Single.ToInt32((X87Single)context.Seconds * (X87Single)(-30.0));
        }
        if (tick <= context.EndTick)
        {
            // The action animation is not requested while the shoot state is on.
            if (!ai.IsState(StateShoot))
            {
                ai.SetChannel(ChannelActionAnimation, 1f);
            }
        }
        else
        {
            Done(ai, item);
        }
    }

    public static void FallFlatInit(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        item.Run = FallFlatRun;
        item.ContextAs<TimedContext>().EndTick = -1;
    }

    /// <summary>
    /// Uses the same EndTick anchoring as StunnedRun, but the prone channel is set on every run,
    /// including the last, and the item pops once the tick passes EndTick.
    /// </summary>
    public static void FallFlatRun(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<TimedContext>();
        ai.SetChannel(ChannelProne, 1f);
        int tick = ai.World.LevelTick();
        if (context.EndTick < 0)
        {
            context.EndTick = tick - X87Single.ToInt32((X87Single)context.Seconds * (X87Single)(-30.0));
        }
        if (tick > context.EndTick)
        {
            Done(ai, item);
        }
    }

    /// <summary>
    /// Resolves the closest node to the context position and forces walking pace.
    /// </summary>
    public static void KickGrenadeInit(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<EventMoveContext>();
        item.Run = KickGrenadeRun;
        item.Delete = KickGrenadeDelete;
        Igi2AiGraphNode? node = null;
        ai.Graph?.ClosestNode(context.Position, false, out node);
        context.Node = node?.Id ?? -1;
        context.IsRun = false;
    }

    /// <summary>
    /// Drops the grenade reference when the item is removed.
    /// </summary>
    public static void KickGrenadeDelete(Igi2HumanAi ai, Igi2AiActionItem item)
        => item.ContextAs<EventMoveContext>().Grenade = null;

    public static void KickGrenadeRun(Igi2HumanAi ai, Igi2AiActionItem item)
    {
    }

    /// <summary>
    /// Plans a flight point straight away from the danger position through the soldier, 122880 from
    /// the soldier, and stores the graph node nearest to it. The item pops at once when the viewer
    /// is farther than 122880 from the danger, when the squad is a moving-gun squad, or when no
    /// node is found.
    /// </summary>
    public static void RunPanickingInit(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<EventMoveContext>();
        item.Run = RunPanickingRun;
        context.Timer = 0;
        context.Node = -1;

        var viewer = ai.View.Position;
        double dx = context.Position.X - viewer.X, dy = context.Position.Y - viewer.Y, dz = context.Position.Z - viewer.Z;
        if (Math.Sqrt(dz * dz + dy * dy + dx * dx) > 122880d || ai.Squad?.SquadType == SquadTypeMovingGun)
        {
            Done(ai, item);
            return;
        }

        var soldier = ai.Soldier.Position;
        double ex = soldier.X - context.Position.X;
        float ey = (float)(soldier.Y - context.Position.Y);
        float ez = (float)(soldier.Z - context.Position.Z);
        double eLength = Math.Sqrt(ex * ex + (double)ey * ey + (double)ez * ez);
        double destX;
        double destY;
        float destZ;
        // The offset is scaled by 122880 over its length. A soldier 40960 from the danger along X
        // gives f = 3, so the destination lies 122880 further along X.
        if (eLength > 0d)
        {
            var f = (float)(122880d / eLength);
            destX = ex * f;
            destY = f * ey;
            destZ = f * ez;
        }
        else
        {
            // A soldier exactly at the danger position flees along +X.
            destZ = 0f;
            destX = 122880d;
            destY = 0d;
        }
        var destination = new Vector3d(destX + soldier.X, destY + soldier.Y, destZ + soldier.Z);
        if (ai.Graph is { } graph && graph.Nearest(destination, false) is { } node)
        {
            context.Node = node.Id;
        }
        else
        {
            Done(ai, item);
        }
    }

    public static void RunPanickingRun(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<EventMoveContext>();
        context.Timer++;
        // Timer is raised before the check, so the 151st run pops; a node of -1 pops at once.
        if (context.Node == -1 || context.Timer > 150)
        {
            Done(ai, item);
            return;
        }
        // Otherwise the AI runs until AttackMoveToNode reports arrival.
        ai.MakeRun();
        if (ai.AttackMoveToNode(context.Node))
        {
            Done(ai, item);
        }
    }

    public static void WalkToNodeInit(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        // An unknown node pops the item during Init, so Run is never assigned.
        if (ai.Graph?.NodeAt(item.ContextAs<NodeContext>().Node) is null)
        {
            Done(ai, item);
            return;
        }
        item.Run = WalkToNodeRun;
    }

    public static void WalkToNodeRun(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        int node = item.ContextAs<NodeContext>().Node;
        ai.MakeWalk();
        // DestinationNode is set on each run before moving, so the AI's destination field matches
        // this action's node.
        ai.DestinationNode = node;
        if (ai.AttackMoveToNode(node))
        {
            Done(ai, item);
        }
    }

    public static void RunToNodeInit(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        // Run is assigned before the node check; an unknown node still pops the item at once.
        item.Run = RunToNodeRun;
        if (ai.Graph?.NodeAt(item.ContextAs<NodeContext>().Node) is null)
        {
            Done(ai, item);
        }
    }

    public static void RunToNodeRun(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        int node = item.ContextAs<NodeContext>().Node;
        ai.MakeRun();
        ai.DestinationNode = node;
        if (ai.AttackMoveToNode(node))
        {
            Done(ai, item);
        }
    }

    public static void FireAtNodeInit(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<FireAtContext>();
        item.Run = FireAtNodeRun;
        // IsFireState false forces InitFire on the first run; Delay -1 means no pause between
        // bursts is pending.
        context.IsFireState = false;
        context.Delay = -1;
    }

    public static void FireAtNodeRun(Igi2HumanAi ai, Igi2AiActionItem item)
        => FireAt(ai, item, context => ai.Graph?.NodeAt(context.Target)?.Position);

    public static void FireAtTaskInit(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<FireAtContext>();
        item.Run = FireAtTaskRun;
        context.IsFireState = false;
        context.Delay = -1;
    }

    public static void FireAtTaskRun(Igi2HumanAi ai, Igi2AiActionItem item)
        => FireAt(ai, item, context => ai.World.TaskPosition(context.Target));

    /// <summary>The shared fire-at loop: the target position is either a node or a task.</summary>
    private static void FireAt(Igi2HumanAi ai, Igi2AiActionItem item, Func<FireAtContext, Vector3d?> aim)
    {
        var context = item.ContextAs<FireAtContext>();
        // Ticks is a run budget, read before it is decremented. With Ticks 3, runs happen at 3, 2,
        // 1 and 0, and the fifth run sees -1 and pops.
        int ticks = context.Ticks;
        context.Ticks--;
        if (ticks < 0 || ai.Soldier.Weapon.Firing is null)
        {
            Done(ai, item);
            return;
        }
        // No active weapon type ends the action too.
        if (ai.ActiveWeaponType is null)
        {
            Done(ai, item);
            return;
        }
        // With an empty magazine and ShowReload set, the reload channel is held and every run ends
        // there until ammo returns. Without ShowReload, the reload starts directly and the next
        // shot gets a fresh InitFire.
        if (ai.AmmoInWeapon() == 0)
        {
            if (context.ShowReload)
            {
                ai.Channels[ChannelReload] = 1f;
                return;
            }
            ai.Soldier.Weapon.Firing?.Reload();
            context.IsFireState = false;
        }
        // A target position that cannot be resolved ends the action.
        if (aim(context) is not { } target)
        {
            Done(ai, item);
            return;
        }
        ai.TargetPosition = target;
        if (!context.IsFireState)
        {
            InitFire(ai);
            context.IsFireState = true;
        }
        // After a completed shot, Delay holds BurstDelay and counts down to -1. A BurstDelay of 2
        // skips three runs before RunFire is tried again.
        if (context.Delay >= 0)
        {
            context.Delay--;
            return;
        }
        // RunFire returns false while the AI is still turning, so the fire state is kept and the
        // next run tries again without InitFire.
        if (RunFire(ai))
        {
            context.IsFireState = false;
            context.Delay = context.BurstDelay;
        }
    }

    public static void LookAtPositionInit(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        item.RunInit = LookAtPositionInit;
        item.Run = LookAtPositionRun;
        // Timer 0 starts the 150-run hold; the method is registered as RunInit as well.
        item.ContextAs<LookContext>().Timer = 0;
    }

    /// <summary>
    /// At the disturbance rank, the aim fields and the looking channel are left untouched and only
    /// facing is done. Once faced within about 2 degrees, the look lasts until Timer reaches 150 or
    /// an unidentified target shows up.
    /// </summary>
    public static void LookAtPositionRun(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<LookContext>();
        if (item.Priority != ai.Events.RankOf(EventDisturbance))
        {
            ai.LastTargetPosition = context.Position;
            ai.TargetPosition = context.Position;
            ai.SetChannel(ChannelLookingDir, 1f);
        }
        ai.SelectTurnSpeed();
        if (!ai.FacePosition(context.Position, FineTolerance, true))
        {
            return;
        }
        IAiDetectable? modified = null;
        if (ai.GetTarget(true) is { } target)
        {
            context.Position = target.DetectablePosition;
            var entry = ai.Detection.Find(target);
            modified = entry is not null && entry.IsIdentifying ? null : target;
        }
        // Timer counts faced runs only, so the pop comes on the 151st faced run.
        if (context.Timer >= 150 || modified is not null)
        {
            Done(ai, item);
            return;
        }
        context.Timer++;
    }

    public static void LookAroundInit(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<LookAroundContext>();
        item.RunInit = LookAroundInit;
        item.Run = LookAroundRun;
        context.CurrentRotation = 0f;
        // The world's LookAroundSide alternates between successive look-arounds, so one sweep
        // starts toward +45 degrees and the next toward -45 degrees.
        context.CurrentTarget = ai.World.LookAroundSide == 0
            ? 0.78539819f
            : -0.78539819f;
        context.Stage = 0;
        ai.World.LookAroundSide = 1 - ai.World.LookAroundSide;
        // The low 16 random bits over 65536 give a fraction below 1; times 15, that is a start
        // delay of 0 to 15 ticks.
        context.Delay = X87Single.ToInt32((X87Single)((ushort)ai.World.Random.NextRaw() * 1.52587890625E-05 * 30.0 * 0.5));
    }

    /// <summary>
    /// Swings the look direction between +target and -target by at most 3 degrees per run, pausing
    /// at each end. Each end reached raises Stage. The item pops when Stage passes 6, on the
    /// seventh reversal, or when a target appears.
    /// </summary>
    public static void LookAroundRun(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<LookAroundContext>();
        ai.SetChannel(ChannelLookingDir, 1f);
        if (context.IsCrouch)
        {
            ai.SetChannel(ChannelCrouch, 1f);
        }
        if (context.Delay != 0)
        {
            context.Delay--;
            return;
        }
        // Builds a local look vector of 40960 at CurrentRotation, with a height of 4096. The lines
        // below rotate it by the soldier's orientation rows.
        float sine = (float)(Math.Sin(context.CurrentRotation) * 40960.0);
        float cosine = (float)(Math.Cos(context.CurrentRotation) * 40960.0);
        // The step is the remaining difference clamped to ±0.0523599 rad (3 degrees).
        double difference = context.CurrentTarget - (double)context.CurrentRotation;
        difference = difference < -0.05235987901687622 ? -0.05235987901687622 : difference;
        difference = difference > 0.05235987901687622 ? 0.05235987901687622 : difference;

        var rows = ai.Soldier.OrientationRows;
        float x = (float)(cosine * rows[1] + sine * rows[0] + rows[2] * 4096.0);
        float y = (float)(cosine * rows[4] + sine * rows[3] + rows[5] * 4096.0);
        float z = (float)(cosine * rows[7] + sine * rows[6] + rows[8] * 4096.0);
        // While a full 3-degree step remains, the rotation advances. A smaller remainder counts as
        // arriving: the target flips sign and a new pause of NextSingle times 9 ticks is drawn.
        if (Math.Abs(difference) >= 0.05235987901687622)
        {
            context.CurrentRotation = (float)(difference + context.CurrentRotation);
        }
        else
        {
            context.Stage++;
            context.CurrentTarget = -context.CurrentTarget;
            context.Delay = X87Single.ToInt32((X87Single)(ai.World.Random.NextSingle() * 30.0 * 0.3));
        }
        // Done is called, but the run still finishes below, so LastTargetPosition is written on
        // the final run too.
        if (context.Stage > 6 || ai.GetTarget(true) is not null)
        {
            Done(ai, item);
        }
        var position = ai.Soldier.Position;
        // The vector from the rotation before this run's update is placed at the soldier's
        // position.
        ai.LastTargetPosition = new Vector3d(x + position.X, y + position.Y, z + position.Z);
    }

    public static void EnemyDetectionInit(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        item.RunInit = EnemyDetectionInit;
        item.Run = EnemyDetectionRun;
        // Stamps the world's LastDetectionSoundTick with the current level tick.
        ai.World.LastDetectionSoundTick = ai.World.LevelTick();
    }

    public static void EnemyDetectionRun(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<WaitContext>();
        // Tracks the first enemy entry that has ever been fully visible; with none, the item pops.
        if (ai.Detection.Enemies.FirstOrDefault(e => e.HasBeenFullVisible) is not { } enemy)
        {
            Done(ai, item);
            return;
        }
        if (context.Timer > 0)
        {
            context.Timer--;
        }
        var spot = enemy.Target.DetectablePosition;
        // A human target is faced 2048 above its detectable position.
        if (enemy.Target is IAiHuman)
        {
            spot = new Vector3d(spot.X, spot.Y, spot.Z + 2048d);
        }
        ai.FacePositionSelectSpeed(spot, FineTolerance, true);
    }

    public static void DeadFriendlyDetectionInit(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        item.RunInit = DeadFriendlyDetectionInit;
        item.Run = DeadFriendlyDetectionRun;
        item.ContextAs<NodeContext>().Timer = 0;
        // Marks the AI as having seen a dead friendly; Init also starts the 90-run limit.
        ai.Flags |= AiFlagDeadFriendlySeen;
    }

    /// <summary>
    /// Starts no cover search itself. It acts only once CoverSearch reports NodeFound, then runs to
    /// the cover node and resets the search to Idle on arrival. After 90 runs it gives up.
    /// </summary>
    public static void DeadFriendlyDetectionRun(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<NodeContext>();
        if (++context.Timer > 90)
        {
            Done(ai, item);
            return;
        }
        if (ai.CoverSearch.State == Igi2AiCoverSearchState.NodeFound)
        {
            ai.DestinationNode = ai.CoverSearch.CoverNode;
            ai.MakeRun();
            if (ai.AttackMoveToNode(ai.DestinationNode))
            {
                ai.CoverSearch.State = Igi2AiCoverSearchState.Idle;
                Done(ai, item);
            }
        }
    }

    public static void RunToCoverInit(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        item.ContextAs<NodeContext>().Timer = 0;
        item.RunInit = RunToCoverInit;
        item.Run = RunToCoverRun;
        // Resets the cover search to Idle before RunToCoverRun feeds it the threat position.
        ai.CoverSearch.State = Igi2AiCoverSearchState.Idle;
    }

    public static void RunToCoverRun(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<NodeContext>();
        // The threat position goes to HandleCoverSearch on every run. After 90 runs the item pops
        // even without cover.
        ai.HandleCoverSearch(context.Position);
        context.Timer++;
        if (context.Timer > 90)
        {
            Done(ai, item);
            return;
        }
        if (ai.CoverSearch.State == Igi2AiCoverSearchState.NodeFound)
        {
            ai.DestinationNode = ai.CoverSearch.CoverNode;
            ai.MakeRun();
            if (ai.AttackMoveToNode(ai.DestinationNode))
            {
                // After arrival the search is set Idle, and the item pops only once the AI faces
                // the threat within 10 degrees (0.1745 rad).
                ai.CoverSearch.State = Igi2AiCoverSearchState.Idle;
                if (ai.FacePositionSelectSpeed(context.Position, 0.17453294f, true))
                {
                    Done(ai, item);
                }
            }
        }
        else if (context.Node is 0 or 1)
        {
            // While no cover node is known, Node doubles as a stance choice: 0 lies prone, 1
            // crouches, and other values leave the stance alone.
            ai.SetChannel(context.Node == 0 ? ChannelProne : ChannelCrouch, 1f);
        }
    }

    public static void WaitInit(Igi2HumanAi ai, Igi2AiActionItem item)
        => item.Run = WaitRun;

    /// <summary>
    /// Counts Timer down by one per run and pops on the run that finds it at 0, so Timer 3 pops on
    /// the fourth run.
    /// </summary>
    public static void WaitRun(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<WaitContext>();
        if (context.Timer != 0)
        {
            context.Timer--;
            return;
        }
        Done(ai, item);
    }

    public static void IdleInit(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<IdleContext>();
        uint randomBits = ai.World.Random.NextRaw();
        context.TicksUsed = 0;
        context.IsIdleAnimPlayed = false;
        // Idle lasts 30 times (10 plus raw mod 10) faced runs, which is 300 to 570; raw mod 10 = 3
        // gives 390.
        context.Timer = 30 * ((int)(randomBits % 10u) + 10);
        item.Run = IdleRun;
        // The AI keeps its current node as its destination.
        ai.DestinationNode = ai.CurrentNode;
    }

    /// <summary>
    /// Walks back to OriginalNode and faces along the original view direction; only runs spent
    /// there and facing count toward the timer. After more than 30 counted runs, once blending is
    /// finished, one random idle state plays on the upper body. It falls back to the stand state
    /// when the weapon has no animation for that state.
    /// </summary>
    public static void IdleRun(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<IdleContext>();
        var soldier = ai.Soldier;
        if (!context.IsIdleAnimPlayed && context.TicksUsed > 30 && soldier.IsBlendFinished)
        {
            // IdleStates has 11 entries; the raw value modulo 11 picks one.
            int state = IdleStates[ai.World.Random.NextRaw() % IdleStates.Length];
            soldier.SetUpperBodyAnimationFromState(soldier.HasWeaponAnimationForState(state) ? state : StateStand, 1f);
            context.IsIdleAnimPlayed = true;
        }

        var position = soldier.Position;
        var viewDirection = ai.OriginalViewDirection;
        // The look point lies 4096 along the original view direction from the current position.
        float lookZ = ((X87Single)viewDirection.Z * (X87Single)4096.0).F;
        var lookPoint = new Vector3d(
            viewDirection.X * 4096.0 + position.X,
            viewDirection.Y * 4096.0 + position.Y,
            lookZ + position.Z);

        ai.MakeWalk();
        if (!ai.MoveToNode(ai.OriginalNode))
        {
            return;
        }
        ai.SelectTurnSpeed();
        if (!ai.FacePosition(lookPoint, TurnTolerance, true))
        {
            return;
        }
        int remaining = context.Timer;
        context.Timer = remaining - 1;
        context.TicksUsed++;
        // Pops on the run where Timer goes from 1 to 0.
        if (remaining == 1)
        {
            Done(ai, item);
        }
    }

    public static void CombatIdleInit(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<CombatIdleContext>();
        // Trace picks the line-of-sight probe for HandleCombatIdleStance: 0 from the soldier's
        // origin, 1 from 2048 higher, 3 none. With combat tracing already flagged, no target, or
        // an RPG soldier, tracing starts at 1 or is skipped, depending on SoldierParity. Otherwise
        // the whole squad is flagged and tracing starts at 0.
        if ((ai.Flags & AiFlagCombatTrace) != 0 || ai.GetTarget(true) is null || ai.IsRpgSoldier())
        {
            context.Trace = ai.SoldierParity != 0 ? 1 : 3;
        }
        else
        {
            ai.Squad?.SetMemberFlags(AiFlagCombatTrace);
            context.Trace = 0;
            // MemberTimer is reset only on the branch that flags the squad.
            ai.MemberTimer = 0;
        }
        // Stance values: 2 sets no stance channel, 1 crouches and 0 lies prone.
        context.Stance = 2;
        context.PreviousStance = 2;
        item.Run = CombatIdleRun;
        item.Delete = CombatIdleDelete;
        ai.DestinationNode = ai.CurrentNode;
    }

    public static void CombatIdleRun(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<CombatIdleContext>();
        var soldier = ai.Soldier;
        var squad = ai.Squad;
        // The item pops as soon as the in-combat flag is cleared. Otherwise it either keeps moving
        // to DestinationNode or, once settled, runs the child, the stance logic and the cover
        // search.
        if ((ai.Flags & AiFlagInCombat) == 0)
        {
            Done(ai, item);
            return;
        }
        // A prone soldier flags combat tracing for the whole squad.
        if (soldier.Pose == Igi2HumanPose.LyingFlat)
        {
            squad?.SetMemberFlags(AiFlagCombatTrace);
        }
        var enemy = ai.GetTarget(true) ?? ai.NearestLiveEnemyListed();
        if (enemy is IAiHuman enemyHuman)
        {
            var enemyPosition = enemyHuman.Position;
            var position = soldier.Position;
            double ex = enemyPosition.X - position.X, ey = enemyPosition.Y - position.Y, ez = enemyPosition.Z - position.Z;
            // An enemy human within 6144 cancels any relocation by making the current node the
            // destination.
            if (Math.Sqrt(ex * ex + ey * ey + ez * ez) < 6144d)
            {
                ai.DestinationNode = ai.CurrentNode;
            }
        }
        // Moving-gun squads never take the moving branch.
        if (ai.CurrentNode != ai.DestinationNode && squad?.SquadType != SquadTypeMovingGun)
        {
            soldier.ScaleAnimationTimeStep(1.5f);
            if (item.ChildRun is { } cover && cover(ai, item))
            {
                item.ChildRun = null;
            }
            // Still en route: the item is pinned with NoExit at the enemy-detected rank, running,
            // with tracing off (Trace 3).
            if (!ai.MoveToNode(ai.DestinationNode))
            {
                item.Flags |= ItemFlagNoExit;
                item.Priority = ai.Events.RankOf(EventEnemyDetected);
                ai.MakeRun();
                context.Trace = 3;
                return;
            }
            // Just arrived: tracing restarts from the origin height and the stance returns to
            // standing.
            context.Trace = 0;
            context.Stance = 2;
            ai.FaceTarget();
            return;
        }
        // Settled: NoExit is cleared and the priority drops back to the combat-idle rank.
        item.Flags &= ~ItemFlagNoExit;
        item.Priority = ai.Events.RankOf(EventCombatIdle);
        if (item.ChildRun is { } isClear)
        {
            if (isClear(ai, item))
            {
                item.ChildRun = null;
            }
        }
        else
        {
            ai.FaceTarget();
        }
        // HandleDispersal runs only for a squad that is not a moving-gun squad and a stance that
        // is not prone. Its false result, like those two cases, leads on to the stance logic.
        if (squad?.SquadType == SquadTypeMovingGun
            || context.Stance == 0 || !ai.HandleDispersal())
        {
            HandleCombatIdleStance(ai, item);
            if (squad?.SquadType == SquadTypeMovingGun)
            {
                // A moving-gun squad member that is not aiming the turret and has no target
                // remembers the listed enemy's position as LastTargetPosition.
                if (soldier.Locomotion.CurrentState != StateAimTurret
                    && ai.GetTarget(true) is null
                    && enemy is not null)
                {
                    ai.LastTargetPosition = enemy.DetectablePosition;
                }
            }
            else if (ai.GetTarget(true) is null)
            {
                ai.FaceTarget();
            }
            else if (ai.HandleCoverSearch(null))
            {
                ai.DestinationNode = ai.CoverSearch.CoverNode;
            }
        }
    }

    public static void CombatIdleDelete(Igi2HumanAi ai, Igi2AiActionItem item)
        => ai.Flags &= ~AiFlagCombatTrace;

    /// <summary>The stance loop: decide the stance for the current fight.</summary>
    private static void HandleCombatIdleStance(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<CombatIdleContext>();
        // Runs a two-step line-of-sight probe toward the target to settle Stance, with progress
        // tracked in Trace.
        var enemy = ai.GetTarget(true);
        var graph = ai.Graph;
        if (graph?.NodeAt(ai.CurrentNode) is { } cover && (cover.Criteria & NodeCriteriaAllowsFire) != 0)
        {
            return;
        }
        int stance = context.Stance;
        context.PreviousStance = stance;
        // Reloading while standing crouches for this run only; context.Stance stays 2.
        if (item.ChildRun == (Igi2AiChildCallback)ReloadWeapon && stance == 2)
        {
            stance = 1; // Only crouch when reloading.
        }
        if (stance is 1 or 0)
        {
            ai.SetChannel(stance == 0 ? ChannelProne : ChannelCrouch, 1f);
        }
        // Stance channels apply even without a target, but the probe needs one.
        if (enemy is null)
        {
            return;
        }
        double tracedHeight;
        // Trace 3, or any value other than 0 or 1, skips the probe.
        switch (context.Trace)
        {
            case 0:
                tracedHeight = 0d;
                break;
            case 1:
                tracedHeight = 2048d;
                break;
            default:
                return;
        }
        var soldier = ai.Soldier;
        var from = soldier.Position;
        var eye = new Vector3d(from.X, from.Y, tracedHeight + from.Z);
        var target = enemy.DetectablePosition;
        var to = new Vector3d(target.X, target.Y, target.Z + 2048d);
        // Distance is measured from the soldier's origin, not from the raised eye point.
        float distance = Igi2AiMath.Distance(from, enemy.DetectablePosition);

        // The first branch covers a missing detection system, LineOfSight returning true, or an
        // obstruction value of at least 0.8.
        if (ai.World.Detection is not { } detection
            || detection.LineOfSight(eye, to, LineOfSightTraceSoldiers, out float obstruction, soldier)
            || obstruction >= 0.8f)
        {
            // From Trace 1, this branch ends probing: standing within 28672, crouching beyond it.
            // An enemy 20000 away gives Stance 2; one 40000 away gives Stance 1.
            if (context.Trace != 0)
            {
                if (context.Trace == 1)
                {
                    context.Trace = 3;
                    context.Stance = distance <= 28672f ? 2 : 1;
                }
                return;
            }
            // From Trace 0, an enemy farther than 122880 sends the soldier prone and ends probing.
            if (distance > 122880f)
            {
                context.Trace = 3;
                context.Stance = 0;
                return;
            }
        }
        else if (context.Trace != 0)
        {
            // In this branch, Trace 1 ends probing with Stance unchanged.
            if (context.Trace == 1)
            {
                context.Trace = 3;
            }
            return;
        }
        // Reached only from Trace 0, so the next run probes from 2048 higher.
        context.Trace = 1;
    }

    public static void OffensiveCombatInit(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        // Node -1 means no advance target has been chosen yet.
        item.ContextAs<NodeContext>().Node = -1;
        item.RunInit = OffensiveCombatInit;
        item.Run = OffensiveCombatRun;
    }

    /// <summary>
    /// A child callback takes the whole run. With a target the AI just faces it and drops any
    /// chosen node. Without one, it picks the graph node nearest the nearest listed live enemy and
    /// runs there, popping on arrival or when no such enemy or node exists.
    /// </summary>
    public static void OffensiveCombatRun(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<NodeContext>();
        if (item.ChildRun is { } childRun)
        {
            if (childRun(ai, item))
            {
                item.ChildRun = null;
            }
            return;
        }
        if (ai.GetTarget(true) is not null)
        {
            context.Node = -1;
            ai.FaceTarget();
            return;
        }
        if (context.Node == -1)
        {
            var listed = ai.GetTarget(true) ?? ai.NearestLiveEnemyListed();
            if (listed is not null && ai.Graph?.Nearest(listed.DetectablePosition, false) is { } node)
            {
                context.Node = node.Id;
                return;
            }
            Done(ai, item);
            return;
        }
        ai.MakeRun();
        if (ai.AttackMoveToNode(context.Node))
        {
            Done(ai, item);
        }
    }

    public static void DefensiveCombatInit(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        item.RunInit = DefensiveCombatInit;
        item.Run = DefensiveCombatRun;
    }

    /// <summary>
    /// Holds position facing while a target or a listed live enemy exists, and pops otherwise. A
    /// child callback replaces the facing for that run.
    /// </summary>
    public static void DefensiveCombatRun(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        if (item.ChildRun is { } childRun)
        {
            if (childRun(ai, item))
            {
                item.ChildRun = null;
            }
            return;
        }
        if (ai.GetTarget(true) is not null || ai.NearestLiveEnemyListed() is not null)
        {
            ai.FaceTarget();
        }
        else
        {
            Done(ai, item);
        }
    }

    public static void CombatStandFireGrenadeInit(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        // Validates the throw at LastTargetPosition each time it runs. It needs a grenade, a
        // distance between 28672 and 163840, a set target position, and no live, active teammate
        // near the spot.
        if (!ai.HasGrenade)
        {
            Done(ai, item);
            return;
        }
        var soldier = ai.Soldier;
        var last = ai.LastTargetPosition;
        var own = soldier.Position;
        float dx = (float)(own.X - last.X), dy = (float)(own.Y - last.Y);
        double dz = own.Z - last.Z;
        double distance = Math.Sqrt(dz * dz + (double)dx * dx + (double)dy * dy);
        if (distance < 28672d || distance > 163840d || last == default)
        {
            Done(ai, item);
            return;
        }
        // All friendlies must be clear of the blast.
        foreach (var human in ai.World.Humans)
        {
            if (ReferenceEquals(human, soldier) || human is not Igi2HumanSoldier friendly)
            {
                continue;
            }
            if (!human.IsActive || friendly.IsDead || friendly.Team != soldier.Team)
            {
                continue;
            }
            var position = friendly.Position;
            // The teammate check is a box, not a sphere: each axis offset must be under 28672 for
            // the throw to be cancelled.
            if (Math.Abs(position.X - last.X) < 28672d
                && Math.Abs((float)(position.Y - last.Y)) < 28672d
                && Math.Abs((float)(position.Z - last.Z)) < 28672d)
            {
                Done(ai, item);
                return;
            }
        }
        // The throw channel is requested each time. Run switches to CombatStandFireGrenadeRun only
        // once the turret-aim state is on and the soldier faces the spot within 10 degrees.
        // Otherwise Run is Init again, so every check repeats on the next run.
        ai.SetChannel(ChannelThrow, 1f);
        item.Run = soldier.Locomotion.CurrentState == StateAimTurret
            && ai.FacePositionSelectSpeed(last, 0.17453294f, true)
            ? CombatStandFireGrenadeRun
            : CombatStandFireGrenadeInit;
    }

    public static void CombatStandFireGrenadeRun(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        // The throw is finished once locomotion is back in StateStand or StateUnknown.
        int state = ai.Soldier.Locomotion.CurrentState;
        if (state is StateStand or StateUnknown)
        {
            Done(ai, item);
        }
    }

    public static bool CombatStandFire(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        ArgumentNullException.ThrowIfNull(ai);
        // Child callback that aims at GetTargetPosition and reports done when RunFire does.
        ai.TargetPosition = ai.GetTargetPosition(out _);
        return RunFire(ai);
    }

    public static bool CombatStandCloseCombat(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        ArgumentNullException.ThrowIfNull(ai);
        // Child callback that requests the melee channel and returns true whenever the soldier is
        // out of the stand state.
        ai.SetChannel(ChannelMelee, 1f);
        return !ai.IsState(StateStand);
    }

    public static void CombatStationaryGunInit(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        item.Run = CombatStationaryGunRun;
        item.RunInit = CombatStationaryGunInit;
        item.Delete = CombatStationaryGunDelete;
        // Timer counts runs without a target.
        item.ContextAs<NodeContext>().Timer = 0;
    }

    public static void CombatStationaryGunRun(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<NodeContext>();
        // Stays on the mounted gun until the gun is gone or wrecked, or until more than 150 runs
        // pass without a target; any target resets the count.
        var gun = ai.Soldier.MountedGun;
        if (gun is null)
        {
            Done(ai, item);
            return;
        }
        // GunnerId is taken from the gun's task on the first run that finds it unset (-1).
        if (ai.GunnerId == -1)
        {
            ai.GunnerId = gun.TaskId;
        }
        if (gun.IsWrecked || context.Timer > 150)
        {
            Done(ai, item);
            return;
        }
        context.Timer = ai.GetTarget(true) is not null ? 0 : context.Timer + 1;
        if (item.ChildRun is { } childRun)
        {
            if (childRun(ai, item))
            {
                item.ChildRun = null;
            }
        }
        else if (!ai.IsState(StateFireTurret) && ai.IsState(StateShoot))
        {
            // Without a child, a soldier in the shoot state but not firing the turret gets the
            // action-animation channel set to -1.
            ai.SetChannel(ChannelActionAnimation, -1f);
        }
    }

    public static void CombatStationaryGunDelete(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var gun = ai.Soldier.MountedGun;
        if (gun is not null)
        {
            // While still firing the turret, the action animation is requested before the trigger
            // is released; GunnerId returns to -1 in every case.
            if (ai.IsState(StateFireTurret))
            {
                ai.SetChannel(ChannelActionAnimation, 1f);
            }
            gun.ReleaseTrigger();
        }
        ai.GunnerId = -1;
    }
    #endregion

    /// <summary>Translates a human-bank channel number to the runtime layout.</summary>
    public static int HumanChannel(int contentChannel) => Channels[contentChannel];

    /// <summary>Translates a human-bank locomotion state to the runtime layout.</summary>
    public static int SoldierState(int contentState) => States[contentState];

    /// <summary>Completes an item by popping it from the action stack.</summary>
    private static void Done(Igi2HumanAi ai, Igi2AiActionItem item) => ai.Actions.Pop(ai, item);

    /// <summary>Takes an item from the pool and configures it.</summary>
    private static Igi2AiActionItem NewItem(
        Igi2HumanAi ai, object? context, int flags, int delay, int priority, Igi2AiActionCallback? init)
    {
        // The item comes from the action pool, and the context object is attached only when
        // TakeContext succeeds.
        var item = ai.Actions.Take();
        if (context is not null && ai.Actions.TakeContext())
        {
            item.Context = context;
        }
        item.Flags = flags;
        item.Delay = delay;
        item.Priority = priority;
        item.Init = init;
        return item;
    }

    #region /AI -> IGI-2 translator
    /// <summary>
    /// Human::ReceiveSquadOrder: translates a squad order into the matching content action and
    /// queues it.
    /// </summary>
    public static void ReceiveSquadOrder(Igi2HumanAi ai, Igi2AiSquadOrder order)
    {
        ArgumentNullException.ThrowIfNull(ai);
        ArgumentNullException.ThrowIfNull(order);
        // Most orders queue at the rank of the require-investigation event.
        int rankOfInvestigation = ai.Events.RankOf(EventRequireInvestigation);
        // Top is read before any clearing, so the look orders can copy its Delay when it is a look
        // item.
        var top = ai.Actions.Top;
        switch (order.Kind)
        {
            case Igi2AiSquadOrderKind.LookAtPosition:
            {
                var context = new LookContext { Position = order.Position };
                var item = NewItem(
                    ai, context, 0, IsLooking(top) ? top!.Delay : order.Delay, 0, LookAtPositionInit);
                // A look-at-position order replaces every queued action and takes the
                // temp-still-and-lie-down rank.
                ai.Actions.Clear(ai);
                item.Priority = ai.Events.RankOf(EventTempStillAndLieDown);
                item.SquadOrder = (int)order.Kind;
                ai.AddAction(item);
                break;
            }
            case Igi2AiSquadOrderKind.LookAtEvent:
            {
                // order.Timer serves as this order's priority. A top item with a smaller priority
                // value keeps the AI, and the order is dropped.
                if (top is not null && top.Priority < order.Timer)
                {
                    break;
                }
                var context = new LookContext { Position = order.Position };
                var item = NewItem(
                    ai, context, 0, IsLooking(top) ? top!.Delay : order.Delay, order.Timer, LookAtEventInit);
                ai.Actions.Clear(ai);
                float factor = ai.World.Random.NextSingle();
                // Look time is 15 s scaled by a random 0.8 to 1.0, so 12 to 15 s. The StartTime of 0
                // does not last: LookAtEventInit, run when the item is pushed, sets it back to -1,
                // so LookAtEventRun converts the look time to 360 to 450 ticks.
                context.SecondsToLook = (((X87Single)factor * (X87Single)0.20000000298023224
                    + (X87Single)0.800000011920929) * (X87Single)15.0).F;
                context.StartTime = 0;
                item.SquadOrder = (int)order.Kind;
                ai.AddAction(item);
                break;
            }
            case Igi2AiSquadOrderKind.LookInApproxDirection:
            {
                // The approximate-look priority travels in Direction.Z, truncated to int.
                int priority = (int)order.Direction.Z;
                // The order is dropped when an approximate look is already on top or the top
                // priority is smaller.
                if (top is not null
                    && (top.Init == (Igi2AiActionCallback)LookInApproxDirectionInit || top.Priority < priority))
                {
                    break;
                }
                // A random factor from 0.8 to 1.0 shortens the order's time. Timer 300 with a
                // factor of 0.9 gives 270 ticks in both TimeLeft and StartTime.
                float factor = ((X87Single)ai.World.Random.NextSingle() * (X87Single)0.20000000298023224
                    + (X87Single)0.800000011920929).F;
                ai.Actions.Clear(ai);
                var context = new ApproxContext
                {
                    Position = order.Position,
                    SectorResolution = order.SectorResolution,
                    TimeLeft = X87Single.ToInt32((X87Single)(order.Timer * (double)factor)),
                    StartTime = X87Single.ToInt32((X87Single)(order.Timer * (double)factor)),
                };
                // Delete is assigned only here; Init assigns Run again.
                var item = NewItem(ai, context, 0, order.Delay, priority, LookInApproxDirectionInit);
                item.Run = LookInApproxDirectionRun;
                item.Delete = LookInApproxDirectionDelete;
                item.SquadOrder = (int)order.Kind;
                ai.AddAction(item);
                break;
            }
            case Igi2AiSquadOrderKind.MoveToNode:
            {
                // A move order keeps its walk-or-run choice in the context.
                var context = new NodeContext { Node = order.Node, IsRun = order.IsRun };
                var item = NewItem(ai, context, 0, order.Delay, rankOfInvestigation, MoveToNodeSquadOrderInit);
                item.Run = MoveToNodeSquadOrderRun;
                item.SquadOrder = (int)order.Kind;
                ai.AddAction(item);
                break;
            }
            case Igi2AiSquadOrderKind.Fire:
                // A fire order queues no item: it permits firing and attaches the fire child to
                // the current top item.
                ai.IsAllowedToFire = true;
                FireOnTarget(ai);
                break;
            case Igi2AiSquadOrderKind.Formation:
            {
                var context = new FormationContext
                {
                    RelativePosition = order.RelativePosition,
                    RelativeDirection = order.RelativeDirection,
                    Leader = order.Leader,
                };
                var item = NewItem(ai, context, 0, order.Delay, rankOfInvestigation, MoveInFormationInit);
                item.Delete = MoveInFormationDelete;
                item.Run = MoveInFormationRun;
                item.SquadOrder = (int)order.Kind;
                ai.AddAction(item);
                break;
            }
            case Igi2AiSquadOrderKind.Inquire:
            {
                var context = new NodeContext { Position = order.Position };
                var item = NewItem(ai, context, 0, order.Delay, rankOfInvestigation, InquireSquadOrderInit);
                item.Run = InquireSquadOrderRun;
                item.SquadOrder = (int)order.Kind;
                ai.AddAction(item);
                break;
            }
            case Igi2AiSquadOrderKind.WaitForLeapfrog:
            {
                var context = new NodeContext { Position = order.Position };
                var item = NewItem(ai, context, 0, order.Delay, rankOfInvestigation, WaitForLeapfrogInit);
                item.Run = WaitForLeapfrogRun;
                item.SquadOrder = (int)order.Kind;
                ai.AddAction(item);
                break;
            }
            case Igi2AiSquadOrderKind.Activate:
            {
                // The order's Node is the task id. The action always moves at run pace and is
                // pinned with NoExit at the enemy-detected rank, with no delay.
                var context = new ActivateContext { TaskId = order.Node, IsWalkRun = true };
                var item = NewItem(
                    ai, context, ItemFlagNoExit, 0,
                    ai.Events.RankOf(EventEnemyDetected), ActivateInit);
                item.Delete = ActivateDelete;
                item.Run = ActivateRun;
                item.SquadOrder = (int)order.Kind;
                ai.AddAction(item);
                break;
            }
            case Igi2AiSquadOrderKind.Patrol:
            {
                // The order's Node is the patrol path id, and the patrol starts at the first
                // command.
                var context = new PatrolContext { PatrolPathId = order.Node, StartIndex = 0 };
                var item = NewItem(ai, context, 0, order.Delay, rankOfInvestigation, PatrolInit);
                item.Delete = PatrolDelete;
                item.Run = PatrolRun;
                item.SquadOrder = (int)order.Kind;
                ai.AddAction(item);
                break;
            }
            case Igi2AiSquadOrderKind.ThrowGrenade:
                // Without a grenade the order is ignored.
                if (ai.HasGrenade)
                {
                    var item = NewItem(
                        ai, null, ItemFlagNoExit, 0,
                        ai.Events.RankOf(EventEnemyDetected), CombatStandFireGrenadeInit);
                    item.Run = CombatStandFireGrenadeRun;
                    item.SquadOrder = (int)order.Kind;
                    ai.AddAction(item);
                }
                break;
            case Igi2AiSquadOrderKind.TakeCover:
            {
                var context = new CoverContext { Position = order.Position, Direction = order.Direction };
                var item = NewItem(ai, context, 0, order.Delay, rankOfInvestigation, TakeCoverInit);
                item.Delete = TakeCoverDelete;
                item.Run = TakeCoverRun;
                item.SquadOrder = (int)order.Kind;
                ai.AddAction(item);
                break;
            }
            case Igi2AiSquadOrderKind.VisualSweep:
            {
                var context = new LookAroundContext { IsCrouch = order.IsCrouch };
                var item = NewItem(ai, context, 0, order.Delay, rankOfInvestigation, LookAroundInit);
                item.Run = LookAroundRun;
                // Each sweep order advances the world's pattern index, cycling through the six
                // LookAroundPatterns.
                ai.World.VisualSweepPattern = (ai.World.VisualSweepPattern + 1) % LookAroundPatterns.Count;
                ai.AddAction(item);
                break;
            }
        }
    }

    /// <summary>True when the top item is one of the sweep actions (the squad-order nesting rule).</summary>
    private static bool IsLooking(Igi2AiActionItem? top)
        => top is not null
            && (top.Init == (Igi2AiActionCallback)LookAtPositionInit
                || top.Init == (Igi2AiActionCallback)LookAtEventInit
                || top.Init == (Igi2AiActionCallback)LookInApproxDirectionInit);
    #endregion

    #region From demo: the shared fire steps
    /// <summary>Human::InitFireActions: set up the shot — view, aim position, per-weapon quirks.</summary>
    internal static void InitFire(Igi2HumanAi ai)
    {
        // While firing a turret with a seat view, the AI's view copies the seat's orientation and
        // position.
        if (ai.IsState(StateFireTurret) && ai.Soldier.SeatView is { } seat)
        {
            ai.View.ViewOrientation = seat.Orientation.ToArray();
            ai.View.ViewPosition = seat.Position;
        }
        if (ai.ActiveWeaponType is { } weaponType)
        {
            // A grenade launcher gets a hit probability of 1.
            if (weaponType.WeaponType == WeaponTypeGrenadeLauncher)
            {
                ai.Soldier.WeaponHitProbability = 1f;
            }
            ai.AimPosition = ai.TargetPosition;
        }
    }

    /// <summary>Human::RunFireActions: per-tick aim correction — view, position, hit probability.</summary>
    internal static bool RunFire(Igi2HumanAi ai)
    {
        // Returns true when the shot step is finished or impossible, and false while the AI is
        // still turning.
        if (ai.IsState(StateFireTurret) && ai.Soldier.SeatView is { } seat)
        {
            ai.View.ViewOrientation = seat.Orientation.ToArray();
            ai.View.ViewPosition = seat.Position;
        }
        var weaponType = ai.ActiveWeaponType;
        var firing = ai.Soldier.Weapon.Firing;
        // A missing weapon type or firing component counts as finished.
        if (weaponType is null || firing is null)
        {
            return true;
        }
        ai.AimPosition = ai.TargetPosition;
        // Weapon types above pistol skip the facing and hit setup and report finished right after
        // the aim update.
        if (weaponType.WeaponType > WeaponTypePistol)
        {
            return true;
        }
        ai.SetChannel(ChannelLookingDir, 1f);
        // The AI must face within 1.2217 rad (70 degrees) before firing.
        if (!ai.FacePositionSelectSpeed(ai.AimPosition, 1.2217305f, true))
        {
            return false;
        }
        float distance = Igi2AiMath.Distance(ai.AimPosition, ai.Soldier.Position);
        firing.GunShot.Options |= Igi2GunShotOptions.LimitRange | Igi2GunShotOptions.IgnoreTerrain;
        // The shot range is the aim distance divided by 4096, plus 5: a target 40960 away gives a
        // range limit of 15.
        firing.GunShot.RangeLimit = ((X87Single)distance * (X87Single)(1 / 4096.0) + (X87Single)5.0).F;
        float accuracy = Igi2HumanAiConfig.CalculateAccuracy(
            ai.Tweak(5), ai.Tweak(6), ai.Tweak(8), ai.Tweak(9), ai.Tweak(10), ai.Tweak(11), distance);
        double hitProbability = accuracy;
        if (ai.GetTarget(true) is { } target
            && ai.Detection.Find(target) is { } entry)
        {
            // Hit probability grows with how long the target has been visible, capped at 240
            // ticks, as accuracy times (1 + ticks/240). So 120 ticks give 1.5 times the accuracy,
            // and 240 or more double it.
            double visibleTime = ai.World.LevelTick() - entry.BecameVisibleTick;
            if (visibleTime >= 240.0)
            {
                visibleTime = 240.0;
            }
            hitProbability = (((X87Single)(int)visibleTime * (X87Single)0.004166666883975267 + (X87Single)1.0)
                * (X87Single)accuracy).Value;
        }
        // The result is clamped to 0 to 1: an accuracy of 0.6 after 240 ticks gives 1.2, which is
        // stored as 1.
        firing.HitProbability = hitProbability < 0.0 ? 0f : hitProbability > 1.0 ? 1f : (float)hitProbability;
        ai.Channels[ChannelFire] = 1f;
        return true;
    }

    /// <summary>Human::ReloadWeapon — the combat-idle child: reloads once the magazine is empty.</summary>
    public static bool ReloadWeapon(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        ArgumentNullException.ThrowIfNull(ai);
        // Done when there is nothing to reload; otherwise fire stays off and reload on, facing the
        // target, until ammo appears.
        if (ai.ActiveWeaponType is null || ai.AmmoInWeapon() != 0)
        {
            return true;
        }
        ai.Channels[ChannelFire] = 0f;
        ai.Channels[ChannelReload] = 1f;
        ai.FaceTarget();
        return false;
    }

    /// <summary>
    /// Human::FireAtTargetPosition — the combat-idle child: throttled, staggered firing at the
    /// chosen target position.
    /// </summary>
    public static bool FireAtTargetPosition(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        ArgumentNullException.ThrowIfNull(ai);
        ArgumentNullException.ThrowIfNull(item);
        int ammo = ai.AmmoInWeapon();
        // A sniper-scoped soldier fires only when standing or in the crouch idle state; otherwise
        // the child waits.
        if (ai.HasSniperScope()
            && ai.Soldier.Locomotion.CurrentState is not (StateStand or StateCrouchIdle))
        {
            return false;
        }
        // Empty magazine: the burst counters reset and this child replaces itself with
        // ReloadWeapon on the item.
        if (ammo == 0)
        {
            ai.FireDelayTimer = 0;
            ai.ShotsBeforeDelay = 0;
            item.ChildRun = ReloadWeapon;
            return false;
        }
        ai.SetChannel(ChannelLookingDir, 1f);
        // No target or no weapon ends the child.
        if (ai.GetTarget(true) is null || ai.ActiveWeaponType is null)
        {
            return true;
        }
        float distance = Igi2AiMath.Distance(ai.TargetPosition, ai.Soldier.Position);
        // An RPG soldier does not fire past 450560.
        if (distance > 450560f && ai.IsRpgSoldier())
        {
            return true;
        }
        // Between bursts, the trigger is released and FireDelayTimer counts down.
        if (ai.FireDelayTimer != 0)
        {
            ai.Soldier.ReleaseTrigger();
            ai.FireDelayTimer--;
            return false;
        }
        // A new burst holds rounds per clip times Tweak(3) shots, kept between 5 and 10. Firing
        // stays off until IsAllowedToFire is set again, as the Fire squad order does.
        if (ai.ShotsBeforeDelay <= 0)
        {
            ai.IsAllowedToFire = false;
            int shots = X87Single.ToInt32((X87Single)(ai.RoundsPerClip() * (double)ai.Tweak(3)));
            ai.ShotsBeforeDelay = shots < 5 ? 5 : shots > 10 ? 10 : shots;
            double random = ai.World.Random.NextDouble();
            // Single-round weapons pause (0.1 + 0.05r) times 30 ticks. Others pause (0.4 + 0.1 ×
            // members × r) times 30, so 4 members and r = 0.5 give 18 ticks, and within 40960 they
            // fire twice as many shots.
            if (ai.ActiveWeaponType.RoundsInSuccession(0) <= 1)
            {
                ai.FireDelayTimer = X87Single.ToInt32((X87Single)((0.05000000074505806 * random + 0.1) * 30.0));
            }
            else
            {
                int members = ai.Squad?.MemberCount ?? 0;
                ai.FireDelayTimer = X87Single.ToInt32(
                    (X87Single)((members * random * 0.1 + 0.4000000059604645) * 30.0));
                if (distance < 40960f)
                {
                    ai.ShotsBeforeDelay *= 2;
                }
            }
            return false;
        }
        // Each shot that RunFire completes uses one shot from the burst.
        if (ai.IsAllowedToFire)
        {
            InitFire(ai);
            if (RunFire(ai))
            {
                ai.ShotsBeforeDelay--;
            }
        }
        // While firing, the child never ends by itself; the item keeps calling it.
        return false;
    }

    /// <summary>
    /// Human::OnFireOnTarget: attaches the fire-at-target child to the current action once an
    /// enemy is fully visible, unless a child is already attached.
    /// </summary>
    internal static void FireOnTarget(Igi2HumanAi ai)
    {
        // Needs a top item. Any enemy entry with one of its three FullVisible slots set attaches
        // FireAtTargetPosition, and an existing child is kept.
        var top = ai.Actions.Top;
        if (top is null)
        {
            return;
        }
        foreach (var entry in ai.Detection.Enemies)
        {
            if (entry.FullVisible[0] || entry.FullVisible[1] || entry.FullVisible[2])
            {
                top.ChildRun ??= FireAtTargetPosition;
                break;
            }
        }
    }
    #endregion

    #region From demo: Igi2AiContentActivate / Igi2AiContentPatrol
    /// <summary>Human::ActivateInit: pick the node to stand near and mark the task.</summary>
    public static void ActivateInit(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<ActivateContext>();
        item.Run = ActivateRun;
        item.Delete = ActivateDelete;
        var world = ai.World;

        object? alarmTarget = null;
        bool controlsAlarm = false;
        // Activating the squad's alarm trigger also claims the alarm control task. A control id
        // outside 0 to 0xFFF, or one the world does not know, cancels the action.
        if (ai.Squad is { } squad && context.TaskId == squad.Task.AlarmTriggerId)
        {
            if (squad.Task.AlarmControlId is < 0 or >= 0x1000
                || world.TaskById(squad.Task.AlarmControlId) is not { } control)
            {
                context.Node = -1;
                Done(ai, item);
                return;
            }
            alarmTarget = control;
            controlsAlarm = true;
        }
        // Task ids are valid from 0 to 0xFFF.
        if (context.TaskId is < 0 or >= 0x1000 || world.TaskById(context.TaskId) is not { } target)
        {
            context.Node = -1;
            Done(ai, item);
            return;
        }
        context.Node = -1;
        context.NextNode = -1;
        context.IsActivating = false;
        // Cancels when the task or the alarm control is already in use, when the alarm control
        // reports the alarm on, or when no task position, graph or nearest node exists.
        if (world.Activations.IsInUse(target)
            || (controlsAlarm && world.Activations.IsInUse(alarmTarget!))
            || alarmTarget is Igi2AlarmControlTask { IsAlarm: true }
            || world.TaskPosition(context.TaskId) is not { } taskPosition
            || ai.Graph is not { } graph
            || graph.Nearest(taskPosition, false) is not { } exactNode)
        {
            Done(ai, item);
            return;
        }
        int next = -1;
        // Searches up to 10 steps from the task's nearest node; next ends as the last id the
        // callback received. If that id is the nearest node itself, it is the only target;
        // otherwise the AI goes to the nearest node and keeps next as NextNode. If the search
        // returns false, both stay -1.
        if (ai.RecurseNodesFromNode(exactNode, 10, node => { next = node.Id; return true; }))
        {
            if (exactNode.Id == next)
            {
                context.Node = next;
            }
            else
            {
                context.Node = exactNode.Id;
                context.NextNode = next;
            }
        }
        // The task, and the alarm control if any, are marked as in use by this AI until
        // ActivateDelete releases them.
        ai.ActivationEntry = world.Activations.Mark(target, ai);
        if (controlsAlarm)
        {
            ai.ControlActivationEntry = world.Activations.Mark(alarmTarget!, ai);
        }
        ai.Flags |= AiFlagActivating;
    }

    /// <summary>Human::ActivateRun: walk to the node, press stand-still, trigger, mount a gun.</summary>
    public static void ActivateRun(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<ActivateContext>();
        var soldier = ai.Soldier;
        // A switch pressed within the last 30 ticks counts as already handled.
        if (context.TaskId is >= 0 and < 0x1000
            && ai.World.TaskById(context.TaskId) is Igi2SwitchTask switchTask
            && ai.World.LevelTick() - switchTask.LastPressedTick < 30)
        {
            Done(ai, item);
            return;
        }
        if (item.ChildRun is { } childRun && childRun(ai, item))
        {
            item.ChildRun = null;
        }
        // With IsWalkRun the AI runs with a 1.3 animation speed-up; otherwise it walks.
        if (context.IsWalkRun)
        {
            soldier.ScaleAnimationTimeStep(1.3f);
            ai.MakeRun();
        }
        else
        {
            ai.MakeWalk();
        }
        if (context.Node == -1)
        {
            if (context.NextNode == -1)
            {
                Done(ai, item);
            }
            return;
        }
        // Arrival at the node, then facing the task within 10 degrees, must come before any
        // activation.
        if (!ai.AttackMoveToNode(context.Node))
        {
            return;
        }
        var target = ai.World.TaskPosition(context.TaskId) ?? soldier.Position;
        if (!ai.FacePositionSelectSpeed(target, 0.17453294f, true))
        {
            return;
        }
        int stationaryGun = ai.Squad?.Task.StationaryGunId ?? -1;
        // For a normal task, the activate-task channel carries the task id until the press-still
        // state is seen, and then the AI waits for that state to end. A stationary gun skips the
        // press.
        if (context.TaskId != stationaryGun)
        {
            if (!context.IsActivating)
            {
                ai.SetChannel(ChannelActivateTask, context.TaskId);
                if (ai.IsState(StatePressStill))
                {
                    context.IsActivating = true;
                }
                return;
            }
            if (ai.IsState(StatePressStill))
            {
                return;
            }
        }
        // Done activating
        ai.NotifyTaskHasBeenActivated(context.TaskId);
        ai.SetChannel(ChannelMountGun, context.TaskId);
        context.Node = -1;
        Done(ai, item);
        if (context.TaskId == stationaryGun)
        {
            // The gun item is pinned with NoExit at the shoot rank.
            var gunItem = NewItem(
                ai, new NodeContext(), ItemFlagNoExit, 0,
                ai.Events.RankOf(EventShoot), CombatStationaryGunInit);
            ai.AddAction(gunItem);
        }
    }

    /// <summary>Human::ActivateDelete: release the activated task(s).</summary>
    public static void ActivateDelete(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var world = ai.World;
        // Releases both claims made by ActivateInit and clears the activating flag; an entry that
        // is already null is skipped.
        if (ai.ActivationEntry is { } entry)
        {
            world.Activations.Release(entry);
            ai.ActivationEntry = null;
        }
        if (ai.ControlActivationEntry is { } control)
        {
            world.Activations.Release(control);
            ai.ControlActivationEntry = null;
        }
        ai.Flags &= ~AiFlagActivating;
    }

    /// <summary>Human::PatrolInit.</summary>
    public static void PatrolInit(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<PatrolContext>();
        context.LookTicks = 0;
        ai.UseIdleView();
        item.Run = PatrolRun;
        item.Delete = PatrolDelete;
        // An existing patrol control whose current command is still found in its path is
        // re-initialised at that index with the context's path, so the patrol resumes there. A
        // control whose command is not found is popped.
        if (ai.Patrols.Top is { Path: { } path, Current: { } command } top)
        {
            int index = path.IndexOfCommand(command);
            if (index >= 0)
            {
                top.Init(ai.World.PatrolPath(context.PatrolPathId), index);
                return;
            }
            ai.Patrols.Pop();
        }
        // Otherwise a fresh control starts at StartIndex, and a path the world cannot supply ends
        // the action.
        var control = new Igi2PatrolControl();
        control.Init(ai.World.PatrolPath(context.PatrolPathId), context.StartIndex);
        if (control.Path is null)
        {
            Done(ai, item);
            return;
        }
        ai.Patrols.Push(control);
    }

    /// <summary>Human::PatrolRun.</summary>
    public static void PatrolRun(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<PatrolContext>();
        // No control or no current command means nothing happens this run. UserModify -1 marks a
        // command that has not started yet.
        if (ai.Patrols.Top is not { Current: { } current } control)
        {
            return;
        }
        var next = control.Next;

        if (item.ChildRun is { } childRun && childRun(ai, item))
        {
            item.ChildRun = null;
        }
        if (control.IsCrouch)
        {
            ai.SetChannel(ChannelCrouch, 1f);
        }
        int ops = current.Parameter;
        bool stepped;
        switch (current.Command)
        {
            case Igi2PatrolCommand.Animation:
                // The first run plays the animation numbered by the parameter; later runs wait for
                // the still stand, or for crouch-still when crouching.
                if (control.UserModify == -1)
                {
                    control.UserModify = 0;
                    ai.SetChannel(ChannelActionAnimation, ops);
                    return;
                }
                stepped = control.IsCrouch ? ai.IsState(StateCrouchStill) : ai.IsState(StateStand);
                break;
            case Igi2PatrolCommand.Delay:
            {
                int tick = ai.World.LevelTick();
                if (control.UserModify == -1)
                {
                    // The delay deadline is the parameter plus the first run's tick: a parameter
                    // of 60 at tick 1000 steps at tick 1061.
                    control.UserModify = ops + tick;
                }
                stepped = tick > control.UserModify;
                break;
            }
            case Igi2PatrolCommand.WalkTo:
            case Igi2PatrolCommand.RunTo:
            {
                bool walk = current.Command == Igi2PatrolCommand.WalkTo;
                control.IsCrouch = false;
                control.IsWalk = walk;
                // Walking uses the patrol mover and running the attack mover; both report arrival.
                bool moving = walk ? ai.PatrolMoveToNode(ops) : ai.AttackMoveToNode(ops);
                // With the path-search bypass flag set, the move channel is zeroed and the command
                // counts as done.
                if ((ai.PathSearch.Flags & PathSearchFlagBypass) != 0)
                {
                    ai.Channels[ChannelMove] = 0f;
                    stepped = true;
                }
                else
                {
                    if (walk) { ai.MakeWalk(); } else { ai.MakeRun(); }
                    stepped = moving;
                }
                break;
            }
            case Igi2PatrolCommand.Crouch:
                control.IsCrouch = true;
                stepped = true;
                break;
            case Igi2PatrolCommand.LookAtNode:
            {
                if (ai.Graph?.NodeAt(ops) is not { } node)
                {
                    stepped = true;
                    break;
                }
                // LookTicks counts consecutive runs faced within 3 degrees and resets when facing
                // is lost.
                context.LookTicks = ai.FacePositionSelectSpeed(node.Position, 0.05235988f, true)
                    ? context.LookTicks + 1
                    : 0;
                // As the last command, the look steps at once.
                if (next is null)
                {
                    StepPatrol(ai, control);
                    return;
                }
                // Moves on when the next command is a delay, or after more than 60 faced runs.
                stepped = next.Command == Igi2PatrolCommand.Delay || context.LookTicks > 60;
                if (!stepped)
                {
                    return;
                }
                break;
            }
            case Igi2PatrolCommand.Quit:
                Done(ai, item);
                return;
            case Igi2PatrolCommand.WaitForPerson:
                // A missing or dead person ends the wait.
                if (ai.World.TaskById(ops) is not IAiHuman waited || waited.IsDead)
                {
                    stepped = true;
                    break;
                }
                var view = ai.DetectionView.Orientation;
                var own = ai.Soldier.Position;
                var waitedPosition = waited.Position;
                // Steps once the offset to the person, projected on the axis given by view[1] and
                // view[4], is zero or positive.
                stepped = (waitedPosition.Y - own.Y) * view[4] + (waitedPosition.X - own.X) * view[1] >= 0d;
                break;
            case Igi2PatrolCommand.WaitForExpression:
                stepped = ai.World.EvaluateCommand(current);
                break;
            case Igi2PatrolCommand.SetUpperBodyAnim:
            {
                var soldier = ai.Soldier;
                // A name sets the upper-body animation with a 0.5 blend, first dropping a held
                // obtained animation. An empty name clears with a 0.5 blend, raises the obtained
                // flag and clears immediately.
                if (current.Text.Length != 0)
                {
                    if ((soldier.UpperBodyFlags & UpperBodyFlagObtainedAnimation) != 0)
                    {
                        soldier.UpperBodyFlags &= ~UpperBodyFlagObtainedAnimation;
                        soldier.ClearUpperBodyAnimation(0f);
                    }
                    soldier.SetUpperBodyAnimation(current.Text, 0.5f);
                }
                else
                {
                    soldier.ClearUpperBodyAnimation(0.5f);
                    soldier.UpperBodyFlags |= UpperBodyFlagObtainedAnimation;
                    soldier.ClearUpperBodyAnimation(0f);
                }
                stepped = true;
                break;
            }
            // End, SetSpeed and unknown commands return without stepping, so the patrol stays on
            // them.
            case Igi2PatrolCommand.End:
            case Igi2PatrolCommand.SetSpeed:
            default:
                return;
        }
        if (!stepped)
        {
            return;
        }
        // A following move command has its move channel raised ahead of time.
        if (next is { Command: Igi2PatrolCommand.WalkTo or Igi2PatrolCommand.RunTo })
        {
            ai.Channels[ChannelMove] = 1f;
        }
        StepPatrol(ai, control);
    }

    /// <summary>The advance-and-notify tail shared by the step cases of PatrolRun.</summary>
    private static void StepPatrol(Igi2HumanAi ai, Igi2PatrolControl control)
    {
        control.StepForward();
        // Resetting UserModify to -1 lets the next command start fresh, and the point-reached
        // event follows each step.
        control.UserModify = -1;
        ai.Receive(new Igi2AiEvent(EventPointReached, 0, 0, 0f, null, default, null));
    }

    /// <summary>Human::PatrolDelete.</summary>
    public static void PatrolDelete(Igi2HumanAi ai, Igi2AiActionItem item) => ai.Patrols.Pop();
    #endregion

    #region From demo: TakeCover, LookInApproxDirection, Formation, Inquire, Leapfrog
    /// <summary>Human::TakeCoverInit: the cover-node search, run once before the first move.</summary>
    public static void TakeCoverInit(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<CoverContext>();
        var own = ai.Soldier.Position;
        // The threat point is Position plus Direction; when both are zero vectors, the soldier's
        // own position is used.
        var enemy = context.Position == default && context.Direction == default
            ? own
            : new Vector3d(context.Direction.X + context.Position.X,
                context.Direction.Y + context.Position.Y,
                context.Direction.Z + context.Position.Z);
        Igi2AiCoverItem? cover = null;
        float range = 0f;
        context.Sector = 0;
        if (ai.Graph is { } graph)
        {
            // Picks the nearest unclaimed cover node within 40960 that gives cover from the
            // threat. The scan stops at the first entry whose node is not in the graph.
            foreach (var candidate in graph.Cover)
            {
                if (graph.NodeAt(candidate.NodeId) is not { } node)
                {
                    break; // a cover entry without a node ends the scan
                }
                var position = node.Position;
                double distance = Math.Sqrt(
                    (own.X - position.X) * (own.X - position.X)
                    + (own.Y - position.Y) * (own.Y - position.Y)
                    + (own.Z - position.Z) * (own.Z - position.Z));
                if (distance >= 40960d
                    || (candidate.Flags & 1) != 0
                    || !graph.ProvidesCover(candidate, enemy))
                {
                    continue;
                }
                if (cover is null || (float)distance < range)
                {
                    range = (float)distance;
                    cover = candidate;
                    // The chosen node's sector relative to the threat indexes CoverCircle in
                    // TakeCoverRun.
                    context.Sector = Igi2AiGraph.CoverSector(position, enemy);
                }
            }
        }
        context.Cover = cover;
        if (cover is not null)
        {
            // Flag bit 1 claims the cover entry, so later scans skip it.
            cover.Flags |= 1;
        }
        item.Run = TakeCoverRun;
    }

    /// <summary>Human::TakeCoverRun: run to the cover node, settle, face the threat.</summary>
    public static void TakeCoverRun(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<CoverContext>();
        // With cover, the AI runs there, clears queued movement on arrival, and crouches once it
        // faces the threat within 10 degrees if the sector's bit 4 is clear. Without cover it
        // stays and faces the position. The action never pops itself.
        if (context.Cover is { } cover)
        {
            ai.MakeRun();
            if (ai.AttackMoveToNode(cover.NodeId))
            {
                ai.ClearMovementQueue();
                if (ai.FacePositionSelectSpeed(context.Position, 0.17453294f, true)
                    && (cover.CoverCircle[context.Sector] & 4) == 0)
                {
                    ai.SetChannel(ChannelCrouch, 1f);
                }
            }
        }
        else
        {
            ai.ClearMovementQueue();
            ai.SelectTurnSpeed();
            ai.FacePosition(context.Position, 0.17453294f, true);
        }
    }

    /// <summary>Human::TakeCoverDelete: nothing to release.</summary>
    public static void TakeCoverDelete(Igi2HumanAi ai, Igi2AiActionItem item)
    {
    }

    /// <summary>Human::TakeCover_CanCrouch: the crouch-scan helper.</summary>
    public static bool CoverAllowsCrouch(Igi2AiActionItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        var context = item.ContextAs<CoverContext>();
        // True without cover, or when bit 4 of the chosen sector is clear, which matches the
        // crouch test in TakeCoverRun.
        return context.Cover is not { } cover || (cover.CoverCircle[context.Sector] & 4) == 0;
    }

    /// <summary>Human::LookInApproxDirectionInit: turn the order vector into a yawed target position.</summary>
    public static void LookInApproxDirectionInit(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<ApproxContext>();
        var position = ai.Soldier.Position;
        double x = context.Position.X - position.X, y = context.Position.Y - position.Y;
        float z = (float)(context.Position.Z - position.Z);
        double gamma = Igi2Pose.CalcGamma(x, y);
        // The angle CalcGamma returns for the offset is normalised to the range 0 to 2π.
        if (gamma < 0.0)
        {
            gamma += 6.2831854820251465;
        }
        // The sector is SectorResolution times the angle over 2π. With resolution 8 and angle π/2
        // the sector is 2, and the yaw is then a random point in [2, 3) times 2π/8, between π/2
        // and 3π/4.
        int sector = X87Single.ToInt32((X87Single)(context.SectorResolution * gamma * 0.15915494309189526));
        double yaw = (ushort)ai.World.Random.NextRaw() * (1.0 / 65536.0) + sector;
        yaw = yaw * 6.283185307179589 / context.SectorResolution;
        double sine = Math.Sin(yaw), cosine = Math.Cos(yaw);
        float rotZ = (float)(z * 0.0);
        // The look point lies 20480 from the soldier in the XY plane at (-sin, cos) of the yaw,
        // and the order's height offset is kept.
        float rotX = (float)(cosine * 0.0 + -sine * 20480.0 + rotZ);
        double rotY = cosine * 20480.0 + sine * 0.0 + rotZ;
        context.Position = new Vector3d(rotX + position.X, rotY + position.Y, z + position.Z);
        item.Run = LookInApproxDirectionRun;
    }

    /// <summary>Human::LookInApproxDirectionRun.</summary>
    public static void LookInApproxDirectionRun(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<ApproxContext>();
        // At the disturbance rank the aim fields and looking channel are left alone. TimeLeft
        // counts down only on faced runs; at zero or on a target the item pops, and the expire
        // event is sent only when there is no target.
        if (item.Priority != ai.Events.RankOf(EventDisturbance))
        {
            ai.LastTargetPosition = context.Position;
            ai.TargetPosition = context.Position;
            ai.SetChannel(ChannelLookingDir, 1f);
        }
        ai.SelectTurnSpeed();
        if (!ai.FacePosition(context.Position, FineTolerance, true))
        {
            return;
        }
        int remaining = context.TimeLeft;
        if (remaining <= 0 || ai.GetTarget(true) is not null)
        {
            if (ai.GetTarget(true) is null)
            {
                ai.Receive(new Igi2AiEvent(EventExpireFacingAlertLevel, 0, 0, 0f, null, default, null));
            }
            Done(ai, item);
            return;
        }
        // Counts elapsed faced runs: with StartTime 270 and TimeLeft 239 before this run, elapsed
        // is 32. So the stand animation plays and the looking-direction channel is released.
        int elapsed = context.StartTime - (remaining - 1);
        context.TimeLeft = remaining - 1;
        if (elapsed > 30)
        {
            ai.StandActionAnimation = "standdble";
            ai.SetChannel(ChannelActionAnimation, 1f);
            ai.SetChannel(ChannelLookingDir, 0f);
        }
    }

    /// <summary>Human::LookInApproxDirectionDelete: zero the modifiers when nothing is to be seen.</summary>
    public static void LookInApproxDirectionDelete(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        // The look modifiers are left alone while a target is held.
        if (ai.GetTarget(true) is null)
        {
            ai.Channels[ChannelLookingModX] = 0f;
            ai.Channels[ChannelLookingModY] = 0f;
            ai.LastTargetPosition = default;
        }
    }

    /// <summary>Human::MoveInFormationInit.</summary>
    public static void MoveInFormationInit(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<FormationContext>();
        context.Node = -1;
        // Countdown 0 forces a node choice on the first run.
        context.Countdown = 0;
        ai.MakeWalk();
    }

    /// <summary>Human::MoveInFormationRun: follow the leader at the fixed squad offset.</summary>
    public static void MoveInFormationRun(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<FormationContext>();
        if (context.Leader is not { } leader)
        {
            Done(ai, item);
            return;
        }
        var leaderSoldier = leader.Soldier;
        if (leaderSoldier.IsDead)
        {
            Done(ai, item);
            return;
        }
        var local = context.RelativePosition;
        var rows = leaderSoldier.OrientationRows;
        var leaderPosition = leaderSoldier.Position;
        // The slot is the leader's position plus the leader's orientation rows times
        // RelativePosition, with the rows read as a row-major 3x3 matrix.
        double y = rows[3] * local.X + rows[5] * local.Z + rows[4] * local.Y;
        float z = rows[6] * local.X + rows[8] * local.Z + rows[7] * local.Y;
        var spot = new Vector3d(rows[2] * local.Z + rows[1] * local.Y + rows[0] * local.X + leaderPosition.X,
            y + leaderPosition.Y, z + leaderPosition.Z);
        if (leader.Graph is not { } graph)
        {
            return;
        }
        Igi2AiGraphNode? node;
        // Every 30 runs, the node closest to the slot is searched from the leader's current node
        // to depth 20; between searches the cached node is reused.
        if (context.Countdown <= 0)
        {
            node = leader.CurrentNode is var leaderNode && graph.NodeAt(leaderNode) is { } startNode
                ? graph.ClosestNodeFromStartingNode(startNode, spot, 20)
                : null;
            context.Node = node?.Id ?? -1;
            context.Countdown = 30;
        }
        else
        {
            node = graph.NodeAt(context.Node);
            context.Countdown--;
        }
        // Pops when no node is found or the node is the leader's current or destination node; the
        // AI then holds at its own node.
        if (node is null || node.Id == leader.CurrentNode || node.Id == leader.DestinationNode)
        {
            ai.DestinationNode = ai.CurrentNode;
            Done(ai, item);
            return;
        }
        var own = ai.Soldier.Position;
        if (leaderSoldier.IsWalk) { ai.MakeWalk(); } else { ai.MakeRun(); }
        // More than 8192 from the node, the animation speeds up by 1.3.
        if (Igi2AiMath.Distance(node.Position, own) > 8192f)
        {
            ai.Soldier.ScaleAnimationTimeStep(1.3f);
        }
        if (ai.AttackMoveToNode(node.Id))
        {
            Done(ai, item);
            return;
        }
        // While the path-search bypass flag is set, the AI faces its target.
        if ((ai.PathSearch.Flags & PathSearchFlagBypass) != 0)
        {
            ai.FaceTarget();
        }
        if (item.ChildRun is { } childRun && childRun(ai, item))
        {
            item.ChildRun = null;
        }
    }

    /// <summary>Human::MoveInFormationDelete: clear the leader slot.</summary>
    public static void MoveInFormationDelete(Igi2HumanAi ai, Igi2AiActionItem item)
        => item.ContextAs<FormationContext>().Leader = null;

    /// <summary>Human::RefreshFormationPosition: re-project the slot when distances change.</summary>
    public static void RefreshFormationPosition(Igi2HumanAi ai, float distance)
    {
        ArgumentNullException.ThrowIfNull(ai);
        // Acts only when the top item is a formation move with a leader.
        if (ai.Actions.Top is not { Init: { } init } top || init != (Igi2AiActionCallback)MoveInFormationInit
            || top.Context is not FormationContext context || context.Leader is not { } leader)
        {
            return;
        }
        var local = context.RelativePosition;
        double length = Math.Sqrt((double)local.X * local.X + (double)local.Y * local.Y + (double)local.Z * local.Z);
        if (length == 0d)
        {
            return;
        }
        // Rescales the offset to the given length: (3, 4, 0) with distance 10 becomes (6, 8, 0). A
        // zero offset is left as it is.
        double scale = distance / length;
        var scaled = new Vector3f((float)(local.X * scale), (float)(local.Y * scale), (float)(scale * local.Z));
        context.RelativePosition = scaled;
        var rows = leader.Soldier.OrientationRows;
        var leaderPosition = leader.Soldier.Position;
        float z = rows[8] * scaled.Z + rows[7] * scaled.Y + rows[6] * scaled.X;
        double y = rows[5] * scaled.Z + rows[4] * scaled.Y + rows[3] * scaled.X;
        var spot = new Vector3d(rows[2] * scaled.Z + rows[1] * scaled.Y + rows[0] * scaled.X + leaderPosition.X,
            y + leaderPosition.Y, z + leaderPosition.Z);
        // The node is re-picked at once rather than on the next countdown search.
        if (leader.Graph is { } graph
            && graph.NodeAt(leader.CurrentNode) is { } startNode
            && graph.ClosestNodeFromStartingNode(startNode, spot, 20) is { } node)
        {
            context.Node = node.Id;
        }
    }

    /// <summary>Human::InquireSquadOrderInit: resolve the nearest graph node to look near.</summary>
    public static void InquireSquadOrderInit(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<NodeContext>();
        Igi2AiGraphNode? node = null;
        ai.Graph?.ClosestNode(context.Position, false, out node);
        context.Node = node?.Id ?? -1;
    }

    /// <summary>Human::InquireSquadOrderRun: run close by, or inspect when there already.</summary>
    public static void InquireSquadOrderRun(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<NodeContext>();
        var position = ai.Soldier.Position;
        double x = context.Position.X - position.X, y = context.Position.Y - position.Y, z = context.Position.Z - position.Z;
        // Beyond 20480 from the inquiry position the AI runs to its nearest node; within it, the
        // AI faces the position within 5 degrees. The action never pops itself.
        if (Math.Sqrt(x * x + y * y + z * z) > 20480d)
        {
            ai.MakeRun();
            ai.AttackMoveToNode(context.Node);
        }
        else
        {
            ai.SelectTurnSpeed();
            ai.FacePosition(context.Position, TurnTolerance, true);
        }
    }

    /// <summary>Human::MoveToNodeSquadOrderInit: nothing to resolve up front.</summary>
    public static void MoveToNodeSquadOrderInit(Igi2HumanAi ai, Igi2AiActionItem item)
    {
    }

    /// <summary>Human::MoveToNodeSquadOrderRun: walk or run to the node, then face the threat.</summary>
    public static void MoveToNodeSquadOrderRun(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        var context = item.ContextAs<NodeContext>();
        // The child runs first on each run.
        if (item.ChildRun is { } childRun && childRun(ai, item))
        {
            item.ChildRun = null;
        }
        // A running arrival faces the target before popping; walking uses the patrol mover.
        if (context.IsRun)
        {
            ai.MakeRun();
            if (ai.AttackMoveToNode(context.Node))
            {
                ai.FaceTarget();
                Done(ai, item);
            }
            return;
        }
        ai.MakeWalk();
        if (ai.PatrolMoveToNode(context.Node))
        {
            Done(ai, item);
        }
    }

    /// <summary>Human::WaitForLeapfrogInit: hold the timer at "unlimited".</summary>
    public static void WaitForLeapfrogInit(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        // Timer -1 is the hold value.
        item.ContextAs<NodeContext>().Timer = -1;
        ai.DestinationNode = ai.CurrentNode;
    }

    /// <summary>Human::WaitForLeapfrogRun: wait out the child; restart the hold when there is none.</summary>
    public static void WaitForLeapfrogRun(Igi2HumanAi ai, Igi2AiActionItem item)
    {
        // Waits on the child; with none, it re-holds and faces the target, and it never pops
        // itself.
        if (item.ChildRun is { } childRun)
        {
            if (childRun(ai, item))
            {
                item.ChildRun = null;
            }
        }
        else
        {
            item.ContextAs<NodeContext>().Timer = -1;
            ai.FaceTarget();
        }
    }
    #endregion

    #region From demo: Igi2AiContentLookAround
    /// <summary>Per-pattern pause ticks and sweep angles, one list per visual-sweep pattern.</summary>
    public static IReadOnlyList<(int Pause, float Angle)[]> LookAroundPatterns { get; } =
    [
        [(150, -1.57079637f), (150, -1.57079637f), (150, 1.57079637f), (150, 1.57079637f)],
        [(30, -0.78539819f), (30, 0.78539819f), (30, 0.78539819f), (30, -0.78539819f)],
        [(30, 0.78539819f), (30, -0.78539819f), (30, -0.78539819f), (30, 0.78539819f)],
        [(150, 1.57079637f), (150, 1.57079637f), (150, -1.57079637f), (150, -1.57079637f)],
        [(150, 1.57079637f), (150, 1.57079637f), (150, 1.57079637f), (150, 1.57079637f)],
        [(15, 1.57079637f), (15, 1.57079637f), (15, 1.57079637f), (15, 1.57079637f)],
    ];

    /// <summary>Per-stage turn speeds of the look-around sweep.</summary>
    public static IReadOnlyList<float> LookAroundSpeeds { get; } =
        [0.05235988f, 0.10471976f, 0.10471976f, 0.05235988f, 0.05235988f, 0.15707964f];
    #endregion

    #region Content bank tables
    /// <summary>
    /// Upper-body states for idle fidgets; IdleRun picks one by a raw random value modulo 11.
    /// </summary>
    private static readonly int[] IdleStates = [104, 105, 106, 107, 108, 109, 110, 111, 112, 113, 114];

    /// <summary>
    /// SoldierState lookup for indexes 0 to 6: content state 2 becomes runtime 27, the value
    /// StateCrouchIdle names. Any other index throws IndexOutOfRangeException.
    /// </summary>
    private static readonly int[] States = [0, 1, 27, 36, 84, 85, 100];

    /// <summary>
    /// HumanChannel lookup for indexes 0 to 10: content channel 5 becomes 30.
    /// </summary>
    private static readonly int[] Channels = [23, 24, 25, 26, 27, 30, 31, 32, 33, 34, 35];

    /// <summary>
    /// Timer holds the runs left before WaitRun pops; EnemyDetectionRun only counts it down.
    /// </summary>
    public sealed class WaitContext
    {
        public int Timer { get; set; }
    }

    /// <summary>
    /// Used by the look-at-position and look-at-event actions. StartTime -1 means the look time has
    /// not been converted to ticks yet.
    /// </summary>
    public sealed class LookContext
    {
        public Vector3d Position { get; set; }
        public int Timer { get; set; }
        public float SecondsToLook { get; set; }
        public int StartTime { get; set; } = -1;
    }

    /// <summary>
    /// TimeLeft counts down faced runs, and StartTime keeps the first count so elapsed runs can be
    /// derived.
    /// </summary>
    public sealed class ApproxContext
    {
        public Vector3d Position { get; set; }
        public int TimeLeft { get; set; }
        public int StartTime { get; set; }
        public int SectorResolution { get; set; }
    }

    /// <summary>
    /// Shared by several node actions: Node can also be a stance choice (RunToCover), and Timer a
    /// run counter or the hold value -1.
    /// </summary>
    public sealed class NodeContext
    {
        public int Node { get; set; }
        public bool IsRun { get; set; }
        public Vector3d Position { get; set; }
        public int Timer { get; set; }
    }

    /// <summary>
    /// RelativePosition is in the leader's frame; Node caches the chosen slot node, and Countdown
    /// holds the runs until it is re-picked.
    /// </summary>
    public sealed class FormationContext
    {
        public Vector3f RelativePosition { get; set; }
        public Vector3f RelativeDirection { get; set; }
        public Igi2HumanAi? Leader { get; set; }
        public int Countdown { get; set; }
        public int Node { get; set; } = -1;
    }

    /// <summary>
    /// Node is the node to walk to and NextNode the further node found by the search; both are -1
    /// when none exists.
    /// </summary>
    public sealed class ActivateContext
    {
        public int TaskId { get; set; }
        public int Node { get; set; } = -1;
        public int NextNode { get; set; } = -1;
        public bool IsActivating { get; set; }
        public bool IsWalkRun { get; set; }
    }

    /// <summary>
    /// LookTicks counts faced runs during a LookAtNode command.
    /// </summary>
    public sealed class PatrolContext
    {
        public int PatrolPathId { get; set; }
        public int StartIndex { get; set; }
        public int LookTicks { get; set; }
    }

    /// <summary>
    /// Sector indexes the chosen cover's CoverCircle; Cover is null when no node qualified.
    /// </summary>
    public sealed class CoverContext
    {
        public Vector3d Position { get; set; }
        public Vector3f Direction { get; set; }
        public int Sector { get; set; }
        public Igi2AiCoverItem? Cover { get; set; }
    }

    /// <summary>
    /// CurrentRotation and CurrentTarget are in radians, and Stage counts reversals.
    /// </summary>
    public sealed class LookAroundContext
    {
        public bool IsCrouch { get; set; }
        public int Delay { get; set; }
        public int Stage { get; set; }
        public float CurrentRotation { get; set; }
        public float CurrentTarget { get; set; }
    }

    /// <summary>
    /// Timer holds the faced runs left; TicksUsed counts them for the 30-run delay before the idle
    /// animation.
    /// </summary>
    public sealed class IdleContext
    {
        public int Timer { get; set; }
        public int TicksUsed { get; set; }
        public bool IsIdleAnimPlayed { get; set; }
    }

    /// <summary>
    /// Trace is 0 or 1 for the next probe height and 3 once probing has stopped. Stance is 2 to
    /// stand, 1 to crouch and 0 to lie prone.
    /// </summary>
    public sealed class CombatIdleContext
    {
        public int Trace { get; set; }
        public int Stance { get; set; } = 2;
        public int PreviousStance { get; set; } = 2;
    }

    /// <summary>
    /// Event is the event kind forwarded on Delete, and Ticks holds the facing runs left.
    /// </summary>
    public sealed class DelayedPassContext
    {
        public int Event { get; set; }
        public int Ticks { get; set; }
        public Vector3d Position { get; set; }
        public Vector3f Direction { get; set; }
    }

    /// <summary>
    /// EndTick stays -1 until the first run anchors it.
    /// </summary>
    public sealed class TimedContext
    {
        public float Seconds { get; set; }
        public int EndTick { get; set; } = -1;
    }

    /// <summary>
    /// Ticks is the run budget and BurstDelay the pause after each completed shot; Delay is -1 when
    /// no pause is pending.
    /// </summary>
    public sealed class FireAtContext
    {
        public int Target { get; set; }
        public int Ticks { get; set; }
        public int BurstDelay { get; set; }
        public bool ShowReload { get; set; }
        public bool IsFireState { get; set; }
        public int Delay { get; set; } = -1;
    }

    public sealed class AnimationContext
    {
        public bool IsLoop { get; set; }
        public bool IsAnimationPlayed { get; set; }
    }

    public sealed class SoundContext
    {
        public string Sound { get; set; } = "";
        public bool IsAttached { get; set; }
    }

    /// <summary>
    /// Node stays -1 until it is resolved, and Timer counts flight runs.
    /// </summary>
    public sealed class EventMoveContext
    {
        public Vector3d Position { get; set; }
        public bool IsRun { get; set; }
        public int Node { get; set; } = -1;
        public int Timer { get; set; }
        public object? Grenade { get; set; }
    }
    #endregion
}
