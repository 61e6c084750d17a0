using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.World;

/// <summary>How a level asked one <c>TASK_WATER_SHEET</c> to be drawn.</summary>
/// <remarks>The engine draws this once, in the world's own coordinates, with no transform.</remarks>
/// <param name="TaskId">The level file's identifier of the task.</param>
/// <param name="Centre">The centre of the rectangle in the level's own coordinates.</param>
/// <param name="Radius">Half the side of the rectangle, in the level's own coordinates.</param>
/// <param name="Detail">How many squares one side of the mesh is divided into.</param>
/// <param name="Alpha">How transparent the surface is.</param>
/// <param name="FadeOut">How fast the surface fades past its edge.</param>
/// <param name="UvScale">How many times each tile repeats across one square metre.</param>
/// <param name="Colour">The colour the environment-map layers are tinted with.</param>
/// <param name="EnvmapIndices">The indices of the child layer tasks, in child order.</param>
/// <param name="Texture">The path of the base texture.</param>
/// <param name="Envmap">The path of the cube map reflections are taken from.</param>
/// <param name="Waves">Every sine wave rolling across the surface.</param>
/// <param name="Specular">The colour of the reflections.</param>
/// <param name="AbsorptionLength">How far underwater bullets are stopped.</param>
/// <param name="MaxReflectionAngle">How steep a ray must be to be reflected, in turns.</param>
// `IGI2` @ +0x1005B330 [retail]
// `GAMEINT.DLL` @ +0x10079C00 [retail]
// `IGI2` @ +0x1005ADD0 [retail], for the layer order
public readonly record struct Igi2WaterSheet(
	int TaskId,
	Vector3d Centre,
	double Radius,
	float Detail,
	float Alpha,
	float FadeOut,
	float UvScale,
	Vector3f Colour,
	IReadOnlyList<int> EnvmapIndices,
	string Texture,
	string Envmap,
	IReadOnlyList<Igi2WaterWave> Waves,
	Vector3f Specular = default,
	float AbsorptionLength = 0,
	float MaxReflectionAngle = 0);
