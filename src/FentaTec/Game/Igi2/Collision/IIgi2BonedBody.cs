using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;

namespace FentaTec.Game.Igi2.Collision;

/// <summary>A bodied, boned creature: the client the collision walk tests bone-level meshes against.</summary>
public interface IIgi2BonedBody
{
    /// <summary>World position, metres.</summary>
    Vector3d Position { get; }

    /// <summary>World orientation.</summary>
    Matrix3f Orientation { get; }

    /// <summary>Where the creature's clip walks it.</summary>
    Vector3f RootTranslation { get; }

    /// <summary>Model bounding radius, to gate checks.</summary>
    float ModelRadius { get; }

    /// <summary>The level-of-detail bone mesh.</summary>
    Igi2BoneMesh? BoneMesh(int level);

    /// <summary>Current pose.</summary>
    BonePose? CurrentPose();
}
