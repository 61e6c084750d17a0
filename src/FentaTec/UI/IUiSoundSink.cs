namespace FentaTec.UI;

/// <summary>Plays the UI's named sound cues (<c>menu_high</c>, <c>menu_sel</c>, …); the host attaches one to a tree.</summary>
public interface IUiSoundSink
{
    /// <summary>Plays the cue named <paramref name="name"/>; an unknown name plays nothing.</summary>
    void Play(string name);
}
