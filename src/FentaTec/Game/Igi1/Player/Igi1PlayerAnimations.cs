namespace FentaTec.Game.Igi1.Player;

using FentaTec.Core.Diagnostics;
using FentaTec.Formats.Animation;

/// <summary>The two skeletal animation sets the player runs on.</summary>
public sealed partial record Igi1PlayerAnimations(BoneAnimationSet Body, BoneAnimationSet ViewRig)
{
	public const string BodySetName = "000.iff";
	public const string ViewRigSetName = "005.iff";

	/// <summary>
	/// Both sets are read eagerly, and each carries the reason its absence matters for logging.
	/// </summary>
	public static Igi1PlayerAnimations Read(string gameRoot, IFentaTecLogger logger)
	{
		ArgumentException.ThrowIfNullOrEmpty(gameRoot);
		ArgumentNullException.ThrowIfNull(logger);
		return new(ReadSet(gameRoot, BodySetName, "the player cannot walk", logger),
			ReadSet(gameRoot, ViewRigSetName, "no weapon can be held", logger));
	}

	/// <summary>
	/// One set from the game's common animations; a set that is missing or does not parse is
	/// logged with what its absence costs, and stops the read.
	/// </summary>
	private static BoneAnimationSet ReadSet(string gameRoot, string name, string consequence, IFentaTecLogger logger)
	{
		string path = Path.Combine(gameRoot, "common", "anims", name);
		try
		{
			return AnimationSetExtensions.Extend(FentaTec.Formats.AssetFormatProfile.Igi1, BoneAnimationSet.Read(File.ReadAllBytes(path)));
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or FentaTec.Formats.Iff.IffFormatException)
		{
			logger.Error("Player", $"{path} could not be read, so {consequence}.", e);
			throw;
		}
	}
}
