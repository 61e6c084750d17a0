using FentaTec.Core.Diagnostics;
using FentaTec.Game.Physics;

namespace FentaTec.Game.Igi2.Physics;

/// <summary>Physics-object task types and constants exposed to the phase scripts.</summary>
public static class Igi2PhysicsObjectTypes
{
    /// <summary>Task type constructors registered under their TASKTYPE_* names.</summary>
    public static readonly IReadOnlyList<(string Native, string TypeName)> TaskTypes =
    [
        ("TASKTYPE_GENERICPHYSICSOBJ", "GenericPhysicsObj"),
        ("TASKTYPE_GENERICPHYSICSMAGICOBJ", "GenericPhysicsMagicObj"),
        ("TASKTYPE_GRENADE", "Grenade"),
        ("TASKTYPE_CAR", "Car"),
        ("TASKTYPE_WHEEL", "Wheel"),
        ("TASKTYPE_HELI", "Heli"),
        ("TASKTYPE_ROTOR", "Rotor"),
        ("TASKTYPE_MISSILE", "Missile"),
        ("TASKTYPE_PLANE", "Plane"),
    ];

    /// <summary>Constant values read by the phase scripts.</summary>
    public static readonly IReadOnlyList<(string Name, int Value)> Constants =
    [
        ("GRENADE_EXPLOSIONTYPE_NORMAL", 0),
        ("GRENADE_EXPLOSIONTYPE_FLASHBANG", 1),
        ("GRENADE_EXPLOSIONTYPE_SMOKE", 2),
        ("MISSILE_SMOKE_NONE", 0),
        ("MISSILE_SMOKE_NORMAL", 1),
        ("MISSILE_TYPE_MISSILE_DIRECT", 0),
        ("MISSILE_TYPE_HIND_HELICOPTER", 1),
        ("MISSILE_TYPE_MISSILE_BALLISTIC", 2),
        ("MISSILE_TYPE_MISSILE_ANTITANK", 3),
        ("MISSILE_TYPE_MISSILE_KEYBOARD", 4),
        ("MISSILE_TYPE_BOMB", 5),
    ];

    /// <summary>Create the physics-object type registrations passed to the VM.</summary>
    public static PhysicsObjectTypes Create(IFentaTecLogger? logger = null) =>
        new(TaskTypes, Constants, logger);
}
