using FentaTec.Game.Igi2;
using FentaTec.Game.Igi2.Player;
using FentaTec.Game.Igi2.World;
using FentaTec.Host.Titles;
using FentaTec.Presentation.Igi2;

namespace FentaTec.Desktop;

internal sealed partial class DesktopTitleCatalog
{
    /// <summary>Title 2: its runtime, presentation, world builder, mission table and gameplay.</summary>
    static partial void AddTitle2(TitleRegistry registry) => registry.Register(new TitlePackage(
        new Igi2Runtime(),
        new Igi2PresentationProvider(),
        new Igi2WorldBuilder(),
        logger => new Igi2MissionCatalogue(logger),
        new Igi2Gameplay()));
}
