/*
 * Declares the save and load operations a caller needs: battery and permission state, the
 * quick-load slot, per-slot status tuples, and save, load and exit actions.
 */
namespace FentaTec.Game.Igi2.Computer;

public interface IIgi2ComputerSaves
{
    float BatteryLevel { get; }
    bool IsSaveAllowed { get; }
    int QuickLoadSlot { get; }
    (bool IsFree, string Time, string Name) Slot(int slot);

    void BeginSave(int slot);
    void FinishSave(int slot);
    void Load(int slot);
    void FreezeFire();
    void QuitComputer();
}
