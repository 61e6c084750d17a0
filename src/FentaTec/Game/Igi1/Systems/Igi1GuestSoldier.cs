using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;

namespace FentaTec.Game.Igi1.Systems;

/// <summary>
/// One soldier as a guest level's index declares it (<see cref="Igi1GuestLevel.AddSoldier"/>).
/// </summary>
/// <param name="Position">Where the soldier stands, in world units.</param>
/// <param name="Gamma">The soldier's facing.</param>
/// <param name="Model">The body model's name.</param>
/// <param name="Team">The soldier's team.</param>
/// <param name="AiType">The name of the AI type constant the soldier's brain runs.</param>
/// <param name="GraphId">The navigation graph the soldier walks.</param>
/// <param name="PreferredId">The task id the soldier's brain is declared under, which saved games name it by.</param>
/// <param name="Weapons">The script ids of the weapons the soldier carries.</param>
/// <param name="Orders">The guard program the soldier follows; empty for none.</param>
public sealed record Igi1GuestSoldier(
    Vector3d Position,
    float Gamma,
    string Model,
    int Team,
    string AiType,
    int GraphId,
    int PreferredId,
    IReadOnlyList<string> Weapons,
    AiGuardOrders Orders);
