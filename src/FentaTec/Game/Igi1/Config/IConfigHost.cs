namespace FentaTec.Game.Igi1.Config;

using System.Collections.Generic;
using FentaTec.Game.Menus;

/// <summary>
/// Supplies the config menus with host data and actions: render devices and their display modes,
/// lookup between device index and GUID, resolution and gamma changes, and missions listed or
/// filled into menu windows.
/// </summary>
public interface IConfigHost
{
    int DefaultDisplayMode { get; }

    IEnumerable<MenuListItem> GetRenderDevices();

    IEnumerable<MenuListItem> GetDisplayModes(int device);

    int GetDeviceIndex(string guid);

    string GetDeviceGuid(int device);

    void SetResolution(int mode);

    void SetGamma(float gamma);

    IEnumerable<MenuListItem> GetMissions(int reached);

    void FillMissionPictures(MenuWindowTask target);

    void FillMissionText(MenuWindowTask target);
}
