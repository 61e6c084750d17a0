namespace GarnoVik.Engine.Titles;

using GarnoVik.Core.Diagnostics;
using GarnoVik.Engine.Tasks;
using GarnoVik.Scripting.Runtime;

/// <summary>Where the family's content registers its parts: its girder task types, its native
/// functions, its script-visible variables, its service singletons, its logger.</summary>
public sealed record ContentRegistrationContext(
    TaskTypeRegistry Types,
    NativeRegistry Natives,
    ScriptVarRegistry Variables,
    IServiceCollector Services,
    IGarnoVikLogger Logger);
