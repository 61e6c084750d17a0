namespace GarnoVik.Game.Igi1.Computer;

using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Tasks;
using GarnoVik.Game.Computer;

/// <summary>
/// The computer screens' single window onto the running world. It holds the Computer object roster
/// and its kinds, the terminal's sprites and sounds, and the mission texts' resource names.
/// </summary>
public interface IIgi1ComputerWorld
{
    /// <summary>
    /// The random source shared by the computer screens.
    /// </summary>
    IgiRandom Random { get; }
    IComputerFonts Fonts { get; }

    /// <summary>The terminal sprite <paramref name="sprite"/>'s size.</summary>
    (int Width, int Height) SpriteSize(string sprite);

    void PlaySound(string name);

    /// <summary>A mission text's resource, tags left in — the log parses them itself.</summary>
    string FindText(string resource);

    /// <summary>
    /// Looks downward from the start point for up to the given depth and reports the ground point
    /// when found.
    /// </summary>
    bool TryDrop(Vector3d from, double depth, out Vector3d ground);

    /// <summary>
    /// The struck task is null when the line hits level geometry rather than an object.
    /// </summary>
    bool TryLine(Vector3d start, Vector3d finish, out Vector3d hit, out GameTask? struck);

    bool CanSee(Vector3d from, Vector3d point, GameTask target);

    /// <summary>The world's humans, retail order.</summary>
    IReadOnlyList<ComputerObject> Humans();

    /// <summary>The world's vehicles.</summary>
    IReadOnlyList<ComputerObject> Vehicles();

    /// <summary>The mines the game still tracks.</summary>
    IReadOnlyList<ComputerObject> Mines();

    /// <summary>the world's surveillance lenses, retail order</summary>
    IReadOnlyList<ComputerObject> Lenses();

    /// <summary>the world's Gun Holders, retail order</summary>
    IReadOnlyList<ComputerObject> GunHolders();

    /// <summary>The tracker-highlighted objects.</summary>
    IReadOnlyList<ComputerHilight> Hilights();

    /// <summary>
    /// Adds to the caller's collection and does not clear it first.
    /// </summary>
    void FindObjects(int id, ICollection<ComputerObject> found);

    /// <summary>The object's live world point.</summary>
    bool TryLocate(GameTask task, out Vector3d at);

    /// <summary>
    /// Whether the screens can keep tracking this task's position.
    /// </summary>
    bool CanFollow(GameTask task);

    void SetOffMine(GameTask mine);

    /// <summary>
    /// Null when the lens has no view cone to show.
    /// </summary>
    ComputerViewCone? ViewCone(GameTask lens);

    /// <summary>
    /// Null when no task has this id.
    /// </summary>
    GameTask? TaskById(int id);
}

public enum ComputerMarkKind
{
    /// <summary>Just the marker (terminal sprite when it has one).</summary>
    Marker = 0,

    Sprite = 1,
    Label = 2,
}

/// <summary>
///  The Computer object's kinds.
/// </summary>
public enum ComputerObjectKind
{
    Terminal = 0,

    /// <summary>A Human — a team member or a plain human.</summary>
    Human = 1,

    /// <summary>A PlayerObject (the player, or another player).</summary>
    Player = 2,

    /// <summary>A MovementObject, a parachute included.</summary>
    Vehicle = 3,

    Mine = 4,
    GunHolder = 5,
    Lens = 6,
}

public enum ComputerScreenKind
{
    /// <summary>`item_none`.</summary>
    None = 0,

    /// <summary>`item_map`.</summary>
    Map = 1,

    /// <summary>`item_objectives`.</summary>
    Objectives = 2,

    /// <summary>`item_log`.</summary>
    Log = 3,
}

/// <summary>One subscreen of the computer.</summary>
public interface IComputerScreen
{
    ComputerScreenKind Kind { get; }
    void Run();
}
