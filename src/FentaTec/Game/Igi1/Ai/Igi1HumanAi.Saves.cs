using FentaTec.Game.Saves;

namespace FentaTec.Game.Igi1.Ai;

public sealed partial class Igi1HumanAi : ISavedState { }
