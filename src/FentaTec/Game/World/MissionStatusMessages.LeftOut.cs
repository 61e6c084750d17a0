using FentaTec.Engine.Tasks;
using FentaTec.Net;

namespace FentaTec.Game.World;

/// <summary>The level's StatusMessage declarations and the cockpit that shows them.</summary>
internal sealed class MissionStatusMessages(
    LevelExpressionRuntime expressions,
    Func<string, string> resolveText,
    Func<int> tick)
{
    private readonly List<StatusMessage> _statusMessages = [];
    // Transient event messages take a display slot directly and never enter the declared list.
    private readonly List<StatusMessage> _transientMessages = [];
    // Messages whose task the level update walker drives, so Tick does not poll their send condition.
    private readonly HashSet<StatusMessage> _walkedMessages = [];

    /// <summary>Plays a StatusMessage's sound at send time.</summary>
    public Action<string>? MessageSound { get; set; }

    /// <summary>Level start snapshot: message task fields, transient messages, display slots,
    /// the sent log and the walked set.</summary>
    public void MarkLevelStart()
    {
        foreach (StatusMessage message in _statusMessages)
        {
            message.MarkLevelStart();
        }
        // Arrays are copied so later slot, log and transient changes do not alter the snapshot.
        _start = (_transientMessages.ToArray(), _messageSlots.ToArray(), _log.ToArray(), [.. _walkedMessages]);
    }

    public void ResetToLevelStart()
    {
        foreach (StatusMessage message in _statusMessages)
        {
            message.ResetToLevelStart();
        }
        _transientMessages.Clear();
        _transientMessages.AddRange(_start.Transient);
        // Clearing first matters only if the snapshot is shorter, which never happens since both
        // are always 24 long.
        Array.Clear(_messageSlots);
        _start.Slots.CopyTo(_messageSlots, 0);
        _log.Clear();
        _log.AddRange(_start.Log);
        _walkedMessages.Clear();
        _walkedMessages.UnionWith(_start.Walked);
    }

    /// <summary>The console's retained StatusMessage sent log, shown by the MFD SENTDATA tab.</summary>
    public IReadOnlyList<MissionComputerLogEntry> Log => _log;
    /// <summary>
    /// Twenty-four display slots; a send or transient message that finds none free is not shown,
    /// though a declared send still counts and logs.
    /// </summary>
    private readonly StatusMessage[] _messageSlots = new StatusMessage[24];
    private readonly List<MissionComputerLogEntry> _log = [];
    /// <summary>
    /// The sent log keeps at most this many entries, dropping the oldest first, and the same bound
    /// caps catch-up replays.
    /// </summary>
    private const int LogCapacity = 50;

    private (StatusMessage[] Transient, StatusMessage[] Slots, MissionComputerLogEntry[] Log, StatusMessage[] Walked) _start = ([], [], [], []);

    public int Count => _statusMessages.Count;

    /// <summary>Set while replaying net activation data: a mirrored StatusMessage's send is decided
    /// solely by the network's send-count transition.</summary>
    public bool Mirrored { get; set; }

    public void WriteSends(BitWriter writer)
    {
        writer.WriteVarUInt((uint)_statusMessages.Count);
        foreach (StatusMessage message in _statusMessages)
        {
            writer.WriteVarUInt((uint)message.SendCount);
        }
    }

    public void ReadSends(ref BitReader reader, bool catchingUp)
    {
        int count = (int)reader.ReadVarUInt();
        // Stops on reader overflow so a truncated packet does not drive sends from garbage counts;
        // extra indices beyond the declared list are read and discarded to keep the stream
        // aligned.
        for (int index = 0; index < count && !reader.IsOverflowed; index++)
        {
            int sent = (int)reader.ReadVarUInt();
            if (index < _statusMessages.Count)
            {
                StatusMessage message = _statusMessages[index];
                // Beyond a full sent log's worth, further sends repeat the same state, so the
                // remaining count is adopted directly.
                int replays = Math.Min(sent - message.SendCount, LogCapacity);
                for (int replay = 0; replay < replays; replay++)
                {
                    Send(message, show: !catchingUp);
                }
                // Replays raise SendCount themselves, so this only tops up what the cap skipped; a
                // lower network count never lowers the local one.
                if (message.SendCount < sent)
                {
                    message.SendCount = sent;
                }
            }
        }
    }

    /// <param name="variables">The declared task's observable fields
    /// (FentaTec.Script/statusmessage.txt), readable and settable by level code.</param>
    public void Declare(DeclaredTask declared, StatusMessage message, ScriptVarRegistry variables)
    {
        _statusMessages.Add(message);
        variables.BindBool(declared, "isSendt", () => message.IsSent, value => message.IsSent = value);
        variables.BindInt(declared, "nTickSendt", () => message.SentTick, value => message.SentTick = value);
        variables.BindBool(declared, "isFinishedDisplay", () => message.IsFinishedDisplay, value => message.IsFinishedDisplay = value);
        variables.BindInt(declared, "nFinishedDisplay", () => message.FinishedDisplayTick, value => message.FinishedDisplayTick = value);
        variables.BindInt(declared, "nTicksSinceFinishedDisplay", () => message.TicksSinceFinishedDisplay, value => message.TicksSinceFinishedDisplay = value);
    }

    /// <summary>Shows a transient StatusMessage (a cutscene event message): typed out in the cockpit
    /// and held for its duration. Returns false when no display slot is free.</summary>
    public bool ShowTransient(string text, float durationSeconds, string portrait = "")
    {
        // A null task and empty text resource keep it out of the sent log and off the walker, and
        // a held slot is never refused by Send.
        StatusMessage message = new(null, "", "", true, false, durationSeconds)
        { IsSent = true, SentTick = tick(), Portrait = portrait ?? "" };
        if (!TryTakeMessageSlot(message))
        {
            return false;
        }
        message.BeginDisplay(text);
        _transientMessages.Add(message);
        return true;
    }

    /// <summary>Every shown StatusMessage, in display slot order.</summary>
    public IEnumerable<StatusMessageDisplay> DisplayedMessages => Displayed(eventsOnly: false);

    /// <summary>The shown transient event messages only.</summary>
    public IEnumerable<StatusMessageDisplay> EventMessages => Displayed(eventsOnly: true);

    private IEnumerable<StatusMessageDisplay> Displayed(bool eventsOnly)
    {
        foreach (StatusMessage slot in _messageSlots)
        {
            // Slots may hold a message that has stopped displaying, so IsDisplaying is checked as
            // well as null.
            if (slot != null && slot.IsDisplaying && (!eventsOnly || _transientMessages.Contains(slot)))
            {
                yield return new(slot.DisplayText, slot.RevealedCharacters, slot.DisplayFrame, slot.Cutscene, slot.Portrait);
            }
        }
    }

    /// <summary>Stops every shown message immediately — StatusMessage::clearMessages, called when
    /// the cutscene dialogue window opens. Transient messages are dropped; declared ones count as
    /// finished display.</summary>
    public void ClearMessages()
    {
        for (int slot = 0; slot < _messageSlots.Length; slot++)
        {
            if (_messageSlots[slot] is { } message)
            {
                _messageSlots[slot] = null;
                message.StopDisplay();
                // Remove returning false means the message was declared, so only declared messages
                // get finished-display state.
                if (!_transientMessages.Remove(message))
                {
                    message.IsFinishedDisplay = true;
                    message.FinishedDisplayTick = tick();
                    message.TicksSinceFinishedDisplay = 0;
                }
            }
        }
    }

    /// <summary>Stops every declared cutscene message still on display and frees its slot.</summary>
    public void ClearCutsceneMessages()
    {
        foreach (StatusMessage message in _statusMessages)
        {
            if (message.Cutscene && message.IsDisplaying)
            {
                message.StopDisplay();
                // Unlike ClearMessages, this leaves IsFinishedDisplay untouched, so the message is
                // not counted as finished.
                ReleaseMessageSlot(message);
            }
        }
    }

    public void AttachTo(LevelUpdateWalker walker)
    {
        foreach (StatusMessage message in _statusMessages)
        {
            if (message.Task is { } task)
            {
                // Walked messages are updated from the walker callback, and Tick skips them so
                // they are not updated twice per tick.
                _walkedMessages.Add(message);
                walker.Bind(task, updated =>
                {
                    UpdateMessage(message);
                    // The message updates before its child tasks run, so children see this tick's
                    // send state.
                    walker.RunChildren(updated);
                });
            }
        }
    }

    /// <param name="extraHoldSeconds">The console animation queue's wait-for-display covers a shown
    /// message too (media messages hold for their spoken sound's length).</param>
    public void Tick(float extraHoldSeconds)
    {
        // Messages without a declared StatusMessage task (test fixtures) have no UPDATE walk of their
        // own, so their send conditions still poll here.
        foreach (StatusMessage message in _statusMessages)
        {
            if (!_walkedMessages.Contains(message))
            {
                UpdateMessage(message);
            }

            // The IsFinishedDisplay check keeps a finished message from re-triggering its finish
            // tick while still flagged displaying.
            if (!message.IsFinishedDisplay && message.IsDisplaying && message.AdvanceDisplay(extraHoldSeconds))
            {
                message.IsFinishedDisplay = true;
                message.FinishedDisplayTick = tick();
                message.TicksSinceFinishedDisplay = 0;
                ReleaseMessageSlot(message);
            }
        }

        // Event messages hold their display duration, then release their slot.
        for (int index = _transientMessages.Count - 1; index >= 0; index--)
        {
            StatusMessage message = _transientMessages[index];
            if (message.IsDisplaying && message.AdvanceDisplay(extraHoldSeconds))
            {
                ReleaseMessageSlot(message);
                _transientMessages.RemoveAt(index);
            }
        }
    }

    private void UpdateMessage(StatusMessage message)
    {
        if (message.IsFinishedDisplay)
        {
            // Counts update calls, not game ticks, so it advances only while the message is being
            // updated.
            message.TicksSinceFinishedDisplay++;
        }
        // Mirroring nodes follow the server's authoritative send-count transitions.
        if (!Mirrored && (!message.SendOnce || !message.IsSent)
            && tick() > message.SentTick + 210
            && expressions.EvaluateCondition(message.SendExpression, false, message.Task))
        {
            Send(message);
        }
    }

    /// <summary>show = false applies the send state only, no display slot or sound; catch-up replay
    /// passes false so a reconnecting client only adopts the server's send counts.</summary>
    private void Send(StatusMessage message, bool show = true)
    {
        message.IsSent = true;
        message.SentTick = tick();
        message.SendCount++;
        // Send state and the log are applied even when no slot is free, so the message is counted
        // but not shown.
        if (show && TryTakeMessageSlot(message))
        {
            message.BeginDisplay(resolveText(message.TextResource));
            if (message.Sound.Length > 0)
            {
                MessageSound?.Invoke(message.Sound);
            }
        }

        // The retained sent log keeps cutscene dialogue out (the console only adds non-cutscene sends).
        if (!message.Cutscene && !string.IsNullOrEmpty(message.TextResource))
        {
            if (_log.Count == LogCapacity)
            {
                _log.RemoveAt(0);
            }
            _log.Add(new(message.TextResource));
        }
    }

    /// <summary>Takes a free display slot (or the one the message already holds).</summary>
    private bool TryTakeMessageSlot(StatusMessage message)
    {
        for (int slot = 0; slot < _messageSlots.Length; slot++)
        {
            // A message already shown keeps its slot on resend, so it never occupies two slots.
            if (ReferenceEquals(_messageSlots[slot], message))
            {
                return true;
            }
        }
        for (int slot = 0; slot < _messageSlots.Length; slot++)
        {
            if (_messageSlots[slot] == null)
            {
                _messageSlots[slot] = message;
                return true;
            }
        }
        return false;
    }

    private void ReleaseMessageSlot(StatusMessage message)
    {
        for (int slot = 0; slot < _messageSlots.Length; slot++)
        {
            if (ReferenceEquals(_messageSlots[slot], message))
            {
                _messageSlots[slot] = null;
                return;
            }
        }
    }
}
