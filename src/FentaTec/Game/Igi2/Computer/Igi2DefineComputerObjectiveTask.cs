/*
 * Defines up to eight computer objectives and hands them to an Igi2Computer. Thirty-three script
 * parameters are exposed in four ways that must agree: the ScriptParam attributes, the static
 * GeneratedScriptParameters table, the sequential reads in BindScriptParameters, and the name
 * switches in TryGetScriptValue and TrySetScriptValue. The parameters are one validity expression
 * plus a text, link, complete and failed value per objective. Each numbered property reads and
 * writes a slot of the base's Objectives, which the constructor sizes to Count. OnValid and
 * OnNotValid pass the task itself to Computer, so Computer must be set before they run for
 * anything to be handed over.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Flow;

namespace FentaTec.Game.Igi2.Computer;

/// <summary>
/// Maps eight fixed objective slots onto numbered script parameters; each group of four properties
/// reads and writes the matching slot in Objectives, so these properties store no state of their
/// own.
/// </summary>
public sealed class Igi2DefineComputerObjectiveTask : DefineComputerObjectiveTask
{
    /// <summary>
    /// Being a const, this value is copied into every assembly that compiles against it, so a
    /// change here reaches those assemblies only after they are rebuilt.
    /// </summary>
    public const string TypeName = "DefineComputerObjective";

    /// <summary>
    /// Passed to the base as the slot count; the numbered properties index slots 0 to 7, so
    /// lowering this makes them throw when used.
    /// </summary>
    public const int Count = 8;

    /// <summary>
    /// The base is given Count slots, which every numbered property relies on existing.
    /// </summary>
    public Igi2DefineComputerObjectiveTask() : base(Count)
    {
    }

    /// <summary>
    /// The computer the objectives are handed to; nothing is handed over while it is unset.
    /// </summary>
    public Igi2Computer? Computer { get; set; }

    /// <summary>
    /// Unlike the numbered properties, this one has its own backing storage, which starts as an
    /// empty string rather than null. Its script name comes first in the binding order, in the
    /// parameter table and in both name switches.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "Objectives Valid")]
    public override string ValidExpression { get; set; } = string.Empty;

    /// <summary>
    /// Objective n uses slot n - 1, so objective 1 maps to index 0 and objective 8 to index 7.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "Objective 1 Text Resource")]
    public string Text1 { get => Objectives[0].TextResource; set => Objectives[0].TextResource = value; }

    /// <summary>
    /// The link is the only int in each group of four. It is read with ReadInt32, listed as Int32
    /// in the table, returned boxed by TryGetScriptValue, and must arrive as a boxed int in
    /// TrySetScriptValue.
    /// </summary>
    [ScriptParam(ScriptParamType.Int32, "Objective 1 Link To Position")]
    public int Link1 { get => Objectives[0].LinkToPosition; set => Objectives[0].LinkToPosition = value; }

    /// <summary>
    /// Complete and Failed values are kept as plain strings. Nothing in this class parses or
    /// evaluates them, so any string is accepted and stored as it is.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "Objective 1 Complete Expression")]
    public string Complete1 { get => Objectives[0].CompleteExpression; set => Objectives[0].CompleteExpression = value; }

    /// <summary>
    /// Each group ends with the failed value, which is also the last of the four reads for its
    /// objective in BindScriptParameters.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "Objective 1 Failed Expression")]
    public string Failed1 { get => Objectives[0].FailedExpression; set => Objectives[0].FailedExpression = value; }

    /// <summary>
    /// Objectives 2 to 8 repeat objective 1's pattern, with the index one below the number in the
    /// script name. If an index and a name ever disagree, the code still compiles and a value lands
    /// in another objective's slot.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "Objective 2 Text Resource")]
    public string Text2 { get => Objectives[1].TextResource; set => Objectives[1].TextResource = value; }

    [ScriptParam(ScriptParamType.Int32, "Objective 2 Link To Position")]
    public int Link2 { get => Objectives[1].LinkToPosition; set => Objectives[1].LinkToPosition = value; }

    [ScriptParam(ScriptParamType.VarString, "Objective 2 Complete Expression")]
    public string Complete2 { get => Objectives[1].CompleteExpression; set => Objectives[1].CompleteExpression = value; }

    [ScriptParam(ScriptParamType.VarString, "Objective 2 Failed Expression")]
    public string Failed2 { get => Objectives[1].FailedExpression; set => Objectives[1].FailedExpression = value; }

    [ScriptParam(ScriptParamType.VarString, "Objective 3 Text Resource")]
    public string Text3 { get => Objectives[2].TextResource; set => Objectives[2].TextResource = value; }

    [ScriptParam(ScriptParamType.Int32, "Objective 3 Link To Position")]
    public int Link3 { get => Objectives[2].LinkToPosition; set => Objectives[2].LinkToPosition = value; }

    [ScriptParam(ScriptParamType.VarString, "Objective 3 Complete Expression")]
    public string Complete3 { get => Objectives[2].CompleteExpression; set => Objectives[2].CompleteExpression = value; }

    [ScriptParam(ScriptParamType.VarString, "Objective 3 Failed Expression")]
    public string Failed3 { get => Objectives[2].FailedExpression; set => Objectives[2].FailedExpression = value; }

    [ScriptParam(ScriptParamType.VarString, "Objective 4 Text Resource")]
    public string Text4 { get => Objectives[3].TextResource; set => Objectives[3].TextResource = value; }

    [ScriptParam(ScriptParamType.Int32, "Objective 4 Link To Position")]
    public int Link4 { get => Objectives[3].LinkToPosition; set => Objectives[3].LinkToPosition = value; }

    [ScriptParam(ScriptParamType.VarString, "Objective 4 Complete Expression")]
    public string Complete4 { get => Objectives[3].CompleteExpression; set => Objectives[3].CompleteExpression = value; }

    [ScriptParam(ScriptParamType.VarString, "Objective 4 Failed Expression")]
    public string Failed4 { get => Objectives[3].FailedExpression; set => Objectives[3].FailedExpression = value; }

    [ScriptParam(ScriptParamType.VarString, "Objective 5 Text Resource")]
    public string Text5 { get => Objectives[4].TextResource; set => Objectives[4].TextResource = value; }

    [ScriptParam(ScriptParamType.Int32, "Objective 5 Link To Position")]
    public int Link5 { get => Objectives[4].LinkToPosition; set => Objectives[4].LinkToPosition = value; }

    [ScriptParam(ScriptParamType.VarString, "Objective 5 Complete Expression")]
    public string Complete5 { get => Objectives[4].CompleteExpression; set => Objectives[4].CompleteExpression = value; }

    [ScriptParam(ScriptParamType.VarString, "Objective 5 Failed Expression")]
    public string Failed5 { get => Objectives[4].FailedExpression; set => Objectives[4].FailedExpression = value; }

    [ScriptParam(ScriptParamType.VarString, "Objective 6 Text Resource")]
    public string Text6 { get => Objectives[5].TextResource; set => Objectives[5].TextResource = value; }

    [ScriptParam(ScriptParamType.Int32, "Objective 6 Link To Position")]
    public int Link6 { get => Objectives[5].LinkToPosition; set => Objectives[5].LinkToPosition = value; }

    [ScriptParam(ScriptParamType.VarString, "Objective 6 Complete Expression")]
    public string Complete6 { get => Objectives[5].CompleteExpression; set => Objectives[5].CompleteExpression = value; }

    [ScriptParam(ScriptParamType.VarString, "Objective 6 Failed Expression")]
    public string Failed6 { get => Objectives[5].FailedExpression; set => Objectives[5].FailedExpression = value; }

    [ScriptParam(ScriptParamType.VarString, "Objective 7 Text Resource")]
    public string Text7 { get => Objectives[6].TextResource; set => Objectives[6].TextResource = value; }

    [ScriptParam(ScriptParamType.Int32, "Objective 7 Link To Position")]
    public int Link7 { get => Objectives[6].LinkToPosition; set => Objectives[6].LinkToPosition = value; }

    [ScriptParam(ScriptParamType.VarString, "Objective 7 Complete Expression")]
    public string Complete7 { get => Objectives[6].CompleteExpression; set => Objectives[6].CompleteExpression = value; }

    [ScriptParam(ScriptParamType.VarString, "Objective 7 Failed Expression")]
    public string Failed7 { get => Objectives[6].FailedExpression; set => Objectives[6].FailedExpression = value; }

    /// <summary>
    /// Objective 8 maps to index 7, the highest slot index used anywhere in this class.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "Objective 8 Text Resource")]
    public string Text8 { get => Objectives[7].TextResource; set => Objectives[7].TextResource = value; }

    [ScriptParam(ScriptParamType.Int32, "Objective 8 Link To Position")]
    public int Link8 { get => Objectives[7].LinkToPosition; set => Objectives[7].LinkToPosition = value; }

    [ScriptParam(ScriptParamType.VarString, "Objective 8 Complete Expression")]
    public string Complete8 { get => Objectives[7].CompleteExpression; set => Objectives[7].CompleteExpression = value; }

    [ScriptParam(ScriptParamType.VarString, "Objective 8 Failed Expression")]
    public string Failed8 { get => Objectives[7].FailedExpression; set => Objectives[7].FailedExpression = value; }

    /// <summary>
    /// Each call assigns the same reference again, so repeated calls have the same effect as one.
    /// The hook reads only Computer and passes only this.
    /// </summary>
    protected override void OnValid()
    {
        // With no computer set, becoming valid does nothing, and nothing is queued for a computer
        // set later.
        if (Computer == null)
        {
            // The check reads only Computer's current value. A computer that was set, handed the
            // task, and then replaced or cleared keeps the task it was given.
            return;
        }

        // The task hands over itself, not a copy, so later changes to its objective fields show up
        // on the computer too.
        Computer.Objectives = this;
    }

    /// <summary>
    /// Neither hook assigns the property that the other one sets. After the task goes valid and
    /// then not valid, the computer has received this task through both Objectives and
    /// InactiveObjectives.
    /// </summary>
    protected override void OnNotValid()
    {
        // Same rule as OnValid: with no computer set, becoming not valid is a no-op.
        if (Computer == null)
        {
            // Returning here also means InactiveObjectives on any earlier computer keeps whatever
            // it was last given.
            return;
        }

        // Becoming not valid sets InactiveObjectives rather than clearing Objectives, so whatever
        // Objectives held before is left as it is here.
        Computer.InactiveObjectives = this;
    }

    /// <summary>
    /// Exposes the same static array to every instance, so it must not be changed at run time.
    /// </summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// Each value read goes through a property setter, so objective values land straight in their
    /// Objectives slots rather than in fields of this class. Nothing is rolled back. If a read
    /// throws partway, the properties set before it keep their new values and those after it keep
    /// their old ones.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        // Binding takes exactly 33 values: one valid expression plus four per objective across all
        // eight objectives, with none skipped even when an objective is unused.
        ArgumentNullException.ThrowIfNull(reader);
        // Values are read in this fixed order (the valid expression, then text, link, complete and
        // failed for each objective 1 to 8), and each read takes the next value, so moving or
        // dropping one line shifts every later value into the wrong property.
        ValidExpression = reader.ReadString();
        // Text1 takes the second value. In general objective n takes values 4n - 2 to 4n + 1,
        // counting from 1. For example, objective 3 takes values 10 to 13.
        Text1 = reader.ReadString();
        // ReadInt32 comes at every fourth read from here: values 3, 7, 11 and so on up to 31.
        // These match the Int32 entries in the parameter table.
        Link1 = reader.ReadInt32();
        Complete1 = reader.ReadString();
        Failed1 = reader.ReadString();
        Text2 = reader.ReadString();
        Link2 = reader.ReadInt32();
        Complete2 = reader.ReadString();
        Failed2 = reader.ReadString();
        Text3 = reader.ReadString();
        Link3 = reader.ReadInt32();
        Complete3 = reader.ReadString();
        Failed3 = reader.ReadString();
        Text4 = reader.ReadString();
        Link4 = reader.ReadInt32();
        Complete4 = reader.ReadString();
        Failed4 = reader.ReadString();
        // The fifth objective starts at value 18 of 33. Counting reads this way is how to find
        // which property a given position in the script feeds.
        Text5 = reader.ReadString();
        Link5 = reader.ReadInt32();
        Complete5 = reader.ReadString();
        Failed5 = reader.ReadString();
        Text6 = reader.ReadString();
        Link6 = reader.ReadInt32();
        Complete6 = reader.ReadString();
        Failed6 = reader.ReadString();
        Text7 = reader.ReadString();
        Link7 = reader.ReadInt32();
        Complete7 = reader.ReadString();
        Failed7 = reader.ReadString();
        // Objective 8 takes values 30 to 33, so Failed8 consumes the last value this method reads.
        // Anything the reader holds after it is left unread here.
        Text8 = reader.ReadString();
        Link8 = reader.ReadInt32();
        Complete8 = reader.ReadString();
        Failed8 = reader.ReadString();
    }

    /// <summary>
    /// Returns true only for the 33 names listed here and passes any other name to the base; name
    /// matching is exact and case-sensitive.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        // A null name matches no case label and falls to default, so the base is the one that
        // handles it.
        switch (name)
        {
            // Link values come back boxed as int; all the others come back as strings.
            case "Objectives Valid":
                // Every named case returns true even when the value is an empty string, so a true
                // result only means the name was recognised.
                value = ValidExpression;
                return true;
            case "Objective 1 Text Resource":
                // The numbered cases read through the properties into the Objectives slots. They
                // report each slot's current contents, including changes made through the setters
                // since binding.
                value = Text1;
                return true;
            case "Objective 1 Link To Position":
                // Boxing copies the int, so changing the returned object cannot change Link1. Each
                // call makes a new box.
                value = Link1;
                return true;
            case "Objective 1 Complete Expression":
                value = Complete1;
                return true;
            case "Objective 1 Failed Expression":
                value = Failed1;
                return true;
            case "Objective 2 Text Resource":
                value = Text2;
                return true;
            case "Objective 2 Link To Position":
                // Link values come back as a boxed int. Unboxing such a value straight to long
                // throws InvalidCastException, so callers must unbox to int first.
                value = Link2;
                return true;
            case "Objective 2 Complete Expression":
                value = Complete2;
                return true;
            case "Objective 2 Failed Expression":
                value = Failed2;
                return true;
            case "Objective 3 Text Resource":
                value = Text3;
                return true;
            case "Objective 3 Link To Position":
                value = Link3;
                return true;
            case "Objective 3 Complete Expression":
                value = Complete3;
                return true;
            case "Objective 3 Failed Expression":
                value = Failed3;
                return true;
            case "Objective 4 Text Resource":
                value = Text4;
                return true;
            case "Objective 4 Link To Position":
                value = Link4;
                return true;
            case "Objective 4 Complete Expression":
                value = Complete4;
                return true;
            case "Objective 4 Failed Expression":
                value = Failed4;
                return true;
            case "Objective 5 Text Resource":
                value = Text5;
                return true;
            case "Objective 5 Link To Position":
                value = Link5;
                return true;
            case "Objective 5 Complete Expression":
                value = Complete5;
                return true;
            case "Objective 5 Failed Expression":
                value = Failed5;
                return true;
            case "Objective 6 Text Resource":
                value = Text6;
                return true;
            case "Objective 6 Link To Position":
                value = Link6;
                return true;
            case "Objective 6 Complete Expression":
                value = Complete6;
                return true;
            case "Objective 6 Failed Expression":
                value = Failed6;
                return true;
            case "Objective 7 Text Resource":
                value = Text7;
                return true;
            case "Objective 7 Link To Position":
                value = Link7;
                return true;
            case "Objective 7 Complete Expression":
                value = Complete7;
                return true;
            case "Objective 7 Failed Expression":
                value = Failed7;
                return true;
            case "Objective 8 Text Resource":
                value = Text8;
                return true;
            case "Objective 8 Link To Position":
                value = Link8;
                return true;
            case "Objective 8 Complete Expression":
                value = Complete8;
                return true;
            case "Objective 8 Failed Expression":
                value = Failed8;
                return true;
            default:
                // On this path both the result and the out value come from the base. The switch
                // assigns value itself only in the named cases.
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// A value of the wrong type, null included, leaves the property unchanged and returns false
    /// instead of being converted; an int parameter will not accept a long or a string of digits.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        // Unlike TryGetScriptValue, a recognised name can still return false here when the value's
        // runtime type is wrong. A false result therefore does not by itself mean the name is
        // unknown.
        switch (name)
        {
            case "Objectives Valid":
                // A null value fails this pattern, so a string parameter can never be set to null
                // through this path.
                if (value is not string validExpression)
                {
                    return false;
                }

                // ValidExpression is the only setter here that writes this class's own storage.
                // The other 32 write into Objectives slots.
                ValidExpression = validExpression;
                return true;
            case "Objective 1 Text Resource":
                // The is-not pattern tests and binds in one step without throwing. A wrong type
                // returns false instead of raising InvalidCastException as a cast would.
                if (value is not string text1)
                {
                    return false;
                }

                // An empty string passes the test, so assigning string.Empty is how a text value
                // is cleared through this method.
                Text1 = text1;
                return true;
            case "Objective 1 Link To Position":
                // Only a boxed int passes, so a boxed long or short returns false.
                if (value is not int link1)
                {
                    return false;
                }

                Link1 = link1;
                return true;
            case "Objective 1 Complete Expression":
                if (value is not string complete1)
                {
                    return false;
                }

                Complete1 = complete1;
                return true;
            case "Objective 1 Failed Expression":
                if (value is not string failed1)
                {
                    return false;
                }

                Failed1 = failed1;
                return true;
            case "Objective 2 Text Resource":
                if (value is not string text2)
                {
                    return false;
                }

                Text2 = text2;
                return true;
            // Across the 33 cases, the eight link names test for int and the other 25 test for
            // string. This is the same split as the table's Int32 and VarString entries.
            case "Objective 2 Link To Position":
                if (value is not int link2)
                {
                    return false;
                }

                Link2 = link2;
                return true;
            case "Objective 2 Complete Expression":
                if (value is not string complete2)
                {
                    return false;
                }

                Complete2 = complete2;
                return true;
            case "Objective 2 Failed Expression":
                if (value is not string failed2)
                {
                    return false;
                }

                Failed2 = failed2;
                return true;
            case "Objective 3 Text Resource":
                // Each pattern variable stays in scope after its if statement, which lets the next
                // line use it. Locals in all sections share the switch block's scope, so each case
                // needs its own name, such as text3.
                if (value is not string text3)
                {
                    return false;
                }

                Text3 = text3;
                return true;
            case "Objective 3 Link To Position":
                if (value is not int link3)
                {
                    return false;
                }

                Link3 = link3;
                return true;
            case "Objective 3 Complete Expression":
                if (value is not string complete3)
                {
                    return false;
                }

                Complete3 = complete3;
                return true;
            case "Objective 3 Failed Expression":
                if (value is not string failed3)
                {
                    return false;
                }

                Failed3 = failed3;
                return true;
            case "Objective 4 Text Resource":
                if (value is not string text4)
                {
                    return false;
                }

                Text4 = text4;
                return true;
            case "Objective 4 Link To Position":
                if (value is not int link4)
                {
                    return false;
                }

                Link4 = link4;
                return true;
            case "Objective 4 Complete Expression":
                if (value is not string complete4)
                {
                    return false;
                }

                Complete4 = complete4;
                return true;
            case "Objective 4 Failed Expression":
                if (value is not string failed4)
                {
                    return false;
                }

                Failed4 = failed4;
                return true;
            case "Objective 5 Text Resource":
                if (value is not string text5)
                {
                    return false;
                }

                Text5 = text5;
                return true;
            // A boxed enum value fails the int pattern even when its underlying type is int, so it
            // must be converted to int before being passed.
            case "Objective 5 Link To Position":
                if (value is not int link5)
                {
                    return false;
                }

                Link5 = link5;
                return true;
            case "Objective 5 Complete Expression":
                if (value is not string complete5)
                {
                    return false;
                }

                Complete5 = complete5;
                return true;
            case "Objective 5 Failed Expression":
                if (value is not string failed5)
                {
                    return false;
                }

                Failed5 = failed5;
                return true;
            case "Objective 6 Text Resource":
                if (value is not string text6)
                {
                    return false;
                }

                Text6 = text6;
                return true;
            case "Objective 6 Link To Position":
                if (value is not int link6)
                {
                    return false;
                }

                Link6 = link6;
                return true;
            case "Objective 6 Complete Expression":
                if (value is not string complete6)
                {
                    return false;
                }

                Complete6 = complete6;
                return true;
            case "Objective 6 Failed Expression":
                if (value is not string failed6)
                {
                    return false;
                }

                Failed6 = failed6;
                return true;
            case "Objective 7 Text Resource":
                if (value is not string text7)
                {
                    return false;
                }

                Text7 = text7;
                return true;
            case "Objective 7 Link To Position":
                if (value is not int link7)
                {
                    return false;
                }

                Link7 = link7;
                return true;
            case "Objective 7 Complete Expression":
                if (value is not string complete7)
                {
                    return false;
                }

                Complete7 = complete7;
                return true;
            case "Objective 7 Failed Expression":
                if (value is not string failed7)
                {
                    return false;
                }

                Failed7 = failed7;
                return true;
            // Objective 8's cases reach index 7 through the properties, the last slot the
            // constructor creates with Count at 8.
            case "Objective 8 Text Resource":
                if (value is not string text8)
                {
                    return false;
                }

                Text8 = text8;
                return true;
            case "Objective 8 Link To Position":
                if (value is not int link8)
                {
                    return false;
                }

                Link8 = link8;
                return true;
            case "Objective 8 Complete Expression":
                if (value is not string complete8)
                {
                    return false;
                }

                Complete8 = complete8;
                return true;
            // Failed8 is the last of the 33 names. Each name has exactly one case and no case
            // falls into another, so each call changes at most one property of this class.
            case "Objective 8 Failed Expression":
                if (value is not string failed8)
                {
                    return false;
                }

                Failed8 = failed8;
                return true;
            // The value is passed on exactly as received, including null or a wrong type, and the
            // base's result is returned unchanged.
            default:
                // Names not handled here go to the base, which decides on them.
                return base.TrySetScriptValue(name, value);
        }
    }

    /// <summary>
    /// Entry order matches the read order in BindScriptParameters and the names match the
    /// ScriptParam attributes and the switch cases in TryGetScriptValue and TrySetScriptValue; a
    /// name or order changed in one place must be changed in all of them.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    {
        new("Objectives Valid", ScriptParamType.VarString),
        new("Objective 1 Text Resource", ScriptParamType.VarString),
        new("Objective 1 Link To Position", ScriptParamType.Int32),
        new("Objective 1 Complete Expression", ScriptParamType.VarString),
        new("Objective 1 Failed Expression", ScriptParamType.VarString),
        new("Objective 2 Text Resource", ScriptParamType.VarString),
        new("Objective 2 Link To Position", ScriptParamType.Int32),
        new("Objective 2 Complete Expression", ScriptParamType.VarString),
        new("Objective 2 Failed Expression", ScriptParamType.VarString),
        new("Objective 3 Text Resource", ScriptParamType.VarString),
        new("Objective 3 Link To Position", ScriptParamType.Int32),
        new("Objective 3 Complete Expression", ScriptParamType.VarString),
        new("Objective 3 Failed Expression", ScriptParamType.VarString),
        new("Objective 4 Text Resource", ScriptParamType.VarString),
        new("Objective 4 Link To Position", ScriptParamType.Int32),
        new("Objective 4 Complete Expression", ScriptParamType.VarString),
        new("Objective 4 Failed Expression", ScriptParamType.VarString),
        new("Objective 5 Text Resource", ScriptParamType.VarString),
        new("Objective 5 Link To Position", ScriptParamType.Int32),
        new("Objective 5 Complete Expression", ScriptParamType.VarString),
        new("Objective 5 Failed Expression", ScriptParamType.VarString),
        new("Objective 6 Text Resource", ScriptParamType.VarString),
        new("Objective 6 Link To Position", ScriptParamType.Int32),
        new("Objective 6 Complete Expression", ScriptParamType.VarString),
        new("Objective 6 Failed Expression", ScriptParamType.VarString),
        new("Objective 7 Text Resource", ScriptParamType.VarString),
        new("Objective 7 Link To Position", ScriptParamType.Int32),
        new("Objective 7 Complete Expression", ScriptParamType.VarString),
        new("Objective 7 Failed Expression", ScriptParamType.VarString),
        new("Objective 8 Text Resource", ScriptParamType.VarString),
        new("Objective 8 Link To Position", ScriptParamType.Int32),
        new("Objective 8 Complete Expression", ScriptParamType.VarString),
        new("Objective 8 Failed Expression", ScriptParamType.VarString)
    };
}
