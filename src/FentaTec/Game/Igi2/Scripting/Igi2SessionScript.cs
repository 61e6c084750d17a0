using System.Security.Cryptography;
using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Resources;
using FentaTec.Scripting.Qvm;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.Scripting;

/// <summary>
/// Runs the session startup script <c>states/SessionStarted.qvm</c>, which declares — and gives
/// defaults for — every configurable the game reads at startup.
/// </summary>
/// <remarks>
/// It exports nothing, so the interpreter's run is its whole effect.
/// </remarks>
public static class Igi2SessionScript
{
    /// <summary>Runs <paramref name="script"/> against the host's native registry.</summary>
    public static void Run(ResourceRegistry resources, NativeRegistry natives, string script)
    {
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentException.ThrowIfNullOrEmpty(script);
        // A missing script and a malformed one fail alike, the format error kept as the inner
        // exception.
        if (!resources.TryLoad(script, out ReadOnlyMemory<byte> image))
        {
            throw new EngineFatalException($"Couldn't load script: {script}");
        }

        QvmProgram program;
        try
        {
            program = QvmProgram.Read(image);
        }
        catch (QvmFormatException exception)
        {
            throw new EngineFatalException($"Couldn't load script: {script}", exception);
        }

        var interpreter = new QvmInterpreter(program, natives);
        QvmError result = interpreter.Run();
        // Any result other than None is fatal, and the interpreter's own message goes with it.
        if (result != QvmError.None)
        {
            throw new EngineFatalException($"{script} faulted with {result}: {interpreter.ErrorMessage}");
        }
    }
}
