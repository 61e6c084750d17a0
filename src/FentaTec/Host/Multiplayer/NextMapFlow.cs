/*
 * Drives a hosted session between maps and builds the list of maps offered for a vote. Tick must
 * run every host tick; it offers maps once when the match is decided, then hands the chosen map on
 * once the map is over.
 */
using System.Runtime.InteropServices;
using FentaTec.Game.Multiplayer.Modes;

namespace FentaTec.Host.Multiplayer;

/// <summary>The flow between maps of a <see cref="HostedSession"/>: offering a map vote, and moving on.</summary>
public sealed class NextMapFlow
{
    private readonly HostedSession _session;
    private readonly Func<IReadOnlyList<MapChoice>> _offer;
    private readonly Action<MapChoice> _goOn;
    /// <summary>
    /// These latches keep the offer and the move-on from repeating on every tick while the session
    /// state stays the same.
    /// </summary>
    private bool _offered;
    private bool _changing;

    public NextMapFlow(
        HostedSession session, Func<IReadOnlyList<MapChoice>> offer, Action<MapChoice> goOn)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _offer = offer ?? throw new ArgumentNullException(nameof(offer));
        _goOn = goOn ?? throw new ArgumentNullException(nameof(goOn));
    }

    /// <summary>Call it once per host tick.</summary>
    public void Tick()
    {
        if (_session.IsMatchDecided && !_offered)
        {
            _offered = true;
            _session.OfferMaps(_offer());
        }

        if (_session.IsMapOver && !_changing)
        {
            _changing = true;
            _goOn(_session.TakeChosenMap());
            // Returning here keeps both latches set until the session reports the map is no longer
            // over.
            return;
        }

        if (!_session.IsMapOver)
        {
            _changing = false;
            // The offer latch is cleared only once the match is no longer decided, so the next
            // decided match offers again.
            _offered = _session.IsMatchDecided && _offered;
        }
    }

    private static readonly string[] VersusModes = ["tdm", "ffa", "elim", "sd"];

    public static IReadOnlyList<MapChoice> Around(
        IReadOnlyList<(int Id, string File)> missions, int mission, string mode, Random random)
    {
        ArgumentNullException.ThrowIfNull(missions);
        ArgumentNullException.ThrowIfNull(random);

        // An unknown id yields a default tuple whose File is null, so it becomes an empty string.
        string File(int id) => missions.FirstOrDefault(m => m.Id == id).File ?? string.Empty;
        var choices = new List<MapChoice> { new(mission, mode, File(mission), true) };
        // Outside versus modes, or with one mission, only the current map is offered.
        if (missions.Count < 2 || !GameModes.IsVersus(mode))
            return choices;

        // An absent current mission counts as index 0; the modulo wraps, so with three missions
        // and the current one last, the next is the first.
        int at = Math.Max(0, missions.ToList().FindIndex(m => m.Id == mission));
        var next = missions[(at + 1) % missions.Count];
        choices.Add(new MapChoice(next.Id, mode, next.File, false));

        string[] modes = VersusModes.Where(m => m != mode).ToArray();
        random.Shuffle(modes);
        var others = missions.Where(m => m.Id != mission && m.Id != next.Id).ToList();
        random.Shuffle(CollectionsMarshal.AsSpan(others));
        // At most two extra choices, each pairing a shuffled other mission with a different versus
        // mode.
        for (int i = 0; i < 2 && i < others.Count && i < modes.Length; i++)
            choices.Add(new MapChoice(others[i].Id, modes[i], others[i].File, false));

        return choices;
    }
}
