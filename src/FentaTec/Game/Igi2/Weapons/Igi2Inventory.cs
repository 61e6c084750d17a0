using FentaTec.Core.Numerics;
using FentaTec.Game.Saves;

using static FentaTec.Game.Igi2.Weapons.Igi2WeaponConstants;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// IGI 2's inventory - the player's carried weapons and ammo.
///
/// It keeps <b>its own arrays</b> of items parallel to the weapon tables,
/// never the tables themselves.
/// </summary>
public sealed partial class Igi2Inventory : ISavedState
{
    // ===== save/load =====

    /// <summary>
    /// Stores structured records keyed by number, then the selected weapon.
    /// </summary>
    public void WriteState(StateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        // The field order here (count, limit, number) must match the tuple read back in ReadState,
        // or values land in the wrong fields.
        writer.List(_ammo, (w, a) => { w.Int(a.Count); w.Int(a.Limit); w.Int(a.Number); });
        // Same rule: the six fields must stay in the order ReadState reads them.
        writer.List(_weapons, (w, item) =>
        {
            w.Int(item.Loaded(0));
            w.Int(item.Loaded(1));
            w.Int(item.Number);
            w.Int(item.ActiveFireMode);
            w.Bool(item.IsActive);
            w.Bool(item.IsLaserDotOn);
        });
        // Written after both lists because ReadState reads it last.
        writer.Int(CurrentIndex);
    }

    public void ReadState(StateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        foreach ((int count, int limit, int number) in
            reader.List(r => (r.Int(), r.Int(), r.Int())))
        {
            // Records whose number falls outside the current table are skipped, so a save from a
            // larger table still loads.
            if ((uint) number >= (uint) _ammo.Length) continue;
            // Emptying before adding makes the count the saved value rather than a sum with what
            // was already held; the saved limit is only put back once the count is in.
            Igi2AmmoItem item = _ammo[number];
            item.SetLimit(-1);   // lifted while the saved count is restored
            item.Empty();
            item.Add(count);
            item.SetLimit(limit);
        }
        foreach ((int load0, int load1, int number, int fireMode, bool active, bool laser) in
            reader.List(r => (r.Int(), r.Int(), r.Int(), r.Int(), r.Bool(), r.Bool())))
        {
            if ((uint) number >= (uint) _weapons.Length) continue;
            Igi2WeaponItem item = _weapons[number];
            item.SetLoaded(0, load0);
            item.SetLoaded(1, load1);
            item.ActiveFireMode = fireMode;
            item.IsActive = active;
            item.IsLaserDotOn = laser;
        }
        // If the index is out of range or the weapon is no longer active, the current selection is
        // left as it was.
        int selected = reader.Int();
        // Re-selects the saved weapon directly.
        if ((uint) selected < (uint) _weapons.Length && _weapons[selected].IsActive)
            Activate(_weapons[selected]);
    }
}
