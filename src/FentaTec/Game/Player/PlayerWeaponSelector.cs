using FentaTec.Game.Weapons;

namespace FentaTec.Game.Player;

/// <summary>Carried-weapon list selection: index bookkeeping, pickup dispatch and
/// fire-mode idle hold (<c>CTBWPNS.CPP</c> incl. <c>POTBWPNS::IndexOf</c> /
/// <c>ExchangeHand</c> binoculars toggle-close branch), split out of
/// <see cref="PlayerWeapons"/>.</summary>
internal sealed class PlayerWeaponSelector
{
    // POTBWPNS::SELECTN/WHATSELECTED — quantity-less ABSTRACT + CONTAINER/2
    // (CTBWPNS.CPP:5322-5324,5510-5521).
    private readonly List<CarriedWeapon> _carried;
    /// <summary>
    /// Position inside the current category's weapon list, wrapping back to 0. It is reset when a
    /// different category key is pressed.
    /// </summary>
    private int _memberIndex;
    /// <summary>
    /// Set by a wheel pick of a binocular, and consumed on the next SelectBinoculars call as if the
    /// binocular key had been pressed.
    /// </summary>
    private bool _wheelBinoculars;
    // POTBWPNS::ExchangeHand binocular wind-down branch (CTBWPNS.CPP:8236-8279):
    // the toggle-close re-targets the held binocular to wantedweapon = -1 and
    // arms hideoff=down (binoculars upper animation reversed); the drop
    // re-arms CHIDEON and selects SELECTN[2] (lastwpncode, not currently held).
    // A second dedicated-key toggle while the panel is still closing re-targets
    // back; the drop then clears the hide request with no selection change.
    private bool _binocularTogglePending;
    // POTBWPNS::ExchangeHand binocular wind-up branch (CTBWPNS.CPP:8242-8251):
    // hideoff=up until the panel eventOut fires, which drops CHIDEON and later
    // commits SELECTN[2]=SELECTN[1].
    private bool _binocularOpenPending;

    // POTBWPNS::WEAPONCYCLE/CYJZ/CCC and CYCLEIDX — the active descending
    // weapon step system (quantity-less ABSTRACT on this 20 Hz path, header
    // :128-171); the three pages are a phone-build artifact and the built-in
    // cycle adopts the level preset verbatim.
    private readonly List<int> _cycle = [];
    /// <summary>
    /// The category key N selects _categories[N - 1]. Keys past the end of the list are ignored.
    /// </summary>
    private readonly List<HumanPlayerWeaponCategory> _categories = [];

    // CCC (CYBCURSTEP). -1: a page flip pending. POTBWPNS::WEAPONCYJ (the flip's source
    // record) is not modelled: the page-off cases fold onto the same no-op.
    private int _categoryIndex = -1;

    // XXJZ (CYCLEIDX). -1 forces a wrap-safe first step of matching direction.
    private int _cycleIndex = -1;
    // SELECTN[1]=INUSEWNO while _pendingWeaponId >= 0. SELECTN[0]=
    // WANTED while _pendingWeaponId >= 0.
    private int _pendingWeaponId = -1;

    // INUSEWNO: index into _carried. -1 = nothing drawn yet.
    private int _heldIndex = -1;

    // Weapon-cycle selection (POTBWPNS::CYCLEWITHWEAPONS, CTBWPNS.CPP:5830-6179):
    // the state's SELECTN[0,1] while forward/backward and the weapon-wheel wait
    // are in progress (:6489-6498). Toggled on and off per 20 Hz tick; either
    // forced index while another weapon is held starts the exchange.
    private int _categoryPick = -1;

    // POTBWPNS.SHOWWEAPONSWHEEL[0] = the cursor's already-selected pick
    // (PLAYERWEAPONS::DecideToShowWeaponWheel, CTBWPNS.CPP:5869-5870). The wheel's
    // real callback is one-shot — it fires only on the closing edge, so nothing
    // un-picks an earlier selection even if the pick doesn't change the weapon.
    private int _wheelPick = -1;

    // POTBWPNS.LASTWPNCODE (CTBWPNS.CPP:5502): never updated while a
    // binocular is the held weapon, so the close re-selects the weapon held when
    // the binocular came up.
    private int _lastNonBinocularWeaponId = -1;

    internal PlayerWeaponSelector(
        List<CarriedWeapon> carried,
        IReadOnlyList<int> weaponCycle
    )
    {
        _carried = carried;
        // The cycle is copied, so later changes to the caller's list do not reach it.
        // EnsureCycleContains only appends.
        _cycle.AddRange(weaponCycle);
    }

    internal void Reset()
    {
        // Reset leaves the cycle and the categories untouched, so they survive a disarm.
        _categoryIndex = -1;
        _memberIndex = 0;
        _cycleIndex = -1;
        _pendingWeaponId = -1;
        _heldIndex = -1;
        _categoryPick = -1;
        _wheelPick = -1;
        _wheelBinoculars = false;
        _lastNonBinocularWeaponId = -1;
        _binocularTogglePending = false;
        _binocularOpenPending = false;
    }

    /// <summary>POTBWPNS.SELECTN[0]: the carried weapon the marine is currently
    /// going for — the exchange in flight when there is one, else the
    /// holstered one. -1 when nothing is held. Read by the firing panel's
    /// crosshair-reticle binding (CFIRPANWP.CPP 68BB1FC6/68BB1E8C) to
    /// decide whose reticle draws, and by its magazine readout to clamp
    /// indices past a dropped-weapon wind-down.</summary>
    internal int PendingWeaponId => _pendingWeaponId;

    /// <summary>POTBWPNS::WantedWeaponId: the wheel's cursor pick while that is
    /// still ahead (CTBWPNS.CPP:5790-5806).</summary>
    internal int WantedWeaponId => _wheelPick == -1 ? ChosenWeaponId : _wheelPick;

    internal int ChosenWeaponId
    {
        get
        {
            // With no pending exchange this falls back to the held weapon, or -1 when the hand is
            // empty.
            if (_pendingWeaponId == -1)
            {
                return InHand?.Weapon.WeaponId ?? -1;
            }

            return _pendingWeaponId;
        }
    }

    /// <summary>
    /// The held index must be kept in step with the shared carried list. Remove shifts it and Reset
    /// clears it.
    /// </summary>
    internal CarriedWeapon? InHand =>
        _heldIndex >= 0 ? _carried[_heldIndex] : null;

    internal void UseCategories(IReadOnlyList<HumanPlayerWeaponCategory> categories)
    {
        // The categories are copied, so later changes to the caller's list have no effect.
        _categories.Clear();
        _categories.AddRange(categories);
    }

    /// <summary>
    /// Adds <paramref name="weaponId"/> to the weapon cycle when the cycle does not
    /// already contain it.
    /// </summary>
    internal void EnsureCycleContains(int weaponId)
    {
        // Duplicate ids are never added. A linear search is used, so the cycle keeps its insertion
        // order.
        if (!_cycle.Contains(weaponId))
        {
            _cycle.Add(weaponId);
        }
    }

    /// <summary>
    /// True while a dedicated-key binocular toggle is winding the held binocular
    /// down — the close the panel's bit-0x10 multi key-down edge queues
    /// (CHUMMMAN.CPP:8969-8982; CFIRPANWP reads it to prefer the close over a
    /// toggle-open the same tick, :7247-7256). False mid-wind-up: the
    /// re-target swaps those two branches at once, so the panel must try the
    /// open (ignored while hideoff=up) and play its fallback pack.
    /// </summary>
    internal bool BinocularCloseQueued => _binocularTogglePending && InHand?.Weapon.Category == WeaponCategory.Binocular;

    /// <summary>
    /// POTBWPNS::ExchangeHand's dedicated-key toggle (CTBWPNS.CPP:8236-8279):
    /// set wantedweapon = -1 when the binocular is held (hand held, hideoff
    /// drop), LASTWPNCODE-first re-target when any other weapon is held.
    /// Level leaves the call exposed (:8957-8961) but ships the panel
    /// slots unbound (CFIRPANWP.CPP:7240-7242, :7660-7664), so no shipped
    /// caller drives it. Returns whether the toggle engaged; otherwise
    /// callers play the no-binocular fallback pack (CTBWPNS.CPP:8268-8276).
    /// </summary>
    internal bool ConsumeBinocularToggle()
    {
        // The toggle is consumed only while a binocular is actually held. Otherwise both pending
        // flags stay set.
        if (!(_binocularTogglePending || _binocularOpenPending) || InHand?.Weapon.Category != WeaponCategory.Binocular)
        {
            return false;
        }

        _binocularTogglePending = false;
        _binocularOpenPending = false;
        return true;
    }

    /// <summary>
    /// PLAYERWEAPONS::HandleWeaponCycle + TryToSelectCategory: edge, not level — the
    /// state machine holds SELECTORON=INITIAL across its chosen/wait states.
    /// </summary>
    internal void SelectCategory(PlayerInputState input)
    {
        // Last tick's wheel pick moves into the category pick and the wheel pick is cleared. A
        // wheel pick therefore takes effect on the next tick's CycleWeapons, exactly once.
        _categoryPick = _wheelPick;
        _wheelPick = -1;

        if (_categories.Count == 0)
        {
            return;
        }

        int index = -1;
        // Nine category keys are scanned. If several rise in the same tick, the highest one wins.
        for (int i = 0; i < 9; i++)
        {
            PlayerInputSlot slot = PlayerInputSlot.WeaponCategory1 + i;
            if (input.IsRisingEdge(slot))
            {
                index = i;
            }
        }

        if (index < 0 || index >= _categories.Count)
        {
            return;
        }

        // POTBWPNS::CYJZ: a fresh page starts at -1, so the first press
        // forwards whatever member reads first (CYBCURSTEP, CTBWPNS.CPP:7047-7090).
        if (index != _categoryIndex)
        {
            _memberIndex = 0;
        }

        HumanPlayerWeaponCategory category = _categories[index];
        // An empty category still becomes the current one, so pressing a different key afterwards
        // restarts at member 0.
        if (category.Count == 0)
        {
            _categoryIndex = index;
            return;
        }

        // POTBWPNS::CYBCURSTEP forward (CTBWPNS.CPP:7072-7090): take CYJZ++,
        // skipping carried slots with no rounds in the pool;
        // step from the member's position in the wheel's cycle (SELECTN[1],
        // CTBWPNS.CPP:6044-6078).
        for (int step = 0; step < category.Count; step++)
        {
            // At most one full lap of the category is walked. Members that are not carried are
            // skipped, and the member index keeps wrapping for the next press.
            int weaponId = category.WeaponIds[_memberIndex];
            _memberIndex++;
            if (_memberIndex >= category.Count)
            {
                _memberIndex = 0;
            }

            if (IndexOf(weaponId) < 0)
            {
                continue;
            }

            // The first carried member is taken even if it is absent from the cycle. In that case
            // the cycle position is left unchanged.
            _categoryPick = weaponId;
            int position = _cycle.IndexOf(weaponId);
            if (position < 0)
            {
                break;
            }

            _cycleIndex = position;
            break;
        }

        _categoryIndex = index;
    }

    /// <summary>
    /// PLAYERWEAPONS::DecideToShowWeaponWheel's cursor pick, INTEGER slot 32,
    /// 1-indexed (CTBWPNS.CPP:6587-6590). Level binds this pick straight into
    /// SHOWWEAPONSWHEEL, whose callback hits both choose branches of its if/else
    /// (CFIRPANWP.CPP:3293-3309, :3735-3754) and exchanges the moment the
    /// wheel closes. The first-person port lacks the 3D wheel model and cursor,
    /// so no shipped input posts slot 32; holders drive the pick directly.
    /// </summary>
    internal void Pick(int weaponId)
    {
        int index = IndexOf(weaponId);
        // Unknown ids and the weapon already in hand are ignored, so re-picking the held weapon
        // does not start a swap.
        if (index < 0 || (InHand is { } current && current.Weapon.WeaponId == weaponId))
        {
            return;
        }

        // POTBWPNS::PopWeaponWheelCallback (CTBWPNS.CPP:5844-5857): picking a binocular
        // from the wheel queues its open pack (AddBinocularAction, :5895-5898),
        // committed by the eventOut callback (:5835-5842).
        if (_carried[index].Weapon.Category == WeaponCategory.Binocular) {
            // A binocular is routed through the binocular path on the next tick, instead of
            // becoming a wheel pick.
            _wheelBinoculars = true;
            return;
        }

        _wheelPick = weaponId;
        // The cycle position follows the pick, so a later next or previous press steps from the
        // picked weapon.
        int position = _cycle.IndexOf(weaponId);
        if (position >= 0)
        {
            _cycleIndex = position;
        }
    }

    /// <summary>
    /// POTBWPNS::ExchangeHand's dedicated-binocular key (KEY_MARKER fire-mode test,
    /// one-tick rising edge — CCP:8236-8279): binocular held → hideoff=down (the
    /// firing panel paints the wind-down growl); otherwise select SELECTN[2] and
    /// hideoff=up (the one-time binoculars upper animation, then the panel).
    /// </summary>
    internal void SelectBinoculars(PlayerInputState input)
    {
        bool wheelSelected = _wheelBinoculars;
        _wheelBinoculars = false;

        if (!input.IsRisingEdge(PlayerInputSlot.Binoculars) && !wheelSelected)
        {
            return;
        }

        // Only the first carried binocular is used. Without one, both the key and a wheel pick do
        // nothing.
        int binocularIndex = _carried.FindIndex(carried =>
            carried.Weapon.Category == WeaponCategory.Binocular);
        if (binocularIndex < 0)
        {
            return;
        }

        if (_heldIndex == binocularIndex)
        {
            // ExchangeHand toggle: wantedweapon = -1 with the hand held (hideoff
            // drop) — or, while the up-pack is still playing, re-target CHSELUSE
            // to lastwpncode and let it wind back down. SELECTN[2] untouched.
            _binocularTogglePending = true;
            _binocularOpenPending = false;
            // Index and id share this field for the moment. It holds a list index here and is
            // turned back into a weapon id below. If there is no non-binocular weapon it stays -1,
            // meaning no pending swap.
            _pendingWeaponId = IndexOf(_lastNonBinocularWeaponId);
            if (_pendingWeaponId < 0)
            {
                // LASTWPNCODE points at a weapon dropped meanwhile: fall back to the
                // first held non-binocular (the retarget only swaps when different).
                _pendingWeaponId = _carried.FindIndex(carried =>
                    carried.Weapon.Category != WeaponCategory.Binocular);
            }

            if (_pendingWeaponId >= 0)
            {
                _pendingWeaponId = _carried[_pendingWeaponId].Weapon.WeaponId;
            }
        }
        else
        {
            _binocularTogglePending = false;
            _binocularOpenPending = true;
            // A non-binocular in hand, or an empty hand, queues the binocular itself as the
            // pending weapon.
            _pendingWeaponId = _carried[binocularIndex].Weapon.WeaponId;
        }
    }

    /// <summary>
    /// POTBWPNS::WantWeapon → DoChange: walk the descending steps from the
    /// current cycle index in the pressed direction, skipping slots with no
    /// ammunition; a later press while an exchange from an earlier press is still
    /// running re-targets it (DoChange's SELECTN[0] write).
    /// </summary>
    internal void CycleWeapons(PlayerInputState input)
    {
        int direction = 0;
        // POTBWPNS::ActualStep's two-sense test (CTBWPNS.CPP:7116-7151):
        // sense 1 is the walk the "[" edge starts — from the subset start,
        // whenXCnt < -1 or the current index is -1 — which steps before the
        // state's forward-wanted read and so runs eCycleOn at full carry
        // opaqueness (MEMSHTST swaps to "]"/"[" 3/4,
        // CFIRPANWP.CPP:4288-4295); a held low direction reads
        // forward-wanted and paints 0/1 (:4296-4297). Level calls the
        // branch forward-only either way (CTBWPNS.CPP:7239-7298), and the
        // shared panel aggregate holds the non-open states at ceil(0.8),
        // so under both rules the paint is the retail frame-presence gate.
        if ((_cycleIndex == -1 && _categoryPick == -1 && ChosenWeaponId == -1)
            || input.IsRisingEdge(PlayerInputSlot.NextWeapon))
        {
            // An unset cycle index forces a forward step only into an empty hand with nothing
            // picked or pending, so a fresh loadout draws its first weapon; a press from it lands
            // on entry 0.
            direction = +1;
        }

        // Checked after the next key, so if both keys rise in the same tick, previous wins.
        if (input.IsRisingEdge(PlayerInputSlot.PreviousWeapon))
        {
            direction = -1;
        }

        int currentWeaponId = InHand?.Weapon.WeaponId ?? -1;

        // With no step, and only when the cycle is empty or no key was pressed, a carried category
        // or wheel pick that differs from the hand becomes the pending swap.
        if (direction == 0 || _cycle.Count == 0)
        {
            // with no new cycle press, a weapon-wheel pick still exchanges to its chosen weapon
            // as soon as the cursor moves off the held weapon (PLAYERWEAPONS::WantedWeaponId,
            // CTBWPNS.CPP:5790-5806).
            if (_categoryPick != -1
                && _categoryPick != currentWeaponId
                && IndexOf(_categoryPick) >= 0)
            {
                _pendingWeaponId = _categoryPick;
            }

            return;
        }

        // POTBWPNS::DoChange's step walk (:6217-6265): up to the cycle's length of
        // directional steps (the counted loop's CHINT wrap given spare
        // trips), continuing from the LAST cycle POSITION the marine visited —
        // so a skipped candidate's slot write wins when a later step lands back
        // on it — and landing on the first in-use candidate that differs.
        for (int step = _cycle.Count; step > 0; step--)
        {
            // The walk is bounded by the cycle length and wraps at both ends. For example, with 3
            // entries, forward from index 2 lands on 0 and backward from 0 lands on 2.
            _cycleIndex += direction;
            if (_cycleIndex >= _cycle.Count)
            {
                _cycleIndex = 0;
            }
            else if (_cycleIndex < 0)
            {
                _cycleIndex = _cycle.Count - 1;
            }

            int weaponId = _cycle[_cycleIndex];
            // Cycle entries that are not carried are skipped, but the index still advances past
            // them.
            if (IndexOf(weaponId) < 0)
            {
                // no ammo — CTBWPNS::ThisOneHasAmmo false (the phone build's
                // bottom-room bypass omitted), sweepto shaded
                // (CFIRPANWP.CPP:4319-4321).
                continue;
            }

            // Landing on the held weapon ends the walk without a swap. Any earlier pending target
            // is left as it is.
            if (weaponId != currentWeaponId)
            {
                _pendingWeaponId = weaponId;
                SetBinocularOpenPending(weaponId);
            }

            break;
        }
    }

    /// <summary>
    /// POTBWPNS::SetBackToSide (CTBWPNS.CPP:5711-5721): index to the descending-like next
    /// position after the hand (QTYSMALLER +1 with subset start -1), wrapping the same way as a
    /// cycle step and skipping weapons the pool holds no ammunition for, advancing exactly once
    /// per call (its 10000-iteration DO guard, CTBWPNS.CPP:5712-5715). Level drives
    /// it from POTBWPNS::ExchangeHand's backslash branch for an event-placed
    /// weapon (CTBWPNS.CPP:8310-8314), so no shipped key edge requests it;
    /// the port exposes it for that binding. Returns whether a selection was
    /// committed.
    /// </summary>
    internal bool SelectNextCarried()
    {
        // The walk is forward only, at most one lap, and it commits the first carried weapon that
        // is not in hand. Returns false when there is none.
        if (_cycle.Count == 0)
        {
            return false;
        }

        int currentWeaponId = InHand?.Weapon.WeaponId ?? -1;
        for (int step = _cycle.Count; step > 0; step--)
        {
            _cycleIndex++;
            if (_cycleIndex >= _cycle.Count)
            {
                _cycleIndex = 0;
            }

            int weaponId = _cycle[_cycleIndex];
            if (IndexOf(weaponId) >= 0 && weaponId != currentWeaponId)
            {
                _pendingWeaponId = weaponId;
                return true;
            }
        }

        return false;
    }

    internal void SetBinocularOpenPending(int weaponId)
    {
        // The flag is set only for a carried binocular. Any other target clears it.
        _binocularOpenPending = IndexOf(weaponId) >= 0
            && _carried[IndexOf(weaponId)].Weapon.Category == WeaponCategory.Binocular;
    }

    /// <summary>POTBWPNS::TransferPart1 commit: swap the
    /// exchange hand to the pending weapon and close the selection
    /// (SELECTN[0] = CHSELUSE), recording the outgoing weapon as LASTWPNCODE
    /// (CTBWPNS.CPP:6626-6635) unless it is a binocular.</summary>
    internal void SwapToPending()
    {
        // A pending id that is no longer carried is simply discarded, and the hand keeps what it
        // holds.
        int pendingIndex = IndexOf(_pendingWeaponId);
        if (pendingIndex >= 0)
        {
            // A binocular is never recorded as the last weapon, so closing the binocular returns
            // to the weapon held before it.
            if (InHand is { } outgoing && outgoing.Weapon != null && outgoing.Weapon.Category != WeaponCategory.Binocular)
            {
                _lastNonBinocularWeaponId = outgoing.Weapon.WeaponId;
            }

            _heldIndex = pendingIndex;
        }

        _pendingWeaponId = -1;
    }

    internal bool Remove(int weaponId)
    {
        int removedIndex = IndexOf(weaponId);
        if (removedIndex < 0)
        {
            return false;
        }

        bool heldRemoved = removedIndex == _heldIndex;

        // The carried list is shared with the facade, so removing an entry here also removes it
        // there.
        _carried.RemoveAt(removedIndex);
        if (heldRemoved)
        {
            // Removing the held weapon empties the hand and unsets the cycle index, so the next
            // tick draws the cycle's first carried weapon.
            _heldIndex = -1;
            _cycleIndex = -1;
        }
        else if (removedIndex < _heldIndex)
        {
            // Entries after the removed one shift down by one, so the held index must follow. For
            // example, held 3 with index 1 removed becomes 2.
            _heldIndex--;
        }

        // Every pick that names the dropped weapon is cleared, so no swap targets a weapon that is
        // gone.
        if (_pendingWeaponId == weaponId)
        {
            _pendingWeaponId = -1;
        }

        if (_categoryPick == weaponId)
        {
            _categoryPick = -1;
        }

        if (_wheelPick == weaponId)
        {
            _wheelPick = -1;
        }

        // Returns true only when the held weapon went. Dropping another weapon returns false even
        // though it was removed.
        return heldRemoved;
    }

    /// <summary>
    /// Clears weapon requests so the held gun stays ready (<c>CHUMMMAN</c>'s hand-at-hoist
    /// hold pins <c>SELECTN[0]</c> to the held weapon while the fire key is down).
    /// </summary>
    internal void KeepInHand()
    {
        _pendingWeaponId = -1;
        _categoryPick = -1;
        _wheelPick = -1;
        if (InHand is { } held)
        {
            // The cycle position is re-anchored on the held weapon, so the next step starts from
            // it.
            int position = _cycle.IndexOf(held.Weapon.WeaponId);
            if (position >= 0)
            {
                _cycleIndex = position;
            }
        }
    }

    internal bool IsBinoculars(int weaponId)
    {
        int index = IndexOf(weaponId);
        return index >= 0 && _carried[index].Weapon.Category == WeaponCategory.Binocular;
    }

    /// <summary>
    /// A linear search that returns the first match. With duplicate ids, the later entries are
    /// never found.
    /// </summary>
    internal int IndexOf(int weaponId)
    {
        for (int i = 0; i < _carried.Count; i++)
        {
            if (_carried[i].Weapon.WeaponId == weaponId)
            {
                return i;
            }
        }

        return -1;
    }
}
