using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;

namespace FentaTec.Game.Generated;

// Runs each [CVarContainer] type's static constructor when the assembly
// initializes, so its CVars are registered without naming the container type.
//
// RunClassConstructor (not Activator) because the container may be
// abstract-sealed static.
[GeneratedCode("FentaTec.Generators", "1.0")]
public static class CVarRegistrations
{
    private static bool _done;

    [ModuleInitializer]
    public static void RegisterAll()
    {
        if (_done)
        {
            return;
        }

        _done = true;

        RuntimeHelpers.RunClassConstructor(typeof(global::FentaTec.Game.GameplayCVars).TypeHandle);
        RuntimeHelpers.RunClassConstructor(typeof(global::FentaTec.Game.LanguageCVars).TypeHandle);
        RuntimeHelpers.RunClassConstructor(typeof(global::FentaTec.Game.Multiplayer.CoopCVars).TypeHandle);
        RuntimeHelpers.RunClassConstructor(typeof(global::FentaTec.Game.Multiplayer.NetCVars).TypeHandle);
        RuntimeHelpers.RunClassConstructor(typeof(global::FentaTec.Game.Multiplayer.PlayerSkins).TypeHandle);
        RuntimeHelpers.RunClassConstructor(typeof(global::FentaTec.Game.Player.PlayerCheatCVars).TypeHandle);
        RuntimeHelpers.RunClassConstructor(typeof(global::FentaTec.Game.TouchCVars).TypeHandle);
    }
}
