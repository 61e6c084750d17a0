/*
 * Binds tasks to ids in a task tree. A free preferred id is used when there is one; otherwise a
 * spare id is handed out, counting down from TopId.
 */
using System;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Level;

public sealed class GuestTaskIds
{
    public const int TopId = 0x0FFF;
    private readonly TaskTree _tasks;
    private int _spare = TopId;

    public GuestTaskIds(TaskTree tasks)
    {
        _tasks = tasks ?? throw new ArgumentNullException(nameof(tasks));
    }

    public void Bind(GameTask task, int preferred)
    {
        ArgumentNullException.ThrowIfNull(task);
        // A negative preferred id goes straight to the spare ids.
        if (preferred >= 0 && _tasks.FromId(preferred) is null && _tasks.TryBindId(preferred, task))
        {
            return;
        }

        // Skips ids already in use. With 0x0FFF and 0x0FFE taken, the loop stops at 0x0FFD, binds
        // it and leaves _spare at 0x0FFC.
        while (_tasks.FromId(_spare) is not null)
        {
            _spare--;
        }

        _tasks.TryBindId(_spare--, task);
    }
}
