using FentaTec.Engine.Tasks;
using FentaTec.Game.Objects;
using FentaTec.Game.Saves;
using FentaTec.Net;

namespace FentaTec.Game.World;

// The mission computer's status messages: when scripted conditions send them,
// which screen slots show them, and the computer log they leave behind.
// A message is rechecked only once more than 210 ticks have passed since it
// was last sent.
internal sealed class MissionStatusMessages
{
  /// <summary>
  /// Gives the current tick; send times and finish times are measured against it.
  /// </summary>
  private readonly LevelExpressionRuntime _expressions;
  private readonly Func<string, string> _resolveText;
  private readonly Func<int> _tick;
  private readonly List<StatusMessage> _statusMessages = [];
  private readonly List<StatusMessage> _transientMessages = [];
  private readonly HashSet<StatusMessage> _walkedMessages = [];
  private readonly StatusMessage?[] _messageSlots = new StatusMessage?[24];
  private readonly List<MissionComputerLogEntry> _log = [];
  /// <summary>
  /// Snapshot taken by MarkLevelStart and restored by ResetToLevelStart. It starts empty, so
  /// resetting before any mark clears every slot, the log and the walk set.
  /// </summary>
  private (StatusMessage[] Transient, StatusMessage?[] Screen, MissionComputerLogEntry[] Log, StatusMessage[] Walked) _start
    = (Array.Empty<StatusMessage>(), Array.Empty<StatusMessage?>(), Array.Empty<MissionComputerLogEntry>(), Array.Empty<StatusMessage>());

  public MissionStatusMessages(
    LevelExpressionRuntime expressions,
    Func<string, string> resolveText,
    Func<int> tick)
  {
    _expressions = expressions;
    _resolveText = resolveText;
    _tick = tick;
  }

  // Plays a message's sound when it is displayed.
  public Action<string>? MessageSound { get; set; }

  public void MarkLevelStart()
  {
    foreach (StatusMessage message in _statusMessages)
    {
      message.MarkLevelStart();
    }

    // The slots are copied as an array, so later changes to the slots do not alter the snapshot.
    // The messages themselves are shared and keep their own level-start state.
    _start = (
      _transientMessages.ToArray(),
      _messageSlots.ToArray(),
      _log.ToArray(),
      _walkedMessages.ToArray());
  }

  public void ResetToLevelStart()
  {
    foreach (StatusMessage message in _statusMessages)
    {
      message.ResetToLevelStart();
    }

    // Transient messages are restored before the slots so a slot can point back at the same
    // transient message objects.
    _transientMessages.Clear();
    _transientMessages.AddRange(_start.Transient);
    Array.Clear(_messageSlots);
    _start.Screen.CopyTo(_messageSlots, 0);
    _log.Clear();
    _log.AddRange(_start.Log);
    _walkedMessages.Clear();
    _walkedMessages.UnionWith(_start.Walked);
  }

  public IEnumerable<KeyValuePair<GameTask, ISavedState>> SavedStates =>
    _statusMessages.Where(m => m.Task is not null).Select(m => new KeyValuePair<GameTask, ISavedState>(m.Task!, m));

  // Stores the transient messages, each screen slot's occupant, the log and
  // the walk set; slots and walk set are stored as places in the lists.
  public void Exchange(StateExchange exchange)
  {
    StatusMessage?[] transient = exchange.Run(_transientMessages, StatusMessage.ExchangeTransient);
    if (exchange.IsReading)
    {
      _transientMessages.Clear();
      _transientMessages.AddRange(transient);
    }

    // Slots are written as places rather than messages. An empty slot is written as -1, which
    // AtPlace turns back into null.
    int[] screen = exchange.Run(
      _messageSlots.Select(PlaceOf).ToList(),
      (e, place) => e.Int(place));
    MissionComputerLogEntry[] log = exchange.Run(_log, (e, entry) => new MissionComputerLogEntry(
      e.Text(entry?.TextResource ?? string.Empty))
    { Text = e.Text(entry?.Text ?? string.Empty) });
    // Places are sorted so the same walk set always writes the same sequence, whatever order the
    // HashSet enumerates in.
    int[] walked = exchange.Run(
      _walkedMessages.Select(PlaceOf).OrderBy(place => place).ToList(),
      (e, place) => e.Int(place));
    if (!exchange.IsReading)
    {
      return;
    }

    // Slots beyond the stored count are emptied. A stored place that no longer resolves also
    // leaves its slot empty.
    for (int slot = 0; slot < _messageSlots.Length; slot++)
    {
      _messageSlots[slot] = slot < screen.Length ? AtPlace(screen[slot]) : null;
    }

    _log.Clear();
    _log.AddRange(log);
    _walkedMessages.Clear();
    // Places that no longer resolve to a message are dropped from the walk set rather than stored
    // as null.
    _walkedMessages.UnionWith(walked.Select(AtPlace).OfType<StatusMessage>());
  }

  /// <summary>
  /// Maps a message to a place. A listed message maps to its index in _statusMessages. A transient
  /// message maps to TransientPlaces plus its index, so 2 becomes 100002. A null or unknown message
  /// maps to -1.
  /// </summary>
  private int PlaceOf(StatusMessage? message)
  {
    if (message is null)
    {
      return -1;
    }

    int place = _statusMessages.IndexOf(message);
    if (place >= 0)
    {
      return place;
    }

    int transient = _transientMessages.IndexOf(message);
    return transient < 0
      ? -1
      : TransientPlaces + transient;
  }

  private StatusMessage? AtPlace(int place)
  {
    if (place < TransientPlaces)
    {
      // The unsigned compare rejects negative places, such as -1, together with places past the
      // end.
      return (uint)place < (uint)_statusMessages.Count ? _statusMessages[place] : null;
    }

    // Places at or above TransientPlaces index the transient list. Those with no matching
    // transient message give null.
    return place - TransientPlaces < _transientMessages.Count
      ? _transientMessages[place - TransientPlaces]
      : null;
  }

  /// <summary>
  /// Keeps transient places apart from listed places. This only works while there are fewer than
  /// 100000 listed messages.
  /// </summary>
  private const int TransientPlaces = 100000;

  public IReadOnlyList<MissionComputerLogEntry> Log => _log;

  public int Count => _statusMessages.Count;

  // Each message's send counter, for a host to pass on to its clients. A
  // reader sends every message until it has reached the counter it was given.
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
    // A count larger than this side's list is still read in full, so the stream stays aligned. The
    // extra entries are ignored.
    int count = (int)reader.ReadVarUInt();
    for (int slot = 0; slot < count && !reader.IsOverflowed; slot++)
    {
      int sendCount = (int)reader.ReadVarUInt();
      if (slot < _statusMessages.Count)
      {
        StatusMessage message = _statusMessages[slot];

        // Only the last 50 sends can still show in the log; earlier ones are
        // just counted.
        if (message.SendCount >= 0 && sendCount - message.SendCount > 50)
        {
          message.SendCount = sendCount - 50;
        }

        // Each Send raises SendCount by one, so this loop runs exactly until the host's counter is
        // reached. A host counter lower than the local one sends nothing.
        while (message.SendCount < sendCount)
        {
          // During catch-up the sends update the counters and the log but take no screen slot.
          Send(message, show: !catchingUp);
        }
      }
    }
  }

  public void Add(Igi1StatusMessageTask task)
  {
    _statusMessages.Add(task.Message);
    task.Screen = this;
  }

  // Called by a message's own task; only messages attached to the walk are
  // updated here, the others in Tick.
  public void RunFromWalk(StatusMessage message)
  {
    if (_walkedMessages.Contains(message))
    {
      UpdateMessage(message);
    }
  }

  // Shows a one-off message for the given time if a screen slot is free.
  public bool ShowTransient(string text, float durationSeconds, string portrait = "")
  {
    StatusMessage message = new(
      null!,
      string.Empty,
      string.Empty,
      sendOnce: false,
      cutscene: false,
      duration: durationSeconds)
    {
      IsSent = true,
      SentTick = _tick(),
      Portrait = portrait ?? string.Empty
    };

    // If all 24 slots are taken, the message is dropped and never stored.
    if (!TryTakeMessageSlot(message))
    {
      return false;
    }

    message.BeginDisplay(text);
    _transientMessages.Add(message);
    return true;
  }

  // Every message on screen now.
  public IEnumerable<StatusMessageDisplay> DisplayedMessages => Displayed(false);

  // Only the transient messages on screen now.
  public IEnumerable<StatusMessageDisplay> EventMessages => Displayed(true);

  private IEnumerable<StatusMessageDisplay> Displayed(bool eventsOnly)
  {
    foreach (StatusMessage? message in _messageSlots)
    {
      if (message is not null && message.IsDisplaying
        && (!eventsOnly || _transientMessages.Contains(message)))
      {
        yield return new StatusMessageDisplay(
          message.DisplayText,
          message.RevealedCharacters,
          message.DisplayFrame,
          message.Cutscene,
          message.Portrait);
      }
    }
  }

  // Empties every screen slot; the log is untouched. Transient messages are
  // dropped, the others are marked as finished.
  public void ClearMessages()
  {
    for (int slot = 0; slot < _messageSlots.Length; slot++)
    {
      StatusMessage? message = _messageSlots[slot];
      if (message is not null)
      {
        _messageSlots[slot] = null;
        message.StopDisplay();
        // Remove succeeds only for transient messages. Other messages are kept and marked finished
        // at this tick, as Tick would do.
        if (!_transientMessages.Remove(message))
        {
          message.IsFinishedDisplay = true;
          message.FinishedDisplayTick = _tick();
          message.TicksSinceFinishedDisplay = 0;
        }
      }
    }
  }

  // Stops the displayed cutscene messages and frees their slots.
  public void ClearCutsceneMessages()
  {
    foreach (StatusMessage message in _statusMessages)
    {
      if (message.Cutscene && message.IsDisplaying)
      {
        message.StopDisplay();
        ReleaseMessageSlot(message);
      }
    }
  }

  // Messages with a live task are updated by that task (RunFromWalk) rather
  // than by Tick.
  public void AttachToWalk()
  {
    foreach (StatusMessage message in _statusMessages)
    {
      if (message.Task is not null)
      {
        _walkedMessages.Add(message);
      }
    }
  }

  public void Tick(float extraHoldSeconds)
  {
    foreach (StatusMessage message in _statusMessages)
    {
      // Walked messages are updated only when their task calls RunFromWalk, so they are not
      // updated twice here.
      if (!_walkedMessages.Contains(message))
      {
        UpdateMessage(message);
      }

      // Once a message is marked finished, its display is no longer advanced here until something
      // clears the flag.
      if (!message.IsFinishedDisplay)
      {
        if (message.IsDisplaying && message.AdvanceDisplay(extraHoldSeconds))
        {
          message.IsFinishedDisplay = true;
          message.FinishedDisplayTick = _tick();
          message.TicksSinceFinishedDisplay = 0;
          ReleaseMessageSlot(message);
        }
      }
    }

    // The loop walks backwards because finished transient messages are removed during the loop.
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

  // When set, messages are not sent from their conditions; the host's send
  // counters decide (ReadSends).
  public bool Mirrored { get; set; }

  private void UpdateMessage(StatusMessage message)
  {
    if (message.IsFinishedDisplay)
    {
      // Finished messages keep counting ticks even while mirrored, sent once, or inside the
      // 210-tick gap.
      message.TicksSinceFinishedDisplay++;
    }

    if (Mirrored)
    {
      return;
    }

    if (message.SendOnce && message.IsSent)
    {
      return;
    }

    // At tick 1000, a message sent at tick 800 waits, and is rechecked from tick 1011 onward.
    if (_tick() <= message.SentTick + 210)
    {
      return;
    }

    if (_expressions.EvaluateCondition(message.SendExpression, emptyValue: false, message.Task))
    {
      Send(message);
    }
  }

  /// <summary>
  /// The message counts as sent and is logged even when no slot is free or show is false; only the
  /// display is skipped.
  /// </summary>
  private void Send(StatusMessage message, bool show = true)
  {
    message.IsSent = true;
    message.SentTick = _tick();
    message.SendCount++;
    // The sound plays only when the message gets a slot.
    if (show && TryTakeMessageSlot(message))
    {
      message.BeginDisplay(_resolveText(message.TextResource));

      if (message.Sound.Length > 0)
      {
        MessageSound?.Invoke(message.Sound);
      }
    }

    // Cutscene speakers get no log entry.
    if (!message.Cutscene && !string.IsNullOrEmpty(message.TextResource))
    {
      // The log keeps the last 50 entries.
      if (_log.Count == 50)
      {
        _log.RemoveAt(0);
      }

      _log.Add(new MissionComputerLogEntry(message.TextResource));
    }
  }

  // A message that already holds a slot keeps it; otherwise it takes the
  // first free one.
  private bool TryTakeMessageSlot(StatusMessage message)
  {
    // This first pass keeps a message from taking a second slot when it is sent again while still
    // on screen.
    foreach (StatusMessage? occupant in _messageSlots)
    {
      if (ReferenceEquals(occupant, message))
      {
        return true;
      }
    }

    for (int slot = 0; slot < _messageSlots.Length; slot++)
    {
      if (_messageSlots[slot] is null)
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

// An object's radio: while switched on it plays chatter from up to four
// sounds, and a shutdown sound when its chatter step asks for one.
public sealed class RadioRuntime : IExchangedState, ISavedState
{
  public const int SoundSlots = 4;
  public const int SoundGapTicks = 150;

  internal RadioRuntime(
    DeclaredTask task,
    FentaTec.Core.Numerics.Vector3d positionUnits,
    Func<bool>? onCondition,
    Func<bool> isExploded,
    FentaTec.Core.Numerics.IgiRandom random,
    string[] sounds,
    string shutdownSound)
  {
    Task = task;
    PositionUnits = positionUnits;
    _onCondition = onCondition;
    _isExploded = isExploded;
    _random = random;
    _sounds = sounds;
    _shutdownSound = shutdownSound;
  }

  private readonly Func<bool>? _onCondition;
  private readonly Func<bool> _isExploded;
  private readonly FentaTec.Core.Numerics.IgiRandom _random;
  private readonly string[] _sounds;
  private readonly string _shutdownSound;
  private object? _voice;
  private (bool IsOn, bool? MirroredOn, int Countdown) _start;
  private readonly RadioChatter _chatter = new();

  public DeclaredTask Task { get; }
  public FentaTec.Core.Numerics.Vector3d PositionUnits { get; }
  public bool IsOn
  {
    get => _chatter.IsOn;
    set => _chatter.IsOn = value;
  }

  internal void MarkLevelStart()
  {
    // The chatter countdown is stored too, so a reset resumes mid-gap instead of restarting the
    // chatter.
    _start = (IsOn, MirroredOn, Countdown);
  }

  internal void ResetToLevelStart()
  {
    (bool isOn, bool? on, int countdown) = _start;
    IsOn = isOn;
    MirroredOn = on;
    Countdown = countdown;
  }

  void IExchangedState.Exchange(StateExchange exchange)
  {
    // The snapshot field is reused as scratch space for the exchange and then put back, so saving
    // or loading leaves the level-start snapshot unchanged.
    var start = _start;
    MarkLevelStart();
    // The order (on, mirrored, countdown) is the stored order; reading and writing must keep it
    // the same.
    _start = (
      exchange.Bool(_start.IsOn),
      exchange.Bool(_start.MirroredOn),
      exchange.Int(_start.Countdown));
    if (exchange.IsReading)
    {
      ResetToLevelStart();
    }

    _start = start;
  }

  // When set, this decides whether the radio is on instead of its condition.
  internal bool? MirroredOn { get; set; }

  public int Countdown
  {
    get => _chatter.Countdown;
    private set => _chatter.Countdown = value;
  }

  public void Tick(IRadioSoundPlayer? sounds)
  {
    bool on;
    if (MirroredOn is bool mirroredOn)
    {
      on = mirroredOn;
    }
    else
    {
      // An exploded radio has its condition left unevaluated and null passed in its place.
      bool exploded = _isExploded();
      on = RadioChatter.Switched(IsOn, exploded, exploded ? null : _onCondition?.Invoke());
    }

    bool heard = _voice is not null && sounds is not null && sounds.IsPlaying(_voice);
    RadioStep step = _chatter.Step(on, _voice is not null, heard, _random);
    if (step.Silence)
    {
      // The chatter step decides when to silence. It is assumed to ask only when a voice exists
      // and was heard, since only then are sounds and _voice non-null.
      sounds!.Silence(_voice!);
    }

    if (step.Drop)
    {
      _voice = null;
    }

    if (step.Play is int slot)
    {
      // With no sound player the voice becomes null, so the next tick sees no voice.
      _voice = sounds?.Play(_sounds[slot], PositionUnits);
    }

    if (step.Shutdown && sounds is not null)
    {
      sounds.Play(_shutdownSound, PositionUnits);
    }
  }

  internal static RadioRuntime Create(
    DeclaredTask task,
    LevelExpressionRuntime expressions,
    ScriptVarRegistry variables,
    FentaTec.Core.Numerics.IgiRandom random)
  {
    string? onExpression = DeclaredTaskValues.TextOrEmpty(task, "On expression");
    string[] sounds = new string[SoundSlots];
    for (int slot = 0; slot < SoundSlots; slot++)
    {
      sounds[slot] = DeclaredTaskValues.TextOrEmpty(task, $"Radio sound {slot}");
    }

    // The exploded state is read from the script variable "<task name>.isExploded". A missing
    // variable or zero counts as not exploded.
    string explodedSymbol = task.Name + ".isExploded";
    return new RadioRuntime(
      task,
      task.TryGetValue("Position", out object? position) && position is FentaTec.Core.Numerics.Vector3d point
        ? point
        : default,
      string.IsNullOrWhiteSpace(onExpression)
        ? null
        : () => expressions.EvaluateCondition(onExpression, false, task),
      () => variables.TryRead(explodedSymbol, out FentaTec.Scripting.Runtime.QvmValue exploded)
        && exploded.ToInt32() != 0,
      random,
      sounds,
      DeclaredTaskValues.TextOrEmpty(task, "Shutdown sound"));
  }
}
