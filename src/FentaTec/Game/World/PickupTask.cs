using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Game.Level;

namespace FentaTec.Game.World
{
    /// <summary>
    /// One pickup as the level declares it (<c>GunPickup</c> /
    /// <c>AmmoPickup</c>). Its declarations stay in the
    /// <see cref="DeclaredLevelTask"/> base.
    /// </summary>
    public sealed class PickupTask : DeclaredLevelTask
    {
        public static readonly IReadOnlyList<string> TypeNames = ["GunPickup", "AmmoPickup"];

        /// <summary>
        /// The update recorded for this pickup, when there is one.
        /// <see cref="Run"/> hands the task to it; without one the task's
        /// children run through <see cref="LevelRun.RunChildren"/>.
        /// </summary>
        internal TakenPickupUpdate? Taken { get; set; }

        public override void Run(LevelRun level)
        {
            ArgumentNullException.ThrowIfNull(level);
            // With an update recorded, the task's children are not run here; the update receives
            // only the task, not the level.
            if (Taken is { } taken)
                taken.Run(this);
            else
                level.RunChildren(this);
        }
    }
}
