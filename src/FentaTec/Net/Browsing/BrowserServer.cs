using System;

namespace FentaTec.Net.Browsing;

/// <summary>One row of the server list. A record, so a refresh that learnt nothing new compares equal
/// to the row it replaces.</summary>
/// <param name="Key">The row's identity — see <see cref="BrowserServer.KeyOf"/> and
/// <see cref="BrowserServer.KeyOfRoom"/>.</param>
/// <param name="Address">Where to connect, or <see langword="null"/> for a server known only by its
/// room code.</param>
/// <param name="Room">The server's room code.</param>
/// <param name="Info">What it said it was.</param>
/// <param name="Region">The master's name for where it is.</param>
/// <param name="Sources">Which ways the list told us about it.</param>
/// <param name="Ping">Round-trip in milliseconds, or <see langword="null"/> where none was measured.</param>
public sealed record BrowserServer(
    string Key,
    NetAddress? Address,
    string? Room,
    BrowserInfo Info,
    string Region,
    BrowserSource Sources,
    double? Ping = null)
{
    /// <summary>A server that has answered at least once.</summary>
    public bool Answered => !Info.IsEmpty;

    /// <summary>Whether there is no room for one more. <c>false</c> where no maximum is known.</summary>
    public bool IsFull => Info.MaxPlayers > 0 && Info.Players >= Info.MaxPlayers;

    /// <summary>The <see cref="Key"/> for an address — <c>udp:</c> followed by the address.</summary>
    public static string KeyOf(NetAddress address) => $"udp:{address}";

    /// <summary>The <see cref="Key"/> for a room code. Upper-cased, so codes spelled in different
    /// case name the same row.</summary>
    public static string KeyOfRoom(string code) => "room:" + code.ToUpperInvariant();
}
