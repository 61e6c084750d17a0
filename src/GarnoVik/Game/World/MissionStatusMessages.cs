using GarnoVik.Engine.Tasks;

namespace GarnoVik.Game.World;

/// <summary>
/// The status messages of a mission: the ones a task declares and the ones a
/// native shows, the ones onscreen at a time, and the computer log of the
/// briefing's messages, which fills in order and wraps.
/// </summary>
internal sealed class MissionStatusMessages
{
    private readonly LevelExpressionRuntime _expressions;

    private readonly Func<string, string> _resolveText;

    private readonly Func<int> _tick;

    /// <summary>
    /// Declared messages in declaration order, which is the order Tick updates them in.
    /// </summary>
    private readonly List<StatusMessage> _statusMessages = [];

    private readonly List<StatusMessage> _transientMessages = [];

    /// <summary>
    /// Messages whose task the walker drives; Tick skips their update so it does not run twice a
    /// cycle.
    /// </summary>
    private readonly HashSet<StatusMessage> _walkedMessages = [];

    // The messages onscreen, one per slot; a message takes the first free one.
    private readonly StatusMessage?[] _messageSlots = new StatusMessage?[24];

    private readonly List<MissionComputerLogEntry> _log = [];

    public MissionStatusMessages(
        LevelExpressionRuntime expressions,
        Func<string, string> resolveText,
        Func<int> tick)
    {
        _expressions = expressions;
        _resolveText = resolveText;
        _tick = tick;
    }

    /// <summary>
    /// Called with the sound file of an onscreen message the mission has
    /// sent, so the headset can play it.
    /// </summary>
    public Action<string>? MessageSound { get; set; }

    /// <summary>
    /// The messages the mission's computer has shown, oldest first.
    /// </summary>
    public IReadOnlyList<MissionComputerLogEntry> Log => _log;

    /// <summary>
    /// The messages declared so far.
    /// </summary>
    public int Count => _statusMessages.Count;

    /// <summary>
    /// Exposes the message's fields to script under these names, so the names must match the
    /// scripts exactly.
    /// </summary>
    public void Declare(DeclaredTask declared, StatusMessage message, ScriptVarRegistry variables)
    {
        _statusMessages.Add(message);
        variables.BindBool(declared, "isSendt", () => message.IsSent, value => message.IsSent = value);
        variables.BindInt(declared, "nTickSendt", () => message.SentTick, value => message.SentTick = value);
        variables.BindBool(declared, "isFinishedDisplay", () => message.IsFinishedDisplay, value => message.IsFinishedDisplay = value);
        variables.BindInt(declared, "nFinishedDisplay", () => message.FinishedDisplayTick, value => message.FinishedDisplayTick = value);
        variables.BindInt(declared, "nTicksSinceFinishedDisplay", () => message.TicksSinceFinishedDisplay, value => message.TicksSinceFinishedDisplay = value);
    }

    /// <summary>
    /// Shows a timed message that is neither declared nor logged, sent
    /// directly by its own call rather than through a status message's send
    /// test.
    /// </summary>
    public bool ShowTransient(string text, float durationSeconds, string portrait = "")
    {
        // A transient has no task or text resource, so it never passes a send test or enters the
        // log.
        var message = new StatusMessage(null, string.Empty, string.Empty, sendOnce: true, cutscene: false, durationSeconds)
        {
            IsSent = true,
            SentTick = _tick(),
            Portrait = portrait ?? string.Empty,
        };
        // Returns false with nothing shown when every slot is taken.
        if (!TryTakeMessageSlot(message))
            return false;
        message.BeginDisplay(text);
        _transientMessages.Add(message);
        return true;
    }

    /// <summary>
    /// The messages onscreen now, in slot order.
    /// </summary>
    public IEnumerable<StatusMessageDisplay> DisplayedMessages
    {
        get
        {
            foreach (StatusMessage? message in _messageSlots)
            {
                if (message is not null && message.IsDisplaying)
                    yield return new StatusMessageDisplay(message.DisplayText, message.RevealedCharacters, message.DisplayFrame, message.Cutscene, message.Portrait);
            }
        }
    }

    /// <summary>
    /// Clears the messages on the player's screen.
    /// </summary>
    public void ClearMessages()
    {
        for (int i = 0; i < _messageSlots.Length; i++)
        {
            StatusMessage? message = _messageSlots[i];
            if (message is null)
                continue;
            _messageSlots[i] = null;
            message.StopDisplay();
            // Transients are dropped outright; declared messages are marked finished as if their
            // display had run out.
            if (!_transientMessages.Remove(message))
            {
                message.IsFinishedDisplay = true;
                message.FinishedDisplayTick = _tick();
                message.TicksSinceFinishedDisplay = 0;
            }
        }
    }

    /// <summary>
    /// Clears the intro cutscene's own messages.
    /// </summary>
    public void ClearCutsceneMessages()
    {
        // Walks only declared messages, since transients are never cutscene messages.
        foreach (StatusMessage message in _statusMessages)
        {
            if (!message.Cutscene || !message.IsDisplaying)
                continue;
            message.StopDisplay();
            ReleaseMessageSlot(message);
        }
    }

    /// <summary>
    /// Gathers the message the given task declares, so the walk drives its
    /// values and its send test before reaching the task.
    /// </summary>
    public void AttachTo(LevelUpdateWalker walker)
    {
        foreach (StatusMessage message in _statusMessages)
        {
            DeclaredTask? task = message.Task;
            if (task is null)
                continue;
            _walkedMessages.Add(message);
            walker.Bind(task, gameTask =>
            {
                UpdateMessage(message);
                walker.RunChildren(gameTask);
            });
        }
    }

    /// <summary>
    /// Declared messages are updated and advanced first, then transients; a declared message is
    /// finished once and then only counts ticks.
    /// </summary>
    public void Tick(float extraHoldSeconds)
    {
        foreach (StatusMessage message in _statusMessages)
        {
            if (!_walkedMessages.Contains(message))
                UpdateMessage(message);
            if (message.IsFinishedDisplay || !message.IsDisplaying)
                continue;
            if (message.AdvanceDisplay(extraHoldSeconds))
            {
                message.IsFinishedDisplay = true;
                message.FinishedDisplayTick = _tick();
                message.TicksSinceFinishedDisplay = 0;
                ReleaseMessageSlot(message);
            }
        }
        // Walks backwards so RemoveAt does not skip the next entry.
        for (int i = _transientMessages.Count - 1; i >= 0; i--)
        {
            StatusMessage message = _transientMessages[i];
            if (message.IsDisplaying && message.AdvanceDisplay(extraHoldSeconds))
            {
                ReleaseMessageSlot(message);
                _transientMessages.RemoveAt(i);
            }
        }
    }

    private void UpdateMessage(StatusMessage message)
    {
        // Counts on every update after finishing, even when the send test below returns early.
        if (message.IsFinishedDisplay)
            message.TicksSinceFinishedDisplay++;
        if (message.SendOnce && message.IsSent)
            return;
        // Rate limit: with SentTick 100 the message can resend no earlier than tick 311.
        if (_tick() <= message.SentTick + 210)
            return;
        if (!_expressions.EvaluateCondition(message.SendExpression, false, message.Task))
            return;

        // Marked sent even when no slot is free, so the send is used up and the message still
        // enters the log.
        message.IsSent = true;
        message.SentTick = _tick();
        if (TryTakeMessageSlot(message))
        {
            message.BeginDisplay(_resolveText(message.TextResource));
            if (message.Sound.Length > 0)
                MessageSound?.Invoke(message.Sound);
        }

        // The computer's log keeps the latest fifty briefing messages,
        // dropping the oldest when it is full.
        if (!message.Cutscene && !string.IsNullOrEmpty(message.TextResource))
        {
            // Full at 50: the oldest entry goes first, so the log never exceeds fifty.
            if (_log.Count == 50)
                _log.RemoveAt(0);
            _log.Add(new MissionComputerLogEntry(message.TextResource));
        }
    }

    /// <summary>
    /// Takes the slot a message displays on, when the message already has one
    /// or a slot is free.
    /// </summary>
    private bool TryTakeMessageSlot(StatusMessage message)
    {
        // A message already on a slot keeps it rather than taking a second one.
        for (int i = 0; i < _messageSlots.Length; i++)
        {
            if (ReferenceEquals(_messageSlots[i], message))
                return true;
        }
        for (int i = 0; i < _messageSlots.Length; i++)
        {
            if (_messageSlots[i] is null)
            {
                _messageSlots[i] = message;
                return true;
            }
        }
        return false;
    }

    private void ReleaseMessageSlot(StatusMessage message)
    {
        for (int i = 0; i < _messageSlots.Length; i++)
        {
            if (ReferenceEquals(_messageSlots[i], message))
            {
                _messageSlots[i] = null;
                return;
            }
        }
    }
}
