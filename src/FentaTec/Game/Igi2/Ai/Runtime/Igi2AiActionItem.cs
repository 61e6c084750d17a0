using System;

namespace FentaTec.Game.Igi2.Ai.Runtime;

/// <summary>An entry of a human AI's action stack (<c>sub_4E95F0</c>, the <c>0x34</c> item).</summary>
public sealed class Igi2AiActionItem
{
    /// <summary>Squad formation order index, used for ordering busy squad members.</summary>
    public int SquadOrder { get; set; }

    /// <summary>
    /// Bit 0 of Flags marks the item as pushable; PopUntilPushable stops at the first item with it
    /// set.
    /// </summary>
    public int Priority { get; set; }
    public int Delay { get; set; }
    public int Flags { get; set; }

    /// <summary>
    /// Callbacks are optional; Pop invokes Delete only when it is non-null.
    /// </summary>
    public Igi2AiActionCallback? Init { get; set; }
    public Igi2AiActionCallback? Run { get; set; }
    public Igi2AiActionCallback? RunInit { get; set; }
    public Igi2AiActionCallback? Delete { get; set; }
    public Igi2AiActionCallback? PushedFromTop { get; set; }
    public Igi2AiChildCallback? ChildRun { get; set; }

    /// <summary>The item's context block (<c>ctx</c>, <c>+20</c>, 32-byte, optional).</summary>
    public object? Context { get; set; }

    /// <summary>Downcast helper for callbacks, mirroring the original pointer cast of <c>ctx</c>.</summary>
    public T ContextAs<T>() where T : class => (T)Context!;
}
