using System.Collections.Concurrent;
using GarnoVik.Audio;
using GarnoVik.Audio.Sources;
using GarnoVik.Core;
using GarnoVik.Core.Configuration;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Resources;
using GarnoVik.Engine.Vfs;
using GarnoVik.Formats.Missions.Resources;
using GarnoVik.Game;
using GarnoVik.Game.World;
using GarnoVik.Rendering;
using GarnoVik.Rendering.Materials;
using GarnoVik.Rendering.Meshes;

using GarnoVik.Rendering.Particles;
using GarnoVik.Rendering.Rmd;
using GarnoVik.Rendering.Shaders;
using GarnoVik.Rendering.Vertices;
namespace GarnoVik.Presentation;

/// <summary>Presentation inputs for impact effects. Gameplay owns simulation and carrier records.</summary>
public readonly record struct ImpactEffectPresentationRequest(
    IGraphicsDevice Device, ResourceRegistry Resources, VirtualFileSystem FileSystem);
