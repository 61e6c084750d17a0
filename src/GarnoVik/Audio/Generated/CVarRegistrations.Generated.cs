using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;

namespace GarnoVik.Audio.Generated;

/// <summary>Generated CVar registration for the Audio assembly.</summary>
[GeneratedCode("GarnoVik.Generators", "1.0")]
public static class CVarRegistrations
{
    private static bool _done;

    /// <summary>Module initializer registering this assembly's declarations once.</summary>
    [ModuleInitializer]
    public static void RegisterAll()
    {
        if (_done)
        {
            return;
        }

        _done = true;

        // Touching the defining type runs its static constructor, which registers
        // its declarations.
        RuntimeHelpers.RunClassConstructor(typeof(AudioCVars).TypeHandle);
    }
}
