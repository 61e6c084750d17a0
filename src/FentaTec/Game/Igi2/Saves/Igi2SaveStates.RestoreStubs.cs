/*
 * Holds two saved-state stubs that only restore: writing adds nothing, and reading rebuilds an
 * object from the saved data. MadeGunPickup recreates a gun pickup through the pickup list for its
 * holder and stamps it with the stored level id; MadeMine recreates a mine using the weapon
 * tables.
 */
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Pickups;
using FentaTec.Game.Igi2.Player;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Saves;

namespace FentaTec.Game.Igi2.Saves;

/// <summary>Creates IGI 2 restore stubs for live save replacement.</summary>
public sealed partial class Igi2SaveStates : ISaveStates
{
    private sealed class MadeGunPickup : ISavedState
    {
        private readonly Igi2PickupList _pickups;
        private readonly GameTask _holder;
        private readonly int _id;

        public MadeGunPickup(Igi2PickupList pickups, GameTask holder, int id)
        {
            _pickups = pickups;
            _holder = holder;
            _id = id;
        }

        /// <summary>
        /// Writes nothing, so these stubs add no data of their own when saving.
        /// </summary>
        public void WriteState(StateWriter writer)
        {
        }

        public void ReadState(StateReader reader)
        {
            // When Recreate returns null, no level id is set and nothing else happens.
            var item = _pickups.Recreate(_holder, Igi2GunPickup.Saved.Read(reader));
            if (item is not null)
            {
                item.LevelId = _id;
            }
        }
    }

    private sealed class MadeMine : ISavedState
    {
        private readonly Igi2LevelMines _mines;
        private readonly Igi2WeaponTables _tables;

        public MadeMine(Igi2LevelMines mines, Igi2WeaponTables tables)
        {
            _mines = mines;
            _tables = tables;
        }

        public void WriteState(StateWriter writer)
        {
        }

        /// <summary>
        /// Reads the saved mine and hands it, with the weapon tables, to the level's mine list to
        /// rebuild.
        /// </summary>
        public void ReadState(StateReader reader) =>
            _mines.Recreate(Igi2Mine.Saved.Read(reader), _tables);
    }
}
