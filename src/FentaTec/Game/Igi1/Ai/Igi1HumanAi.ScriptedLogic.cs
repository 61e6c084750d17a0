using FentaTec.Core.Numerics;
using FentaTec.Formats.Ai;
using FentaTec.Game;
using FentaTec.Game.Ai;
using FentaTec.Scripting.Qvm;

namespace FentaTec.Game.Igi1.Ai;

public sealed partial class Igi1HumanAi
{
    /// <summary>Installs the level's logic image and the interpreter that runs it.</summary>
    public void SetScript(AiScriptHost host, QvmProgram script, QvmProgram? archetype = null)
    {
        _host = host;
        _script = script;
        _archetypeScript = archetype;
        // The guard starts with fresh event queues for the new logic.
        Events = new AiEventQueues();
    }
}
