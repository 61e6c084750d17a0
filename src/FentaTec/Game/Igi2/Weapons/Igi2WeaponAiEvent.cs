using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// The <c>ai::CommandEvent</c> a shot broadcasts to its surroundings. Actors arm their head
/// tasks from <c>ai::g_WeaponEventQueue</c>: a shot within the heard range swivels them
/// toward it (<c>EventHeard</c>). The event is transient — the queue empties every tick, so
/// an unheard shot dies in the frame it is fired.
/// </summary>
/// <param name="Event">The command event (<c>SoundEvent::Command</c>).</param>
/// <param name="Flags">The behaviour flags (<c>Igi2WeaponEventFlags</c>).</param>
/// <param name="Radius">The hearing radius in metres (<c>fRadius * 0.01</c>).</param>
/// <param name="Position">The source position in metres.</param>
/// <param name="Direction">The source direction, unit length.</param>
/// <param name="Team">The source team.</param>
/// <param name="Originator">What fired it — the player or an AI actor in the original engine.</param>
/// <param name="Reference">What it concerns — e.g. the actor a fired grenade was aimed at.</param>
public readonly record struct Igi2WeaponAiEvent(int Event, int Flags, float Radius,
    Vector3d Position, Vector3f Direction, int Team, object? Originator = null, object? Reference = null);
