using FentaTec.Core.Numerics;

namespace FentaTec.Rendering;

/// <summary>
/// The uniform block the deferred lighting program reads for one draw.
/// </summary>
public readonly record struct DeferredLightingState(
	DepthUnprojection Unprojection,
	FentaTec.Core.Numerics.Vector3f ProbeOrigin = default,
	bool ProbeEnabled = false,
	FentaTec.Core.Numerics.Vector3f ProbeInverseCount = default,
	float ProbeSpacing = 0.0f,
	float ProbeBlend = 0.0f,
	float LightScale = 1.0f,
	bool SunShadowTraced = false,
	FentaTec.Core.Numerics.Vector3f SkyColour = default,
	float SkyIntensity = 0.0f,
	FentaTec.Core.Numerics.Vector3f CameraPosition = default,
	float ScreenGiStrength = 0.0f,
	bool ScreenGiFullResolution = false,
	bool OcclusionEnabled = false,
	float ViewHeightKm = 0.0f,
	FentaTec.Core.Numerics.Matrix3f ViewToWorld = default,
	int CascadeCount = 0,
	bool ShadowsReady = false,
	float DepthBias = 0.0f,
	float NormalBias = 0.0f,
	float ShadowTexelSize = 0.0f,
	float ShadowFilterRadius = 1.0f,
	float ContactShadowReach = 0.0f,
	WetnessSettings Wetness = default,
	bool HasShelterMap = false,
	ShelterMapTransform Shelter = default,
	FogSliceDistribution Fog = default,
	FlashlightLight Flashlight = default,
	bool FlashlightShadowed = false,
	long FrameIndex = 0L,
	float ReflectionCeiling = 0.0f);
