using FentaTec.Game.Igi2.Config;
using FentaTec.Game.Igi2.Saves;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.Menus;

/// <summary>Registers the shell's engine-level menu natives.</summary>
public static class Igi2MenuNatives
{
    public const string CrossHair = "crosshair.spr";
    public const string ThickCrossHair = "crosshair-t.spr";

    /// <summary>The audio backends offered by the options screen.</summary>
    public static IReadOnlyList<string> SoundProviders { get; } = ["FentaTec"];

    /// <summary>
    /// Runs a side effect and hands the script the zero value every void-like native returns.
    /// </summary>
    private static QvmValue Done(System.Action action)
    {
        action();
        return QvmValue.Zero;
    }

    /// <summary>Binds every engine-level menu native to the <paramref name="menu"/>.</summary>
    public static void Register(
        NativeRegistry natives, Igi2ScriptFunctions functions, Igi2InGameMenu menu,
        Igi2GameConfig config, Igi2SoundMix mix, Igi2SaveSession saves)
    {
        // functions is not checked here; it is passed straight through to every registration.
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentNullException.ThrowIfNull(menu);
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(mix);
        ArgumentNullException.ThrowIfNull(saves);

        // Every native below goes through this helper so the argument count and function table
        // stay consistent.
        void Column(string name, Igi2ScriptFunction function, int arguments)
            => Igi2ScriptCall.Register(natives, functions, name, function, arguments);

        // The game mode is always reported as zero.
        Column("Game_GetGameMode", _ => QvmValue.FromInt32(0), 0);

        // Music/SFX sliders apply straight to the mix.
        Column("Game_SetMusicVolume", c => Done(() => mix.MusicVolume = c.GetSingle(0)), 1);
        Column("Game_SetSFXVolume", c => Done(() => mix.EffectsVolume = c.GetSingle(0)), 1);

        // Re-apply the active profile's stored levels.
        Column("Game_UpdateVolume", _ => Done(() =>
        {
            // Without an active profile the mix keeps whatever levels the sliders last set.
            Igi2PlayerProfile? active = config.Active;
            if (active is not null)
            {
                mix.MusicVolume = active.Music.Volume;
                mix.EffectsVolume = active.SoundEffects.Volume;
            }
        }), 0);

        // The cross-hair choice fills the selector by name; the active one is the stored flag.
        Column("Config_GetCrossHairs", _ => Done(() =>
        {
            menu.AddItem(new Igi2MenuItem(CrossHair, 0));
            menu.AddItem(new Igi2MenuItem(ThickCrossHair, 1));
        }), 0);
        // Only an explicitly true flag selects the thick cross-hair; a missing profile or false
        // flag yields 0, matching the ids given above.
        Column("Config_GetActiveCrossHair", _ => QvmValue.FromInt32(config.Active?.ThickCrossHair == true ? 1 : 0), 0);

        // The active profile's cross-hair colour and alpha go to the menu's picture.
        Column("Config_GetRGBA", _ => Done(() =>
        {
            Igi2PlayerProfile? active = config.Active;
            if (active is not null)
            {
                menu.SetPictureColour((active.CrossHairColour.Red, active.CrossHairColour.Green,
                    active.CrossHairColour.Blue, active.CrossHairAlpha));
            }
        }), 0);

        Column("Config_Fill3DProviderScrollListBox", _ => Done(() =>
        {
            for (int index = 0; index < SoundProviders.Count; index++)
            {
                // Each provider's id is its list index, so the options screen's selection maps
                // straight back into SoundProviders.
                menu.AddItem(new Igi2MenuItem(SoundProviders[index], index));
            }
        }), 0);

        // The save game listings and loads come from the session's slot set.
        Column("Game_GetNumberOfValidSaveGames", c =>
        {
            Igi2SaveSlots? slots = saves.Slots;
            if (slots is null)
            {
                return QvmValue.FromInt32(0);
            }

            FentaTec.Game.Saves.SaveOwner owner = saves.Owner with { Mission = c.GetInt32(0) };
            // The owner is a copy taken from the session, so setting its mission here scopes the
            // count to the script's argument without changing the session's own owner.
            return QvmValue.FromInt32(slots.CountValid(owner));
        }, 1);
        Column("Game_FillSaveGameScrollListBox", _ => Done(() =>
        {
            // With no slot set, the list still offers a single restart entry, shown as a
            // translated path and carrying the slot 12345678.
            foreach (Igi2SaveListing listing in saves.Slots?.Listings(saves.Owner, saves.Translate)
                ?? [new Igi2SaveListing(12345678, "menusystem/Restart Mission", IsTranslated: true)])
            {
                menu.AddItem(new Igi2MenuItem(listing.Text, listing.Slot, listing.IsTranslated));
            }
        }), 0);
        Column("Game_SetMenuLoadFromSlot", c => Done(() => saves.SetMenuLoadSlot(c.GetInt32(0))), 1);
        // With no slot set or no save found, the script gets 12345678 as the slot, the same value
        // the restart entry carries.
        Column("Game_GetNewestSaveGameSlot", _ =>
            QvmValue.FromInt32(saves.Slots is not null && saves.Slots.TryFindNewest(saves.Owner, out int slot)
                ? slot : 12345678), 0);

        // The multiplayer natives share the same registry and menu, so they are bound last as part
        // of one registration.
        Igi2MultiplayerNatives.Register(natives, functions, menu);
    }
}
