/*
 * Two interfaces. IHarmedPlayer exposes a hurt player's camera rig, health, settable death flag
 * and senses. IIgi1SoundStage gives sound code the tick, a random source, materials, the player
 * camera and a Play call whose gain defaults to 1.
 */
namespace FentaTec.Game.Igi1.World;

using FentaTec.Core.Numerics;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Player;
using FentaTec.Game.World;

public interface IHarmedPlayer
{
    PlayerCamera Rig { get; }

    HumanHealth Health { get; }

    bool IsDead { get; set; }

    IPlayerSenses Senses { get; }
}

public interface IIgi1SoundStage
{
    bool IsHeard { get; }

    int Tick { get; }

    IgiRandom SoundRandom { get; }

    GameMaterialRegistry Materials { get; }

    PlayerCamera Player { get; }

    void Play(string definition, Vector3d? positionInUnits, float pitch, int priority, float gain = 1f);
}
