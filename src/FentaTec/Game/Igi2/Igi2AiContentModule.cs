/*
 * Plugs the AI content into the title. Register maps type names to the AI task classes, adds AI
 * constants and patrol commands to the native table, provides the shared AI services and binds the
 * human and squad natives to one Igi2AiWorld. LoadTables then fills the human AI config and loads
 * the world's scripts. It fetches both with Require, so Register must have run first.
 */
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Titles;
using FentaTec.Game.Igi2.Ai;
using FentaTec.Game.Igi2.Ai.Runtime;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2;

public sealed class Igi2AiContentModule : IContentModule
{
    public string Name => "AI";

    public void Register(ContentRegistrationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        context.Types.Register<Igi2HumanAiConfigTask>("HumanAIConfig");
        context.Types.Register<Igi2HumanAiConfigItemTask>("HumanAIConfigItem");
        context.Types.Register<Igi2AiGraphTask>("AIGraph");
        context.Types.Register<Igi2HumanSoldierTask>("HumanSoldier");
        context.Types.Register<Igi2HumanAiTask>("HumanAI");
        context.Types.Register<Igi2AiSquadTask>("AISquad");
        context.Types.Register<Igi2PatrolPathTask>("PatrolPath");
        context.Types.Register<Igi2PatrolPathCommandTask>("PatrolPathCommand");
        Igi2AiConstants.Register(context.Natives);
        Igi2PatrolPathCommandTask.RegisterCommands(context.Natives);
        context.Services.GetOrProvide(() => new Igi2ScriptFunctions());
        context.Services.GetOrProvide(() => new Igi2HumanAiConfig());
        var world = context.Services.GetOrProvide(() => new Igi2AiWorld());
        // The ??= keeps a native table the world already holds and only fills it when it is null.
        world.Natives ??= context.Natives;
        // Both native sets are built on the same world instance.
        new Igi2HumanAiNatives(world).Register(context.Natives);
        new Igi2AiSquadNatives(world).Register(context.Natives);
    }

    public void LoadTables(ContentLoadContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        context.Services.Require<Igi2HumanAiConfig>().Load(
            context.Resources,
            context.Natives,
            context.Services.Require<Igi2ScriptFunctions>(),
            context.Tasks);
        context.Services.Require<Igi2AiWorld>().LoadScripts(context.Resources);
    }
}
