using System;
using System.Collections.Generic;
using FentaTec.Engine.Vfs;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation;

/// <summary>Native title presentation boundary: shells receive a SpriteBatch-drawable view and never see HUD token or Direct3D objects.</summary>
public interface ITitleHudPresenter : IDisposable
{
    /// <summary>
    /// Loads title assets from the virtual file system before any Draw call.
    /// </summary>
    void Load(VirtualFileSystem files);
    /// <summary>
    /// Draws the title view for the player. A requestedScale of zero is the default when the caller
    /// asks for no particular scale.
    /// </summary>
    void Draw(SpriteBatch batch, ITitlePlayer player, int screenWidth, int screenHeight, int requestedScale = 0);

    /// <summary>Mission-text owner feed. Renderers must not reach into runtime message state.</summary>
    void ShowMissionMessages(IReadOnlyList<StatusMessageDisplay> messages) { }
}
