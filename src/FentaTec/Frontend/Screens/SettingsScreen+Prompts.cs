using FentaTec.UI;
using FentaTec.UI.Kit;
using FentaTec.UI.Widgets;

namespace FentaTec.Frontend.Screens;

internal sealed record SettingsPromptChoice(
    string Caption,
    ButtonAccent Accent,
    Action Chosen);

// A prompt the settings screen shows over its page: a titled message with
// choices, Back firing the last one.
internal sealed record SettingsPrompt(
    SettingsPromptKind Kind,
    string Eyebrow,
    string Title,
    // The prompt's line as a function of the time elapsed since it was shown.
    Func<float, string> Message,
    string BackCaption,
    // Back fires the last of these choices.
    IReadOnlyList<SettingsPromptChoice> Choices,
    // An optional expiry time.
    float? Expires = null)
{
    public SettingsPromptKind Kind { get; init; } = Kind;
    public string Eyebrow { get; init; } = Eyebrow;
    public string Title { get; init; } = Title;
    public Func<float, string> Message { get; init; } = Message;
    public string BackCaption { get; init; } = BackCaption;
    public IReadOnlyList<SettingsPromptChoice> Choices { get; init; } = Choices;
    public float? Expires { get; init; } = Expires;

    // Time elapsed since the prompt was shown.
    public float Elapsed { get; set; }

    /// <summary>
    /// Throws if Choices is empty. Back always acts like picking the last choice, so the last
    /// choice should be the safe one.
    /// </summary>
    public void Back() => Choices[^1].Chosen();
}
