using FentaTec.Engine.Titles;
using FentaTec.Game.Igi2.Ai;
using FentaTec.Game.Igi2.Animation;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Physics;
using FentaTec.Game.Igi2.Player;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Game.Igi2.Tasks;
using FentaTec.Game.Igi2.Weapons;

namespace FentaTec.Game.Igi2;

/// <summary>Canonical <see cref="IContentModule" /> list for IGI-2.</summary>
public static class Igi2ContentModules {
	/// <summary>Content modules in registration order.</summary>
	public static IReadOnlyList<IContentModule> All { get; } = [
		new Igi2ScriptVocabularyModule(),
		new Igi2SoundContentModule(),
		new Igi2FlowContentModule(),
		new Igi2WeaponContentModule(),
		new Igi2MaterialContentModule(),
		new Igi2AiContentModule(),
		new Igi2PlayerContentModule(),
		new Igi2AnimTriggerContentModule(),
		new Igi2PhysicsObjectContentModule(),
		new Igi2TerrainContentModule(),
		new Igi2ForestContentModule(),
		new Igi2WaterContentModule(),
		new Igi2SkyContentModule(),
		new Igi2MagicObjContentModule(),
		new Igi2ModelLodContentModule(),
		new Igi2MenuContentModule(),
		new Igi2TaskTypeConstantsModule()
	];
}
