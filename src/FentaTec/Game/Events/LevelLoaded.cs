using FentaTec.Core.Titles;
using FentaTec.Engine.Events;

namespace FentaTec.Game.Events;

/// <summary>A level has been loaded.</summary>
public readonly record struct LevelLoaded(GameTitle Title, int MissionId) : IGameEvent;
