/*
 * Checks how quick play picks a game from browser rows. Row builds an open, compatible coop row
 * with one setting changed per call. The first test ranks several rows and expects the fullest
 * game that still has room, with the lowest ping among equals. The theory expects null when the
 * only row differs from the defaults in a single way.
 */
using FentaTec.Net.Browsing;

namespace FentaTec.Tests.Net;

/// <summary>The game a quick play joins from the server list.</summary>
public class BrowserFilterTests
{
    /// <summary>
    /// Defaults are 8 slots, 0.05 ping, coop, no password, compatible and map "1". The key fills
    /// the first and third constructor arguments and the info's second field, so an assertion can
    /// name the chosen row by Key.
    /// </summary>
    private static BrowserServer Row(string key, int players, int max = 8, double? ping = 0.05, string mode = "coop",
        bool passworded = false, bool compatible = true, string map = "1") =>
        new(key, null, key, new BrowserInfo("igi1", key, map, mode, players, max, passworded, "1", compatible),
            "eu", BrowserSource.Internet, ping);

    [Fact]
    public void QuickPlayTakesTheFullestOpenGameThenTheNearest()
    {
        // The two five-player rows tie on players, so ping decides and 0.03 beats 0.2. The
        // eight-of-eight row is fuller but is passed over, and the one-player row loses on
        // players.
        BrowserServer[] rows =
        [
            Row("few", 1),
            Row("busy-far", 5, ping: 0.2),
            Row("busy-near", 5, ping: 0.03),
            Row("full", 8),
        ];

        Assert.Equal("busy-near", BrowserFilter.QuickPlay(rows, "")?.Key);
    }

    [Theory]
    [InlineData("full")]
    [InlineData("locked")]
    [InlineData("other-build")]
    [InlineData("silent")]
    [InlineData("other-mode")]
    public void QuickPlayPassesOverAGameThatCannotBeJoined(string which)
    {
        // Each case keeps three players where it can and changes one Row default, so only that
        // property can make QuickPlay return null.
        BrowserServer row = which switch
        {
            "full" => Row(which, 8),
            "locked" => Row(which, 3, passworded: true),
            "other-build" => Row(which, 3, compatible: false),
            "silent" => Row(which, 3, map: ""),
            _ => Row(which, 3, mode: "tdm"),
        };

        Assert.Null(BrowserFilter.QuickPlay([row], "coop"));
    }
}
