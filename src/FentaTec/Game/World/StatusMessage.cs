/*
 * Holds one status message's configuration and its send and display state, and steps a progressive
 * text reveal. BeginDisplay restarts the reveal, AdvanceDisplay is called once per tick until it
 * returns true, and StopDisplay halts early. MarkLevelStart copies the mutable state into _start,
 * and ResetToLevelStart copies it back. Exchange serializes the live state by routing it through
 * that same snapshot tuple, then restores the real level-start snapshot.
 */
using FentaTec.Engine.Tasks;
using FentaTec.Game.Saves;

namespace FentaTec.Game.World;

/// <summary>
/// CTaskStatusMessage — sends a translated status text overlay when its
/// SEND expression evaluates true. Owns a per-message playback record for
/// the text renderer.
/// </summary>
internal sealed class StatusMessage : IExchangedState
{
    public StatusMessage(
        GameTask owner,
        string sendExpression,
        string textResource,
        bool sendOnce,
        bool cutscene,
        float duration)
    {
        Task = owner;
        SendExpression = sendExpression;
        TextResource = textResource;
        SendOnce = sendOnce;
        Cutscene = cutscene;
        Duration = duration;
        Sound = string.Empty;
        Portrait = string.Empty;
        SentTick = -100000;
        FinishedDisplayTick = -1;
        DisplayText = string.Empty;
        // Runs after every field above is set, so the first level-start snapshot records these
        // initial values. Sound and Portrait are init-only, are applied after the constructor, and
        // are not part of the snapshot.
        MarkLevelStart();
    }

    public GameTask Task { get; }

    /// <summary>SEND condition (e.g. <c>ismission(102) &amp;&amp; timecond(0,45)</c>).</summary>
    public string SendExpression { get; }

    public string TextResource { get; }

    public bool SendOnce { get; }

    public bool Cutscene { get; }

    public float Duration { get; }

    public string Sound { get; init; }

    /// <summary>Optional interface portrait resource shown with the text window.</summary>
    public string Portrait { get; init; }

    public bool IsSent { get; set; }

    public int SendCount { get; set; }

    public int SentTick { get; set; }

    public bool IsFinishedDisplay { get; set; }

    public int FinishedDisplayTick { get; set; }

    public int TicksSinceFinishedDisplay { get; set; }

    private (bool IsSent, int SendCount, int SentTick, bool IsFinishedDisplay,
            int FinishedDisplayTick, int TicksSinceFinishedDisplay, bool IsDisplaying,
            (string Text, int Frame, int CharactersRemaining, int HoldTicks) Display) _start;

    internal void MarkLevelStart() => _start = (IsSent, SendCount, SentTick, IsFinishedDisplay,
        FinishedDisplayTick, TicksSinceFinishedDisplay, IsDisplaying,
        (DisplayText, DisplayFrame, CharactersRemaining, HoldTicks));

    internal void ResetToLevelStart()
    {
        (IsSent, SendCount, SentTick, IsFinishedDisplay,
            FinishedDisplayTick, TicksSinceFinishedDisplay, IsDisplaying,
            (string text, int frame, int remaining, int hold)) = _start;
        DisplayText = text;
        DisplayFrame = frame;
        CharactersRemaining = remaining;
        HoldTicks = hold;
    }

    void IExchangedState.Exchange(StateExchange exchange)
    {
        // Preserve the level-start snapshot; serialize only the task-owned mutable
        // display/send state.
        var identity = _start;
        MarkLevelStart();
        // Tuple elements evaluate left to right, so reads and writes always visit the fields in
        // this fixed order. When reading, each element takes the stored value instead of the
        // current one.
        _start = (
            exchange.Bool(_start.IsSent), exchange.Int(_start.SendCount), exchange.Int(_start.SentTick),
            exchange.Bool(_start.IsFinishedDisplay), exchange.Int(_start.FinishedDisplayTick),
            exchange.Int(_start.TicksSinceFinishedDisplay), exchange.Bool(_start.IsDisplaying),
            (exchange.Text(_start.Display.Text), exchange.Int(_start.Display.Frame),
             exchange.Int(_start.Display.CharactersRemaining), exchange.Int(_start.Display.HoldTicks)));
        // Only on read: copies the freshly read values into the live properties.
        if (exchange.IsReading)
            ResetToLevelStart();
        _start = identity;
    }

    internal static StatusMessage? ExchangeTransient(StateExchange exchange, StatusMessage? message)
    {
        // Duration and portrait are exchanged before the object is chosen, because a read must
        // know them to build a new message.
        float duration = exchange.Real(message?.Duration ?? 0);
        string portrait = exchange.Text(message?.Portrait ?? string.Empty);
        // On read, or when no message exists, builds a bare message with a null owner, sendOnce
        // true and cutscene false; the initializer sets Portrait after the constructor runs.
        StatusMessage target = exchange.IsReading || message is null
            ? new StatusMessage(null!, string.Empty, string.Empty, true, false, duration)
            { Portrait = portrait }
            : message;
        ((IExchangedState)target).Exchange(exchange);
        return target;
    }

    /// <summary>Begin progressive text display for this window.</summary>
    public void BeginDisplay(string text)
    {
        IsDisplaying = true;
        DisplayFrame = 0;
        DisplayText = text;
        IsFinishedDisplay = false;
        TicksSinceFinishedDisplay = 0;
        // A cutscene shows the whole text at once, so RevealedCharacters equals the text length.
        CharactersRemaining = Cutscene ? 0 : text.Length;
        HoldTicks = 0;
    }

    public void StopDisplay()
    {
        IsDisplaying = false;
    }

    /// <returns>true when this message is complete and display should stop.</returns>
    public bool AdvanceDisplay(float extraHoldSeconds)
    {
        // Converts seconds at 30 ticks each, truncating each part separately, with negative extra
        // time treated as zero. For example, Duration 2.5 and extra 1 give 75 + 30 = 105.
        int holdTicks = (int)(Duration * 30f) + (int)(MathF.Max(0f, extraHoldSeconds) * 30f);
        if (Cutscene)
        {
            // Post-increment compares the old value, so with holdTicks 105 this returns true on
            // the 107th call.
            if (HoldTicks++ > holdTicks)
            {
                IsDisplaying = false;
                return true;
            }
            return false;
        }

        // Frames 0–8 reveal nothing. From frame 9 one character appears on every other frame (9,
        // 11, 13, …), so four characters are all shown by frame 15. The hold count starts on the
        // next frame.
        if (DisplayFrame >= 9)
        {
            if (CharactersRemaining > 0)
            {
                if (((DisplayFrame - 9) & 1) == 0)
                    CharactersRemaining--;
            }
            else if (++HoldTicks > holdTicks)
            {
                IsDisplaying = false;
                return true;
            }
        }
        DisplayFrame++;
        return false;
    }

    public string DisplayText { get; private set; }

    public int RevealedCharacters => DisplayText.Length - CharactersRemaining;

    public int DisplayFrame { get; private set; }

    public bool IsDisplaying { get; private set; }

    private int CharactersRemaining { get; set; }

    private int HoldTicks { get; set; }
}
