using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Interaction;

/// <summary>A task attached to a parent.</summary>
public interface IIgi2Attached
{
    /// <summary>Lets the task's own data recompute its transform against the parent.</summary>
    void UpdateAttachment();
}

/// <summary>A task a character carries.</summary>
public interface IIgi2Carried : IIgi2Attached
{
    /// <summary>Attaches the task to the parent using the task's carry transform.</summary>
    bool AttachTo(IAttachParent parent);
}

/// <summary>A hinged cabinet or desk drawer.</summary>
public interface IIgi2Cabinet : IIgi2Activatable
{
    /// <summary>The drawer's placement this task writes.</summary>
    IReadOnlyList<float> Frame { get; }

    /// <summary>Where a search stands, from the event's vertex.</summary>
    Vector3d SearchVertex { get; }

    /// <summary>Seconds a search takes.</summary>
    float SearchTime { get; }

    /// <summary>Stands the model showing an open drawer.</summary>
    void OpenDrawer();

    /// <summary>Stands the model showing a closed drawer.</summary>
    void CloseDrawer();

    /// <summary>Stands the closed model with no open at all.</summary>
    void SnapDrawerClosed();

    /// <summary>A searcher has checked the structure.</summary>
    void Searched();
}

/// <summary>A door in a level.</summary>
public interface IIgi2Door : IIgi2Activatable
{
    /// <summary>Whether the door is locked shut.</summary>
    bool IsLocked { get; }

    /// <summary>Whether the door can be picked open.</summary>
    bool IsPickable { get; }

    /// <summary>Whether the lock has been picked.</summary>
    bool IsPicked { get; set; }

    /// <summary>The door's state: open or shut, opening or closing, locked or picked.</summary>
    int Status { get; }

    /// <summary>How long picking the lock takes.</summary>
    float PickLockTime { get; }

    /// <summary>The sound the activation plays.</summary>
    string ActivateSound { get; }

    /// <summary>Where the activate prompt points.</summary>
    Vector3d MagicVertex { get; }

    /// <summary>Swings the door open or shut.</summary>
    void ToggleOpen(Vector3d from);

    /// <summary>The door's swing frame now.</summary>
    IReadOnlyList<float> CurrentOrientation { get; }
}

/// <summary>An environment task the electric wire can make go off.</summary>
public interface IIgi2ElectricTarget
{
    /// <summary>Takes electric damage.</summary>
    void ElectricDamage();
}

/// <summary>A task owning a bomb a computer can blow.</summary>
public interface IIgi2TerminalOwner
{
    /// <summary>The terminal's active script name.</summary>
    string ActiveScript { get; }

    /// <summary>The terminal's task name, as the scripts call it.</summary>
    string Name { get; }

    /// <summary>The bomb the terminal detonates, if any.</summary>
    Igi2Explosive? Explosive { get; }

    /// <summary>Where the terminal stands, for queries into its area.</summary>
    Vector3d Position { get; }
}

/// <summary>A fence a human can climb.</summary>
public interface IIgi2Fence : IIgi2Activatable
{
    /// <summary>The placement the fence model is drawn at.</summary>
    IReadOnlyList<float> Frame { get; }

    /// <summary>The fence's position.</summary>
    Vector3d Position { get; }
}

/// <summary>A task a ladder can stand a climber on top of.</summary>
public interface IIgi2LadderClimber
{
    /// <summary>Whether the climber has just reached the ladder's top.</summary>
    bool IsLadderActivateTop { set; }
}

/// <summary>A task scripts can move around the level.</summary>
public interface IIgi2Mover
{
    /// <summary>The identifier this one is registered under.</summary>
    int Id { get; }

    /// <summary>Where the level laid the task.</summary>
    Igi2Pose Built { get; }

    /// <summary>The task's current position, in metres.</summary>
    Vector3d CurrentPosition { get; }

    /// <summary>The task's current orientation rotation.</summary>
    IReadOnlyList<float> CurrentOrientation { get; }

    /// <summary>Where the tick before put it.</summary>
    Vector3d LastPosition { get; }

    /// <summary>The orientation the tick before left it at.</summary>
    IReadOnlyList<float> LastOrientation { get; }
}

/// <summary>A task that can be notified by a human.</summary>
public interface IIgi2Notified
{
    /// <summary>Hears a notification aimed at it.</summary>
    void Notify(Igi2Human human, Vector3d position, float radius);
}

/// <summary>A wire a human can climb along or slide down.</summary>
public interface IIgi2Wire : IIgi2Activatable
{
    /// <summary>The wire's placement.</summary>
    IReadOnlyList<float> Frame { get; }

    /// <summary>Whether a human is sliding down the wire.</summary>
    bool IsSliding { get; }

    /// <summary>One of the wire's local magic vertices.</summary>
    Vector3f LocalMagicVertex(int index);

    /// <summary>A world point onto the wire's own axes.</summary>
    (double X, double Y, double Z) Local(Vector3d point);

    /// <summary>A wire-local point back to the world.</summary>
    Vector3d World(Vector3d local);

    /// <summary>Lets the wire go.</summary>
    void Release();
}

/// <summary>A task given a timed activation interaction.</summary>
public interface IIgi2TimedAction : IIgi2WorkedActivatable, IIgi2Activatable
{
    /// <summary>The clip the holder plays while it lasts.</summary>
    string ActivateAnimation { get; }
}

/// <summary>A destructible task whose mesh swaps to its destroyed form.</summary>
public interface IIgi2Destructible
{
    /// <summary>The level's identifier for the task.</summary>
    int Id { get; }

    /// <summary>Whether the task has been destroyed.</summary>
    bool IsDestroyed { get; }
}

/// <summary>A destructible task that can explode.</summary>
public interface IIgi2ExplodingTask : IIgi2Destructible, Weapons.IIgi2ExplosionTarget, FentaTec.Game.Weapons.IExplosionHitTarget
{
    /// <summary>The explosive: the explosion's range, damage and delays.</summary>
    Igi2Explosive? Explosive { get; }
}

/// <summary>The shared creation parameters every explosive-bearing destructible task struct extends.</summary>
public interface IIgi2ExplosiveParameters
{
    /// <summary>Where the task stands.</summary>
    Vector3d Position { get; }

    /// <summary>The angles it was placed with.</summary>
    Vector3f Orientation { get; }

    /// <summary>The intact model's file.</summary>
    string Model { get; }

    /// <summary>The destroyed model's file.</summary>
    string DestroyedModel { get; }

    /// <summary>The damage weighting.</summary>
    float DamageScale { get; }

    /// <summary>The blast radius, metres.</summary>
    float ExplosionRadius { get; }

    /// <summary>The radius past which the damage stops falling off.</summary>
    float ExplosionFalloffRadius { get; }

    /// <summary>Scales every victim's damage.</summary>
    float ExplosionDamageScale { get; }

    /// <summary>The time between the destruction landing and the explosion.</summary>
    float ExplosionDelay { get; }

    /// <summary>The fragment count.</summary>
    int ExplosionFragments { get; }

    /// <summary>The fireball count.</summary>
    int ExplosionFireballs { get; }

    /// <summary>The script the explosion runs.</summary>
    string ExplosionScript { get; }

    /// <summary>The blast's sound.</summary>
    string ExplosionSound { get; }
}

/// <summary>A pressable button.</summary>
public interface IIgi2Pressable : IIgi2Activatable
{
    /// <summary>Presses the button for one client.</summary>
    void Press(int clientId);
}

/// <summary>A task an activation can work for a while before it finishes, such as picking a lock.</summary>
public interface IIgi2WorkedActivatable : IIgi2Activatable
{
    /// <summary>Seconds the interaction takes.</summary>
    float ActivateTime { get; }

    /// <summary>The sound the holder plays.</summary>
    string? ActivateSound { get; }

    /// <summary>Where the prompt sits.</summary>
    Vector3d MagicVertex { get; }

    /// <summary>The task's current orientation rotation.</summary>
    IReadOnlyList<float> CurrentOrientation { get; }

    /// <summary>Completes the timed activation.</summary>
    void Finish();
}

/// <summary>A task with a part that moves each tick.</summary>
public interface IIgi2PartMover
{
    /// <summary>The level's part number.</summary>
    int Id { get; }

    /// <summary>Where the part stands now, in metres.</summary>
    bool TryMovePart(WorldPlacement placement, out Vector3d positionMetres, out Matrix3f orientation);
}

/// <summary>The task types an activation can target.</summary>
public enum Igi2ActivateKind
{
    /// <summary>
    /// The values are explicit and skip 6, 11 and 12, so keep each one fixed. None (0) means no
    /// target.
    /// </summary>
    None = 0,
    Switch = 1,
    Door = 2,
    Cabinet = 3,
    Terminal = 4,
    StationaryGun = 5,
    Wire = 7,
    Ladder = 8,
    Fence = 9,
    GenericTba = 10,
    SilentKill = 13,
}
