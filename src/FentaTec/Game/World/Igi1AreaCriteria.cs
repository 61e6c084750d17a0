namespace FentaTec.Game.World;

// IGI-1's area criteria names and their bits: "CRITERIA_HUMAN",
// "CRITERIA_HUMAN0" through "CRITERIA_HUMAN7" for the teams, and
// "CRITERIA_VEHICLE".
public static class Igi1AreaCriteria
{
    public const int Human = 1;
    public const int Vehicle = 0x200;
    /// <summary>
    /// Team bits run from 2&lt;&lt;0 = 0x2 to 2&lt;&lt;7 = 0x100, between Human (0x1) and Vehicle
    /// (0x200), so all ten bits stay distinct.
    /// </summary>
    public const int Teams = 8;

    // CRITERIA_HUMAN0..7: bit 2<<team, zero outside the 0..7 range.
    public static int Team(int team) => team is >= 0 and < Teams ? 2 << team : 0;

    // Exact-match lookup of the ten criteria names.
    public static int? Constant(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (name == "CRITERIA_VEHICLE") return Vehicle;
        if (!name.StartsWith("CRITERIA_HUMAN", StringComparison.Ordinal)) return null;
        if (name.Length == "CRITERIA_HUMAN".Length) return Human;
        // Only a single trailing digit is allowed; the length check below rejects a longer suffix
        // such as "CRITERIA_HUMAN10", and a non-digit falls outside 0..7.
        int team = name[^1] - '0';
        if (name.Length != "CRITERIA_HUMAN".Length + 1 || team is < 0 or >= Teams)
            return null;
        return Team(team);
    }
}
