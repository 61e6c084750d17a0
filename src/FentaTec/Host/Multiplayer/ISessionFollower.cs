/*
 * Lets the host take pending travel and read the session's ended and room-code strings.
 */
namespace FentaTec.Host.Multiplayer;

public interface ISessionFollower
{
    string? TakeTravel();
    string? Ended { get; }
    string? RoomCode { get; }
}
