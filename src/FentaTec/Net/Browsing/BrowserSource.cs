namespace FentaTec.Net.Browsing;

/// <summary>Where the browser learned of a server; a server may come from several.</summary>
[Flags]
public enum BrowserSource
{
    /// <summary>
    /// Bit values so one server can carry several sources at once.
    /// </summary>
    None = 0,
    Internet = 1,
    Lan = 2,
    Favourite = 4,
    History = 8
}
