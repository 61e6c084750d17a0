using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi2.Flow;

/// <summary>
/// The replay note a boss sequence leaves with every host frame: the adapter's
/// program and its animation time.
/// </summary>
/// <param name="Program">The adapter's own program.</param>
/// <param name="Time">The adapter's main-animation time after its step in this
/// frame.</param>
/// <param name="FlowTick">Which host frame this note belongs to.</param>
public readonly record struct Igi2AnimUpdate(AnimDataProgram Program, int Time, int FlowTick);
