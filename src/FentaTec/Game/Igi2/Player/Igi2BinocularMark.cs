/*
 * Records one observed human for the binocular feed: the body and the first-seen time are fixed at
 * construction, while the last-seen time, flags and distance can be updated afterwards.
 */
using FentaTec.Game.Igi2.Humans;

namespace FentaTec.Game.Igi2.Player;

///<summary>One pooled binocular feed entry.</summary>
public sealed class Igi2BinocularMark
{
    public Igi2BinocularMark(Igi2Human body, long firstSeen)
    {
        Body = body;
        FirstSeen = firstSeen;
    }

    public Igi2Human Body { get; }
    public long FirstSeen { get; }
    public long LastSeen { get; set; }
    public bool IsActive { get; set; }
    public bool IsOccluded { get; set; }
    public bool IsFriendly { get; set; }
    public double Distance { get; set; }
}
