using System.Collections.Generic;
using System.Linq;

namespace FentaTec.Frontend;

/// <summary>
/// The joined co-op party: its room code, its leader, whether you lead, its members and what it
/// is playing.
/// </summary>
public sealed record PartyView(string Code, string Leader, bool Leading,
	IReadOnlyList<PartyMemberView> Members, string Playing)
{
	/// <summary>A text key that changes whenever the listed party does.</summary>
	public string Key =>
		$"{Code}|{Leader}|{Leading}|{string.Join(',', Members.Select(m => $"{m.Id}:{m.Name}:{m.Where}"))}|{Playing}";
}
