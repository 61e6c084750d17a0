/*
 * Tracks which team each slot is on and picks a team for a newcomer without storing it; callers
 * record the result with Assign. TeamOf returns -1 for an unknown slot.
 */
namespace FentaTec.Game.Multiplayer;

// Joining players go to the smaller team; on a tie a request wins, otherwise a pseudo-random pick.
public sealed class TeamRoster
{
    public const int Good=0,Bad=1;
    private uint _random0,_random1,_random2;
    private readonly Dictionary<int,int> _teams=new();
    public TeamRoster(uint seed=0x2545F491u)
    {
        _random0=seed|1; _random1=seed*0x9e3779b1; _random2=~seed;
    }
    public IReadOnlyDictionary<int,int> Teams=>_teams;
    public int CountOf(int team)=>_teams.Values.Count(t=>t==team);
    public int FairTeam(int requested=-1)
    {
        int good=CountOf(Good),bad=CountOf(Bad);
        if(bad<good) return Bad;
        if(bad>good) return Good;
        if(requested!=-1) return requested;
        // A small xor-shift style generator advances its three words, and only the low bit of
        // _random0 picks the team. A requested team is returned without checking.
        uint random=(_random0>>7)^_random2;
        _random0+=random^_random1;
        _random2=random;
        _random1^=random;
        return (int)(_random0&1u);
    }
    public void Assign(int slot,int team)=>_teams[slot]=team;
    public void Remove(int slot)=>_teams.Remove(slot);
    public int TeamOf(int slot)=>_teams.TryGetValue(slot,out int team)?team:-1;
}
