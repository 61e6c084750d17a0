namespace FentaTec.Frontend.Screens;

/// <summary>A confirmation the settings screen is waiting on.</summary>
internal enum SettingsPromptKind
{
    /// <summary>Back / Esc walked away with changes unsaved.</summary>
    Leave,

    /// <summary>Apply committed a change the display did not take.</summary>
    Keep,
}
