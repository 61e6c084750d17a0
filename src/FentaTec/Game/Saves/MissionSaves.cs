/*
 * Manages save slots 0 to 5 for one mission run, keyed by whichever owner the delegate returns at
 * each call. Save writes slots 0 to 4 and spends one of the owner's difficulty-based save
 * allowance. Write reaches all six slots and spends nothing, and QuickSave spends one and writes
 * slot 5. After each successful write, the played mod list is stored next to the slot file so that
 * Slots can report mods a save used that the current session lacks. Every save and load is refused
 * while SaveGameLock is held.
 */
using FentaTec.Core.Content;
using FentaTec.Game.Player;

namespace FentaTec.Game.Saves;

public class MissionSaves : ITitleSaveGames
{
    private readonly SaveSlots _slots;
    private readonly Func<SaveOwner> _owner;
    private readonly IMissionSaveSource _source;

    /// <summary>The saves of one mission run: its slot files, whose they are, and what a save takes from the run.</summary>
    public MissionSaves(SaveSlots slots, Func<SaveOwner> owner, IMissionSaveSource source)
    {
        _slots = slots ?? throw new ArgumentNullException(nameof(slots));
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        _source = source ?? throw new ArgumentNullException(nameof(source));
    }

    public SaveSlots SlotStore => _slots;
    public SaveOwner Owner => _owner();
    protected IMissionSaveSource Source => _source;

    public IReadOnlyList<ModReference> PlayedMods { get; init; } = [];
    public IReadOnlyList<TitleSaveSlot> Slots
    {
        get
        {
            SaveOwner whose=_owner();
            var list=new List<TitleSaveSlot>();
            for(int i=0;i<=5;i++){
                SaveInfo info=_slots.Check(whose,i);
                // Empty slots skip the mod check; an empty missing list is passed on as null.
                IReadOnlyList<ModReference> missing=info.IsValid?ModReference.Missing(ModReference.ReadList(ModsFile(whose,i)),PlayedMods):[];
                list.Add(new TitleSaveSlot(i,info.IsValid
                    ,info.IsValid ? SaveRules.MissionTime(info.Ticks) : string.Empty
                    ,missing.Count>0?missing:null
                    ,info.IsValid ? SaveRules.WrittenLabel(_slots.WrittenAt(whose,i)) : string.Empty));
            }
            return list;
        }
    }

    public virtual bool LoadRestartsMission => false;
    public virtual bool CanSave => true;

    public bool QuickSave()
    {
        // Slot 5 is reachable only here and through Write, because Save rejects it.
        if(SaveGameLock.IsHeld||!CanSave||SavesLeft<=0)return false;
        _source.SavesUsed++;
        return Write(5);
    }

    public bool QuickLoad()
    {
        return !SaveGameLock.IsHeld&&_slots.TryFindNewest(_owner(),out int newest)&&Load(newest);
    }

    public int SavesLeft => Math.Max(SaveRules.SavesAllowed(_owner().Difficulty)-_source.SavesUsed,0);

    /// <summary>
    /// Fraction of the allowance still unused: with 4 allowed and 1 used this gives 0.75, and with
    /// none allowed it gives 0.
    /// </summary>
    public float BatteryLevel{get{int allowed=SaveRules.SavesAllowed(_owner().Difficulty);return allowed>0?Math.Max((float)(allowed-_source.SavesUsed)/allowed,0f):0f;}}

    public bool Save(int slot)
    {
        SaveOwner whose=_owner();
        if(SaveGameLock.IsHeld||!CanSave||SavesLeft<=0||slot<0||slot>=5)return false;
        _source.SavesUsed++;
        return Recorded(whose,slot,_slots.Save(whose,slot,_source.Root,_source.MissionTime,_source.Context));
    }

    public bool Write(int slot)
    {
        SaveOwner whose=_owner();
        // Unlike Save, this ignores CanSave and the allowance and does not raise SavesUsed.
        return !SaveGameLock.IsHeld&&slot>=0&&slot<=5&&Recorded(whose,slot,_slots.Save(whose,slot,_source.Root,_source.MissionTime,_source.Context));
    }

    public virtual bool Load(int slot)
    {
        SaveOwner whose=_owner();
        if(SaveGameLock.IsHeld||!_slots.Check(whose,slot).IsValid)return false;
        // Runs only once the slot has passed its check, before the run's state is overwritten.
        _source.BeforeLoad();
        if(!_slots.Load(whose,slot,_source.Root,_source.Context).IsValid)return false;
        _source.GameLoads++;
        return true;
    }

    private string ModsFile(SaveOwner whose,int slot)=>_slots.PathOf(_slots.SlotFile(whose,slot))+".mods.json";

    private bool Recorded(SaveOwner whose,int slot,bool written)
    {
        if(written){
            // Failing to write the mod list leaves the save's result unchanged.
            try{ModReference.WriteList(ModsFile(whose,slot),PlayedMods);}
            catch(IOException){}catch(UnauthorizedAccessException){}
        }
        return written;
    }
}
