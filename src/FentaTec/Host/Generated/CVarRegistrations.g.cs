#nullable enable

namespace FentaTec.Host.Generated;

[global::System.CodeDom.Compiler.GeneratedCode("FentaTec.Generators", "1.0")]
public static class CVarRegistrations
{
    private static bool _done;

    [global::System.Runtime.CompilerServices.ModuleInitializer]
    public static void RegisterAll()
    {
        if (_done) return;
        _done = true;
        global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::FentaTec.Host.ControlsHelpCVars).TypeHandle);
        global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::FentaTec.Host.CoopVoiceCVars).TypeHandle);
        global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::FentaTec.Host.TeamMenuCVars).TypeHandle);
        global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::FentaTec.Host.DevTools.DevConsoleCVars).TypeHandle);
        global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::FentaTec.Host.Editor.EditorCVars).TypeHandle);
        global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::FentaTec.Host.Infrastructure.LoggingCVars).TypeHandle);
    }
}
