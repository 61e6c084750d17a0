using FentaTec.Core.Configuration;
using FentaTec.Frontend.Settings;
using FentaTec.UI.Focus;
using FentaTec.UI.Widgets;

namespace FentaTec.Tests.UIKit;

/// <summary>
/// The graphics page's quality rows as the settings screen builds them: a dropdown per group of
/// <see cref="GraphicsMenu"/>, over the stand-ins of a <see cref="SettingsDraft"/>.
/// </summary>
public class GraphicsSettingsTests
{
    private static QualityGroup ShadowQuality =>
        GraphicsMenu.Sections.SelectMany(section => section.Groups).Single(group => group.Caption == "Shadow Quality");

    /// <summary>The group's cvars, registered as the renderer does, holding the High level.</summary>
    private static CVarRegistry RegistryAtHigh()
    {
        var registry = new CVarRegistry();
        CVar.Int("r_shadows", 2048, 0, 8192, registry: registry);
        CVar.Int("r_shadow_cascades", 3, 1, 4, registry: registry);
        CVar.Float("r_shadow_distance", 220f, 10f, 1000f, registry: registry);
        CVar.Float("r_contact_shadows", 0.35f, 0f, 1f, registry: registry);
        CVar.Float("r_shadow_softness", 1.5f, 0f, 8f, registry: registry);
        CVar.Int("r_shadow_accumulate", 16, 1, 64, registry: registry);
        return registry;
    }

    [Fact]
    public void PickingALevelStagesItsValuesAndApplyWritesThemToTheCvars()
    {
        CVarRegistry registry = RegistryAtHigh();
        using var draft = new SettingsDraft(registry);
        var bindings = new List<IDisposable>();
        Dropdown row = QualityBinding.CreateControl(UiKitTestTheme.Create(), draft.Find, ShadowQuality, bindings)!;
        Assert.Equal("High", row.SelectedOption);

        // Right on the focused row steps to the next level.
        Assert.True(row.HandleNavigate(NavDirection.Right));

        Assert.Equal("Ultra", row.SelectedOption);
        Assert.True(draft.HasChanges);
        Assert.True(registry.TryGet("r_shadows", out ICVar? shadows));
        Assert.Equal("2048", shadows.ValueText);

        draft.Commit();

        Assert.False(draft.HasChanges);
        Assert.Equal("4096", shadows.ValueText);
        Assert.True(registry.TryGet("r_shadow_softness", out ICVar? softness));
        Assert.True(softness.MatchesText("3"));
        Assert.Equal(3, QualityBinding.Detect(registry, ShadowQuality));
    }

    [Fact]
    public void AValueOfNoLevelShowsCustomWhichStepsPassOver()
    {
        CVarRegistry registry = RegistryAtHigh();
        Dropdown row = QualityBinding.CreateControl(UiKitTestTheme.Create(), registry, ShadowQuality)!;
        Assert.True(registry.TryGet("r_shadow_cascades", out ICVar? cascades));

        // A console edit that leaves the members matching no level.
        Assert.True(cascades.TrySetText("1", out _));
        Assert.Equal(QualityBinding.CustomOption, row.SelectedOption);

        // Custom is last and cannot be picked: stepping back from the first level wraps past it.
        row.SelectedIndex = 0;
        Assert.Equal("Off", row.SelectedOption);
        row.HandleNavigate(NavDirection.Left);
        Assert.Equal("Ultra", row.SelectedOption);
        Assert.True(registry.TryGet("r_shadows", out ICVar? shadows));
        Assert.Equal("4096", shadows.ValueText);
    }
}
