namespace GarnoVik.Presentation.Igi1.World;

using Presentation.Graphics;
using Game.World;
using ScrollEffect = GarnoVik.Game.Igi1.World.ScrollEffect;
using UI.Rhi;
using UI.Rhi.Graphics3D;
using UI.Rhi.Native;
using Core.Diagnostics;
using Core.Graphics;
using Core.Imaging;
using Core.Numerics;
using Formats.Mission;
using Formats.Textures;
using Game.Igi1.Human;
using Game.Igi1.World;
using Game.Igi1.Weapons;
using System.Buffers;
using System.Buffers.Binary;

/// <summary>
/// Descriptor slots that can receive the Igi1 first-person weapon rasters.
/// </summary>
public enum WeaponAttachSlot
{
    Primary,
    Magazine,
    MovingPart,
}
