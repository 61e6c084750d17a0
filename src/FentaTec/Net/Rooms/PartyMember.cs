namespace FentaTec.Net.Rooms;

/// <summary>One member of the party: an id, a name, and where to reach them if that is
/// known.</summary>
public sealed record PartyMember(int Id, string Name, string? At = null);
