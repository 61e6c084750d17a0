using System.Globalization;
using FentaTec.Scripting.Qsc;

namespace FentaTec.Editor.Core.Missions;

/// <summary>
/// The QSC brain bodies a soldier's setup writes, and the compiler that turns them into their stored form.
/// </summary>
public static class SoldierScripts
{
    /// <summary>
    /// The default guard's brain.
    /// </summary>
    public const string Guard =
        "if (AIFunction_GetCurrentEventType() == AIEVENT_CREATE)\n" +
        "{\n\tAIFunction_DefaultHandler();\n}\n" +
        "else if (AIFunction_GetCurrentEventType() == AIEVENT_IDLE)\n{\n}\n" +
        "else if (AIFunction_GetCurrentEventType() == AIEVENT_ALARMON)\n{\n}\n" +
        "else if (AIFunction_GetCurrentEventType() == AIEVENT_COMBAT)\n" +
        "{\n\tAIFunction_DefaultHandler();\n}\n" +
        "else\n{\n\tAIFunction_DefaultHandler();\n}";

    /// <summary>
    /// A patroller's brain: Guard's, with the IDLE body filled in to run its patrol.
    /// </summary>
    public static string Patroller(int patrolPathId) => Guard.ReplaceLineEndings("\n").Replace(
        "AIEVENT_IDLE)\n{\n}",
        string.Create(CultureInfo.InvariantCulture, $"AIEVENT_IDLE)\n{{\n\tAIAction_Patrol({patrolPathId}, 0, AIACTIONFLAG_NONE);\n}}"),
        StringComparison.Ordinal);

    /// <summary>The compiled form of <paramref name="text"/>.</summary>
    public static byte[] Compile(string text) => QscCompiler.Compile(QscParser.ParseScript(text, 5));
}
