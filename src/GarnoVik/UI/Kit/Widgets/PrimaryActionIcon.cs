/*
 * Declares four primary action icon kinds, numbered 0 to 3 by declaration order, so reordering the
 * members changes their underlying integers.
 */
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Input;
using GarnoVik.Core.Scenes.Overlay.Animation;
using GarnoVik.UI.Animation;
using GarnoVik.UI.Animation.Types;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Input;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Text;
using GarnoVik.UI.Widgets;

namespace GarnoVik.UI.Kit.Widgets;

public enum PrimaryActionIcon
{
    Arrow,
    Play,
    Download,
    Pause
}
