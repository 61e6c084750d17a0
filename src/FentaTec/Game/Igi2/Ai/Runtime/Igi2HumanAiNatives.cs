/*
 * Exposes the soldier AI scripting API to the QVM: Register binds each AIFunction_ and AIAction_
 * name, plus the HumanAI_nEvent variable, to handlers on this instance. Handlers look up the
 * running soldier through the world's Current each time they are called, so one registration
 * serves whichever soldier script is executing and throws if none is. Function natives read or
 * write that soldier's state directly: tweak array, flags, view cones, script slots and animation
 * table. Action natives build a context object and put a pooled action item on the world's
 * LocalActions list through Ask and List. Event-dependent natives read the world's CurrentEvent,
 * and random natives share the world's generator.
 */
namespace FentaTec.Game.Igi2.Ai.Runtime;

using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2.Detection;
using FentaTec.Game.Igi2.Soldiers;
using FentaTec.Scripting.Qvm;
using FentaTec.Scripting.Runtime;

using X87Math = FentaTec.Core.Numerics.X87Single;

/// <summary>The IGI-2 soldier script's extern API.</summary>
public sealed class Igi2HumanAiNatives(Igi2AiWorld world)
{
    /// <summary>
    /// Two degree-to-radian factors are kept apart: Angle multiplies by this one, while the view
    /// and investigate-cone setters use DegreesToRadiansDouble, so the two groups can round
    /// differently.
    /// </summary>
    private const double DegreesToRadiansSingle = 0.017453293005625408;
    private const double DegreesToRadiansDouble = 0.01745329238474369;
    /// <summary>
    /// Upper bound for Angle's clamp: pi/2 rounded to float, then held as a double.
    /// </summary>
    private const double QuarterTurn = (float)(Math.PI / 2.0);
    /// <summary>
    /// AddAnimationEntry ignores entries beyond this count, so GetAnimationToPlay never weighs more
    /// than five.
    /// </summary>
    private const int AnimationEntryCapacity = 5;
    private readonly Igi2AiWorld _world = world ?? throw new ArgumentNullException(nameof(world));
    /// <summary>
    /// Every native that has nothing else to report returns this value of 1.
    /// </summary>
    private static QvmValue Done => QvmValue.FromInt32(1);
    /// <summary>
    /// Resolved on every access, so a native called while no soldier script is running throws
    /// instead of touching a stale soldier.
    /// </summary>
    private Igi2HumanAi Ai => _world.Current ?? throw new InvalidOperationException("No soldier script is running.");

    public void Register(NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(natives);
        // Tunings, plain functions, actions and the event variable are registered in sequence on
        // the same registry.
        RegisterTunings(natives);

        // Run turns a void call into a QVM result by returning Done after the action.
        natives.RegisterFunction("AIFunction_UseCombatView", (call) => Run(() => Ai.UseCombatView()));
        natives.RegisterFunction("AIFunction_UseIdleView", (call) => Run(() => Ai.UseIdleView()));
        natives.RegisterFunction("AIFunction_SetStandActionAnimation", SetStandActionAnimation);
        natives.RegisterFunction("AIFunction_HasTarget", (call) => Bool(Ai.GetTarget(true) is not null));
        natives.RegisterFunction("AIFunction_LimitViewRange", (call) => SetFlag(call, 32, false));
        natives.RegisterFunction("AIFunction_SetSideKick", (call) => SetFlag(call, 1, true));
        // Returns the masked bit itself, so a script sees 0 or 2, not 0 or 1.
        natives.RegisterFunction("AIFunction_HasSeenDeadFriendlyBefore", (call) => QvmValue.FromInt32(Ai.Flags & 2));
        natives.RegisterFunction("AIFunction_DefaultHandler", DefaultHandler);
        natives.RegisterFunction("AIFunction_RemoveAlarmActions", RemoveAlarmActions);
        natives.RegisterFunction("AIFunction_SetEventPriority", (call) => WithInt(call, 1, kind => Ai.Events.Prioritize(kind)));
        // Only the low byte of the argument counts: 256 becomes byte 0 and turns invulnerability
        // off, while 1 turns it on.
        natives.RegisterFunction("AIFunction_SetInvulnerability", (call) => WithInt(call, 1, value => Ai.IsInvulnerable = (byte)value != 0));
        // The sense is inverted: a low byte of 0 sets IsInstantDeathDisabled, and any nonzero low
        // byte clears it.
        natives.RegisterFunction("AIFunction_SetInstantDeath", (call) => WithInt(call, 1, value => Ai.IsInstantDeathDisabled = (byte)value == 0));
        natives.RegisterFunction("AIFunction_SetDeathAnimation", (call) => WithInt(call, 1, value => Ai.DeathAnimation = value));
        natives.RegisterFunction("AIFunction_SetAlarmAccess", (call) => WithInt(call, 1, value => Ai.AlarmAccessMode = value));
        natives.RegisterFunction("AIFunction_SetGunnerID", (call) => WithInt(call, 1, value => Ai.GunnerId = value));
        natives.RegisterFunction("AIFunction_GetGunnerID", (call) => QvmValue.FromInt32(Ai.GunnerId));
        natives.RegisterFunction("AIFunction_GetGunnerStatus", GetGunnerStatus);
        natives.RegisterFunction("AIFunction_SetScriptIntegerValue", SetScriptIntegerValue);
        natives.RegisterFunction("AIFunction_SetScriptRealValue", SetScriptRealValue);
        natives.RegisterFunction("AIFunction_GetScriptIntegerValue", GetScriptIntegerValue);
        // Natives registered with QvmValueKind.Float return a floating value to the script instead
        // of the default.
        natives.RegisterFunction("AIFunction_GetScriptRealValue", GetScriptRealValue, 0, QvmValueKind.Float);
        natives.RegisterFunction("AIFunction_GetCurrentEventType", (call) => QvmValue.FromInt32(CurrentEvent("EventStack empty").Event));
        natives.RegisterFunction("AIFunction_IsEventBehind", IsEventBehind);
        natives.RegisterFunction("AIFunction_GetRandomValue", GetRandomValue, 0, QvmValueKind.Float);
        natives.RegisterFunction("AIFunction_GetEventDistance", GetEventDistance, 0, QvmValueKind.Float);
        natives.RegisterFunction("AIFunction_SetAnimationInterval", SetAnimationInterval);
        natives.RegisterFunction("AIFunction_AddAnimationEntry", AddAnimationEntry);
        natives.RegisterFunction("AIFunction_GetAnimationToPlay", GetAnimationToPlay);
        natives.RegisterFunction("AIFunction_SendResponse", SendResponse);
        natives.RegisterFunction("AIFunction_PassEventOnToSquad", PassEventOnToSquad);
        RegisterActions(natives);
        // Exposes the world's ScriptEvent to scripts as a readable and writable integer variable,
        // read and written through the world on every access.
        natives.RegisterVariable(
            "HumanAI_nEvent",
            new QvmIntegerVariable(() => _world.ScriptEvent, value => _world.ScriptEvent = value, 4));
    }

    private static QvmValue Bool(bool value) => QvmValue.FromInt32(value ? 1 : 0);

    private static QvmValue Run(Action action)
    {
        action();
        return Done;
    }

    /// <summary>
    /// When the argument count differs from count, the setter is skipped and the call still returns
    /// Done. Only argument 0 is passed to the setter.
    /// </summary>
    private static QvmValue WithInt(QvmCallContext call, int count, Action<int> set)
    {
        if (call.ArgumentCount == count)
            set(call.GetInt32(0));
        return Done;
    }

    /// <summary>
    /// Same contract as WithInt, with exactly one float argument expected.
    /// </summary>
    private static QvmValue WithFloat(QvmCallContext call, Action<float> set)
    {
        if (call.ArgumentCount == 1)
            set(call.GetSingle(0));
        return Done;
    }

    /// <summary>
    /// Strings longer than 31 characters are cut to their first 31; shorter ones pass through
    /// unchanged.
    /// </summary>
    private static string Buffer32(string value) => value.Length <= 31 ? value : value[..31];

    /// <summary>
    /// Converts seconds to ticks at 30 per second, computed in X87Math: 1.5 seconds gives 45 ticks.
    /// </summary>
    private static int Ticks(float seconds) => X87Math.ToInt32((X87Math)30d * (X87Math)seconds);

    /// <summary>
    /// Natives that cannot work without an event call this and get an EngineFatalException carrying
    /// their own message when the world has no current event.
    /// </summary>
    private Igi2AiEventRecord CurrentEvent(string message) => _world.CurrentEvent ?? throw new EngineFatalException(message);

    private void RegisterTunings(NativeRegistry natives)
    {
        natives.RegisterFunction("AIFunction_SetMinRangeAccuracy", (call) => WithFloat(call, SetMinRangeAccuracy));
        natives.RegisterFunction("AIFunction_SetMedRangeAccuracy", (call) => WithFloat(call, SetMedRangeAccuracy));
        natives.RegisterFunction("AIFunction_SetMaxRangeAccuracy", (call) => WithFloat(call, SetMaxRangeAccuracy));
        natives.RegisterFunction("AIFunction_SetAccuracyMedRange", (call) => WithFloat(call, SetAccuracyMedRange));
        natives.RegisterFunction("AIFunction_SetAccuracyMaxRange", (call) => WithFloat(call, SetAccuracyMaxRange));
        // Each Scaled call stores the script value times the given factor at that tweak index,
        // unclamped: 25 with 0.01 stores 0.25, and 2 with 30.0 stores 60.
        Scaled(natives, "AIFunction_SetPercentageFiredPerBurst", 3, 0.01f);
        Scaled(natives, "AIFunction_SetEvasiveActionProb", 4, 0.01f);
        Scaled(natives, "AIFunction_SetMinDelayBetweenFiring", 12, 30.0);
        Scaled(natives, "AIFunction_SetTrackingTimeout", 13, 30.0);
        Scaled(natives, "AIFunction_SetTrackingMaxDistance", 14, 4096d);
        Scaled(natives, "AIFunction_SetGrenadeThrowProb", 15, 0.01f);
        Scaled(natives, "AIFunction_SetGrenadeDetonationTimer", 16, 30.0);
        Scaled(natives, "AIFunction_SetGrenadeLandingReactionProb", 17, 0.01f);
        Scaled(natives, "AIFunction_SetCloseCombatDamage", 18, 1.0);
        natives.RegisterFunction("AIFunction_SetHitPoints", (call) => WithFloat(call, SetHitPoints));
        Scaled(natives, "AIFunction_SetHitRecoilThreshold", 20, 1.0);
        // Angle tweaks are clamped to 0 through QuarterTurn, but the investigate-cone angles below
        // go through Scaled and are stored unclamped.
        Angle(natives, "AIFunction_SetCombatViewCone1Alpha", 21);
        Scaled(natives, "AIFunction_SetCombatViewCone1Length", 22, 4096d);
        Angle(natives, "AIFunction_SetCombatViewCone2Alpha", 23);
        Scaled(natives, "AIFunction_SetCombatViewCone2Length", 24, 4096d);
        Angle(natives, "AIFunction_SetIdleViewCone1Alpha", 25);
        Scaled(natives, "AIFunction_SetIdleViewCone1Length", 26, 4096d);
        Angle(natives, "AIFunction_SetIdleViewCone2Alpha", 27);
        Scaled(natives, "AIFunction_SetIdleViewCone2Length", 28, 4096d);
        Scaled(natives, "AIFunction_SetIdleAnimationFrequency", 29, 30.0);
        Scaled(natives, "AIFunction_SetInvestigateViewCone1Alpha", 30, DegreesToRadiansDouble);
        Scaled(natives, "AIFunction_SetInvestigateViewCone1Length", 31, 4096d);
        Scaled(natives, "AIFunction_SetInvestigateViewCone2Alpha", 32, DegreesToRadiansDouble);
        Scaled(natives, "AIFunction_SetInvestigateViewCone2Length", 33, 4096d);
        Scaled(natives, "AIFunction_SetInvestigateShoutFrequency", 34, 30.0);
        Scaled(natives, "AIFunction_SetAnimSpeedFactor", 35, 1.0);
        // Hearing range is kept between 0 and 1 inclusive; 1.5 is stored as 1.
        natives.RegisterFunction("AIFunction_SetHearingRangeFactor", (call) => WithFloat(call, value => Ai.HearingRangeFactor = Math.Clamp(value, 0f, 1f)));
        // View setters write straight to the view: lengths are multiplied by 4096 and angles
        // converted from degrees to radians, with no clamping.
        natives.RegisterFunction("AIFunction_SetViewLength", (call) => WithFloat(call, value => Ai.View.ConeLength = ((X87Math)value * (X87Math)4096d).F));
        natives.RegisterFunction("AIFunction_SetViewAlpha", (call) => WithFloat(call, value => Ai.View.ConeAlpha = ((X87Math)value * (X87Math)DegreesToRadiansDouble).F));
        natives.RegisterFunction("AIFunction_SetViewGamma", (call) => WithFloat(call, value => Ai.View.ConeGamma = ((X87Math)value * (X87Math)DegreesToRadiansDouble).F));
        natives.RegisterFunction("AIFunction_SetSecondaryViewLength", (call) => WithFloat(call, value => Ai.View.SecondaryConeLength = ((X87Math)value * (X87Math)4096d).F));
        natives.RegisterFunction("AIFunction_SetSecondaryViewAlpha", (call) => WithFloat(call, value => Ai.View.SecondaryConeAlpha = ((X87Math)value * (X87Math)DegreesToRadiansDouble).F));
        natives.RegisterFunction("AIFunction_SetSecondaryViewGamma", (call) => WithFloat(call, value => Ai.View.SecondaryConeGamma = ((X87Math)value * (X87Math)DegreesToRadiansDouble).F));
    }

    private void Scaled(NativeRegistry natives, string name, int index, double scale)
    {
        // The lambda captures index and scale, so each registered name writes its own tweak slot.
        natives.RegisterFunction(name, (call) => WithFloat(call, value => Ai.Tweaks[index] = ((X87Math)value * (X87Math)scale).F));
    }

    private void Angle(NativeRegistry natives, string name, int index)
    {
        natives.RegisterFunction(name, (call) => WithFloat(
            call,
            value =>
            {
                // Degrees become radians, and the result is clamped to 0 through pi/2: 120 gives
                // about 2.094 and is stored as about 1.571, and -10 is stored as 0. A NaN input
                // fails the >= test and is stored as 0.
                double radians = ((X87Math)value * (X87Math)DegreesToRadiansSingle).Value;
                Ai.Tweaks[index] = (float)(radians >= 0d ? Math.Min(radians, QuarterTurn) : 0d);
            }));
    }

    /// <summary>
    /// Turns a percentage into a fraction between floor and 1 inclusive: 150 gives 1.5 and returns
    /// 1, while 0.5 gives 0.005 and returns floor 0.01. Writing the test as !(parsed &gt;= floor)
    /// also sends NaN to floor.
    /// </summary>
    private static float Share(float value, float floor)
    {
        float parsed = ((X87Math)value * (X87Math)0.009999999776482582).F;
        return !(parsed >= floor) ? floor : Math.Min(parsed, 1f);
    }

    /// <summary>
    /// Tweak 10 is the per-unit factor that takes accuracy from min-range (tweak 5) to med-range
    /// (tweak 6) over the med-range distance in tweak 8. With tweak 5 at 1, tweak 6 at 0.5 and
    /// tweak 8 at 4096, it is 0.5 raised to 1/4096.
    /// </summary>
    private static void NearFactor(float[] t)
        => t[10] = (float)Math.Pow(((X87Math)t[6] / (X87Math)t[5]).Value, ((X87Math)1d / (X87Math)t[8]).Value);

    /// <summary>
    /// Tweak 11 is the matching factor from med-range accuracy (tweak 6) to max-range accuracy
    /// (tweak 7), spread over the distance between tweak 8 and tweak 9.
    /// </summary>
    private static void FarFactor(float[] t)
        => t[11] = (float)Math.Pow(((X87Math)t[7] / (X87Math)t[6]).Value, ((X87Math)1d / ((X87Math)t[9] - (X87Math)t[8])).Value);

    /// <summary>
    /// The floor of 0.01 keeps tweak 5 above zero, because NearFactor divides by it.
    /// </summary>
    private void SetMinRangeAccuracy(float value)
    {
        float[] t = Ai.Tweaks;
        t[5] = Share(value, 0.01f);
        NearFactor(t);
    }

    /// <summary>
    /// Tweak 6 feeds both factors, so both are recomputed. Each accuracy and range setter refreshes
    /// every factor it feeds, so scripts may call them in any order.
    /// </summary>
    private void SetMedRangeAccuracy(float value)
    {
        float[] t = Ai.Tweaks;
        t[6] = Share(value, 0.01f);
        NearFactor(t);
        FarFactor(t);
    }

    private void SetMaxRangeAccuracy(float value)
    {
        float[] t = Ai.Tweaks;
        // A floor of 0 is allowed here, because tweak 7 is only ever a numerator.
        t[7] = Share(value, 0f);
        FarFactor(t);
    }

    private void SetAccuracyMedRange(float value)
    {
        float[] t = Ai.Tweaks;
        double metres = ((X87Math)value * (X87Math)4096d).Value;
        // Distances at or below 1 are raised to 1, which keeps NearFactor's exponent 1/tweak8 at
        // most 1: an input of 0.0001 gives about 0.41 and is stored as 1.
        t[8] = (float)(metres <= 1d ? 1d : metres);
        NearFactor(t);
        FarFactor(t);
    }

    private void SetAccuracyMaxRange(float value)
    {
        float[] t = Ai.Tweaks;
        float metres = ((X87Math)value * (X87Math)4096d).F;
        t[9] = metres <= 1d ? 1f : metres;
        FarFactor(t);
    }

    private void SetHitPoints(float value)
    {
        Igi2HumanAi ai = Ai;
        // Hit points are written both to the tweak array and to the soldier's damage maximum, so
        // the two stay equal.
        ai.Tweaks[19] = value;
        ai.Soldier.Damage.MaxDamage = value;
    }

    /// <summary>
    /// The bit is set when the argument's truth matches whenTrue and cleared otherwise.
    /// LimitViewRange passes false, so a nonzero argument clears bit 32 and zero sets it.
    /// SetSideKick passes true, so nonzero sets bit 1.
    /// </summary>
    private QvmValue SetFlag(QvmCallContext call, int bit, bool whenTrue)
    {
        return WithInt(call, 1, value =>
            {
                Igi2HumanAi ai = Ai;
                ai.Flags = (value != 0) == whenTrue ? ai.Flags | bit : ai.Flags & ~bit;
            });
    }

    private QvmValue SetStandActionAnimation(QvmCallContext call)
    {
        if (call.ArgumentCount == 1)
            Ai.StandActionAnimation = Buffer32(call.GetString(0));
        return Done;
    }

    private QvmValue DefaultHandler(QvmCallContext call)
    {
        // When the world has no default program, the call is a no-op that still returns Done.
        QvmProgram? handler = _world.Default;
        if (handler is not null)
            _world.Execute(handler);
        return Done;
    }

    private QvmValue RemoveAlarmActions(QvmCallContext call)
    {
        Igi2HumanAi ai = Ai;
        // The priority to strip is read from the event stack at slot 7, and every queued action
        // with exactly that priority is popped.
        int level = ai.Events.KindAt(7);
        // The items are copied into an array first, because Pop removes entries from the
        // collection that is being walked.
        foreach (Igi2AiActionItem action in ai.Actions.Items.ToArray())
        {
            if (action.Priority == level)
                ai.Actions.Pop(ai, action);
        }
        return Done;
    }

    private QvmValue GetGunnerStatus(QvmCallContext call)
    {
        int gunner = Ai.GunnerId;
        // The unsigned compare turns a negative id into a huge value, so any id outside 0 through
        // 4095 skips the lookup. The result is 0 when no gun is found, and otherwise 1 or 0 for
        // manned or not.
        IIgi2AiMountedGun? gun = (uint)gunner < 4096u ? _world.StationaryGun.Invoke(gunner) : null;
        return gun is null ? QvmValue.FromInt32(0) : Bool(gun.IsManned);
    }

    private QvmValue SetScriptIntegerValue(QvmCallContext call)
    {
        // The unsigned cast rejects negative and too-large slots in one test: -1 becomes
        // 4294967295. Writes that fail the test, or calls with the wrong argument count, change
        // nothing.
        if (call.ArgumentCount == 2 && (uint)call.GetInt32(0) < (uint)Ai.ScriptIntegers.Length)
            Ai.ScriptIntegers[call.GetInt32(0)] = call.GetInt32(1);
        return Done;
    }

    private QvmValue SetScriptRealValue(QvmCallContext call)
    {
        if (call.ArgumentCount == 2 && (uint)call.GetInt32(0) < (uint)Ai.ScriptReals.Length)
            Ai.ScriptReals[call.GetInt32(0)] = call.GetSingle(1);
        return Done;
    }

    private QvmValue GetScriptIntegerValue(QvmCallContext call)
    {
        int index = call.GetInt32(0);
        // Out-of-range slots read as 0 instead of throwing.
        return QvmValue.FromInt32((uint)index < (uint)Ai.ScriptIntegers.Length ? Ai.ScriptIntegers[index] : 0);
    }

    private QvmValue GetScriptRealValue(QvmCallContext call)
    {
        int index = call.GetInt32(0);
        // Out-of-range slots read as 0.0, matching GetScriptIntegerValue.
        return QvmValue.FromDouble((uint)index < (uint)Ai.ScriptReals.Length ? Ai.ScriptReals[index] : 0d);
    }

    private QvmValue IsEventBehind(QvmCallContext call)
    {
        Igi2HumanAi ai = Ai;
        // A negative current event kind means there is nothing to test, so the result is false.
        if (_world.CurrentEventKind < 0)
            return Bool(false);
        float[] orientation = ai.View.ViewOrientation;
        Vector3d origin = ai.View.ViewPosition;
        // Every recorded event of the current kind is checked, and the first whose offset from the
        // view position has a negative dot product with the axis at orientation elements 1, 4 and
        // 7 makes the result true. With that axis at (0, 1, 0), the eye at the origin and an event
        // at (0, -10, 0), the dot is -10, so the result is true.
        foreach (Igi2AiEventRecord record in ai.Events.Of(_world.CurrentEventKind))
        {
            X87Math dot = (X87Math)orientation[7] * ((X87Math)record.Position.Z - (X87Math)origin.Z)
                + (X87Math)orientation[1] * ((X87Math)record.Position.X - (X87Math)origin.X)
                + (X87Math)orientation[4] * ((X87Math)record.Position.Y - (X87Math)origin.Y);
            if (dot.Value < 0d)
                return Bool(true);
        }

        return Bool(false);
    }

    private QvmValue GetRandomValue(QvmCallContext call)
    {
        // Without exactly one argument, this returns 1.0 and leaves the generator untouched.
        if (call.ArgumentCount != 1)
            return QvmValue.FromDouble(1d);
        float scale = call.GetSingle(0);
        // The low 16 bits of the raw sample are divided by 65536, which gives a value in [0, 1)
        // before scaling. Low bits of 32768 with scale 10 yield 5.
        return QvmValue.FromDouble(((X87Math)(double)(ushort)_world.Random.NextRaw() * (X87Math)1.52587890625e-05 * (X87Math)scale).Value);
    }

    private QvmValue GetEventDistance(QvmCallContext call)
    {
        Igi2AiEventRecord record = CurrentEvent("No EVENT to distance");
        Vector3d eye = Ai.View.ViewPosition;
        X87Math dx = (X87Math)record.Position.X - (X87Math)eye.X;
        X87Math dy = (X87Math)record.Position.Y - (X87Math)eye.Y;
        X87Math dz = (X87Math)record.Position.Z - (X87Math)eye.Z;
        // The Euclidean distance from the soldier's view position, not the body position, to the
        // current event's position.
        return QvmValue.FromDouble(X87Math.Sqrt(dz * dz + dy * dy + dx * dx).Value);
    }

    private QvmValue SetAnimationInterval(QvmCallContext call)
    {
        if (call.ArgumentCount != 2)
            return Done;
        Igi2HumanAi ai = Ai;
        // Both arguments are seconds converted to ticks. With 2 and 1, the minimum delay is 60 and
        // the random span is 30.
        ai.AnimationMinimumDelay = Ticks(call.GetSingle(0));
        int random = Ticks(call.GetSingle(1));
        ai.AnimationRandomDelay = random;
        uint sample = _world.Random.NextRaw();
        // The delay becomes the minimum plus the sample modulo the span: 60 plus something from 0
        // to 29 in that example. The zero check avoids a modulo by zero when the span is 0.
        ai.AnimationDelay = ai.AnimationMinimumDelay + (random == 0 ? 0 : unchecked((int)(sample % (uint)random)));
        return Done;
    }

    private QvmValue AddAnimationEntry(QvmCallContext call)
    {
        // Entries pair an animation id with a weight. A sixth entry, or a call with the wrong
        // argument count, is ignored.
        if (call.ArgumentCount == 2 && Ai.AnimationEntries.Count < AnimationEntryCapacity)
            Ai.AnimationEntries.Add((call.GetInt32(0), call.GetSingle(1)));
        return Done;
    }

    private QvmValue GetAnimationToPlay(QvmCallContext call)
    {
        List<(int Animation, double Probability)> entries = Ai.AnimationEntries;
        // Returns -1 when the table is empty.
        if (entries.Count <= 0)
            return QvmValue.FromInt32(-1);
        X87Math weight = (X87Math)0d;
        foreach ((int _, double probability) in entries)
            weight += (X87Math)probability;
        // One sample is drawn before the threshold test, so the generator advances exactly once
        // whichever branch runs.
        uint sample = _world.Random.NextRaw();
        // When the weights total less than 0.01, the pick is uniform: the sample modulo the entry
        // count chooses the index.
        if (weight.Value < 0.01d)
            return QvmValue.FromInt32(entries[unchecked((int)(sample % (uint)entries.Count))].Animation);
        // Otherwise the total is scaled by the sample's low 16 bits over 65536, and weights are
        // subtracted in order until the draw reaches zero. With weights 0.2, 0.3 and 0.5 and a
        // fraction of 0.6, the draw goes 0.4, then 0.1, then -0.4, so the third animation is
        // chosen.
        X87Math draw = weight * ((X87Math)(double)(ushort)sample * (X87Math)1.52587890625e-05);
        for (int index = 0; index < entries.Count; index++)
        {
            draw -= (X87Math)entries[index].Probability;
            if (draw.Value <= 0d)
                return QvmValue.FromInt32(entries[index].Animation);
        }

        // If rounding leaves the draw above zero after every subtraction, the last entry is
        // returned.
        return QvmValue.FromInt32(entries[^1].Animation);
    }

    private QvmValue SendResponse(QvmCallContext call)
    {
        // The response goes straight to the event's referenced soldier through Receive, and only
        // when that soldier is a human whose mind is an Igi2HumanAi. Other references send
        // nothing, and a missing event throws.
        if (CurrentEvent("No EVENT to respond").Reference is Igi2HumanSoldier { Mind: Igi2HumanAi mind })
            mind.Receive(new Igi2AiEvent(6, -1, 32, 0f, null, default, null, null, null));
        return Done;
    }

    private QvmValue PassEventOnToSquad(QvmCallContext call)
    {
        Igi2HumanAi ai = Ai;
        // Returns 0 on every path. Nothing is passed on when the soldier has no squad, is dead, or
        // has no current event.
        if (ai.Squad is null || ai.Soldier.IsDead || _world.CurrentEvent is not { } record)
            return QvmValue.FromInt32(0);
        Igi2AiSquadEvent pass = new()
        {
            Kind = record.Event,
            Priority = _world.HandlerPriority,
            Position = record.Position,
            Direction = record.Direction,
            Reference = record.Originator ?? record.Reference as IAiHuman,
            SpecificInt = record.Specific is int value ? value : 0,
        };
        // The sending soldier is added to the event's receivers before the squad gets it.
        pass.Receivers.Add(ai);
        ai.Squad.ReceiveEvent(pass);
        return QvmValue.FromInt32(0);
    }

    private void RegisterActions(NativeRegistry natives)
    {
        natives.RegisterFunction("AIAction_DelayedEventPassOn", DelayedEventPassOn);
        natives.RegisterFunction("AIAction_Patrol", Patrol);
        natives.RegisterFunction("AIAction_Dead", (call) => Ask(call, 1, null, Igi2AiContent.DeadInit));
        natives.RegisterFunction("AIAction_FallFlat", FallFlat);
        natives.RegisterFunction("AIAction_Activate", Activate);
        // For every action, the flags are the last script argument, and the argument count passed
        // to Ask includes them: WalkToNode takes a node and flags, so it expects 2.
        natives.RegisterFunction("AIAction_WalkToNode", (call) => Ask(call, 2, () => new Igi2AiContent.NodeContext { Node = call.GetInt32(0) }, Igi2AiContent.WalkToNodeInit));
        natives.RegisterFunction("AIAction_RunToNode", (call) => Ask(call, 2, () => new Igi2AiContent.NodeContext { Node = call.GetInt32(0) }, Igi2AiContent.RunToNodeInit));
        natives.RegisterFunction("AIAction_FireAtNode", (call) => FireAt(call, Igi2AiContent.FireAtNodeInit));
        natives.RegisterFunction("AIAction_FireAtTask", (call) => FireAt(call, Igi2AiContent.FireAtTaskInit));
        natives.RegisterFunction("AIAction_PlayAnimation", (call) => Ask(call, 2, () => new Igi2AiContent.AnimationContext { IsLoop = (byte)call.GetInt32(0) != 0 }, Igi2AiContent.PlayAnimationInit));
        natives.RegisterFunction("AIAction_PlaySound", (call) => Ask(call, 3, () => new Igi2AiContent.SoundContext { Sound = Buffer32(call.GetString(0)), IsAttached = (byte)call.GetInt32(1) != 0 }, Igi2AiContent.PlaySoundInit));
        natives.RegisterFunction("AIAction_MoveToEvent", (call) => Ask(call, 2, () => new Igi2AiContent.EventMoveContext { Position = EventPosition(), IsRun = (byte)call.GetInt32(0) != 0 }, Igi2AiContent.MoveToEventInit));
        natives.RegisterFunction("AIAction_LookAtEvent", (call) => Ask(call, 2, () => new Igi2AiContent.LookContext { Position = EventPosition(), SecondsToLook = call.GetSingle(0) }, Igi2AiContent.LookAtEventInit));
        natives.RegisterFunction("AIAction_LookInApproximateEventDirection", LookInApproximateEventDirection);
        natives.RegisterFunction("AIAction_Stunned", (call) => Ask(call, 2, () => new Igi2AiContent.TimedContext { Seconds = call.GetSingle(0) }, Igi2AiContent.StunnedInit));
        natives.RegisterFunction("AIAction_KickGrenade", KickGrenade);
        natives.RegisterFunction("AIAction_RunPanicking", RunPanicking);
        natives.RegisterFunction("AIAction_Idle", (call) => Ask(call, 1, () => new Igi2AiContent.IdleContext(), Igi2AiContent.IdleInit));
        natives.RegisterFunction("AIAction_CombatIdle", (call) => Ask(call, 1, () => new Igi2AiContent.CombatIdleContext(), Igi2AiContent.CombatIdleInit));
        natives.RegisterFunction("AIAction_LookAround", (call) => Ask(call, 2, () => new Igi2AiContent.LookAroundContext(), Igi2AiContent.LookAroundInit));
        natives.RegisterFunction("AIAction_CallForBackup", CallForBackup);
        natives.RegisterFunction("AIAction_EnemyDetection", EnemyDetection);
        natives.RegisterFunction("AIAction_LookAtNode", LookAtNode);
        natives.RegisterFunction("AIAction_FriendlyDetection", (call) => Ask(call, 1, () => new Igi2AiContent.NodeContext { Position = EventPosition() }, Igi2AiContent.DeadFriendlyDetectionInit));
        natives.RegisterFunction("AIAction_RunToCover", (call) => Ask(call, 2, () => new Igi2AiContent.NodeContext { Node = call.GetInt32(0), Position = EventPosition() }, Igi2AiContent.RunToCoverInit));
        natives.RegisterFunction("AIAction_Wait", (call) => Ask(call, 2, () => new Igi2AiContent.WaitContext { Timer = Ticks(call.GetSingle(0)) }, Igi2AiContent.WaitInit));
        natives.RegisterFunction("AIAction_OffensiveCombat", (call) => Ask(call, 1, () => new Igi2AiContent.NodeContext(), Igi2AiContent.OffensiveCombatInit));
        natives.RegisterFunction("AIAction_DefensiveCombat", (call) => Ask(call, 1, () => new Igi2AiContent.NodeContext(), Igi2AiContent.DefensiveCombatInit));
    }

    /// <summary>
    /// Falls back to the zero vector when no event is current, so event-relative actions built
    /// without an event aim at the origin.
    /// </summary>
    private Vector3d EventPosition() => _world.CurrentEvent?.Position ?? default;

    /// <summary>
    /// The context factory runs only after the argument count matches, so it can read any argument
    /// below count without a range check. Flags are always read from the last position, count - 1.
    /// </summary>
    private QvmValue Ask(QvmCallContext call, int count, Func<object?>? context, Igi2AiActionCallback init)
    {
        if (call.ArgumentCount == count)
            List(context?.Invoke(), call.GetInt32(count - 1), init);
        return Done;
    }

    /// <summary>
    /// A non-null context needs a context slot from the action list. When TakeContext fails, the
    /// request is silently dropped. Actions with a null context, such as Dead, skip that check.
    /// </summary>
    private void List(object? context, int flags, Igi2AiActionCallback init)
    {
        Igi2HumanAi ai = Ai;
        if (context is not null && !ai.Actions.TakeContext())
            return;
        // The item is stamped with the running handler's priority and appended to the world's
        // LocalActions, not placed directly on the soldier's action list.
        Igi2AiActionItem action = ai.Actions.Take();
        action.Context = context;
        action.Priority = _world.HandlerPriority;
        action.Flags = flags;
        action.Init = init;
        _world.LocalActions.Add(action);
    }

    private QvmValue DelayedEventPassOn(QvmCallContext call)
    {
        if (call.ArgumentCount == 1 && _world.CurrentEvent is { } record)
        {
            /// <summary>
            /// The event's kind, position and direction are copied now, so the deferred pass-on
            /// still has them after the current event changes.
            /// </summary>
            List(
                new Igi2AiContent.DelayedPassContext
                {
                    Event = record.Event,
                    Position = record.Position,
                    Direction = record.Direction,
                },
                call.GetInt32(0),
                Igi2AiContent.DelayedEventPassOnInit);
        }

        return Done;
    }

    private QvmValue Patrol(QvmCallContext call) =>
        Ask(call, 3, () => new Igi2AiContent.PatrolContext { PatrolPathId = call.GetInt32(0), StartIndex = call.GetInt32(1) }, Igi2AiContent.PatrolInit);

    private QvmValue FallFlat(QvmCallContext call)
    {
        Igi2HumanAi ai = Ai;
        // Falling flat needs exactly 2 arguments, a graph that resolves the soldier's current
        // node, and bit 8 clear in that node's criteria.
        if (call.ArgumentCount != 2 || ai.Graph?.NodeAt(ai.CurrentNode) is not { } node || (node.Criteria & 8) != 0)
            return Done;
        // It is also skipped when the event's originating human is closer than 122880 units to the
        // soldier.
        if (_world.CurrentEvent?.Originator is IAiHuman origin && Igi2AiMath.Distance(origin.Position, ai.Soldier.Position) < 122880d)
            return Done;
        List(new Igi2AiContent.TimedContext { Seconds = call.GetSingle(0) }, call.GetInt32(1), Igi2AiContent.FallFlatInit);
        return Done;
    }

    private QvmValue Activate(QvmCallContext call)
    {
        if (call.ArgumentCount != 3)
            return Done;
        int taskId = call.GetInt32(0);
        // The task id must lie between 0 and 4095, resolve to a task, not be a manned mounted gun,
        // and not already have an AI activating it. Any failure returns 0.
        if ((uint)taskId >= 4096u
            || _world.TaskById.Invoke(taskId) is not { } task
            || task is IIgi2AiMountedGun { IsManned: true }
            || _world.ActivatingAi(taskId) is not null)
        {
            return Bool(false);
        }

        List(new Igi2AiContent.ActivateContext { TaskId = taskId, IsWalkRun = (byte)call.GetInt32(1) != 0 }, call.GetInt32(2), Igi2AiContent.ActivateInit);
        return Bool(true);
    }

    /// <summary>
    /// Scripts pass five arguments: target, duration and burst delay in seconds (both converted to
    /// ticks), a reload flag, and the action flags.
    /// </summary>
    private QvmValue FireAt(QvmCallContext call, Igi2AiActionCallback init) =>
        Ask(
            call,
            5,
            () => new Igi2AiContent.FireAtContext { Target = call.GetInt32(0), Ticks = Ticks(call.GetSingle(1)), BurstDelay = Ticks(call.GetSingle(2)), ShowReload = (byte)call.GetInt32(3) != 0 },
            init);

    private QvmValue LookInApproximateEventDirection(QvmCallContext call)
        => Ask(
            call,
            3,
            () =>
            {
                int ticks = Ticks(call.GetSingle(0));
                // The remaining and starting times both begin at the same tick count, and a sector
                // resolution of zero or below is raised to 1.
                return new Igi2AiContent.ApproxContext { Position = EventPosition(), TimeLeft = ticks, StartTime = ticks, SectorResolution = Math.Max(call.GetInt32(1), 1) };
            },
            Igi2AiContent.LookInApproxDirectionInit);

    private QvmValue KickGrenade(QvmCallContext call)
    {
        // A kick needs a current event with a non-null reference, which is stored as the grenade,
        // and the event's position becomes the move target.
        if (call.ArgumentCount == 1 && _world.CurrentEvent is { Reference: { } grenade } record)
        {
            List(new Igi2AiContent.EventMoveContext { Position = record.Position, Grenade = grenade }, call.GetInt32(0), Igi2AiContent.KickGrenadeInit);
        }

        return Done;
    }

    private QvmValue RunPanicking(QvmCallContext call)
    {
        if (call.ArgumentCount != 2)
            return Done;
        Igi2HumanAi ai = Ai;
        Igi2AiEventRecord? record = _world.CurrentEvent;
        // Without a current event, the panic run aims at the origin.
        Vector3d target = record?.Position ?? default;
        int flags = call.GetInt32(1);
        // Only for event kind 16 with a Vector3f direction payload does the check below run; it
        // compares the beam direction with the offset from the event position to the soldier.
        if (record?.Event == 16 && record.Specific is Vector3f direction)
        {
            Vector3d light = ai.Soldier.Position;
            float offsetX = (float)(light.X - target.X);
            float offsetY = (float)(light.Y - target.Y);
            float offsetZ = (float)(light.Z - target.Z);
            X87Math length = X87Math.Sqrt((X87Math)direction.X * (X87Math)direction.X + (X87Math)direction.Y * (X87Math)direction.Y + (X87Math)direction.Z * (X87Math)direction.Z);
            if (length.Value > 0d)
            {
                X87Math normalizer = (X87Math)1d / length;
                float beamX = ((X87Math)direction.X * normalizer).F;
                float beamY = ((X87Math)direction.Y * normalizer).F;
                X87Math distance = X87Math.Sqrt((X87Math)offsetX * (X87Math)offsetX + (X87Math)offsetY * (X87Math)offsetY + (X87Math)offsetZ * (X87Math)offsetZ);
                if (distance.Value > 0d)
                {
                    X87Math centre = (X87Math)1d / distance;
                    // This is the cosine between the unit beam direction and the unit offset.
                    // Below 0.5, meaning more than 60 degrees off the beam axis, the native
                    // returns without queuing anything. When either vector has zero length, the
                    // test is skipped and the soldier panics.
                    if ((normalizer * (X87Math)direction.Z * (centre * (X87Math)offsetZ)
                            + (X87Math)beamY * (centre * (X87Math)offsetY)
                            + (X87Math)beamX * ((X87Math)offsetX * centre)).Value
                        < 0.5)
                    {
                        return Done;
                    }
                }
            }

            // Before the run is queued, an event centred on the target is broadcast to the
            // soldier's team, with the soldier as its source.
            _world.SendEvent(new Igi2AiEvent(37, ai.Soldier.Team, 1314, 40960f, target, default, ai.Soldier, null, null));
        }

        List(new Igi2AiContent.EventMoveContext { Position = target }, flags, Igi2AiContent.RunPanickingInit);
        return Done;
    }

    private QvmValue CallForBackup(QvmCallContext call)
    {
        Igi2HumanAi ai = Ai;
        // Nothing happens unless there is exactly one argument and at least one detected enemy.
        // Only the first enemy in the detection list is reported.
        if (call.ArgumentCount != 1 || ai.Detection.Enemies.FirstOrDefault() is not { Target: var enemy })
            return Done;
        // The script's range is multiplied by 4096 before the team broadcast. No action is queued
        // on this soldier.
        float range = ((X87Math)call.GetSingle(0) * (X87Math)4096d).F;
        _world.SendEvent(new Igi2AiEvent(25, ai.Soldier.Team, 38, range, enemy.DetectablePosition, default, ai.Soldier, enemy, null));
        return Done;
    }

    private QvmValue EnemyDetection(QvmCallContext call)
    {
        Igi2HumanAi ai = Ai;
        // The first detected enemy must still be alive by its own detection info. Otherwise no
        // detection action is queued.
        if (call.ArgumentCount == 1 && ai.Detection.Enemies.FirstOrDefault() is { Target: var enemy } && enemy.DetectionInfo().IsAlive)
        {
            // The wait timer is taken from tweak 36, converted to an integer.
            List(new Igi2AiContent.WaitContext { Timer = X87Math.ToInt32((X87Math)ai.Tweaks[36]) }, call.GetInt32(0), Igi2AiContent.EnemyDetectionInit);
        }

        return Done;
    }

    private QvmValue LookAtNode(QvmCallContext call)
    {
        Igi2HumanAi ai = Ai;
        // A node id the graph cannot resolve, or a soldier without a graph, leaves the request
        // unqueued.
        if (call.ArgumentCount == 2 && ai.Graph?.NodeAt(call.GetInt32(0)) is { } node)
            List(new Igi2AiContent.LookContext { Position = node.Position }, call.GetInt32(1), Igi2AiContent.LookAtPositionInit);
        return Done;
    }
}
