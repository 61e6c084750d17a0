namespace FentaTec.Game.Multiplayer;

/// <summary>
/// Who a chat line is for; sent in two bits, and a value above <see cref="Server"/> is refused.
/// </summary>
public enum ChatKind
{
    /// <summary>Every player.</summary>
    All = 0,
    /// <summary>The speaker's team only.</summary>
    Team = 1,
    /// <summary>An announcement from the server itself.</summary>
    Server = 2,
    /// <summary>A line a player sent to everyone, as the server relays it.</summary>
    Public = All,
}
