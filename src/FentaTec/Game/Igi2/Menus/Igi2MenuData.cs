using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.World;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.Igi2.Menus;

/// <summary>Shared helpers of the data-carrying menu windows.</summary>
public static class Igi2MenuData
{
    /// <summary>The init-children listener behind a window's construct time.</summary>
    public static void InitChildren(GameTask window, Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(level);

        // Only children that carry data are visited, and only one level deep; each child forwards
        // further.
        foreach (var child in window.Children.OfType<IIgi2MenuData>())
        {
            child.InitData(level);
        }
    }

    /// <summary>The change-data listener a DATA window fires after a child moves.</summary>
    public static void ChangeChildren(GameTask window, Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(level);

        // Children are told in child order, and each one runs its own set-data script first.
        foreach (var child in window.Children.OfType<IIgi2MenuData>())
        {
            child.ChangeData(level);
        }
    }

    /// <summary>
    /// Evaluates one of the data scripts, compiling and caching it the first
    /// time; false when it compiles to nothing.
    /// </summary>
    public static bool TryRun(
        Igi2LevelRun level,
        ref LevelExpression? compiled,
        string source,
        GameTask owner,
        out double value)
    {
        ArgumentNullException.ThrowIfNull(level);
        ArgumentNullException.ThrowIfNull(owner);

        // The compile happens once per field; changing the source afterwards needs the field reset
        // to null.
        compiled ??= Igi2LevelExpressions.Create(source, owner.Name, level.Natives);

        // An empty script yields false with value 0, and callers keep their previous state.
        if (compiled.IsEmpty)
        {
            value = 0;

            return false;
        }

        value = level.Evaluate(compiled);

        return true;
    }
}
