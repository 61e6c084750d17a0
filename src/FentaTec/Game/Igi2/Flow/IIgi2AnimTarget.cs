namespace FentaTec.Game.Igi2.Flow;

/// <summary>A task that takes the bone transform written for one pass.</summary>
public interface IIgi2AnimTarget
{
    /// <summary>Applies one pass's transform.</summary>
    void UpdateAnimData(Igi2AnimUpdate update);
}
