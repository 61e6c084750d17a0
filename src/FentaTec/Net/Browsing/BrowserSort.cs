namespace FentaTec.Net.Browsing;

/// <summary>What the server list is ordered by.</summary>
public enum BrowserSort
{
    /// <summary>
    /// The values are explicit so a stored sort choice keeps its meaning.
    /// </summary>
    Ping = 0,
    Players = 1,
    Name = 2,
    Map = 3
}
