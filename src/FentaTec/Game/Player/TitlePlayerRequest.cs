/*
 * Bundles a world build request, its build result, a service catalog and an AI difficulty into one
 * value.
 */
using FentaTec.Game.Ai;
using FentaTec.Game.World;
using FentaTec.Engine.Titles;
using FentaTec.Scripting.Runtime;
namespace FentaTec.Game.Player;
/// <summary>
/// Audio and Natives may be omitted and then stay null.
/// </summary>
public readonly record struct TitlePlayerRequest(
    WorldBuildRequest World, WorldBuildResult Built,
    IServiceCatalog Services, AiDifficulty Difficulty, ITitleAudio? Audio = null, NativeRegistry? Natives = null);
