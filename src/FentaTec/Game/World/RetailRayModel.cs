namespace FentaTec.Game.World;

/// <summary>Adapts a native mesh and placed model to IGI.EXE's world-ray walker.</summary>
public sealed class RetailRayModel
{
    /// <summary>Creates a native ray model without cloning its owning model or mesh.</summary>
    public RetailRayModel(object owner, RetailRayMesh mesh, float modelRadius)
    {
        // The owner and mesh are held by reference, so one mesh can back many placed models.
        Owner = owner ?? throw new ArgumentNullException(nameof(owner));
        Mesh = mesh ?? throw new ArgumentNullException(nameof(mesh));
        ModelRadius = modelRadius;
        // Rotation and scale start as identity so a model that is only positioned transforms rays
        // correctly.
        M[0] = M[4] = M[8] = 1f;
        Scale[0] = Scale[1] = Scale[2] = 1f;
    }

    /// <summary>Object returned in <see cref="RetailRayResult.Struck"/> when this model wins.</summary>
    public object Owner { get; }

    /// <summary>Native mesh shared by this model instance.</summary>
    public RetailRayMesh Mesh { get; }

    /// <summary>World x, y, and z position. Defaults to 0, 0, and 0.</summary>
    public double[] Position { get; } = new double[3];

    /// <summary>Row-major float rotation. Defaults to identity.</summary>
    public float[] M { get; } = new float[9];

    /// <summary>World x, y, and z scale multipliers. Defaults to 1, 1, and 1.</summary>
    public float[] Scale { get; } = new float[3];

    /// <summary>Model bounding sphere radius.</summary>
    public float ModelRadius { get; }
}
