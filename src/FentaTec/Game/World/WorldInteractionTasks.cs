/*
 * Each class wraps a level-script task for one kind of world interaction and sets how it runs.
 * Outside a walk, or with no bound item, a task runs only its children and any explosion update.
 * During a walk with a bound item it also drives that item through RunItem, using the registry's
 * clock. The registry's adoption step sets Interactions and Item before a walk, so the walk path
 * treats Item as non-null whenever HasUpdate holds. Subclasses differ in the order of the
 * children, explosion and item steps, and in which item method they call.
 */
using System;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Level;

namespace FentaTec.Game.World;

public abstract class WorldInteractionTask : DeclaredLevelTask, IExplodeObjectTask
{
    internal WorldInteractionRegistry? Interactions { get; set; }
    internal WorldInteraction? Item { get; set; }
    public ExplodeObjectUpdate? Explosion { get; set; }
    /// <summary>
    /// Reads the "On Expression" key first, then falls back to "On", then to an empty string.
    /// </summary>
    public virtual string? OnExpression => this.TextOrFallback("On Expression", this.TextOrFallback("On", string.Empty));
    private protected abstract void RunItem(WorldInteraction item, int now);

    public override void Run(LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        // Both conditions are needed: a registry that is in a walk and a bound item. Otherwise the
        // item is not run from here.
        if (Interactions is { RunsInWalk: true } walk && HasUpdate)
        {
            RunInWalk(level, walk.Now);
        }
        else
        {
            level.RunChildren(this);
            Explosion?.Run();
        }
    }

    private protected virtual bool HasUpdate => Item != null;

    /// <summary>
    /// The default order is children, then the explosion update, then the item step with the walk's
    /// clock value.
    /// </summary>
    private protected virtual void RunInWalk(LevelRun level, int now)
    {
        level.RunChildren(this);
        Explosion?.Run();
        RunItem(Item!, now);
    }
}
public sealed class SwitchTask : WorldInteractionTask
{
    public const string TypeName = "Switch";
    public bool IsDestructable => this.BoolStrict("Destructable");
    private protected override void RunItem(WorldInteraction item, int now) => item.RunSwitch(now);
}
public class TerminalTask : WorldInteractionTask
{
    public const string TypeName = "Terminal";
    public float HackSeconds => this.RealFromNumber("Hack Time (s)", 4);
    private protected sealed override void RunItem(WorldInteraction item, int now) => item.RunTimed(now);
}
public sealed class CabinetTask : WorldInteractionTask
{
    public const string TypeName = "Cabinet";
    public float SearchSeconds => this.RealFromNumber("Search Time (s)", 4);
    private protected override void RunItem(WorldInteraction item, int now) => item.RunCabinet(now);
}
public abstract class TimedActionTask : WorldInteractionTask
{
    public float ActivateSeconds => this.RealFromNumber("Activate Time (s)", 4);
    public string? ActionSprite => this.TextOrFallback("Click to select sprite", "a_c4.spr");
    public bool IsExplodable => this.BoolStrict("Explodable");
    public int ActivateAnimation => this.IntTruncating("Activate Anim", -1);

    /// <summary>
    /// A timed action whose item is not explodable skips its children and explosion during a walk
    /// and only advances its timer. An explodable one keeps the base order.
    /// </summary>
    private protected override void RunInWalk(LevelRun level, int now)
    {
        if (Item!.IsExplodable)
        {
            base.RunInWalk(level, now);
        }
        else
        {
            RunItem(Item!, now);
        }
    }

    private protected sealed override void RunItem(WorldInteraction item, int now) => item.RunTimed(now);
}
public sealed class GenericTbaTask : TimedActionTask
{
    public const string TypeName = "GenericTBA";
}
public sealed class PlaceExplosiveTbaTask : TimedActionTask
{
    public const string TypeName = "PlaceExplosiveTBA";
    public int TaskIdToPlace => this.IntTruncating("Task ID to place", -1);
    /// <summary>
    /// The key with a space before the bracket wins, then the unspaced key, then 0.75. The
    /// registry's Resolve scales this by 4096, so 0.75 gives a 3072-unit offer radius.
    /// </summary>
    public float ActivateRadiusMetres => this.RealFromNumber("Activate radius (meters)", this.RealFromNumber("Activate radius(meters)", .75f));
}

public sealed class FenceTask : WorldInteractionTask
{
    public const string TypeName = "Fence";
    public string? ElectricExpression => this.TextOrFallback("Electric Expression", string.Empty);
    /// <summary>
    /// The fence item runs before the children, the reverse of the base order. The Explosion update
    /// is never run here.
    /// </summary>
    private protected override void RunInWalk(LevelRun level, int now)
    {
        RunItem(Item!, now);
        level.RunChildren(this);
    }
    private protected override void RunItem(WorldInteraction item, int now) => item.RunFence();
}
public sealed class StationaryGunTask : WorldInteractionTask
{
    public const string TypeName = "StationaryGun";
    public float MaxUpAngle => this.RealFromNumber("Max up angle", 25);
    public float MaxDownAngle => this.RealFromNumber("Max down angle", -25);
    public float MaxSidewaysAngle => this.RealFromNumber("Max sideways angle", 90);
    public string? WeaponId => this.TextOrFallback("Weapon ID", "WEAPON_ID_M2HB");
    /// <summary>
    /// The real value is truncated to an int, and it defaults to -1 when the key is absent.
    /// </summary>
    public int Ammo => (int)this.RealFromNumber("Ammo", -1);

    /// <summary>
    /// The gun item runs first, and an unoccupied gun is ticked here, matching what the registry's
    /// own Tick does outside a walk. Children run last.
    /// </summary>
    private protected override void RunInWalk(LevelRun level, int now)
    {
        RunItem(Item!, now);
        if (Item!.StationaryGun is { IsOccupied: false } gun)
        {
            gun.TickEmpty();
        }
        level.RunChildren(this);
    }
    private protected override void RunItem(WorldInteraction item, int now) => item.RunHeld();
}

public sealed class WireTask : WorldInteractionTask
{
    public const string TypeName = "Wire";
    public Vector3d? StopPosition => TryGetValue("Stop position", out var value) && value is Vector3d v ? v : null;
    /// <summary>
    /// During a walk a wire runs only its item, with no children and no explosion update.
    /// </summary>
    private protected override void RunInWalk(LevelRun level, int now) => RunItem(Item!, now);
    private protected override void RunItem(WorldInteraction item, int now) => item.RunHeld();
}
