namespace FentaTec.Frontend;

/// <summary>
/// One listed co-op squaddie: menu id, name, whether they lead, whether it is you, and where they
/// are.
/// </summary>
public sealed record PartyMemberView(int Id, string Name, bool Leads, bool IsYou, string Where);
