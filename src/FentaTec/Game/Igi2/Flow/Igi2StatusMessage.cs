namespace FentaTec.Game.Igi2.Flow;

using System.Diagnostics.CodeAnalysis;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;

/// <summary>The screen's status message slots: each registered message takes a free slot, prints one character every
/// other tick after a short opening and fade, and reports finished once it has stood whole for <see cref="DoneTicksToFinish"/> ticks.</summary>
public sealed class Igi2StatusMessageScreen
{
    public const int SlotCount = 24;

    /// <summary>Each running message is held for 30 clock ticks past print completion.</summary>
    public const int DoneTicksToFinish = 30;

    /// <summary>The age at which a mission message starts printing, one character every other tick.</summary>
    public const int PrintStart = 9;

    public IReadOnlyList<Igi2StatusMessageSlot> Slots => _slots;

    /// <summary>The texts of the registered messages that are not cutscene messages, oldest first.</summary>
    public IReadOnlyList<string> Log => _log;

    /// <summary>Freezes every message in place.</summary>
    public bool IsPaused { get; set; }

    private readonly Igi2StatusMessageSlot[] _slots = Enumerable.Range(0, SlotCount).Select(_ => new Igi2StatusMessageSlot()).ToArray();

    private readonly List<string> _log = [];

    /// <summary>The first unused slot takes the message; a full screen returns -1.</summary>
    public int Register(Igi2StatusMessageTask message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // Slots are taken lowest index first; a freed slot is reused by the next message.
        var index = Array.FindIndex(_slots, slot => !slot.IsUsed);
        if (index < 0)
            return -1;

        var slot = _slots[index];
        slot.IsUsed = true;
        slot.Message = message;
        slot.Age = 0;
        slot.DoneTicks = 0;
        slot.Fade = 0f;
        slot.Open = 0f;
        message.IsFinishedPrinting = false;

        if (message.CurrentText is { } text)
        {
            // Texts longer than 4095 characters are clipped for display; the log keeps the whole
            // text.
            slot.Text = text.Length <= 4095 ? text : text[..4095];
            if (!message.IsCutsceneMessage)
                _log.Add(text);
        }

        // A cutscene message shows whole at once; a mission message prints from nothing.
        slot.Printed = message.IsCutsceneMessage ? slot.Text.Length : 0;

        return index;
    }

    /// <summary>Frees a slot.</summary>
    public void Remove(int index)
    {
        // Freeing keeps Text, Age and counters; Register resets them except Text when the new
        // message has none.
        var slot = _slots[index];
        slot.Message = null;
        slot.IsUsed = false;
    }

    /// <summary>Frees every slot and clears the log for a level load.</summary>
    public void ClearForLoad()
    {
        for (var index = 0; index < _slots.Length; index++)
            if (_slots[index].IsUsed)
                Remove(index);

        _log.Clear();
    }

    /// <summary>Steps every used slot one tick, unless the screen is paused.</summary>
    public void Run()
    {
        if (IsPaused)
            return;

        foreach (var slot in _slots)
            if (slot.IsUsed)
                Update(slot);
    }

    private static void Update(Igi2StatusMessageSlot slot)
    {
        if (slot.Message is not { } message)
            return;

        // A cutscene message only counts ticks toward its finish.
        if (message.IsCutsceneMessage)
        {
            slot.DoneTicks++;
        }
        else if (slot.Age >= PrintStart)
        {
            if (slot.Printed < slot.Text.Length)
            {
                // Age 9 prints a character, age 10 none, age 11 the next, so a 10-character text
                // is whole after age 27.
                if ((slot.Age - PrintStart) % 2 == 0)
                    slot.Printed++;
            }
            else
            {
                // Done ticks start on the first tick the text is already whole.
                slot.DoneTicks++;
            }
        }
        else if (slot.Age >= 2)
        {
            // From age 2 to 8 the fade rises seven times by 1/7, reaching about 1.
            slot.Fade = ((X87Single)slot.Fade + (X87Single)0.14285715f).F;
        }
        else
        {
            // Ages 0 and 1 raise Open to 1.
            slot.Open = ((X87Single)slot.Open + (X87Single)0.5f).F;
        }

        // Finish is reported on the 31st done tick, since the count must exceed 30; a message with
        // no text reaches it at age 39.
        if (slot.DoneTicks > DoneTicksToFinish)
            message.IsFinishedPrinting = true;

        // Age keeps counting after the message finishes until the slot is freed.
        slot.Age++;
    }
}

/// <summary>One of the screen's message slots, owned by its message for as long as one is stored there.</summary>
public sealed class Igi2StatusMessageSlot
{
    /// <summary>The slot is taken — the screen's used flag.</summary>
    public bool IsUsed { get; internal set; }

    /// <summary>The message this slot was registered for; cleared on free.</summary>
    public Igi2StatusMessageTask Message { get; internal set; }

    /// <summary>The message text the slot prints — the message's <c>CurrentText</c> at registration, clipped to 4095 characters.</summary>
    public string Text { get; internal set; } = string.Empty;

    /// <summary>How many characters of the text are revealed so far.</summary>
    public int Printed { get; internal set; }

    /// <summary>Frame age in clock ticks, the tick the message was registered at zero.</summary>
    public int Age { get; internal set; }

    /// <summary>Clock ticks past print completion (mission messages), or since registration (cutscene messages).</summary>
    public int DoneTicks { get; internal set; }

    /// <summary>The fade level, raised by 0.14285715 a tick before printing starts.</summary>
    public float Fade { get; internal set; }

    /// <summary>The opening level, raised by 0.5 a tick over the first two ticks.</summary>
    public float Open { get; internal set; }
}
