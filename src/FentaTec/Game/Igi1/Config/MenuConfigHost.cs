/*
 * Adapts delegates passed in at construction to the config menu's IConfigHost calls. It offers one
 * render device, a sorted list of display modes whose indices drive SetResolution, and mission
 * names, pictures and descriptions from the mission catalogue in progression order. The catalogue
 * and string-table delegates are called again on each use, while display modes are read once and
 * cached. Text lookups fall back to the raw key when no string table is available.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FentaTec.Engine.Titles;
using FentaTec.Game.Menus;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Config
{
    /// <summary>
    /// Game-side bridge behind the config menu – the IGI's mission list, the render
    /// windows' picture and text boxes.
    /// </summary>
    public sealed class MenuConfigHost(
        Func<string> rendererName,
        Func<IEnumerable<(int Width, int Height)>> displayModes,
        Action<int, int> applyResolution,
        Func<IMissionCatalogue<MissionDescriptor>?> missions,
        Func<MenuStringTable?> strings)
        : IConfigHost
    {
        private readonly Func<string> _rendererName = rendererName;
        private readonly Func<IEnumerable<(int Width, int Height)>> _displayModes = displayModes;
        private readonly Action<int, int> _applyResolution = applyResolution;
        private readonly Func<IMissionCatalogue<MissionDescriptor>?> _missions = missions;
        private readonly Func<MenuStringTable?> _strings = strings;

        /// <summary>
        /// Filled on the first GetDisplayModes call and not refreshed afterwards. SetResolution
        /// indexes this same list.
        /// </summary>
        private readonly List<(int Width, int Height)> _modes = [];

        public int DefaultDisplayMode => 0;

        public IEnumerable<MenuListItem> GetRenderDevices()
        {
            // Always exactly one device, index 0, named by the renderer delegate.
            yield return new MenuListItem(0, _rendererName());
        }

        public IEnumerable<MenuListItem> GetDisplayModes(int device)
        {
            if (_modes.Count == 0)
            {
                // Duplicates are removed by tuple value, then modes are sorted by width and then
                // height. So (1024,768), (800,600), (800,600) become 800x600 at index 0 and
                // 1024x768 at index 1. If the delegate yields nothing, this runs again on the next
                // call.
                _modes.AddRange(_displayModes().Distinct()
                    .OrderBy(static mode => mode.Width)
                    .ThenBy(static mode => mode.Height));
            }

            // Each item's index is its position in _modes, which is what SetResolution receives
            // back.
            return _modes.Select(static (mode, index) =>
                new MenuListItem(index, string.Create(CultureInfo.InvariantCulture,
                    $"{mode.Width}x{mode.Height}")));
        }

        public void SetResolution(int mode)
        {
            // Out-of-range indices are ignored, including any call made before the modes are
            // listed.
            if (mode >= 0 && mode < _modes.Count)
            {
                _applyResolution(_modes[mode].Width, _modes[mode].Height);
            }
        }

        public int GetDeviceIndex(string guid)
        {
            return 0;
        }

        public string GetDeviceGuid(int device)
        {
            return "{00000000-0000-0000-0000-000000000000}";
        }

        public void SetGamma(float gamma)
        {
        }

        /// <summary>
        /// Missions up to and including the reached one – the briefing only lists
        /// what the Player may replay.
        /// </summary>
        public IEnumerable<MenuListItem> GetMissions(int reached)
        {
            // Stops after yielding the reached id. If that id is not in the chain, every mission
            // is listed.
            foreach (MissionDescriptor mission in Chain())
            {
                yield return new MenuListItem(mission.Id, Localise(mission.Name));

                if (mission.Id == reached)
                {
                    break;
                }
            }
        }

        public void FillMissionPictures(MenuWindowTask target)
        {
            // Targets that are not picture boxes are left unchanged.
            if (target is not PictureBoxTask pictures)
            {
                return;
            }

            foreach (MissionDescriptor mission in Chain())
            {
                // Keyed by mission id, so entries line up with the ids GetMissions returns.
                pictures.Entries[mission.Id] = mission.BriefingSprite;
            }
        }

        public void FillMissionText(MenuWindowTask target)
        {
            // Targets that are not text boxes are left unchanged.
            if (target is not TextBoxTask text)
            {
                return;
            }

            foreach (MissionDescriptor mission in Chain())
            {
                text.Entries[mission.Id] = Localise(mission.Description);
            }
        }

        private IEnumerable<MissionDescriptor> Chain()
        {
            // A missing catalogue gives an empty sequence, so the three mission methods produce
            // nothing.
            return _missions()?.InProgressionOrder() ?? [];
        }

        private string Localise(string key)
        {
            MenuStringTable? table = _strings();
            // The table is fetched on each call; without one, the key itself is shown.
            return table is null ? key : table.Get(key);
        }
    }
}
