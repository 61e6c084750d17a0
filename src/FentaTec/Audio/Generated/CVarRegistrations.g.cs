using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using FentaTec.Core.Diagnostics;

namespace FentaTec.Audio.Generated;

[GeneratedCode("FentaTec.Generators", "1.0")]
public static class CVarRegistrations
{
    private static bool _done;

    [ModuleInitializer]
    public static void RegisterAll()
    {
        // The method is public and may be called again after the module initializer; register once.
        if (_done) return;
        _done = true;
        RuntimeHelpers.RunClassConstructor(typeof(AudioCVars).TypeHandle);
    }
}
