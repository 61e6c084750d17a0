using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

/// <summary>
/// One level's <c>StatusMessage</c> placement: its send expression, text resource and display state.
///
/// <para>
/// The display runs at 30 ticks per second: after nine frames one character is revealed every other frame
/// (a cutscene message shows the whole text at once), then the message holds for its duration plus any
/// extra hold before it finishes.
/// </para>
/// </summary>
internal sealed class StatusMessage
{
    /// <summary>
    /// Snapshot taken by MarkLevelStart; the constructor takes the first one, so a reset without a
    /// later mark restores the initial display state.
    /// </summary>
    private (bool, int, int, bool, int, int, bool, (string, int, int, int)) _start;

    public StatusMessage(
        DeclaredTask owner,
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
        // A very old tick, so any check on time since sending sees the message as sent long ago.
        SentTick = -100000; // "said long ago" until sent
        // -1 marks that the display has not finished.
        FinishedDisplayTick = -1;
        DisplayText = string.Empty;
        MarkLevelStart();
    }

    public DeclaredTask Task { get; }

    public string SendExpression { get; }

    /// <summary>The text resource to display.</summary>
    public string TextResource { get; }

    public bool SendOnce { get; }

    public bool Cutscene { get; }

    /// <summary>Seconds the text is held once shown (any extra hold comes on top).</summary>
    public float Duration { get; }

    public string Sound { get; init; }

    public string Portrait { get; init; }

    public bool IsSent { get; set; }

    public int SendCount { get; set; }

    public int SentTick { get; set; }

    public bool IsFinishedDisplay { get; set; }

    public int FinishedDisplayTick { get; set; }

    public int TicksSinceFinishedDisplay { get; set; }

    public bool IsDisplaying { get; private set; }

    public string DisplayText { get; private set; }

    // Characters past `DisplayText.Length - CharactersRemaining` are not yet displayed.
    public int RevealedCharacters => DisplayText.Length - CharactersRemaining;

    // The display's frame counter: the first nine frames reveal nothing, then one character per two frames.
    public int DisplayFrame { get; private set; }

    private int CharactersRemaining { get; set; }

    private int HoldTicks { get; set; }

    internal void MarkLevelStart()
    {
        _start = (
            IsSent, SendCount, SentTick, IsFinishedDisplay, FinishedDisplayTick, TicksSinceFinishedDisplay,
            IsDisplaying, (DisplayText, DisplayFrame, CharactersRemaining, HoldTicks));
    }

    internal void ResetToLevelStart()
    {
        (bool isSent, int sendCount, int sentTick, bool isFinished, int finishedTick, int ticksSinceFinished,
            bool isDisplaying, (string text, int frame, int remaining, int hold)) = _start;
        IsSent = isSent;
        SendCount = sendCount;
        SentTick = sentTick;
        IsFinishedDisplay = isFinished;
        FinishedDisplayTick = finishedTick;
        TicksSinceFinishedDisplay = ticksSinceFinished;
        IsDisplaying = isDisplaying;
        DisplayText = text;
        DisplayFrame = frame;
        CharactersRemaining = remaining;
        HoldTicks = hold;
    }


    public void BeginDisplay(string text)
    {
        IsDisplaying = true;
        DisplayFrame = 0;
        DisplayText = text;
        IsFinishedDisplay = false;
        TicksSinceFinishedDisplay = 0;

        // a cutscene message shows the whole text at once
        CharactersRemaining = Cutscene ? 0 : text.Length;
        HoldTicks = 0;
    }

    public void StopDisplay()
    {
        IsDisplaying = false;
    }

    /// <summary>Advances the display one tick (30 ticks per second).
    /// <c>extraHoldSeconds</c> is added to the hold once the text is fully shown.
    /// @return true once the display has finished — the caller advances the message cycle.</summary>
    public bool AdvanceDisplay(float extraHoldSeconds)
    {
        // Each part is truncated on its own: Duration 2.5 and extra 0.02 give 75 + 0 = 75 ticks. A
        // negative extra hold counts as zero.
        int maximumHoldTicks = (int)(Duration * 30f)
            + (int)(MathF.Max(0f, extraHoldSeconds) * 30f);
        if (Cutscene)
        {
            // no character reveal; the counter runs until the hold has passed
            if (HoldTicks++ > maximumHoldTicks)
            {
                IsDisplaying = false;
                return true;
            }

            return false;
        }

        if (DisplayFrame >= 9)
        {
            if (CharactersRemaining > 0)
            {
                // one character per two frames...
                if ((DisplayFrame - 9 & 1) == 0)
                {
                    CharactersRemaining--;
                }
            }
            else if (++HoldTicks > maximumHoldTicks)
            {
                // ...then the hold
                IsDisplaying = false;
                return true;
            }
        }

        DisplayFrame++;
        return false;
    }
}
