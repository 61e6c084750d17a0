namespace FentaTec.Net.Rooms;

/// <summary>How far a room has got; nothing here goes backwards.</summary>
public enum RoomStatus
{
    /// <summary>Nothing connected yet.</summary>
    Connecting,
    /// <summary>At least one guest's connection came up.</summary>
    Open,
    /// <summary>The servers have gone or the room has been closed, and so will this.</summary>
    Closed
}
