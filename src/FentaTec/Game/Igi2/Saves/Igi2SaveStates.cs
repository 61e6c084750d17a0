namespace FentaTec.Game.Igi2.Saves;

using FentaTec.Engine.Tasks;
using FentaTec.Game.Saves;
using FentaTec.Game.Igi2.Pickups;
using FentaTec.Game.Igi2.Player;
using FentaTec.Game.Igi2.Weapons;

/// <summary>
/// Hands the recreation of level objects back to their owners: the weapon pickups (the
/// shared pickup container, tagged "GunPickup") and the laid mines (the level's mines,
/// tagged "Mine"). Every other dynamic task is the game's business.
/// </summary>
public sealed partial class Igi2SaveStates : ISaveStates
{
    private Igi2PickupList? pickups;
    private FentaTec.Engine.Tasks.GameTask? dynamic;
    private Igi2LevelMines? mines;

    /// <summary>Creates the hook over the level's pickup container, dynamic container (where
    /// pickups and mines can be recreated) and its own laid mines.</summary>
    public Igi2SaveStates(
        Igi2PickupList? pickups,
        FentaTec.Engine.Tasks.GameTask? @dynamic,
        Igi2LevelMines? mines = null)
    {
        this.pickups = pickups;
        this.dynamic = @dynamic;
        this.mines = mines;
    }

    /// <summary>The last dynamic container of a task's tree (null when it has none).</summary>
    public static FentaTec.Engine.Tasks.GameTask? DynamicOf(FentaTec.Engine.Tasks.GameTask root)
    {
        ArgumentNullException.ThrowIfNull(root);
        FentaTec.Engine.Tasks.GameTask tree = root;
        // Climbing first means any task in the tree finds the same container, whatever its depth.
        while (tree.Parent is { } parent)
        {
            tree = parent; // climb to the tree's root
        }

        // Only the last "Dynamic" task in the whole tree counts, so a tree with several dynamic
        // containers always yields the last one found.
        return tree.Descendants().LastOrDefault(task => task.Type.Name == "Dynamic");
    }

    /// <summary>Carried pickups ride the holder's part set; the level's free weapon pickups
    /// and laid mines are the dynamic container's parts.</summary>
    public IReadOnlyList<SavedPart> PartsOf(FentaTec.Engine.Tasks.GameTask task)
    {
        IReadOnlyList<SavedPart> marks = (task as ISavedState)?.SavedParts
            ?? Array.Empty<SavedPart>();
        // Only the exact dynamic container given to the constructor owns the level's laid mines
        // and free pickups; any other task gets only its own parts.
        bool levelOwner = ReferenceEquals(task, this.dynamic);

        // the level's laid mines are saved with the dynamic container
        List<SavedPart>? appended = null;
        if (levelOwner && this.mines is { } levelMines)
        {
            foreach (Igi2Mine mine in levelMines.Laid)
            {
                (appended ??= marks.ToList()).Add(
                    new SavedPart("Mine", mine, -1));
            }
        }

        if (this.pickups is not { } container)
        {
            return appended ?? marks;
        }

        foreach (Igi2GunPickup pickup in container.Items)
        {
            if (pickup.Task != null) continue; // a mission pickup saves in its own file

            FentaTec.Engine.Tasks.GameTask? holder = pickup.Holder;
            bool owned = holder is null;
            // A pickup with no holder goes with the dynamic container; a held pickup is saved only
            // under the task holding it, so each pickup is written once.
            if (owned ? levelOwner : ReferenceEquals(holder, task))
            {
                (appended ??= marks.ToList()).Add(
                    new SavedPart(
                        "GunPickup", pickup, pickup.LevelId));
            }
        }

        return appended ?? marks;
    }

    /// <summary>A gun pickup task is present while its pickup exists and is not deleted.</summary>
    public bool IsPresent(FentaTec.Engine.Tasks.GameTask task)
        => task is not Igi2GunPickupTask gun
        || gun.Pickup is { IsDelete: false };

    /// <summary>A pickup as a container-owned gun pickup, a mine as a laid mine of the level;
    /// anything else to the player's own handling.</summary>
    public ISavedState? Recreate(FentaTec.Engine.Tasks.GameTask? parent, string typeName, int id)
    {
        return typeName switch
        {
            "GunPickup" when this.pickups is not null => new MadeGunPickup(
                this.pickups,
                ReferenceEquals(parent, this.dynamic)
                    ? null
                    : parent, // a held pickup keeps its holder
                id),
            "Mine" when this.mines is { } levelMines
                && this.pickups?.Tables is { } tables => new MadeMine(levelMines, tables),
            _ => null,
        };
    }
}
