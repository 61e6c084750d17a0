using System.Collections.Generic;

namespace FentaTec.Game.Computer;

/// <summary>
///   <para>Where a computer screen is in its save menu and the slots a replayed pass reads off the card.</para>
///   <para>The machine reads the five slots from the card whenever a slot menu opens, so a pass reads them through <see cref="IComputerSaves.Slot(int)"/> then.</para>
/// </summary>
/// <seealso cref="ComputerSaveSlot"/>
/// <seealso cref="ComputerSaveState"/>
public sealed class ComputerSaveFlow
{
    /// <summary>
    ///   <para>The save slots a menu lists.</para>
    /// </summary>
    public const int Slots = 5;

    /// <summary>
    ///   <para>How much of the save an upload adds each tick until the bar fills.</para>
    /// </summary>
    public const float UploadStep = 0.01f;

    /// <summary>
    ///   <para>The ticks a completed upload shows before the computer buzzes and the room comes back.</para>
    /// </summary>
    public const int CompleteTicks = 30;

    /// <summary>
    /// The array is indexed directly by slot number, so it always holds exactly Slots entries.
    /// Entries stay default until a slot menu first reads the card.
    /// </summary>
    private readonly ComputerSaveSlot[] _slots = new ComputerSaveSlot[Slots];
    private ComputerSaveState _request;
    /// <summary>
    /// This counts down only while State is Complete, and it is set to CompleteTicks when that
    /// state is entered.
    /// </summary>
    private int _completeTicks;
    /// <summary>
    /// This guards FinishSave and QuitComputer so that they fire once per opening, even though
    /// Complete keeps being re-run after the countdown.
    /// </summary>
    private bool _finished;

    /// <summary>
    ///   <para>The computer's saves and battery, every action taken through them instead of through the game.</para>
    /// </summary>
    public IComputerSaves? Saves { get; set; }

    /// <summary>
    ///   <para>The menu the replayed keys have reached.</para>
    /// </summary>
    public ComputerSaveState State { get; private set; }

    /// <summary>
    ///   <para>The slot an upload took, keeping the highlight while the bar then fills.</para>
    /// </summary>
    public int ChosenSlot { get; private set; }

    /// <summary>
    ///   <para>How much of the save the machine holds, from nothing to all of it.</para>
    /// </summary>
    public float UploadProgress { get; private set; }

    /// <summary>
    ///   <para>The battery charge the servers are shown.</para>
    /// </summary>
    public float Battery { get; private set; }

    /// <summary>
    ///   <para>The slots the card holds, read afresh at each menu.</para>
    /// </summary>
    public IReadOnlyList<ComputerSaveSlot> SlotLabels => _slots;

    /// <summary>
    ///   <para>Whether the fictional case has the space to hold a new save.</para>
    /// </summary>
    /// <value><c>false</c> with no saves wired at all.</value>
    public bool IsSaveAllowed => Saves?.IsSaveAllowed ?? false;

    /// <summary>
    ///   <para>The slot the machine loads from first at boot.</para>
    /// </summary>
    public int QuickLoadSlot => Saves?.QuickLoadSlot ?? 0;

    /// <summary>
    ///   <para>Starts a screen towards its main menu, reading the battery afresh.</para>
    /// </summary>
    public void Open()
    {
        State = ComputerSaveState.None;
        _request = ComputerSaveState.Main;
        _finished = false;
        Battery = Saves?.BatteryLevel ?? 0f;
    }

    /// <summary>
    ///   <para>Advances the menu a tick along, holding the requests made since the last one.</para>
    /// </summary>
    /// <returns><c>true</c> while the menu read the tick.</returns>
    /// <remarks>
    ///   <para>The bar moves while its state is on, then the completion stays up before the computer buzzes and the room comes back. The slots are re-read on the ticks a slot menu is shown, so a replayed press reads the card as it stands then.</para>
    /// </remarks>
    public bool Run()
    {
        // The bar advances before the pending request is applied, so a tick that enters Uploading
        // does not also step it. At 0.01 per tick, a full bar takes about 100 ticks.
        if (State == ComputerSaveState.Uploading)
        {
            UploadProgress += UploadStep;
            if (UploadProgress >= 1f)
            {
                // The value is capped so that float drift past 1 never shows, and Complete is only
                // requested here. It takes effect further down this same tick.
                UploadProgress = 1f;
                _request = ComputerSaveState.Complete;
            }
        }

        if (State == ComputerSaveState.Complete)
        {
            // Once the countdown reaches zero, later ticks fall through here but do nothing more,
            // because _finished is already set.
            if (_completeTicks <= 0)
            {
                if (!_finished)
                {
                    _finished = true;
                    Saves?.FinishSave(ChosenSlot);
                    Saves?.QuitComputer();
                }
            }
            else
            {
                _completeTicks--;
            }
        }

        // With no request pending, the tick reports false. The upload and completion work above
        // still ran.
        if (_request == ComputerSaveState.None)
        {
            return false;
        }

        // The request is consumed here, so only the last request made since the previous tick
        // takes effect.
        State = _request;
        _request = ComputerSaveState.None;
        switch (State)
        {
            case ComputerSaveState.Upload:
            case ComputerSaveState.Download:
                // The slots are re-read each time an Upload or Download menu is entered. For
                // Upload, this can itself request Uploading into the first free slot.
                ReadSlots();
                break;
            case ComputerSaveState.Uploading:
                UploadProgress = 0f;
                break;
            case ComputerSaveState.Complete:
                _completeTicks = CompleteTicks;
                // The save starts and the battery is re-read when Complete is entered, so the
                // battery shown is the charge after BeginSave.
                Saves?.BeginSave(ChosenSlot);
                Battery = Saves?.BatteryLevel ?? 0f;
                break;
        }

        return true;
    }

    /// <summary>
    ///   <para>Goes to the slots a save is taken into.</para>
    /// </summary>
    /// <returns><c>false</c> with the battery already at zero, so the replayed press makes the same mark.</returns>
    public bool Upload()
    {
        // With no charge, no request is made, so the menu stays where it was.
        if (Battery > 0f)
        {
            _request = ComputerSaveState.Upload;
            return true;
        }

        return false;
    }

    /// <summary>
    ///   <para>Goes to the slots a save is read back from.</para>
    /// </summary>
    public void Download() => _request = ComputerSaveState.Download;

    /// <summary>
    ///   <para>Leaves the slots for the menu they came from.</para>
    /// </summary>
    public void Cancel() => _request = ComputerSaveState.Main;

    /// <summary>
    ///   <para>Takes the save into the occupied slot the menu asked about and goes on to upload it.</para>
    /// </summary>
    public void Overwrite() => _request = ComputerSaveState.Uploading;

    /// <summary>
    ///   <para>Leaves the occupied slot it was asked about untouched and goes back to the upload slots.</para>
    /// </summary>
    public void Keep() => _request = ComputerSaveState.Upload;

    /// <summary>
    ///   <para>Takes the room into the slot a key was read in, from the screen's slot menu.</para>
    /// </summary>
    /// <returns>Whether the slot took the save at once, or the menu asks first for an occupied slot.</returns>
    /// <remarks>
    ///   <para>The game itself works out whether the slot is free anywhere it is shown, before a key is read, so this works out the same.</para>
    /// </remarks>
    public ComputerSaveChoice Choose(int slot)
    {
        // The screen quits at once, so no key fired while the slots open is read.
        Saves?.FreezeFire();
        // An out-of-range slot counts as occupied, so in Upload it asks to overwrite and in
        // Download it is passed to Load.
        bool free = slot >= 0 && slot < Slots && _slots[slot].IsFree;
        if (State == ComputerSaveState.Upload)
        {
            // The slot is recorded before the state changes, because BeginSave and FinishSave
            // later use ChosenSlot.
            ChosenSlot = slot;
            _request = free ? ComputerSaveState.Uploading : ComputerSaveState.Overwrite;
            return free ? ComputerSaveChoice.Upload : ComputerSaveChoice.Overwrite;
        }

        // Outside the Upload and Download menus, a choice does nothing beyond the FreezeFire call
        // above.
        if (State != ComputerSaveState.Download)
        {
            return ComputerSaveChoice.None;
        }

        if (free)
        {
            // Nothing to read from the empty slot, so the screen stays up for another go.
            return ComputerSaveChoice.Empty;
        }

        Saves?.Load(slot);
        Saves?.QuitComputer();
        return ComputerSaveChoice.Download;
    }

    /// <summary>
    ///   <para>Reads every slot on the card whenever a slot menu is opened.</para>
    ///   <para>The upload stops on the first empty slot it reads, so a card that is full takes nothing.</para>
    /// </summary>
    private void ReadSlots()
    {
        bool stop = false;
        for (int i = 0; i < Slots; i++)
        {
            (bool held, string name, string when) = Saves?.Slot(i) ?? (false, string.Empty, string.Empty);
            _slots[i] = new ComputerSaveSlot(i, !held, held ? name : string.Empty, held ? when : string.Empty);
            // Only the first free slot is taken, and only in the Upload menu. A full card leaves
            // the request untouched.
            if (!stop && State == ComputerSaveState.Upload && !held)
            {
                ChosenSlot = i;
                _request = ComputerSaveState.Uploading;
                stop = true;
            }
        }
    }
}
