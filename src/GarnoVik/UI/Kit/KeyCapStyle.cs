/*
 * Declares two plain enums: a two-value key-cap style and the set of kit icon names.
 */
namespace GarnoVik.UI.Kit;

public enum KeyCapStyle
{
    Header,
    Footer
}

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
    ChevronRight
}
