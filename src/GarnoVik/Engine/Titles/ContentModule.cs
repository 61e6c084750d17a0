/*
 * Declares the contract a content module implements: a name, a registration step and a
 * table-loading step, each given its own context type. It also declares the narrow collector a
 * module provides services into, which can add an instance directly or get one, falling back to a
 * factory.
 */
using System.Diagnostics.CodeAnalysis;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Titles;
using GarnoVik.Engine.Audio;
using GarnoVik.Engine.Configuration;
using GarnoVik.Engine.Contexts;
using GarnoVik.Engine.Data;
using GarnoVik.Engine.Database;
using GarnoVik.Engine.Flow;
using GarnoVik.Engine.Localisation;
using GarnoVik.Engine.Resources;
using GarnoVik.Engine.Scripting;
using GarnoVik.Engine.Simulation;
using GarnoVik.Engine.UserInterface;
using GarnoVik.Engine.Vfs;
using GarnoVik.Scripting.Runtime;

namespace GarnoVik.Engine.Titles;

public interface IContentModule
{
    string Name { get; }

    void Register(ContentRegistrationContext context);

    void LoadTables(ContentLoadContext context);
}

/// <summary>Narrow view of the services a module registers into.</summary>
public interface IServiceCollector
{
    void Provide<T>(T service) where T : class;

    T GetOrProvide<T>(Func<T> factory) where T : class;
}
