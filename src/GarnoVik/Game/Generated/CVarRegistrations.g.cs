using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using GarnoVik.Game;
using GarnoVik.Game.Player;

namespace GarnoVik.Game.Generated;

[GeneratedCode("GarnoVik.Generators", "1.0")]
public static class CVarRegistrations
{
    private static bool _done;

    /// <summary>
    /// Runs once, when the module loads, so every container's static fields exist before
    /// any of them is looked up.
    /// </summary>
    [ModuleInitializer]
    public static void RegisterAll()
    {
        if (_done)
        {
            return;
        }
        _done = true;

        RuntimeHelpers.RunClassConstructor(typeof(GameplayCVars).TypeHandle);
        RuntimeHelpers.RunClassConstructor(typeof(LanguageCVars).TypeHandle);
        RuntimeHelpers.RunClassConstructor(typeof(PlayerCheatCVars).TypeHandle);
    }
}
