using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaTec.Net.Browsing;

/// <summary>Which rows of the server list are shown, and which one a quick play joins.</summary>
public sealed class BrowserFilter
{
    /// <summary>The rows this filter lets through, in the order given. A filter with nothing set
    /// keeps every row.</summary>
    public IEnumerable<BrowserServer> Apply(IEnumerable<BrowserServer> servers)
    {
        ArgumentNullException.ThrowIfNull(servers);
        return servers;
    }

    /// <summary>
    /// The open game a quick play joins: one that has answered, that this build can play on, with
    /// room for one more and no password, in <paramref name="mode"/> (any mode when empty). The
    /// game with the most players is taken, then the lowest ping; <see langword="null"/> where no
    /// row qualifies.
    /// </summary>
    public static BrowserServer? QuickPlay(IEnumerable<BrowserServer> servers, string mode)
    {
        ArgumentNullException.ThrowIfNull(servers);
        return servers
            .Where(s => s.Answered && s.Info.Compatible && !s.IsFull && !s.Info.Passworded)
            .Where(s => string.IsNullOrEmpty(mode) || string.Equals(s.Info.Mode, mode, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(s => s.Info.Players)
            .ThenBy(s => s.Ping ?? double.MaxValue)
            .FirstOrDefault();
    }
}
