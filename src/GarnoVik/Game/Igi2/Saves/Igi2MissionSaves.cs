using System;
using System.Collections.Generic;
using System.IO;
using GarnoVik.Core.Content;
using GarnoVik.Engine.Tasks;
using GarnoVik.Game.Igi2.Flow;
using GarnoVik.Game.Igi2.Interaction;
using GarnoVik.Game.Igi2.Player;
using GarnoVik.Game.Player;

namespace GarnoVik.Game.Igi2.Saves;

/// <summary>
/// The mission save store: the save and load of the named checkpoint files, the save-game battery that counts them down, and the hand-over that carries weapons and gear into the
/// next mission. One per active mission; the engine reaches it through the mission's <see cref="ITitleSaveGames"/>.
/// </summary>
public sealed class Igi2MissionSaves(Igi2SaveSlots slots, Func<Igi2SaveOwner> owner, Igi2LevelRun level, Igi2HumanPlayer player) : ITitleSaveGames
{
	/// <summary>The mission's cap on saves for a difficulty.</summary>
	public static int SavesAllowed(int difficulty) => difficulty switch
	{
		0 => 5,
		1 => 3,
		_ => 0,
	};

	/// <summary>The glass the mission has broken, also what a save records.</summary>
	public Igi2GlassContainer? Glass { get; set; }

	/// <summary>The slot store underneath the menu rows.</summary>
	public Igi2SaveSlots SlotStore => slots;

	/// <inheritdoc />
	public IReadOnlyList<ModReference> PlayedMods { get; init; } = [];

	/// <summary>The save owner for the current difficulty and mission.</summary>
	public Igi2SaveOwner Owner => owner();

	/// <inheritdoc />
	public IReadOnlyList<TitleSaveSlot> Slots
	{
		// The rows are rebuilt on every read, for the difficulty that holds at that moment, so a
		// change of difficulty changes how many rows there are.
		get
		{
			var whose = owner();
			var rows = new List<TitleSaveSlot>();
			for (int slot = 0; slot < Igi2SaveSlots.AvailableSlots(whose.Difficulty); slot++)
			{
				var info = slots.Check(whose, slot);
				// What the slot recorded that this very session lacks.
				var missing = info.IsValid ? ModReference.Missing(ModReference.ReadList(ModsFile(whose, slot)), PlayedMods) : [];
				// A slot that is empty or stale gets a blank time and a null mod list, so a null
				// list means nothing to warn about, never an empty list.
				rows.Add(new(slot, info.IsValid, info.IsValid ? Igi2SaveSlots.MissionTime(info.Ticks) : string.Empty, missing.Count > 0 ? missing : null));
			}
			return rows;
		}
	}

	/// <inheritdoc />
	public int SavesLeft => Math.Max(SavesAllowed(owner().Difficulty) - player.SavesUsed, 0);

	/// <inheritdoc />
	public bool Save(int slot)
	{
		var whose = owner();
		// A save is counted only after the cap and the slot range both pass, and it is counted
		// even when the write then fails.
		if (SavesLeft <= 0 || slot < 0 || slot >= Igi2SaveSlots.AvailableSlots(whose.Difficulty))
			{ return false; }
		player.SavesUsed++;
		// Saves while no glass is set pass null through as the glass record.
		return Recorded(whose, slot, slots.Save(whose, slot, level.Root, player.MissionTime, Glass));
	}

	/// <inheritdoc />
	public bool Write(int slot) => slot >= 0 && slot < 5 && Recorded(owner(), slot, slots.Save(owner(), slot, level.Root, player.MissionTime, Glass));

	/// <inheritdoc />
	public (bool Exists, string? Mission, string? Date) SlotLabel(int slot, Func<string, string> translate)
	{
		ArgumentNullException.ThrowIfNull(translate);
		var whose = owner();
		var info = slots.Check(whose, slot);
		if (!info.IsValid)
			{ return (false, string.Empty, string.Empty); } // A file from an older save version does not count as a save.
		var stamp = File.GetLastWriteTime(slots.PathOf(Igi2SaveSlots.SlotFileName(whose, slot)));
		return (true, $"{translate("menusystem/Mission Time")}: {Igi2SaveSlots.MissionTime(info.Ticks)}", $"({stamp:d} {stamp:T})");
	}

	/// <inheritdoc />
	public float BatteryLevel
	{
		get
		{
			int total = SavesAllowed(owner().Difficulty);
			// With a cap of 0 the battery reads empty rather than dividing by zero. With a cap of
			// 5 and 2 used it reads 0.6; using more saves than the cap stays at 0.
			return total > 0 ? Math.Max((float)(total - player.SavesUsed) / total, 0) : 0;
		}
	}

	/// <inheritdoc />
	public bool Load(int slot)
	{
		if (!slots.Load(owner(), slot, level.Root, level.Natives, level.Functions, Glass).IsValid)
			{ return false; }
		// Only a load that succeeds is counted.
		player.GameLoads++;
		return true;
	}

	/// <summary>Loads the carry-over save into the mission, for a task that carries its weapons over.</summary>
	public bool LoadCarryOver(Igi2HumanPlayerTask task)
	{
		ArgumentNullException.ThrowIfNull(task);
		return task.CarryOverWeapons && slots.LoadCarryOver(owner(), level.Root, level.Natives, level.Functions).IsValid;
	}

	/// <inheritdoc />
	public bool SaveCarryOver(GameTask task, int nextMission)
	{
		// A dead player carries nothing over.
		if (player.IsDead)
			{ return false; }
		// The carry-over is filed under the next mission, with the difficulty of the current
		// owner.
		return slots.SaveCarryOver(owner() with { Mission = nextMission }, task);
	}

	/// <summary>Where a slot's mod list beside its save file lives; the file itself holds the world state.</summary>
	private string ModsFile(Igi2SaveOwner whose, int slot) => slots.PathOf(Igi2SaveSlots.SlotFileName(whose, slot)) + ".mods.json";

	/// <summary>Records a written slot's mod list. Best effort: every read treats a missing list as none recorded.</summary>
	private bool Recorded(Igi2SaveOwner whose, int slot, bool written)
	{
		// A failed save writes no mod list, so an older list beside the slot stays as it was.
		if (written)
			{ try { ModReference.WriteList(ModsFile(whose, slot), PlayedMods); } catch (IOException) { } catch (UnauthorizedAccessException) { } } // Unwritable means every read simply reports none recorded.
		return written;
	}
}
