using System.Collections.Generic;

namespace FentaTec.Game.Igi1.Config;

/// <summary>A host with nothing to do: no displays, no missions. The shape tests build menus
/// with; the player's launch installs the real host.</summary>
public sealed class NullConfigHost : IConfigHost
{
    /// <summary>
    /// Every query here answers empty or 0 and every command does nothing, so menus built on it
    /// show empty lists.
    /// </summary>
    public int DefaultDisplayMode => 0;

    public IEnumerable<FentaTec.Game.Menus.MenuListItem> GetRenderDevices() => [];
    public IEnumerable<FentaTec.Game.Menus.MenuListItem> GetDisplayModes(int device) => [];
    public int GetDeviceIndex(string guid) => 0;
    /// <summary>
    /// Returns the same all-zero device string that ConfigNatives stores on reset, so a round trip
    /// stays unchanged.
    /// </summary>
    public string GetDeviceGuid(int device) => "{00000000-0000-0000-0000-000000000000}";
    public void SetResolution(int mode) { }
    public void SetGamma(float gamma) { }
    public IEnumerable<FentaTec.Game.Menus.MenuListItem> GetMissions(int reached) => [];
    public void FillMissionPictures(FentaTec.Game.Menus.MenuWindowTask? target) { }
    public void FillMissionText(FentaTec.Game.Menus.MenuWindowTask? target) { }
}
