namespace FentaTec.Game.World;

/// <summary>A sound a door asks for as it moves (<see cref="DoorRegistry.SetSoundSink"/>).</summary>
public enum DoorSoundEvent
{
    /// <summary>The door starts to open.</summary>
    Open,
    /// <summary>The door starts to close.</summary>
    Close,
    /// <summary>The door is moving: its loop plays.</summary>
    Move,
    /// <summary>The door has stopped: its loop ends.</summary>
    Stop,
}
