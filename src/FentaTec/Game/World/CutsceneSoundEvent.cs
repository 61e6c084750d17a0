using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

/// <summary>A sound-playback step resolved by name for the cutscene replay.</summary>
/// <param name="Task">The task that identifies the sound event.</param>
/// <param name="Name">The sound's name.</param>
/// <param name="Position">The sound's position when the task carries one, otherwise <see langword="null"/>.</param>
/// <param name="Playing">Whether the task plays or stops the sound.</param>
/// <param name="Simple">Whether the task plays the sound through the simple path.</param>
public readonly record struct CutsceneSoundEvent(
    GameTask Task, string Name, Vector3d? Position, bool Playing, bool Simple);
