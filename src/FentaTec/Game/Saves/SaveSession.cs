namespace FentaTec.Game.Saves;

/// <summary>The save and load that the in-game menu asked for, waiting for the run loop.</summary>
public class SaveSession
{
    private int _pendingLoadSlot = -1;

    /// <summary>The slot a load is pending on, -1 when none is.</summary>
    public int PendingLoadSlot
    {
        get => _pendingLoadSlot;
        // A load asked for while the save lock is held is dropped rather than queued.
        set => _pendingLoadSlot = SaveGameLock.IsHeld ? -1 : value;
    }

    /// <summary>Takes the pending load slot, -1 clears it. A save in progress claims the file first.</summary>
    public int TakePendingLoadSlot()
    {
        // The slot is cleared even when the lock blocks it, so a blocked load is dropped and not
        // retried.
        int slot = SaveGameLock.IsHeld ? -1 : _pendingLoadSlot;
        _pendingLoadSlot = -1;
        return slot;
    }
}
