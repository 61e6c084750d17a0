/*
 * Adds the elimination round to the shared round logic, with buying turned on and a timeout broken
 * by the number of survivors.
 */
namespace FentaTec.Game.Multiplayer.Modes;

// The classic round: kill the other side, buy between rounds.
public sealed class EliminationMode : RoundMode
{
    public EliminationMode(int tickRate, RoundSettings? settings = null)
        : base(tickRate, settings)
    {
    }

    public override string Id => "elim";
    protected override bool HasArmoury => true;

    protected override int TimeoutWinner(IModeHost host)
    {
        var alive0 = AliveOn(host, 0);
        var alive1 = AliveOn(host, 1);
        // When time runs out, the team with more living players wins, so 3 against 2 gives team 0
        // and 2 against 2 gives -1, a draw.
        return alive0 != alive1 ? alive0 > alive1 ? 0 : 1 : -1;
    }
}
