using System;
using System.Collections.Generic;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// The object types registered in the room lists of a sector's interior. Types
/// outside the set, and ConveyorBelt and Mine within it, are drawn without the
/// room test.
/// </summary>
public static class Igi2SectorInteriorTypes
{
    private static readonly HashSet<string> Interior = new(StringComparer.Ordinal)
    {
        "EditRigidObj", "ConveyorBelt", "AlarmLight", "AmmoPickup", "Cabinet", "ExplodeObject", "Bomb", "Generator", "Mine", "Radio", "GenericTBA",
        "PlaceExplosiveTBA", "Terminal", "AlarmControl", "SCameraControl", "GenericPickup", "AIStationaryGunHolder", "SCamera", "SCameraLens",
        "StationaryGun", "Switch",
    };

    /// <summary>
    /// The match is ordinal, so type names must agree exactly, including case.
    /// </summary>
    public static bool RegistersInRooms(string typeName) => Interior.Contains(typeName);

    /// <summary>
    /// ConveyorBelt and Mine are registered in the room lists but are still drawn without the room
    /// test.
    /// </summary>
    public static bool SkipsRoomTest(string typeName) => !Interior.Contains(typeName) || typeName is "ConveyorBelt" or "Mine";
}
