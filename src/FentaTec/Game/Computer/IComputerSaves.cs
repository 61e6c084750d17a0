namespace FentaTec.Game.Computer;

/// <summary>
///   <para>The save and battery side of the computer machine, every action the case takes carried by the hosting level rather than by the game.</para>
///   <para>The upload reads the player's progress and the download overwrites it, while the slots, the battery and the case itself stay here for when a level is wrapped again.</para>
/// </summary>
/// <seealso cref="ComputerSaveSlot"/>
/// <seealso cref="ComputerSaveFlow"/>
public interface IComputerSaves
{
    /// <summary>
    ///   <para>The charge the case shows for the servers.</para>
    /// </summary>
    float BatteryLevel { get; }

    /// <summary>
    ///   <para>Whether the case has a free save slot to offer.</para>
    /// </summary>
    bool IsSaveAllowed { get; }

    /// <summary>
    ///   <para>The slot the boot sequence loads the progress from first, for the game to load once the case is quit.</para>
    /// </summary>
    int QuickLoadSlot { get; }

    /// <summary>
    ///   <para>Reads a slot off the card, whether it holds a save and the name and time its save was made under.</para>
    /// </summary>
    (bool Saved, string Info, string When) Slot(int slot);

    /// <summary>
    ///   <para>Takes the current progress and stats into the slot as the upload completes.</para>
    /// </summary>
    void BeginSave(int slot);

    /// <summary>
    ///   <para>Finishes the save into the slot, done once the completed upload has been shown.</para>
    /// </summary>
    void FinishSave(int slot);

    /// <summary>
    ///   <para>Puts a slot's progress behind the fictional case for <see cref="FentaTec.Game.Level.GameLevel.Hosted()" /> to load.</para>
    /// </summary>
    void Load(int slot);

    /// <summary>
    ///   <para>Holds the room's sinks from the key the machine was opened on for the rest of its tick, the screen quitting before any key a pass reads is read.</para>
    /// </summary>
    void FreezeFire();

    /// <summary>
    ///   <para>Puts the case away and gives the room back, like the quit the game runs from the menu.</para>
    /// </summary>
    void QuitComputer();

    /// <summary>
    ///   <para>The charge left once an upload has drained the battery.</para>
    /// </summary>
    float BatteryAfterSave
    {
        // By default this returns BatteryLevel unchanged. An implementation overrides it to report
        // a charge that an upload actually drained.
        get
        {
            return BatteryLevel;
        }
    }
}
