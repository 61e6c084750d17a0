namespace FentaTec.Game.Igi1.Player;

using FentaTec.Game.Igi1.Weapons;
using FentaTec.Game.Player;

/// <summary>The player's hit points, hit zones and the screen flashes.</summary>
public sealed class Igi1PlayerLife
{
	/// <summary>1.0 unless tuning says otherwise, and difficulty then scales per hit.</summary>
	public float MaximumHealth { get; set; } = 1f;
	public float DeltaTranslationScale { get; set; } = 1.75f;
	public float ElectricFenceDose { get; set; } = 0.5f;
	public HumanHealth Health { get; private set; } = new(HumanHitZoneTable.Player, 1f);

	/// <summary>A hit is answered with a red flash over the playfield rather than a jolt of the camera.</summary>
	public HumanDamageFlash DamageFlash { get; private set; } = new();

	public FlashbangScreenFlash FlashbangFlash { get; private set; } = new();

	/// <summary>True once the player is dead.</summary>
	public bool IsDead { get; set; }

	public int HitQuietUntil { get; set; }

	public void Reset(int difficulty)
	{
		// Reset goes back to default tuning; StartFresh alone keeps any tuned maximum.
		MaximumHealth = 1f; ElectricFenceDose = 0.5f;
		StartFresh(difficulty);
	}

	/// <summary>Full hit points, the difficulty scale applied and both flashes empty.</summary>
	public void StartFresh(int difficulty)
	{
		// Health is rebuilt, not refilled, so the difficulty damage scale is set again each time.
		Health = new(HumanHitZoneTable.Player, MaximumHealth) { DamageScale = HumanHealth.DifficultyDamageScale(difficulty) };
		IsDead = false;
		DamageFlash = new(); FlashbangFlash = new();
	}

	public void ClearDamageFlash() => DamageFlash = new();

	/// <summary>Overrides the hit points for a tuning pack, keeping the difficulty scale.</summary>
	public void Tune(HumanPlayerParameters tuning, int difficulty)
	{
		ArgumentNullException.ThrowIfNull(tuning);
		DeltaTranslationScale = tuning.DeltaTranslationScale;
		MaximumHealth = tuning.MaximumHealth;
		ElectricFenceDose = tuning.ElectricFenceDose;
		// Health restarts full at the tuned maximum, but IsDead and both flashes are left as they
		// were.
		Health = new(HumanHitZoneTable.Player, MaximumHealth) { DamageScale = HumanHealth.DifficultyDamageScale(difficulty) };
	}
}
