/*
 * Writes or reads the level-wide state through one exchange callback in a fixed order: three
 * random-stream seed triples, one pause per minefield, then the glass list. The same steps run in
 * both directions, so values are applied to the world only when reading.
 */
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.Saves;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Saves;

/// <summary>
/// The mission's <b>|LEVEL|</b> segment: the three random streams, the minefield pauses and the destructible glass.
/// </summary>
internal static class Igi1LevelSave
{
    /// <summary>Builds the section.</summary>
    public static ISaveSection Section(MissionWorld world)
    {
        return new ExchangedSection("Igi1Level", exchange =>
        {
            Stream(exchange, world.SoundRandom);
            Stream(exchange, world.MissileStream.Random);
            Stream(exchange, world.Soldiers?.AiRandom);

            int[] pauses = exchange.Run(
                world.MineFields.Select(f => f.Pause).ToList(),
                (e, ticks) => e.Int(ticks));
            if (exchange.IsReading)
            {
                // The loop stops at the shorter count: with three saved pauses and two minefields,
                // only the first two pauses are applied.
                for (int i = 0; i < world.MineFields.Count && i < pauses.Length; i++)
                {
                    world.MineFields[i].Pause = pauses[i];
                }
            }

            if (world.RetailWorld is RetailCarWorld { Objects: { } objects })
            {
                objects.ExchangeGlass(exchange);
            }
            else
            {
                // Without car-world objects an empty list is still exchanged, so the layout stays
                // the same.
                exchange.Run(Array.Empty<bool>(), (e, broken) => e.Bool(broken));
            }
        });
    }

    /// <summary>The three seeds of one stream.</summary>
    private static void Stream(StateExchange exchange, IgiRandom? random)
    {
        // A missing stream still exchanges its default seeds, keeping three values per stream.
        var (a, b, c) = random?.State ?? default;
        uint sa = (uint)exchange.Int((int)a), sb = (uint)exchange.Int((int)b), sc = (uint)exchange.Int((int)c);
        if (exchange.IsReading && random is not null)
        {
            random.Seed(sa, sb, sc);
        }
    }
}
