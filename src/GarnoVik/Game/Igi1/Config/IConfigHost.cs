namespace GarnoVik.Game.Igi1.Config;

using GarnoVik.Game.Menus;

public interface IConfigHost
{
    /// <summary>
    /// The display mode Options draws against.
    /// </summary>
    int DefaultDisplayMode { get; }

    /// <summary>
    /// The option list's render devices.
    /// </summary>
    IEnumerable<MenuListItem> GetRenderDevices();

    /// <summary>
    /// The display modes of the device at <paramref name="device"/>.
    /// </summary>
    IEnumerable<MenuListItem> GetDisplayModes(int device);

    /// <summary>A configured GUID's option-list position.</summary>
    int GetDeviceIndex(string guid);

    /// <summary>The GUID at a device position.</summary>
    string GetDeviceGuid(int device);

    /// <summary>
    /// The mode is a position in the display mode list.
    /// </summary>
    void SetResolution(int mode);

    void SetGamma(float gamma);

    /// <summary>
    ///  The mission list, one entry per mission, for the missions reached so far.
    /// </summary>
    IEnumerable<MenuListItem> GetMissions(int reached);

    void FillMissionPictures(MenuWindowTask target);

    void FillMissionText(MenuWindowTask target);
}
