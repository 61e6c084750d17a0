using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>A door as the soldiers' brains use it: where it stands, how far it is through its use, and a way to open it.</summary>
public interface IAiDoor
{
    Vector3d DoorPosition { get; }

    /// <summary>The door's use state, as its state machine numbers it.</summary>
    int UseState { get; }

    /// <summary>Opens the door for a soldier walking through.</summary>
    void OpenForSoldier();
}
