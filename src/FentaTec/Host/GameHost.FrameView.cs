/*
 * Collects into one value the per-frame view state the game host works with: the eye and
 * flashlight cameras, the projection with and without its jitter offsets, the render resolution
 * and scene target, the sun light and shadow settings, and flags for which HUD layers, prompts and
 * view model to show. The struct only holds data; its fields are filled and read by the host's
 * frame code.
 */
using FentaTec.Audio;
using FentaTec.Core.Configuration;
using FentaTec.Core.Content;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Engine.Flow;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Titles;
using FentaTec.Engine.Vfs;
using FentaTec.Formats.World;
using FentaTec.Game;
using FentaTec.Game.Ai;
using FentaTec.Game.Config;
using FentaTec.Game.Hosting;
using FentaTec.Game.Physics;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Host.Audio;
namespace FentaTec.Host;

using FentaTec.Host.Configuration;
using FentaTec.Host.Diagnostics;
using FentaTec.Host.DevTools;
using FentaTec.Host.Menu;
using FentaTec.Input;
using FentaTec.Presentation;
using FentaTec.Presentation.Hud;
using FentaTec.Rendering;
using FentaTec.Scripting;
using FentaTec.Scripting.Qvm;
using Matrix4f = FentaTec.Core.Numerics.Matrix4f;
using FentaTec.UI.Rhi;
using FentaTec.UI;
using Vector3f = FentaTec.Core.Numerics.Vector3f;

public sealed partial class GameHost : IDisposable
{
private struct FrameView
{
public bool SmoothPresentation;
public float TickBlend;
public Game.Player.SightZoomFrame Sight;
public float AspectRatio;
public float HorizontalTangent;
public float VerticalFieldOfView;
public FentaTec.Presentation.MapSceneView? MapScene;
public Rendering.PostProcessSettings PostProcess;
/// <summary>
/// The projection is kept both with and without the jitter so that consumers needing a stable
/// matrix do not have to remove JitterX and JitterY themselves.
/// </summary>
public Matrix4f UnjitteredProjection;
public Matrix4f Projection;
public bool WantsTemporal;
public float JitterX;
public float JitterY;
public Rendering.RenderResolution Resolution;
public Camera3D Eye;
public Camera3D FlashlightBody;
public bool FlashlightShown;
public bool ThirdPersonBody;
public Rendering.SceneTargetDescription SceneTarget;
public Game.World.DirectionalLightSettings Light;
public Vector3f ViewSunDirection;
public Rendering.ShadowSettings ShadowSettings;
/// <summary>
/// Kept beside ShadowSettings as a plain count, so the frame carries how many shadow cascades to
/// draw.
/// </summary>
public int CascadeCount;
public bool RemasterHud;
public bool RemasteredOptics;
public bool TacticalMessages;
public bool ShowPlayerHud;
public bool ShowFirstPersonHud;
public bool ShowViewModel;
public bool WorldInteractionPrompt;
/// <summary>
/// Enemy boxes shown through the binoculars; a read-only list, so readers of the view cannot change
/// the targets.
/// </summary>
public IReadOnlyList<Game.Player.EnemyOverlayBox> BinocularTargets;
}
}
