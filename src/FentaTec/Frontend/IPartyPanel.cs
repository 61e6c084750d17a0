namespace FentaTec.Frontend;

/// <summary>
/// The joined party, polled once a frame and painted by the shell's chrome.
/// </summary>
public interface IPartyPanel
{
	/// <summary>The current party, or null to hide the panel.</summary>
	public PartyView Current { get; }
}
