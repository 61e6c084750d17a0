using FentaTec.Core.Graphics;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;

namespace FentaTec.UI.Kit;

/// <summary>
/// Icon names for KitIcons.Draw; None is the first member and so the default value.
/// </summary>
public enum KitIcon
{
    None,
    Check,
    Folder,
    Gear,
    Close,
    Minimize,
    Maximize,
    Search,
    Plus,
    ArrowUp,
    ArrowDown,
    ArrowRight,
    ChevronRight,
    Microphone,
    Undo,
    Redo,
    Save,
    Play,
    Pause,
    Stop,
    Select,
    Move,
    Rotate,
    Scale,
    Cube,
    Trash,
    Copy,
    Eye,
    Script,
    Image,
    Sound,
    Person,
    Light,
    Camera,
    Grid,
    Globe,
    Document,
    Hierarchy,
    History,
    Terrain,
    Graph,
    ArrowLeft,
    Star,
    Target,
    Sliders,
    Archive,
    Power,
    Lock,
    Refresh,
    Pencil,
    Info,
    Warning,
    People,
    Keyboard
}
