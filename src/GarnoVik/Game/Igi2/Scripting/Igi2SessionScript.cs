using System;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Engine.Resources;
using GarnoVik.Scripting.Qvm;
using GarnoVik.Scripting.Runtime;

namespace GarnoVik.Game.Igi2.Scripting;

/// <summary>
/// The session/level phase scripts: loaded from the resources, decoded as QVM, and run
/// on the QVM interpreter with the registered natives.
/// </summary>
public static class Igi2SessionScript
{
    /// <summary>
    /// Loads <paramref name="script"/> from the resource VFS, decodes it, and runs it to
    /// completion. Throws <see cref="EngineFatalException"/> on any load, decode or
    /// interpreter fault.
    /// </summary>
    public static void Run(ResourceRegistry resources, NativeRegistry natives, string script)
    {
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentException.ThrowIfNullOrEmpty(script);

        // A missing resource is fatal, and the interpreter is never built.
        if (!resources.TryLoad(script, out var bytes))
        {
            throw new EngineFatalException("Couldn't load script: " + script);
        }

        QvmProgram program;
        try
        {
            program = QvmProgram.Read(bytes);
        }
        catch (QvmFormatException exception)
        {
            throw new EngineFatalException("Couldn't load script: " + script, exception);
        }

        var interpreter = new QvmInterpreter(program, natives);
        // Run goes to completion on the calling thread. Any result other than None is fatal and
        // carries the interpreter's message.
        QvmError error = interpreter.Run();
        if (error != QvmError.None)
        {
            throw new EngineFatalException($"{script} faulted with {error}: {interpreter.ErrorMessage}");
        }
    }
}
