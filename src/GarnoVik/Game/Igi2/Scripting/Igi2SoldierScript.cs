using System;
using GarnoVik.Game.Ai;
using GarnoVik.Scripting.Qvm;

namespace GarnoVik.Game.Igi2.Scripting;

/// <summary>
/// Compiles the orders a spawned soldier runs into a mission script image. The interpreter reads a soldier's standing orders from its own code; the game hands them over as
/// orders, and this builds the code from them.
/// </summary>
public static class Igi2SoldierScript
{
	/// <summary>
	/// Compiles a soldier's orders into the image the interpreter runs. On creation the default handler runs, followed by the view length, the view gamma, the gunner, the
	/// alarm access, the invulnerability and the tunings; the patrol on idle and the alarm patrol each run only on their own event, and a final statement passes every
	/// other event on to the default handler.
	/// </summary>
	public static byte[] Build(Igi2SoldierOrders orders)
	{
		ArgumentNullException.ThrowIfNull(orders);
		var writer = new QvmWriter();
		var code = writer.Code;
		// Each label marks where a test that fails goes next: events skips the creation branch,
		// reaction skips the idle branch, done skips the alarm branch, and end is the single exit
		// every branch jumps to.
		QvmLabel events = code.CreateLabel();
		QvmLabel reaction = code.CreateLabel();
		QvmLabel done = code.CreateLabel();
		QvmLabel end = code.CreateLabel();

		// On creation the soldier runs the default handler, then takes its settings.
		EventIs(writer, "AIEVENT_CREATE", events);
		Statement(writer, QvmExpression.Call("AIFunction_DefaultHandler"));

		// `AIFunction_SetViewLength (ViewLength)`.
		if (orders.ViewLength is { } ViewLength)
			{ Statement(writer, QvmExpression.Call("AIFunction_SetViewLength", QvmExpression.Real(ViewLength))); }

		// `AIFunction_SetViewGamma (ViewGamma)`.
		if (orders.ViewGamma is { } ViewGamma)
			{ Statement(writer, QvmExpression.Call("AIFunction_SetViewGamma", QvmExpression.Real(ViewGamma))); }

		// `AIFunction_SetGunnerID (GunnerID)`.
		if (orders.GunnerId is { } gunner)
			{ Statement(writer, QvmExpression.Call("AIFunction_SetGunnerID", QvmExpression.Int(gunner))); }

		// `AIFunction_SetAlarmAccess (AccessVariable)`: after or before combat.
		if (orders.AlarmAccess is { } access)
			{ Statement(writer, QvmExpression.Call("AIFunction_SetAlarmAccess", QvmExpression.Symbol(access == AiAlarmAccess.AfterCombat ? "AIALARMACCESS_AFTERCOMBAT" : "AIALARMACCESS_BEFORECOMBAT"))); }

		// `AIFunction_SetInvulnerability (State)`: zero takes damage, non-zero refuses it.
		if (orders.IsInvulnerable is { } invulnerable)
			{ Statement(writer, QvmExpression.Call("AIFunction_SetInvulnerability", QvmExpression.Int(invulnerable ? 1 : 0))); }

		// One call, with its single real, for each further tuning.
		foreach ((string Name, float Value) in orders.Tunings)
			{ Statement(writer, QvmExpression.Call(Name, QvmExpression.Real(Value))); }

		// The creation branch ends here.
		code.Branch(QvmOpcode.Jump, end);
		code.MarkLabel(events);

		// On idle: `AIAction_Patrol (AIPathID, Point, 1); AIAction_Idle (1); AIFunction_PassEventOnToSquad ();`.
		if (orders.PatrolPathId is { } patrol)
		{
			// When no patrol path is set, neither this test nor its reaction label is emitted, so
			// an idle event falls through to the alarm test or to the default handler.
			EventIs(writer, "AIEVENT_IDLE", reaction);
			// The trailing 1 is written as a constant here; the start point comes from the orders
			// unchecked.
			Statement(writer, QvmExpression.Call("AIAction_Patrol", QvmExpression.Int(patrol), QvmExpression.Int(orders.PatrolStart), QvmExpression.Int(1)));
			Statement(writer, QvmExpression.Call("AIAction_Idle", QvmExpression.Int(1)));
			Statement(writer, QvmExpression.Call("AIFunction_PassEventOnToSquad"));
			code.Branch(QvmOpcode.Jump, end);
			code.MarkLabel(reaction);
		}

		// On the alarm being raised: the alarm patrol, and the event passed on to the squad.
		if (orders.AlarmPatrolPathId is { } alarmPatrol)
		{
			EventIs(writer, "AIEVENT_ALARMON", done);
			Statement(writer, QvmExpression.Call("AIAction_Patrol", QvmExpression.Int(alarmPatrol), QvmExpression.Int(orders.AlarmPatrolStart), QvmExpression.Int(1)));
			Statement(writer, QvmExpression.Call("AIFunction_PassEventOnToSquad"));
			code.Branch(QvmOpcode.Jump, end);
			code.MarkLabel(done);
		}

		// This is reached only when no event test matched, so any event without a branch of its
		// own still gets the default behaviour.
		Statement(writer, QvmExpression.Call("AIFunction_DefaultHandler"));
		code.MarkLabel(end);
		// Every branch ends up here, so the script's single Leave is emitted once, after the end
		// label.
		code.Emit(QvmOpcode.Leave);
		return writer.Build();
	}

	/// <summary>
	/// Compares the current event type with the named symbol and jumps to otherwise when they
	/// differ, so the code emitted next runs only for that event.
	/// </summary>
	private static void EventIs(QvmWriter writer, string kind, QvmLabel otherwise)
	{
		QvmExpression.Call("AIFunction_GetCurrentEventType").EmitTo(writer);
		writer.PushSymbol(kind);
		writer.Code.Emit(QvmOpcode.IsEq);
		writer.Code.Branch(QvmOpcode.JumpNot, otherwise);
	}

	/// <summary>
	/// Each call leaves its result on the stack; the Pop discards it so that statements in sequence
	/// do not pile up values.
	/// </summary>
	private static void Statement(QvmWriter writer, QvmExpression call)
	{
		call.EmitTo(writer);
		writer.Code.Emit(QvmOpcode.Pop);
	}
}
