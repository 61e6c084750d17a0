using System;
using System.Globalization;

namespace FentaTec.Game.Saves;

/// <summary>The fixed rules of the save files and the save screens.</summary>
public static class SaveRules
{
   /// <summary>Slots a profile exposes in the save and load screens.</summary>
   public const int MenuSlots = 5;

   /// <summary>The slot holding the quick-save file.</summary>
   public const int QuickSave = MenuSlots;

   /// <summary>The files a difficulty allows (one file is the quick-save).</summary>
   public static int SavesAllowed(int difficulty) => difficulty switch
   {
      0 => MenuSlots,
      1 => 3,
      _ => 0
   };

   /// <summary>The date-and-time annotation under each save slot.</summary>
   public static string WrittenLabel(DateTime written)
   {
      // Both parts follow the current culture, so the label differs between machines and is only
      // for display.
      return $"({written:d} {written:T})";
   }

   /// <summary>The mission clock of a save, H:MM:SS at thirty ticks a second.</summary>
   public static string MissionTime(int ticks)
   {
      // Integer division drops the partial second; 3725 seconds is 111750 ticks and reads 1:02:05.
      int seconds = ticks / 30;
      // Hours are not wrapped at 24 and are not padded, so long missions still read correctly.
      return string.Create(CultureInfo.InvariantCulture, $"{seconds / 3600}:{seconds % 3600 / 60:00}:{seconds % 3600 % 60:00}");
   }
}
