namespace FentaTec.Engine.Titles;

using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Tasks;
using FentaTec.Scripting.Runtime;

/// <summary>Where the family's content registers its parts: its girder task types, its native
/// functions, its script-visible variables, its service singletons, its logger.</summary>
public sealed record ContentRegistrationContext(
    TaskTypeRegistry Types,
    NativeRegistry Natives,
    ScriptVarRegistry Variables,
    IServiceCollector Services,
    IFentaTecLogger Logger);
