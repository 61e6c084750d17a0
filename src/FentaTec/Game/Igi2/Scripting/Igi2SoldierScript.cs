/*
 * Turns a soldier's orders into a compiled QSC script whose body is one if-else chain on the
 * current AI event type. Create-time calls go in the AIEVENT_CREATE branch. Optional patrol
 * branches are nested in its else part, with the idle check outside the alarm check and
 * AIFunction_DefaultHandler as the last fallback. EventIs builds each event comparison, Statement
 * wraps each native call, and QscCompiler.Compile turns the finished tree into bytes.
 */
using FentaTec.Scripting.Qsc;

namespace FentaTec.Game.Igi2.Scripting;

/// <summary>
/// Builds the compiled QSC script an IGI2 soldier runs: its setup when it is
/// created and, when given, the patrol routes it walks when idle or on alarm.
/// </summary>
public static class Igi2SoldierScript
{
    public static byte[] Build(Igi2SoldierOrders orders)
    {
        // A null orders object throws before any statement is built.
        ArgumentNullException.ThrowIfNull(orders);
        var create = new List<QscStatement>
        {
            Statement("AIFunction_DefaultHandler"),
        };
        // Each optional setting adds its call only when it has a value, so the create branch
        // starts with the default handler, then takes these calls in this fixed order, with
        // tunings last.
        if (orders.ViewLength is { } viewLength)
        {
            create.Add(Statement("AIFunction_SetViewLength", new QscRealLiteral(viewLength)));
        }
        if (orders.ViewGamma is { } viewGamma)
        {
            create.Add(Statement("AIFunction_SetViewGamma", new QscRealLiteral(viewGamma)));
        }
        if (orders.GunnerId is { } gunnerId)
        {
            create.Add(Statement("AIFunction_SetGunnerID", new QscIntLiteral(gunnerId)));
        }
        if (orders.AlarmAccess is { } access)
        {
            // Any value other than AfterCombat maps to the before-combat symbol.
            create.Add(Statement(
                "AIFunction_SetAlarmAccess",
                new QscSymbol(access == Game.Ai.AiAlarmAccess.AfterCombat
                    ? "AIALARMACCESS_AFTERCOMBAT"
                    : "AIALARMACCESS_BEFORECOMBAT")));
        }
        if (orders.IsInvulnerable is { } invulnerable)
        {
            create.Add(Statement("AIFunction_SetInvulnerability", new QscIntLiteral(invulnerable ? 1 : 0)));
        }
        // Each tuning calls the native function of that name with its value.
        foreach (var (parameter, value) in orders.Tunings)
        {
            create.Add(Statement(parameter, new QscRealLiteral(value)));
        }

        var none = new List<QscStatement> { Statement("AIFunction_DefaultHandler") };
        // Each patrol check keeps the current idle list as its else branch, so with neither path
        // set, any event other than create runs only the default handler.
        var idle = none;
        if (orders.AlarmPatrolPathId is { } alarmPath)
        {
            idle = [EventIs(
                "AIEVENT_ALARMON",
                [
                    Statement(
                        "AIAction_Patrol",
                        new QscIntLiteral(alarmPath),
                        new QscIntLiteral(orders.AlarmPatrolStart),
                        new QscIntLiteral(1)),
                    Statement("AIFunction_PassEventOnToSquad"),
                ],
                idle)];
        }
        if (orders.PatrolPathId is { } pathId)
        {
            // This branch is built after the alarm branch, so the idle test comes first. With both
            // paths set, an ALARMON event fails the IDLE test and falls through to the alarm
            // branch.
            idle = [EventIs(
                "AIEVENT_IDLE",
                [
                    Statement(
                        "AIAction_Patrol",
                        new QscIntLiteral(pathId),
                        new QscIntLiteral(orders.PatrolStart),
                        new QscIntLiteral(1)),
                    Statement("AIAction_Idle", new QscIntLiteral(1)),
                    Statement("AIFunction_PassEventOnToSquad"),
                ],
                idle)];
        }

        var body = new List<QscStatement> { EventIs("AIEVENT_CREATE", create, idle) };
        return QscCompiler.Compile(new QscScript(body, 5));
    }

    /// <summary>
    /// Builds if (AIFunction_GetCurrentEventType() == kind) then, else otherwise.
    /// </summary>
    private static QscIf EventIs(
        string kind,
        List<QscStatement> then,
        List<QscStatement> otherwise) =>
        new(
            new QscBinary(
                QscBinaryOperator.Equal,
                new QscCall("AIFunction_GetCurrentEventType", []),
                new QscSymbol(kind)),
            then,
            otherwise);

    private static QscExpressionStatement Statement(
        string native,
        params QscExpression[] arguments) =>
        new(new QscCall(native, arguments));
}
