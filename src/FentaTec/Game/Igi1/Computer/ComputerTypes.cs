/*
 * Declares the kinds of marks, objects and screens an in-game computer deals with, a screen
 * contract that reports its kind and runs, and the world surface a computer queries. Through that
 * surface a computer gets random numbers, fonts, sprite sizes, sounds and text, casts lines and
 * drops against the world, tests sight, lists humans, vehicles, mines, lenses, gun holders and
 * hilights, finds tasks by id and sets off mines.
 */
namespace FentaTec.Game.Igi1.Computer;

using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Computer;

public enum ComputerMarkKind
{
    Marker = 0,
    Sprite = 1,
    Label = 2,
}

public enum ComputerObjectKind
{
    Terminal = 0,
    Human = 1,
    Player = 2,
    Vehicle = 3,
    Mine = 4,
    GunHolder = 5,
    Lens = 6,
}

/// <summary>
/// None is zero, so a default-initialised screen kind means no screen.
/// </summary>
public enum ComputerScreenKind
{
    None = 0,
    Map = 1,
    Objectives = 2,
    Log = 3,
    Save = 4,
}

public interface IComputerScreen
{
    ComputerScreenKind Kind { get; }

    void Run();
}

public interface IIgi1ComputerWorld
{
    IgiRandom Random { get; }

    IComputerFonts Fonts { get; }

    (int Width, int Height) SpriteSize(string sprite);

    void PlaySound(string name);

    string FindText(string resource);

    /// <summary>
    /// Looks for ground below from within depth, giving it through ground.
    /// </summary>
    bool TryDrop(Vector3d from, double depth, out Vector3d ground);

    /// <summary>
    /// Reports the first hit along the line and the task struck there, if any.
    /// </summary>
    bool TryLine(Vector3d start, Vector3d finish, out Vector3d hit, out GameTask? struck);

    bool CanSee(Vector3d from, Vector3d point, GameTask target);

    IReadOnlyList<ComputerObject> Humans();

    IReadOnlyList<ComputerObject> Vehicles();

    IReadOnlyList<ComputerObject> Mines();

    IReadOnlyList<ComputerObject> Lenses();

    IReadOnlyList<ComputerObject> GunHolders();

    IReadOnlyList<ComputerHilight> Hilights();

    /// <summary>
    /// Matches go into a collection the caller supplies rather than into a returned list, so the
    /// caller chooses and owns the container.
    /// </summary>
    void FindObjects(int id, ICollection<ComputerObject> found);

    bool TryLocate(GameTask task, out Vector3d at);

    bool CanFollow(GameTask task);

    void SetOffMine(GameTask mine);

    ComputerViewCone? ViewCone(GameTask lens);

    GameTask? TaskById(int id);
}
