/*
 * Defines the shared lifecycle of squad-level AI behaviours: a squad calls Init when a behaviour
 * starts, Run on each update, and DeInit when it switches away. SaveState and LoadState carry each
 * behaviour's fields across a save. DeInit fills an Igi2AiSquadChange from the squad's current
 * event, so the next behaviour's Init can read the position, direction, receiver or target it
 * needs.
 */
using System;
using System.Buffers.Binary;
using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2;
using FentaTec.Game.Igi2.Humans;

namespace FentaTec.Game.Igi2.Ai.Runtime;

public abstract class Igi2AiSquadAction
{
    public abstract Igi2AiSquadActionKind Kind { get; }

    public IIgi2SoundInstance SwitchStateSound { get; set; }

    public abstract bool Init(Igi2AiSquad squad, Igi2AiSquadChange change);

    /// <summary>
    /// Returns true unless overridden; in the shown subclasses Run returns false only right after
    /// sending the squad to idle.
    /// </summary>
    public virtual bool Run(Igi2AiSquad squad) => true;

    public virtual void DeInit(Igi2AiSquad squad, Igi2AiSquadChange change)
    {
        ArgumentNullException.ThrowIfNull(squad);
        ArgumentNullException.ThrowIfNull(change);

        change.PreviousAction = (int)Kind;
        if ((Kind == Igi2AiSquadActionKind.HoldArea || Kind == Igi2AiSquadActionKind.SearchArea ||
             Kind == Igi2AiSquadActionKind.Move || Kind == Igi2AiSquadActionKind.Leapfrog) && !change.Deserializing)
            squad.SelectAndPlaySound(13, squad.FirstMember);

        OnDeInit();

        var currentEvent = squad.CurrentEvent;
        if (currentEvent != null)
        {
            // Copies event data according to the next kind. Inquire gets the first receiver, or
            // null when there are none. Leapfrog keeps the event reference only when it is an
            // IAiDetectable, otherwise null.
            switch ((Igi2AiSquadActionKind)change.NextAction)
            {
                case Igi2AiSquadActionKind.Inquire:
                    change.Position = currentEvent.Position;
                    change.Receiver = currentEvent.Receivers.Count > 0 ? currentEvent.Receivers[0] : null;
                    break;
                case Igi2AiSquadActionKind.SearchArea:
                case Igi2AiSquadActionKind.Move:
                    change.Position = currentEvent.Position;
                    break;
                case Igi2AiSquadActionKind.Leapfrog:
                    change.Position = currentEvent.Position;
                    change.Target = currentEvent.Reference as IAiDetectable;
                    break;
                case Igi2AiSquadActionKind.MoveSearchInDirection:
                case Igi2AiSquadActionKind.LookSearchInDirection:
                case Igi2AiSquadActionKind.Danger:
                    change.Position = currentEvent.Position;
                    change.Direction = currentEvent.Direction;
                    break;
            }
        }

        // Idle and Patrol leave member stacks alone here. Moving to Idle with PopMembers set then
        // clears the stacks fully, and any move to Idle drops SoundHeard events from member lists.
        if (Kind != Igi2AiSquadActionKind.Idle && Kind != Igi2AiSquadActionKind.Patrol &&
            change.PopMembers)
        {
            squad.PopMembersActionStacks();
        }

        if (change.NextAction == (int)Igi2AiSquadActionKind.Idle)
        {
            if (change.PopMembers) squad.ClearMembersActionStacks();
            squad.RemoveEventFromMembersLists((int)Igi2AiSquadEventKind.SoundHeard);
        }
    }

    protected virtual void OnDeInit() { }

    public virtual void SaveState(Igi2AiSquadWords words, Igi2AiSquad squad) { }
    public virtual void LoadState(Igi2AiSquadWords words, Igi2AiSquad squad) { }

    protected static bool RunsOn(Igi2AiSquad squad) => squad.World.Difficulty != Igi2Difficulty.Easy;
}
