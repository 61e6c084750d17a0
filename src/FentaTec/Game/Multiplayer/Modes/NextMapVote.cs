using FentaTec.Net;

namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>
/// What the next-map screen shows while people are picking: the offers, the
/// count against each, and whose pick it is.
/// </summary>
public sealed record NextMapVote(
    IReadOnlyList<MapChoice> Choices, IReadOnlyList<int> Counts,
    int Voters, int OwnPick)
{
    /// <summary>
    /// Most offers there are.
    /// </summary>
    public const int MostChoices = 4;

    /// <summary>Votes on offer so far.</summary>
    public int Picked => Counts.Sum();

    /// <summary>
    /// The offer with the most votes, the first of any that are tied, or
    /// <c>-1</c> while none has a vote.
    /// </summary>
    public int Leading
    {
        get
        {
            var leading = -1;

            // Ties keep the earlier offer because only a strictly greater count takes the lead;
            // counts of zero or below never lead, so all-zero counts give -1.
            for (var i = 0; i < Counts.Count; i++)
            {
                if (Counts[i] > 0 && (leading < 0 || Counts[i] > Counts[leading]))
                {
                    leading = i;
                }
            }

            return leading;
        }
    }

    /// <summary>
    /// Writes one round. <c>null</c> is written as an empty one, with no offers.
    /// </summary>
    public static void Write(BitWriter writer, NextMapVote? vote)
    {
        ArgumentNullException.ThrowIfNull(writer);

        // More than four choices are cut to the first four, because the count is written in the
        // range 0 to 4 and the reader sizes its arrays from it.
        var offered = vote == null ? 0 : Math.Min(vote.Choices.Count, MostChoices);

        writer.WriteRanged(offered, 0, MostChoices);

        // A null vote writes only the zero count, so the reader sees zero offers and returns null
        // without reading any more.
        if (vote == null)
        {
            return;
        }

        for (var i = 0; i < offered; i++)
        {
            var choice = vote.Choices[i];

            // Negative missions, counts and voters go on the wire as 0, since an unsigned
            // variable-length int cannot hold them.
            writer.WriteVarUInt((uint)Math.Max(0, choice.Mission));
            writer.WriteString(choice.Mode, 16);
            writer.WriteString(choice.Name, 64);
            writer.WriteBool(choice.Again);
            // A choice with no matching count is sent with 0 votes, so a short Counts list still
            // writes one count for every offer.
            writer.WriteVarUInt((uint)Math.Max(0, i < vote.Counts.Count ? vote.Counts[i] : 0));
        }

        writer.WriteVarUInt((uint)Math.Max(0, vote.Voters));
        // OwnPick is clamped to -1..3 so that it always fits the range the reader expects; -1
        // stands for no pick.
        writer.WriteRanged(Math.Clamp(vote.OwnPick, -1, MostChoices - 1), -1, MostChoices - 1);
    }

    /// <summary>The round that <see cref="Write"/> wrote.</summary>
    public static NextMapVote? Read(ref BitReader reader)
    {
        var offered = reader.ReadRanged(0, MostChoices);

        // An empty vote with choices written by a non-null caller also comes back as null, because
        // zero offers cannot be told apart from null.
        if (offered == 0)
        {
            return null;
        }

        var choices = new MapChoice[offered];
        var counts = new int[offered];

        for (var i = 0; i < offered; i++)
        {
            var mission = (int)Math.Min(reader.ReadVarUInt(), (uint)int.MaxValue);
            var mode = reader.ReadString(16);
            var name = reader.ReadString(64);
            var again = reader.ReadBool();

            // Counts and voters above 255 are read as 255, so a vote that is written and read
            // again can hold smaller numbers than the one sent.
            counts[i] = (int)Math.Min(reader.ReadVarUInt(), 255u);
            choices[i] = new MapChoice(mission, mode, name, again);
        }

        var voters = (int)Math.Min(reader.ReadVarUInt(), 255u);
        var own = reader.ReadRanged(-1, MostChoices - 1);

        return new NextMapVote(choices, counts, voters, own);
    }
}
