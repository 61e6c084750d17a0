using FentaTec.Engine;
using FentaTec.Engine.Titles;
using FentaTec.Formats.World;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2.Audio;
using FentaTec.Game.Igi2.Animation;
using FentaTec.Game.Igi2.Collision;

namespace FentaTec.Game.Igi2.Player;

/// <summary>
/// The live dependencies a player body needs from its level (every member in
/// the constructor): the bound collision world, the model/mix/difficulty
/// registries, the clip catalogue, and the tuning + sounds both factories
/// snapshot. <c>Models</c> is a resolver rather than a captured model set.
/// </summary>
internal sealed record Igi2PlayerSpawnKit(
    Igi2CollisionWorld World,
    Igi2HumanPlayerGeneral General,
    AiDifficulty Difficulty,
    Igi2AnimationLibrary Clips,
    Func<string, MefModel> Models,
    Igi2PlayerTuning Tuning,
    Igi2Sounds Sounds,
    IServiceCatalog Services);
