using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Menus;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.Igi2.Menus;

/// <summary>
/// A data-carrying menu window: its script context is the hosting level's,
/// and child-window init and change callbacks route onto the children.
/// </summary>
public abstract class Igi2MenuWindowTask : MenuWindowTask, IIgi2MenuData
{
    /// <summary>Replays the data window's construct-time init against the hosting level.</summary>
    public virtual void InitData(Igi2LevelRun level)
    {
        // The base window has no data and only forwards to its children.
        Igi2MenuData.InitChildren(this, level);
    }

    /// <summary>Propagates the DATA window's changed variables to the child windows.</summary>
    public virtual void ChangeData(Igi2LevelRun level)
    {
        Igi2MenuData.ChangeChildren(this, level);
    }

    /// <summary>
    /// Evaluates <paramref name="source"/> through its cached compiled
    /// expression; false when it compiles to nothing.
    /// </summary>
    protected bool TryRun(Igi2LevelRun level, ref LevelExpression? compiled, string source, out double value)
    {
        // The cached compile goes into the caller's field, so each script slot needs its own
        // field.
        return Igi2MenuData.TryRun(level, ref compiled, source, this, out value);
    }
}
