namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>
/// One client's standing on a mode's shared work. Defusing vs planting almost always travel
/// together (you can't do both at one objective), so the one flag serves both.
/// </summary>
public readonly record struct ModeWork(int Slot, float Progress, bool Defusing, float Seconds = 0f);
